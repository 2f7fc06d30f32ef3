using System.Collections;
using UnityEngine;
using UnityEngine.Events;

// Корень префаба конечного острова (аквапарка).
// Запускает праздник: фейерверки и конфетти на заданное время.
public class EndIsland : MonoBehaviour
{
    [Tooltip("Системы частиц праздника: фейерверки, конфетти. Если список пуст — берутся все Particle System внутри острова")]
    public ParticleSystem[] effects = new ParticleSystem[0];

    [Tooltip("Сколько секунд работают фейерверки и конфетти, потом новые частицы перестают вылетать")]
    [Min(0f)]
    public float effectDuration = 30f;

    [Tooltip("Вызывается в момент начала праздника — сюда можно добавить звук победы")]
    public UnityEvent onCelebrate;

    Coroutine routine;

    // Играет ли сейчас праздник
    public bool IsCelebrating => routine != null;

    void Awake()
    {
        // The fallback includes inactive children.
        if (effects == null || effects.Length == 0)
            effects = GetComponentsInChildren<ParticleSystem>(true);

        // эффекты могут быть сохранены в префабе включёнными: на старте всегда сбрасываются
        for (int i = 0; i < effects.Length; i++)
            if (effects[i] != null) effects[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    // Запускает праздник. Повторный вызов, пока он не кончился, начинает его заново.
    public void Celebrate()
    {
        // The old coroutine is stopped first, so its closing step cannot null out the new routine.
        if (routine != null) StopCoroutine(routine);
        routine = StartCoroutine(CelebrateRoutine());
        onCelebrate?.Invoke();
    }

    IEnumerator CelebrateRoutine()
    {
        for (int i = 0; i < effects.Length; i++)
        {
            if (effects[i] == null) continue;
            // Effects may sit on inactive objects and would not play without being activated.
            effects[i].gameObject.SetActive(true);
            effects[i].Play(true);
        }
        yield return new WaitForSeconds(effectDuration);
        // StopEmitting lets the particles already in the air finish. StopEffects clears them at
        // once.
        for (int i = 0; i < effects.Length; i++)
            if (effects[i] != null) effects[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
        // This is cleared only on a natural finish. StopEffects clears it itself.
        routine = null;
    }

    // Останавливает фейерверки и конфетти сразу, без затухания.
    public void StopEffects()
    {
        if (routine != null) { StopCoroutine(routine); routine = null; }
        for (int i = 0; i < effects.Length; i++)
            if (effects[i] != null) effects[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }
}
