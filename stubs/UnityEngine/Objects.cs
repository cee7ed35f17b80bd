// Stand-in for the game engine (UnityEngine): objects, components, transforms, cameras, bodies and
// box colliders, written from the mod's calls. It renders nothing and has no scenes or audio.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; } = string.Empty;

        /// <summary>Takes effect at the end of the frame; from then on the object equals null.</summary>
        public static void Destroy(Object target)
        {
            if (target != null) PlayerLoop.pendingDestroy.Add(target);
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        /// <summary>Physics casts only see colliders whose layer is in their mask.</summary>
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            PlayerLoop.objects.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and runs its Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs here even when the object is inactive, unlike Unity, which waits until
            // the object first becomes active before calling Awake.
            if (component is MonoBehaviour behaviour) PlayerLoop.Register(behaviour);
            return component;
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            // Only this object's own components are destroyed, and objects parented to it live on,
            // unlike Unity, which destroys the whole child hierarchy.
            foreach (var component in components.ToArray()) component.DestroyNow();
            PlayerLoop.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        internal override void DestroyNow()
        {
            base.DestroyNow();
            gameObject.components.Remove(this);
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;
        public int order { get; }
    }

    /// <summary>Position and rotation relative to an optional parent; scale is not modelled.</summary>
    public sealed class Transform : Component
    {
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 oldPosition = position;
            Quaternion oldRotation = rotation;
            parent = newParent;
            if (worldPositionStays) SetPositionAndRotation(oldPosition, oldRotation);
        }
    }

    public sealed class Camera : Component
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 position
        {
            get => transform.position;
            // The transform moves at once, unlike Unity, where setting Rigidbody.position updates
            // the transform only after the next physics step.
            set => transform.position = value;
        }
    }

    public abstract class Collider : Component
    {
        public abstract Bounds bounds { get; }
    }

    /// <summary>A world axis-aligned box centred on the transform's position plus center.</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
        /// <summary>
        /// Transform rotation is ignored, so the box stays axis-aligned and unrotated, while
        /// Unity's bounds enclose the rotated box.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position + center, size);
    }
}
