using UnityEngine;

/// <summary>
/// Пузырьки, пена и прочие частицы вокруг корабля. Мир едет навстречу кораблю
/// (ShipController сдвигает объекты мира и воду), а этот скрипт так же сдвигает
/// уже выпущенные частицы со скоростью мира.
///
/// Привязать к тому же объекту, где лежит ParticleSystem. Simulation Space
/// скрипт сам ставит в World (см. Awake).
/// </summary>
[RequireComponent(typeof(ParticleSystem))]
public class ShipParticles : MonoBehaviour
{
    [Tooltip("Корабль. Если пусто — найдётся автоматически")]
    public ShipController ship;

    [Tooltip("Сила эффекта: 1 — частицы уезжают ровно со скоростью мира, " +
             "0 — стоят возле корабля, больше 1 — уносятся быстрее")]
    public float strength = 1f;

    [Tooltip("Дополнительная постоянная скорость частиц (например, ветер), юнитов/с")]
    public Vector3 extraVelocity = Vector3.zero;

    [Tooltip("Сдвигать частицы только по X. Если выключено — по X и Z, точно как " +
             "движется мир (при повороте корабля мир едет и вбок)")]
    public bool onlyX = false;

    private ParticleSystem ps;
    private ParticleSystem.Particle[] buffer;

    private void Awake()
    {
        ps = GetComponent<ParticleSystem>();
        if (ship == null)
        {
            ship = FindFirstObjectByType<ShipController>();
        }

        // Частицы живут в мировом пространстве, вместе с миром их сдвигает LateUpdate.
        ParticleSystem.MainModule main = ps.main;
        // The positions set in LateUpdate are world coordinates. In local space, particles would
        // move with the emitter instead.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
    }

    private void LateUpdate()
    {
        if (ship == null) { return; }

        float dt = Time.deltaTime;
        if (dt <= 0f) { return; }

        Vector2 shipVel = ship.WorldVelocity;
        // This moves opposite to WorldVelocity, as ShiftWorld does. WorldVelocity.y is world Z.
        Vector3 shift = new Vector3(-shipVel.x, 0f, onlyX ? 0f : -shipVel.y) * (strength * dt)
                        + extraVelocity * dt;
        // Nothing is shifted when the ship is still and there is no extra velocity.
        if (shift.sqrMagnitude <= 0f) { return; }

        int max = ps.main.maxParticles;
        // The buffer only grows and is reused between frames. It is sized to maxParticles so
        // GetParticles can return every live particle.
        if (buffer == null || buffer.Length < max)
        {
            buffer = new ParticleSystem.Particle[max];
        }

        int count = ps.GetParticles(buffer);
        for (int i = 0; i < count; i++)
        {
            buffer[i].position += shift;
        }

        // Only the first count entries are written back.
        ps.SetParticles(buffer, count);
    }
}
