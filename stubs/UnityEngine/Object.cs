/*
 * Stand-in for the Unity engine's object model, not the engine: objects, game objects, components
 * and the script attributes. Destroy acts at once, and a destroyed object compares equal to null.
 * AddComponent adds the components named by RequireComponent, gives null fields of serializable
 * classes an instance as the engine's serializer does, and calls Awake on an active game object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        bool m_Destroyed;

        public string name { get; set; }

        public static T Instantiate<T>(T original) where T : Object
        {
            // MemberwiseClone shares every reference-type field, lists included, with the
            // original. Unity's Instantiate gives the clone its own copies of serialized lists.
            var clone = (T) original.MemberwiseClone();
            clone.name = original.name + "(Clone)";
            return clone;
        }

        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (obj == null)
                return;
            obj.m_Destroyed = true;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        static bool IsGone(Object obj) => ReferenceEquals(obj, null) || obj.m_Destroyed;

        public static bool operator ==(Object x, Object y) => ReferenceEquals(x, y) || IsGone(x) && IsGone(y);

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => this == other as Object;

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This only constructs the object. Unity's CreateInstance also calls Awake and OnEnable on
        /// it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal override void OnDestroyed() => gameObject.m_Components.Remove(this);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        bool m_Awoken;

        internal void WakeUp()
        {
            if (m_Awoken)
                return;
            m_Awoken = true;
            Call("Awake");
        }

        /// <summary>Calls the script's message method of that name, public or not, if it has one.</summary>
        internal void Call(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            if (m_Awoken)
                Call("OnDestroy");
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public bool activeSelf { get; private set; } = true;

        public T AddComponent<T>() where T : Component => (T) AddComponent(typeof(T));

        Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!m_Components.Any(required.type.IsInstanceOfType))
                    AddComponent(required.type);

            var component = (Component) Activator.CreateInstance(type);
            component.gameObject = this;
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if ((field.IsPublic || field.IsDefined(typeof(SerializeField))) && field.FieldType.IsDefined(typeof(SerializableAttribute), false)
                    && field.FieldType.GetConstructor(Type.EmptyTypes) != null && !typeof(Object).IsAssignableFrom(field.FieldType)
                    && field.GetValue(component) == null)
                    field.SetValue(component, Activator.CreateInstance(field.FieldType));

            m_Components.Add(component);
            if (activeSelf)
                (component as MonoBehaviour)?.WakeUp();
            return component;
        }

        public T GetComponent<T>() => m_Components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Activating only calls Awake, never OnEnable, and deactivating calls nothing. Unity calls
        /// OnEnable and OnDisable on the scripts.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value)
                foreach (var behaviour in m_Components.OfType<MonoBehaviour>().ToList())
                    behaviour.WakeUp();
        }

        internal override void OnDestroyed()
        {
            foreach (var component in m_Components.ToList())
                DestroyImmediate(component);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public readonly string header;

        public HeaderAttribute(string header)
        {
            this.header = header;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type type;

        public RequireComponent(Type type)
        {
            this.type = type;
        }
    }
}
