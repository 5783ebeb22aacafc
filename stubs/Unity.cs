/*
 * Stand-in for the Unity engine, which can't be had here: a plain replacement holding only the
 * members that the plugin, the other stand-ins and the example call. GameObject keeps its
 * components in a list, AddComponent calls Awake as Unity does, and SendMessage calls a method by
 * name on every component, which is how the example drives its frames. InputAction doubles as the
 * stand-in keyboard: a run presses, releases or sets it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 up => new Vector2(0f, 1f);
        public static Vector2 right => new Vector2(1f, 0f);
        public float sqrMagnitude => x * x + y * y;

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    /// <summary>
    /// Frame counter; the example's frame loop advances it.
    /// </summary>
    public static class Time
    {
        public static int frameCount { get; set; }
    }

    public class Object
    {
        /// <summary>
        /// Destroying a GameObject calls OnDestroy on its components; destroying a component, on it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is Component component) GameObject.Call(component, "OnDestroy");
            else (obj as GameObject)?.SendMessage("OnDestroy");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform
    {
        public Vector3 position;
    }

    public sealed class GameObject : Object
    {
        public GameObject(string name) { this.name = name; }

        public string name { get; }
        public Transform transform { get; } = new Transform();
        internal List<Component> Components { get; } = new List<Component>();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            Components.Add(component);
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var component in Components)
                if (component is T found) return found;
            return null;
        }

        /// <summary>
        /// Calls the named method, private ones too, on every component that has it. As in Unity, an
        /// exception is logged and the other components still get the call.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in Components.ToArray())
            {
                try { Call(component, methodName); }
                catch (TargetInvocationException e) { Console.WriteLine($"[Unity] {e.InnerException}"); }
            }
        }

        internal static void Call(Component component, string methodName)
        {
            for (var type = component.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                method.Invoke(component, null);
                return;
            }
        }
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// One input action, and the stand-in keyboard key behind it.
    /// </summary>
    public class InputAction
    {
        private bool _pressed;
        private int _pressedFrame = -1;
        private object _value;

        public bool IsPressed() => _pressed;
        public bool WasPressedThisFrame() => _pressed && _pressedFrame == Time.frameCount;
        public T ReadValue<T>() where T : struct => _value is T value ? value : default;

        public void Press()
        {
            if (!_pressed) _pressedFrame = Time.frameCount;
            _pressed = true;
        }

        public void Release() { _pressed = false; }
        public void SetValue(object value) { _value = value; }
    }
}

namespace Unity.Mathematics
{
    public struct float2
    {
        public float x, y;

        public float2(float x, float y) { this.x = x; this.y = y; }
    }
}

namespace TMPro
{
    public class TMP_Text
    {
        public string text { get; set; }
    }
}
