// Not part of Unity: the stand-in engine's frame loop and input, driven by the host program.
// A frame calls Start once on new MonoBehaviours, then Update, then LateUpdate, then OnGUI once
// for each queued input event and once for Repaint.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class StandInLoop
    {
        public const float FrameSeconds = 0.1f;

        /// <summary>What the last Repaint drew: each control and each named texture.</summary>
        public static readonly List<DrawnControl> Drawn = new List<DrawnControl>();

        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> NotStarted = new List<MonoBehaviour>();
        private static readonly List<Event> Queued = new List<Event>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static Vector2 _mouse = new Vector2(-1f, -1f);

        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour b)) return;
            Behaviours.Add(b);
            NotStarted.Add(b);
            Send(b, "Awake");
        }

        // Calls a message method (private or public, declared anywhere up the hierarchy); an
        // exception is logged and the frame goes on, as in Unity.
        internal static void Send(object target, string message)
        {
            Type type = target.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException ex) { Console.WriteLine("Exception in " + type.Name + "." + message + ": " + ex.InnerException); }
        }

        private static List<MonoBehaviour> Running()
        {
            Behaviours.RemoveAll(b => b.destroyed);
            return Behaviours.Where(b => b.gameObject.activeInHierarchy).ToList();
        }

        public static void Frame()
        {
            Time.unscaledTime += FrameSeconds;
            while (NotStarted.Count > 0)
            {
                MonoBehaviour b = NotStarted[0];
                NotStarted.RemoveAt(0);
                if (!b.destroyed) Send(b, "Start");
            }
            foreach (MonoBehaviour b in Running()) Send(b, "Update");
            foreach (MonoBehaviour b in Running()) Send(b, "LateUpdate");

            Queued.Add(new Event { type = EventType.Repaint, screenMouse = _mouse });
            Drawn.Clear();
            foreach (Event e in Queued)
            {
                foreach (MonoBehaviour b in Running())
                {
                    Event.current = e;
                    GUI.Begin();
                    Send(b, "OnGUI");
                }
            }
            Queued.Clear();
            Input.Down.Clear();
            Input.Held.Clear();
        }

        // Unloads the scene: every object not kept with DontDestroyOnLoad is destroyed.
        public static void NewScene()
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().Where(g => !g.keep && g.transform.parent == null).ToList())
                Object.Destroy(go);
            GUI.SetNextControlName(null);
            GUI.Focus("");
        }

        /// <summary>Presses a key for the next frame: Input sees it (held, or down and held)
        /// and an IMGUI KeyDown with the character is queued.</summary>
        public static void PressKey(KeyCode key, char character = '\0', bool alt = false, bool hold = false)
        {
            if (alt) Input.Held.Add(KeyCode.LeftAlt);
            Input.Held.Add(key);
            if (hold) return;
            Input.Down.Add(key);
            Queued.Add(new Event { type = EventType.KeyDown, keyCode = key, character = character, screenMouse = _mouse });
        }

        private static void Mouse(EventType type, Vector2 at, Vector2 delta = default)
        {
            _mouse = at;
            Queued.Add(new Event { type = type, screenMouse = at, delta = delta });
        }

        public static void Click(Vector2 at)
        {
            Mouse(EventType.MouseDown, at);
            Mouse(EventType.MouseUp, at);
        }

        public static void Drag(Vector2 from, Vector2 to)
        {
            Mouse(EventType.MouseDown, from);
            Mouse(EventType.MouseDrag, to, to - from);
            Mouse(EventType.MouseUp, to);
        }

        /// <summary>Rolls the wheel: up (away from the user) for positive steps.</summary>
        public static void Wheel(Vector2 at, int steps)
        {
            for (int i = 0; i < Math.Abs(steps); i++) Mouse(EventType.ScrollWheel, at, new Vector2(0f, steps > 0 ? -3f : 3f));
        }
    }

    /// <summary>One control or named texture drawn during a Repaint, in screen coordinates.</summary>
    public sealed class DrawnControl
    {
        public string Kind, Text;
        public Rect Rect;
        public bool Enabled;
        public Font Font;
    }
}
