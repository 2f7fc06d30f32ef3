/*
 * Moves the object along its own forward direction each frame.
 */
using UnityEngine;

public class Fish : MonoBehaviour
{
    [Tooltip("Скорость движения в единицах в секунду")]
    public float speed = 5f;

    void Update()
    {
        // A negative speed moves it backward, and zero leaves it still.
        transform.position += transform.forward * speed * Time.deltaTime;
    }
}
