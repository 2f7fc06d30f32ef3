/*
 * Each LateUpdate reads the keyboard and updates speed, rudder and heading. It turns them into a
 * flat XZ velocity and applies that velocity as an opposite shift to objectsWorld and the water
 * scroll. It then sets the ship's height and tilt from four water samples, and finally resolves
 * collisions and the underwater death timer. Speed, yaw, rudder and knockVelocity carry over
 * between frames; HandleCollision adds to knockVelocity and the next MoveWorld spends and decays
 * it. Die saves floatOffset and buoyancy and Revive writes them back, so edits to those fields
 * made while dead are lost on Revive.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

/// <summary>
/// Управление кораблём по упрощённой (аркадной) модели. Корабль плывёт вдоль своего носа,
/// клавишами разгоняется, тормозит и меняет курс. Курс отклоняется от начального
/// не больше чем на maxTurnAngle в каждую сторону.
///
/// Вместо перемещения корабля мир сдвигается в обратную сторону от его движения:
/// корабль остаётся на месте, а объекты мира (objectsWorld) и вода
/// (WaterController.AddScroll) едут ему навстречу.
///
/// Корабль покачивается на волнах по четырём точкам замера под носом, кормой и бортами.
/// Он гибнет, когда центр датчика deathCollider уходит под воду, или при столкновении
/// в режиме Death.
/// </summary>
public class ShipController : MonoBehaviour
{
    /// <summary>
    /// Each value is the yaw in degrees from the model's local +Z to its nose. BowYawOffset adds it
    /// to the transform's yaw to get the sailing heading, and the final rotation subtracts it again
    /// so the mesh keeps its own orientation.
    /// </summary>
    public enum BowAxis
    {
        [InspectorName("+X (красная стрелка)")]  PlusX = 90,
        [InspectorName("-X (против красной стрелки)")] MinusX = -90,
        [InspectorName("+Z (синяя стрелка)")]  PlusZ = 0,
        [InspectorName("-Z (против синей стрелки)")] MinusZ = 180,
    }

    [Header("Ссылки")]
    [Tooltip("Вода, по которой плывёт корабль. Если пусто — найдётся автоматически")]
    public WaterController water;
    /// <summary>
    /// Added to the averaged water height in Float; Die swaps it for sinkFloatOffset and Revive
    /// restores the saved value.
    /// </summary>
    [Tooltip("Насколько центр корабля выше (+) или ниже (-) поверхности воды")]
    public float floatOffset;
    [Tooltip("Коллайдер-датчик (обычно дочерний объект на палубе или рубке). " +
             "Корабль гибнет, когда центр этого коллайдера уходит под воду")]
    public Collider deathCollider;
    /// <summary>
    /// Compared with surface height minus sensor centre height. With the surface at 1.0 and the
    /// centre at 0.7 the difference is 0.3, which counts only if deathDepth is below 0.3.
    /// </summary>
    [Tooltip("Насколько глубоко центр датчика должен уйти под поверхность, чтобы засчиталась гибель. " +
             "0 — сразу, как только вода накрыла центр")]
    [Min(0f)] public float deathDepth;

    [Header("Ориентация модели")]
    [Tooltip("Вдоль какой локальной оси объекта смотрит нос модели. " +
             "По этой оси корабль плывёт и от неё считаются повороты. Красная точка в Scene показывает, где скрипт считает нос")]
    public BowAxis bowAxis = BowAxis.PlusX;

    [Header("Клавиши")]
    public Key forwardKey = Key.W;
    public Key turnLeftKey = Key.A;
    public Key turnRightKey = Key.D;
    [Tooltip("Приподнять нос")] public Key liftNoseKey = Key.S;
    [Tooltip("Остановиться и выполнить CloseDoor()")] public Key stopKey = Key.Space;
    /// <summary>
    /// Checked only while controls are enabled and the ship is alive.
    /// </summary>
    [Tooltip("Клавиша гибели: корабль сразу тонет (Die). Для проверки и чтобы игрок мог начать заезд заново. None — отключить")]
    public Key dieKey = Key.R;

    /// <summary>
    /// With the defaults, the ship reaches full speed 6 from rest in 1.5 s at acceleration 4. From
    /// full speed, drag 1.5 stops it in 4 s and braking 8 stops it in 0.75 s.
    /// </summary>
    [Header("Ход")]
    [Min(0f)] public float maxForwardSpeed = 6f;
    [Tooltip("Разгон, юнитов/с²")] [Min(0f)] public float acceleration = 4f;
    [Tooltip("Замедление без нажатых клавиш (сопротивление воды), юнитов/с²")]
    [Min(0f)] public float waterDrag = 1.5f;
    [Tooltip("Торможение при клавише остановки, юнитов/с²")]
    [Min(0f)] public float brakeForce = 8f;

    [Header("Повороты")]
    [Tooltip("Скорость поворота на полном ходу, градусов/с")]
    [Min(0f)] public float turnSpeed = 60f;
    /// <summary>
    /// UpdateHeading lerps from this value to 1 by SpeedNormalized, so at half speed with 0.25 the
    /// turn rate is 0.625 of turnSpeed.
    /// </summary>
    [Tooltip("Насколько корабль может поворачивать стоя на месте (0 — никак, 1 — как на полном ходу)")]
    [Range(0f, 1f)] public float turnAtRest = 0.25f;
    /// <summary>
    /// The rudder moves toward the input by this many units per second, so with 3 it swings from
    /// centred to full in about 0.33 s.
    /// </summary>
    [Tooltip("Плавность руля: чем больше, тем быстрее руль откликается")]
    [Min(0.1f)] public float rudderResponse = 3f;
    /// <summary>
    /// At 180 the clamp is replaced by wrapping headingOffset into -180..180, which allows
    /// unlimited circling.
    /// </summary>
    [Tooltip("Максимальное отклонение от начального курса в каждую сторону, градусы. 45 — корабль не сможет развернуться вбок или назад")]
    [Range(0f, 180f)] public float maxTurnAngle = 45f;
    /// <summary>
    /// Scaled by the current rudder and SpeedNormalized, so a ship at rest never leans from
    /// turning.
    /// </summary>
    [Tooltip("Крен в повороте, градусы. Плюс — наклон внутрь поворота, минус — наружу")]
    public float turnLean = 12f;

    [Header("Плавучесть")]
    [Tooltip("Длина корабля (расстояние между точками замера под носом и кормой)")]
    [Min(0.1f)] public float hullLength = 3f;
    [Tooltip("Ширина корабля (расстояние между точками замера под бортами)")]
    [Min(0.1f)] public float hullWidth = 1.2f;
    /// <summary>
    /// Acts as a spring constant: each frame the vertical velocity gains the height gap times this
    /// value times dt, before bobDamping's exponential decay.
    /// </summary>
    [Tooltip("Жёсткость выталкивания: чем больше, тем точнее корабль следует за волной")]
    [Min(0f)] public float buoyancy = 30f;
    [Tooltip("Гашение вертикальных колебаний")]
    [Min(0f)] public float bobDamping = 6f;
    /// <summary>
    /// Pitch and roll close 1 - exp(-tiltResponse*dt) of their gap each frame, so with 5 about 63%
    /// of the gap is covered in 0.2 s at any frame rate.
    /// </summary>
    [Tooltip("Как быстро корпус наклоняется вслед за волной")]
    [Min(0.1f)] public float tiltResponse = 5f;
    [Tooltip("Насколько сильно волны качают корабль (1 — полностью повторяет наклон воды)")]
    [Range(0f, 1.5f)] public float waveTiltAmount = 1f;
    [Tooltip("Ограничение наклона, градусы")]
    [Range(0f, 89f)] public float maxTilt = 50f;

    [Header("Приподнять нос")]
    [Tooltip("На сколько градусов поднимается нос при удержании клавиши")]
    public float noseUpAngle = 15f;

    /// <summary>
    /// Null entries are skipped. A listed child of another listed transform moves twice, once with
    /// its parent and once on its own.
    /// </summary>
    [Header("Мир")]
    [Tooltip("Объекты мира (острова, камни, буи...). Корабль стоит на месте, а они сдвигаются навстречу его движению")]
    public Transform[] objectsWorld = new Transform[0];

    [Header("Гибель от воды")]
    [Tooltip("Включить проверку гибели: если deathCollider оказался под волной — вызывается Die()")]
    public bool deathEnabled = true;
    /// <summary>
    /// The timer counts only consecutive frames; one frame with the sensor above water resets it to
    /// zero.
    /// </summary>
    [Tooltip("Сколько секунд подряд датчик должен быть под водой. Защищает от мгновенной гибели из-за случайного всплеска")]
    [Min(0f)] public float deathHoldTime = 0.1f;

    /// <summary>
    /// Multiplies both the ship's and each object's half-size, so 0.8 shrinks a 1.2 by 3 hull
    /// footprint to 0.96 by 2.4.
    /// </summary>
    [Tooltip("Насколько контуры уменьшаются при проверке столкновения (1 — точно по габаритам, " +
             "меньше — прощает касания углами)")]
    [Range(0.3f, 1.2f)] public float collisionSize = 0.8f;

    /// <summary>
    /// The knockback added per hit is the closing speed times (1 + bounce); the positional push-out
    /// is applied separately.
    /// </summary>
    [Tooltip("Упругость удара: 0 — корабль просто упирается, 1 — отскакивает с той же скоростью, с какой врезался")]
    [Range(0f, 1.5f)] public float bounce = 0.6f;
    [Tooltip("Какую долю хода корабль теряет при ударе (0 — не теряет, 1 — останавливается)")]
    [Range(0f, 1f)] public float collisionSlowdown = 0.5f;
    [Tooltip("Насколько сильно удар отбрасывает сам объект (0 — объект не двигается, 1 — улетает со скоростью корабля)")]
    [Range(0f, 2f)] public float objectPush = 0.8f;
    /// <summary>
    /// Knock velocity is multiplied by exp(-damping*dt) each frame and zeroed once its squared
    /// magnitude drops below 0.0004, that is below 0.02 units/s.
    /// </summary>
    [Tooltip("Как быстро гаснет отскок корабля")]
    [Min(0.1f)] public float knockbackDamping = 3f;

    /// <summary>Что происходит при столкновении корабля с объектом.</summary>
    public enum CollisionMode
    {
        [InspectorName("Push — отталкивание")] Push,
        [InspectorName("Death — гибель")] Death,
        [InspectorName("Off — выключено")] Off,
    }

    [Header("Столкновения")]
    [Tooltip("Что происходит, когда контур корабля на воде пересёкся с контуром объекта " +
             "с PhysicController: Push — корабль и объект отталкиваются, Death — корабль " +
             "гибнет (Die), Off — ничего")]
    public CollisionMode collisionMode = CollisionMode.Push;
    /// <summary>
    /// Fires only in Push mode and only for hits whose closing speed exceeds 0.05.
    /// </summary>
    [Tooltip("Вызывается при каждом ударе (не чаще, чем раз в 0.3 с) — сюда можно добавить звук удара")]
    public UnityEvent onCollision;

    [Header("Гибель")]
    [Tooltip("Управление кораблём включено. Die() выключает его")]
    public bool controlsEnabled = true;
    [Tooltip("Значение floatOffset после гибели: насколько ниже поверхности корабль уйдёт (отрицательное — под воду)")]
    public float sinkFloatOffset = -5f;
    [Tooltip("Жёсткость выталкивания после гибели. Меньше — корабль тонет медленнее и плавнее")]
    [Min(0f)] public float sinkBuoyancy = 4f;

    [Header("События")]
    public UnityEvent onCloseDoor;
    [Tooltip("Вызывается один раз в момент гибели — сюда можно добавить звук, экран проигрыша и т.п.")]
    public UnityEvent onDeath;

    /// <summary>
    /// Persists across frames, so holding both keys keeps obeying whichever went down last.
    /// </summary>
    private bool liftNoseHasPriority; // какая из клавиш «вперёд» и «приподнять нос» была нажата позже
    /// <summary>
    /// UpdateSpeed only moves it toward 0 or maxForwardSpeed and collisions only scale it down, so
    /// it does not go negative.
    /// </summary>
    private float speed;            // м/с, положительная — по направлению носа
    private float rudder;           // -1..1
    /// <summary>
    /// Kept in 0..360 by UpdateHeading; it is the bow heading, which differs from the transform's Y
    /// angle by BowYawOffset.
    /// </summary>
    private float yaw;              // текущий курс, градусов
    /// <summary>
    /// Captured in OnEnable, so re-enabling the component re-centres the heading limits on the
    /// current heading.
    /// </summary>
    private float baseYaw;          // начальный курс корабля — от него считается yaw
    private float headingOffset;    // отклонение курса от базового, градусов [-maxTurnAngle..maxTurnAngle]
    private float pitch;            // наклон вперёд-назад, градусов
    private float roll;             // крен, градусов
    /// <summary>
    /// Subtracted from the wave pitch in Float; negative pitch raises the bow.
    /// </summary>
    private float noseUp;           // сейчас добавляемый наклон носа, градусов
    private float verticalVelocity; // м/с

    /// <summary>
    /// A world XZ velocity that MoveWorld adds to the heading velocity.
    /// </summary>
    private Vector2 knockVelocity;  // отскок от столкновения

    // Гибель
    private float underwaterTime;
    /// <summary>
    /// Meaningful only while IsDead; Die writes it and Revive reads it back.
    /// </summary>
    private float aliveFloatOffset;
    private float aliveBuoyancy;

    /// <summary>
    /// Filled lazily by FindCollision and skipped in its overlap loop, so the ship is not tested
    /// against its own footprint.
    /// </summary>
    private PhysicController ownPhysics;
    /// <summary>
    /// Starting at -10 lets the first hit fire onCollision at once, because Time.time minus -10 is
    /// already over 0.3.
    /// </summary>
    private float lastCollisionEvent = -10f;

    /// <summary>
    /// Example: PlusX gives 90, so a transform at Y 0 sails along world +X.
    /// </summary>
    private float BowYawOffset => (int)bowAxis;

    /// <summary>Корабль погиб (вызван Die()), управление выключено.</summary>
    public bool IsDead { get; private set; }

    /// <summary>Текущая скорость хода, юнитов/с.</summary>
    public float Speed => speed;

    /// <summary>Скорость хода относительно максимальной, 0..1.</summary>
    public float SpeedNormalized => maxForwardSpeed > 0f ? Mathf.Clamp01(speed / maxForwardSpeed) : 0f;

    /// <summary>Направление начального курса на плоскости XZ.</summary>
    public Vector2 BaseForward => new Vector2(Mathf.Sin(baseYaw * Mathf.Deg2Rad), Mathf.Cos(baseYaw * Mathf.Deg2Rad));

    /// <summary>Корабль сейчас идёт вперёд под газом.</summary>
    public bool IsMovingForward { get; private set; }

    /// <summary>Скорость, с которой мир едет навстречу кораблю (X, Z).</summary>
    public Vector2 WorldVelocity { get; private set; }

    /// <summary>Сколько корабль проплыл с начала заезда (X, Z).</summary>
    public Vector2 DistanceTravelled { get; private set; }

    /// <summary>
    /// Вызвать один раз в момент гибели корабля: выключает управление, корабль
    /// тонет, запускается событие onDeath. Повторный вызов ничего не делает.
    /// </summary>
    public void Die()
    {
        // Makes repeated calls a no-op, so the saved alive values are not overwritten with the
        // sinking ones.
        if (IsDead) { return; }

        IsDead = true;
        Debug.Log("СМЕРТЬ", this);

        // Управление выключается, плавучесть меняется на «тонущую»;
        // прежние значения сохраняются для Revive().
        controlsEnabled = false;
        // Saved before being overwritten so that Revive can restore them.
        aliveFloatOffset = floatOffset;
        aliveBuoyancy = buoyancy;
        floatOffset = sinkFloatOffset;
        buoyancy = sinkBuoyancy;

        onDeath?.Invoke();
    }

    /// <summary>
    /// Возвращает мёртвый корабль к жизни: прежняя плавучесть и управление.
    /// Для заезда заново см. <see cref="ResetRun"/>.
    /// </summary>
    public void Revive()
    {
        // A live ship would otherwise take aliveFloatOffset and aliveBuoyancy, which are still
        // zero if it has never died.
        if (!IsDead) { return; }

        IsDead = false;
        floatOffset = aliveFloatOffset;
        buoyancy = aliveBuoyancy;
        controlsEnabled = true;
        underwaterTime = 0f;
    }

    /// <summary>
    /// Заезд заново: оживляет корабль, сбрасывает ход, курс, наклоны и отскок
    /// и ставит корабль на поверхность воды.
    /// </summary>
    public void ResetRun()
    {
        // Revive does nothing on a live ship, so ResetRun also works mid-run.
        Revive();

        speed = 0f;
        rudder = 0f;
        // baseYaw is kept, so the run restarts on the heading captured in OnEnable.
        headingOffset = 0f;
        yaw = baseYaw;
        pitch = roll = noseUp = 0f;
        verticalVelocity = 0f;
        underwaterTime = 0f;
        knockVelocity = Vector2.zero;
        WorldVelocity = Vector2.zero;
        // Only the counters are cleared; objects already shifted stay where they are.
        DistanceTravelled = Vector2.zero;
        IsMovingForward = false;

        if (water != null)
        {
            Vector3 p = transform.position;
            // Snaps the ship to the surface at its own position plus floatOffset, which is the
            // alive value after Revive. Tilt is rebuilt on the next LateUpdate.
            p.y = water.GetHeight(p.x, p.z) + floatOffset;
            transform.position = p;
        }
    }

    /// <summary>Центр датчика deathCollider ушёл под воду глубже deathDepth.</summary>
    public bool IsDeathColliderUnderwater()
    {
        // If either reference is missing, death by water never triggers.
        if (deathCollider == null || water == null) { return false; }

        Vector3 center = deathCollider.bounds.center;
        // Positive when the water is above the sensor centre.
        return water.GetHeight(center.x, center.z) - center.y > deathDepth;
    }

    /// <summary>Объект, с контуром которого пересёкся контур корабля, или null.</summary>
    public PhysicController FindCollision()
    {
        return FindCollision(out _, out _);
    }

    /// <summary>
    /// Объект, с контуром которого пересёкся контур корабля, или null.
    /// </summary>
    /// <param name="awayFromObject">Направление от объекта к кораблю.</param>
    /// <param name="depth">Глубина пересечения контуров.</param>
    public PhysicController FindCollision(out Vector2 awayFromObject, out float depth)
    {
        awayFromObject = Vector2.zero;
        depth = 0f;

        // Retried on every call while no PhysicController is found.
        if (ownPhysics == null)
        {
            ownPhysics = GetComponent<PhysicController>();
        }

        Vector2 center, halfSize, forward;
        // The footprint comes from the ship's own PhysicController when present. Otherwise it is
        // built from yaw, position and hull size, with x across the hull and y along the heading.
        if (ownPhysics != null)
        {
            ownPhysics.GetFootprint(out center, out halfSize, out forward);
        }
        else
        {
            float yawRad = yaw * Mathf.Deg2Rad;
            forward = new Vector2(Mathf.Sin(yawRad), Mathf.Cos(yawRad));
            center = new Vector2(transform.position.x, transform.position.z);
            halfSize = new Vector2(hullWidth * 0.5f, hullLength * 0.5f);
        }
        // Applied after the branch so both footprint sources are shrunk.
        halfSize *= collisionSize;

        List<PhysicController> active = PhysicController.Active;
        // Returns the first overlap in list order, so only one obstacle is resolved per frame.
        for (int i = 0; i < active.Count; i++)
        {
            PhysicController other = active[i];
            if (other == null || other == ownPhysics || !other.isActiveAndEnabled) { continue; }

            other.GetFootprint(out Vector2 otherCenter, out Vector2 otherHalfSize, out Vector2 otherForward);
            if (PhysicController.RectsOverlap(center, halfSize, forward,
                    otherCenter, otherHalfSize * collisionSize, otherForward,
                    out awayFromObject, out depth))
            {
                return other;
            }
        }
        return null;
    }

    private void HandleCollision()
    {
        // In Off mode or on a dead ship the search is skipped entirely.
        if (collisionMode == CollisionMode.Off || IsDead) { return; }

        PhysicController obstacle = FindCollision(out Vector2 away, out float depth);
        if (obstacle == null) { return; }

        if (collisionMode == CollisionMode.Death)
        {
            Debug.Log("ShipController: столкновение с «" + obstacle.name + "»", obstacle);
            Die();
            return;
        }

        // Расталкиваем контуры: подвижный объект берёт на себя половину пересечения.
        float shipShare = obstacle.pushable ? 0.5f : 1f;
        // A fixed obstacle takes the whole correction on the ship's side; a pushable one splits
        // it. For example, depth 0.4 shifts the world as if the ship moved 0.2 along away, and the
        // object moves 0.2 the other way.
        ShiftWorld(away * (depth * shipShare));
        if (obstacle.pushable)
        {
            obstacle.Shift(-away * (depth * (1f - shipShare)));
        }

        Vector2 towardObject = -away;
        // The ship's velocity minus the object's RelativeVelocity, projected toward the object. A
        // value of 0.05 or less means they are resting or separating, so only the push-out above
        // applies.
        float closingSpeed = Vector2.Dot(WorldVelocity - obstacle.RelativeVelocity, towardObject);
        if (closingSpeed <= 0.05f) { return; }

        // Example: closing speed 2 with bounce 0.6 adds 3.2 units/s away from the object, which
        // outweighs the 2 units/s of approach on the next MoveWorld.
        knockVelocity += away * (closingSpeed * (1f + bounce));
        // With the default 0.5, each hit halves the forward speed.
        speed *= 1f - collisionSlowdown;
        obstacle.Push(towardObject * (closingSpeed * objectPush));

        if (Time.time - lastCollisionEvent > 0.3f)
        {
            lastCollisionEvent = Time.time;
            onCollision?.Invoke();
        }
    }

    private void CheckDeath(float dt)
    {
        // Runs before the deathEnabled check, so both collision modes work even with water death
        // turned off.
        HandleCollision();

        if (!deathEnabled || IsDead)
        {
            // Clearing the timer here stops old underwater time from carrying over when the check
            // resumes.
            underwaterTime = 0f;
            return;
        }

        if (IsDeathColliderUnderwater())
        {
            underwaterTime += dt;
            // With the default 0.1 at 60 fps, the sensor must stay under for about 6 consecutive
            // frames.
            if (underwaterTime >= deathHoldTime)
            {
                Die();
            }
        }
        else
        {
            underwaterTime = 0f;
        }
    }

    public void CloseDoor()
    {
        Debug.Log("ShipController: CloseDoor()", this);
        onCloseDoor?.Invoke();
    }

    private void Awake()
    {
        if (water == null)
        {
            water = FindFirstObjectByType<WaterController>();
        }
    }

    private void OnEnable()
    {
        // The transform's current yaw plus the bow offset; this is also the centre of the
        // ±maxTurnAngle range.
        baseYaw = transform.eulerAngles.y + BowYawOffset;
        headingOffset = 0f;
        yaw = baseYaw;
        pitch = roll = noseUp = 0f;
        speed = rudder = verticalVelocity = 0f;
        knockVelocity = Vector2.zero;
        underwaterTime = 0f;
    }

    private void OnDisable()
    {
        // Cleared so that readers such as ShipParticles stop shifting while the component is
        // disabled.
        IsMovingForward = false;
        WorldVelocity = Vector2.zero;
    }

    private void LateUpdate()
    {
        // Without water the whole update stops, including collisions and death checks.
        if (water == null) { return; }

        float dt = Time.deltaTime;
        // A zero dt, as when time is paused, would move nothing and would leave the death timer
        // unchanged, so the frame is skipped.
        if (dt <= 0f) { return; }

        ReadInput(out float throttle, out float turn, out bool noseUpHeld, out bool stopHeld, out bool stopPressed);
        // Input is read before being zeroed, so liftNoseHasPriority keeps tracking key presses
        // while controls are off.
        if (!controlsEnabled)
        {
            throttle = 0f;
            turn = 0f;
            noseUpHeld = false;
            stopHeld = false;
            stopPressed = false;
        }

        if (controlsEnabled && !IsDead && PressedThisFrame(dieKey))
        {
            Die();
        }

        if (stopPressed)
        {
            CloseDoor();
        }

        // Uses the speed from before this frame's UpdateSpeed.
        IsMovingForward = throttle > 0f && !stopHeld && speed > 0.1f;

        UpdateSpeed(throttle, stopHeld, dt);
        // The heading is updated before MoveWorld, so this frame's displacement already follows
        // the new yaw.
        UpdateHeading(turn, dt);
        MoveWorld(dt);

        Vector3 pos = transform.position;
        // Only the height changes here, since the ship never moves in X or Z; Float needs this
        // frame's yaw and rudder.
        Float(ref pos, noseUpHeld, dt);
        // Yaw turns to the bow heading, then pitch and roll tilt around the bow-aligned axes, then
        // the bow offset is undone so the model's own nose axis ends up along yaw.
        transform.SetPositionAndRotation(pos,
            Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(pitch, 0f, roll) * Quaternion.Euler(0f, -BowYawOffset, 0f));

        // Runs last, after this frame's world shift and new pose.
        CheckDeath(dt);
    }

    private void ReadInput(out float throttle, out float turn, out bool noseUpHeld, out bool stopHeld, out bool stopPressed)
    {
        bool forwardHeld = Held(forwardKey);
        bool liftHeld = Held(liftNoseKey);

        // Если зажаты обе клавиши, действует нажатая позже.
        if (PressedThisFrame(forwardKey)) { liftNoseHasPriority = false; }
        // If both keys go down in the same frame, lift wins because its check comes second.
        if (PressedThisFrame(liftNoseKey)) { liftNoseHasPriority = true; }
        if (forwardHeld && liftHeld)
        {
            if (liftNoseHasPriority) { forwardHeld = false; }
            else { liftHeld = false; }
        }

        throttle = forwardHeld ? 1f : 0f;
        // Holding both turn keys cancels to 0.
        turn = (Held(turnRightKey) ? 1f : 0f) - (Held(turnLeftKey) ? 1f : 0f);
        noseUpHeld = liftHeld;
        stopHeld = Held(stopKey);
        stopPressed = PressedThisFrame(stopKey);
    }

    private static bool Held(Key key)
    {
        return key != Key.None && Keyboard.current != null && Keyboard.current[key].isPressed;
    }

    private static bool PressedThisFrame(Key key)
    {
        return key != Key.None && Keyboard.current != null && Keyboard.current[key].wasPressedThisFrame;
    }

    private void UpdateSpeed(float throttle, bool stopHeld, float dt)
    {
        if (stopHeld)
        {
            // Braking takes precedence over throttle when both are held.
            speed = Mathf.MoveTowards(speed, 0f, brakeForce * dt);
        }
        else if (throttle > 0f)
        {
            speed = Mathf.MoveTowards(speed, maxForwardSpeed, acceleration * dt);
        }
        else
        {
            speed = Mathf.MoveTowards(speed, 0f, waterDrag * dt);
        }
    }

    private void UpdateHeading(float turn, float dt)
    {
        float turnFactor = Mathf.Lerp(turnAtRest, 1f, Mathf.Abs(SpeedNormalized));
        float limit = Mathf.Min(maxTurnAngle, 180f);

        // Упёрлись в предел курса — руль возвращается в ноль.
        bool atLimit = limit < 180f &&
                       ((headingOffset >= limit - 0.01f && turn > 0f) ||
                        (headingOffset <= -limit + 0.01f && turn < 0f));
        // At the limit, with the input pushing further, the rudder eases back to 0 instead of
        // staying hard over, which also removes the turn lean. The 0.01 margin absorbs float error
        // after the clamp.
        rudder = Mathf.MoveTowards(rudder, atLimit ? 0f : turn, rudderResponse * dt);

        // Example: rudder 1, turnSpeed 60, factor 1 and dt 0.02 add 1.2 degrees.
        headingOffset += rudder * turnSpeed * turnFactor * dt;
        if (limit < 180f)
        {
            headingOffset = Mathf.Clamp(headingOffset, -limit, limit);
        }
        else
        {
            // Example: 190 becomes Repeat(370, 360) - 180 = -170.
            headingOffset = Mathf.Repeat(headingOffset + 180f, 360f) - 180f;
        }

        yaw = Mathf.Repeat(baseYaw + headingOffset, 360f);
    }

    private void MoveWorld(float dt)
    {
        float yawRad = yaw * Mathf.Deg2Rad;
        // Yaw 0 gives +Z and yaw 90 gives +X; knockback is added on top in world axes.
        Vector2 velocity = new Vector2(Mathf.Sin(yawRad), Mathf.Cos(yawRad)) * speed + knockVelocity;

        // Decay comes after sampling, so a hit's full knockback is applied in the next frame.
        knockVelocity *= Mathf.Exp(-knockbackDamping * dt);
        if (knockVelocity.sqrMagnitude < 0.0004f)
        {
            knockVelocity = Vector2.zero;
        }

        WorldVelocity = velocity;
        ShiftWorld(velocity * dt);
    }

    private void ShiftWorld(Vector2 delta)
    {
        if (delta == Vector2.zero) { return; }

        DistanceTravelled += delta;

        if (objectsWorld != null)
        {
            // The Vector2's y maps to world Z; objects move opposite to the ship's travel.
            Vector3 shift = new Vector3(-delta.x, 0f, -delta.y);
            for (int i = 0; i < objectsWorld.Length; i++)
            {
                if (objectsWorld[i] != null)
                {
                    objectsWorld[i].position += shift;
                }
            }
        }

        // The water receives the unnegated delta; collision push-outs pass through here too, so
        // they also scroll the water.
        water.AddScroll(delta);
    }

    private void Float(ref Vector3 pos, bool noseUpHeld, float dt)
    {
        float yawRad = yaw * Mathf.Deg2Rad;
        Vector3 forward = new Vector3(Mathf.Sin(yawRad), 0f, Mathf.Cos(yawRad));
        // For a forward of +Z this gives +X, the starboard side in Unity's left-handed axes.
        Vector3 right = new Vector3(forward.z, 0f, -forward.x);
        float halfLength = hullLength * 0.5f;
        float halfWidth = hullWidth * 0.5f;

        // Four samples at half-length and half-width around the ship's own position give both the
        // average height and the slopes.
        float bowHeight = water.GetHeight(pos.x + forward.x * halfLength, pos.z + forward.z * halfLength);
        float sternHeight = water.GetHeight(pos.x - forward.x * halfLength, pos.z - forward.z * halfLength);
        float rightHeight = water.GetHeight(pos.x + right.x * halfWidth, pos.z + right.z * halfWidth);
        float leftHeight = water.GetHeight(pos.x - right.x * halfWidth, pos.z - right.z * halfWidth);

        float targetY = (bowHeight + sternHeight + rightHeight + leftHeight) * 0.25f + floatOffset;
        // The spring update is applied before damping and before the position step. The velocity
        // carries between frames, so the hull can overshoot and bob.
        verticalVelocity += (targetY - pos.y) * buoyancy * dt;
        verticalVelocity *= Mathf.Exp(-bobDamping * dt);
        pos.y += verticalVelocity * dt;

        // Example: a bow 0.5 higher than the stern over length 3 gives about 9.5 degrees, negated
        // so the nose rises.
        float wavePitch = -Mathf.Atan2(bowHeight - sternHeight, hullLength) * Mathf.Rad2Deg * waveTiltAmount;
        // A higher right side gives positive roll, which raises the right side.
        float waveRoll = Mathf.Atan2(rightHeight - leftHeight, hullWidth) * Mathf.Rad2Deg * waveTiltAmount;

        // Eases at three times noseUpAngle per second, so the full lift is reached in about 0.33
        // s.
        noseUp = Mathf.MoveTowards(noseUp, noseUpHeld ? noseUpAngle : 0f, Mathf.Abs(noseUpAngle) * 3f * dt);
        // Example: a full right rudder at full speed with 12 gives -12 roll, lowering the right
        // side into the turn.
        float lean = -rudder * turnLean * Mathf.Abs(SpeedNormalized);

        float targetPitch = Mathf.Clamp(wavePitch - noseUp, -maxTilt, maxTilt);
        float targetRoll = Mathf.Clamp(waveRoll + lean, -maxTilt, maxTilt);
        float blend = 1f - Mathf.Exp(-tiltResponse * dt);
        pitch = Mathf.Lerp(pitch, targetPitch, blend);
        roll = Mathf.Lerp(roll, targetRoll, blend);
    }
}
