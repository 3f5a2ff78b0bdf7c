// Stand-in for the Unity engine, which is not served here: objects in a hierarchy, components made as
// IL2CPP makes them, and a frame loop that calls OnEnable and Update by name as the engine does.
using System.Reflection;
using Il2CppInterop.Runtime.Injection;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave }

    public enum KeyCode { None, Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9 }

    public record struct Vector3(float x, float y, float z);

    public class Object
    {
        public HideFlags hideFlags { get; set; }

        /// <summary>The stand-in loads no scenes, so every object lives on already.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform(this);
            All.Add(this);
        }

        public string name { get; set; }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        /// <summary>An active object of that name, or null.</summary>
        public static GameObject Find(string name) => All.FirstOrDefault(o => o.activeSelf && o.name == name);

        public T AddComponent<T>() where T : Component
        {
            if (typeof(T).Assembly != typeof(GameObject).Assembly && !ClassInjector.Registered.Contains(typeof(T)))
            {
                throw new InvalidOperationException(typeof(T) + " is not registered in IL2CPP.");
            }

            T component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            component.gameObject = this;
            components.Add(component);
            if (activeSelf)
            {
                Engine.Call(component, "OnEnable");
            }

            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            bool enabling = value && !activeSelf;
            activeSelf = value;
            if (enabling)
            {
                components.ForEach(component => Engine.Call(component, "OnEnable"));
            }
        }
    }

    public class Component : Object
    {
        public Component(IntPtr ptr)
        {
        }

        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour(IntPtr ptr) : Component(ptr);

    public class Transform : Component
    {
        private readonly List<Transform> children = new();

        internal Transform(GameObject gameObject) : base(IntPtr.Zero) => this.gameObject = gameObject;

        public int childCount => children.Count;

        public Vector3 localPosition { get; set; }

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform parent) => parent.children.Add(this);
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }

        public static float deltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static KeyCode[] keysDown = [];

        /// <summary>True in the frame that the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    /// <summary>Stand-in only: the host's frame loop.</summary>
    public static class Engine
    {
        /// <summary>Counts the frame, sets its time and keys, and calls Update on every active behaviour.</summary>
        public static void RunFrame(float deltaTime, params KeyCode[] keysDown)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Input.keysDown = keysDown;
            foreach (Component component in GameObject.All.Where(o => o.activeSelf).SelectMany(o => o.components).ToList())
            {
                Call(component, "Update");
            }
        }

        internal static void Call(Component component, string method) =>
            component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
    }
}
