// A plain stand-in for the Unity engine: objects with components, a frame's coroutines and
// vectors, only as far as the plug-in and the game's stand-in call them. No rendering, no physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>Copies the object with each of its components, which then wake up.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.transform.position = position;
            foreach (var component in original.m_components)
            {
                if (component is Transform)
                    continue;
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.m_components.Add(clone);
            }
            copy.SendMessage("Awake");
            return copy;
        }

        /// <summary>Tells the object's components that it is gone.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
                gameObject.SendMessage("OnDestroy");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : Component => gameObject.GetComponentInChildren<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public class MonoBehaviour : Component
    {
        static readonly List<IEnumerator> Running = new List<IEnumerator>();

        /// <summary>Runs the routine up to its first yield; each frame moves it on.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
                Running.Add(routine);
        }

        /// <summary>The frame's step of every running coroutine.</summary>
        public static void StepCoroutines()
        {
            foreach (var routine in Running.ToArray())
                if (!routine.MoveNext())
                    Running.Remove(routine);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            m_components.Add(new Transform { gameObject = this });
        }

        public Transform transform => (Transform)m_components[0];

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            m_components.Add(component);
            Invoke(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var component in m_components)
                if (component is T found)
                    return found;
            return null;
        }

        /// <summary>The stand-in's objects have no children, so this looks at the object itself.</summary>
        public T GetComponentInChildren<T>() where T : Component => GetComponent<T>();

        /// <summary>Calls the method of that name, public or not, on every component that has one.</summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in m_components.ToArray())
                Invoke(component, methodName);
        }

        static void Invoke(Component component, string methodName)
        {
            component.GetType()
                .GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(component, null);
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));

        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    public static class Random
    {
        static readonly System.Random Source = new System.Random();

        /// <summary>A number from 0 to 1.</summary>
        public static float value => (float)Source.NextDouble();
    }

    public enum KeyCode
    {
        None,
        P,
    }
}
