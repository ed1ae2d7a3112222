// Stand-in for the Unity engine: objects, GameObjects, components and behaviours.
// Only what the game's scripts use; no rendering, no physics.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        public static void Destroy(Object obj) => EngineLoop.Destroy(obj);

        /// <summary>
        /// Also finds components on inactive GameObjects, unlike Unity's default, which skips
        /// inactive objects.
        /// </summary>
        public static T FindFirstObjectByType<T>() where T : Object => EngineLoop.FindFirst<T>();

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            EngineLoop.Register(this);
        }

        public Transform transform { get; private set; }

        public bool activeSelf => active;

        /// <summary>
        /// Only sets the flag; Unity would also call OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public static GameObject Find(string name) => EngineLoop.FindGameObject(name);

        // Awake runs inside AddComponent, as in Unity.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            if (component is Transform replacement)
            {
                // A RectTransform takes the place of the Transform and keeps its parent and children.
                components.Remove(transform);
                replacement.TakeHierarchyOf(transform);
                transform = replacement;
            }
            Attach(component);
            // Awake runs even on an inactive GameObject here, while Unity waits until the object
            // is activated.
            if (component is MonoBehaviour behaviour) EngineLoop.Awaken(behaviour);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in components)
                if (c is T match && !c.destroyed) return match;
            return null;
        }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.stopped = true;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool stopped;
        internal int resumeFrame;
        internal float resumeTime;
    }

    public sealed class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time) => waitTime = time;

        public float waitTime { get; set; }
    }
}
