// Stand-in for the Unity engine: a plain object model that lets the plug-in run outside the game.
// Nothing is rendered; the host delivers the engine's messages, time, key presses and reads what
// GUI.Label drew.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// Removes a component at once rather than at the end of the frame, calling its OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            var component = (Component)obj;
            component.gameObject.Remove(component);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            _components.Add(component);
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var component in _components)
                if (component is T found)
                    return found;
            return null;
        }

        /// <summary>
        /// Calls the named method, public or not, on every component that has one.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in _components.ToArray())
                Call(component, methodName);
        }

        internal void Remove(Component component)
        {
            Call(component, "OnDestroy");
            _components.Remove(component);
        }

        private static void Call(Component component, string methodName)
        {
            var method = component.GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(component, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public enum KeyCode
    {
        None = 0,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        /// <summary>
        /// The key the host presses for the current frame; None between key frames.
        /// </summary>
        public static KeyCode pressed = KeyCode.None;

        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && key == pressed;
    }

    /// <summary>
    /// Both clocks stand still until the host advances them.
    /// </summary>
    public static class Time
    {
        public static float time;
        public static float realtimeSinceStartup;
    }

    public static class Screen
    {
        public static int width = 1920;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public enum FontStyle { Normal, Bold }

    public enum TextAnchor { UpperLeft }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();

        /// <summary>
        /// Every label drawn, in order; the host empties it before each OnGUI.
        /// </summary>
        public static readonly List<(Rect position, string text)> drawn = new List<(Rect position, string text)>();

        public static void Label(Rect position, string text, GUIStyle style) => drawn.Add((position, text));
    }
}
