// Часть заглушки движка Unity (stand-in for the Unity engine): коллайдеры и их габариты.
namespace UnityEngine
{
    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        /// <summary>
        /// Bounds here are computed from the transform whether or not the collider is enabled,
        /// whereas Unity gives an empty box for a disabled collider or an inactive object.
        /// </summary>
        public abstract Bounds bounds { get; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds => transform.WorldBounds(center, size * 0.5f);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        public override Bounds bounds
        {
            get
            {
                var s = transform.lossyScale;
                var r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
            }
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;

        // Капсула вдоль локальной оси Y.
        public override Bounds bounds => transform.WorldBounds(center, new Vector3(radius, Mathf.Max(radius, height * 0.5f), radius));
    }

    public static class Physics
    {
        // Трансформы и коллайдеры здесь не расходятся: синхронизировать нечего.
        public static void SyncTransforms()
        {
        }
    }
}
