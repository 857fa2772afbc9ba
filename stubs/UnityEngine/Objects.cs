// Stand-in for the Unity engine's object model, scenes and frame loop: only what the plugin and the
// game stand-in call. No rendering: objects live in one list, and a frame is a plain method call.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name { get; set; }

        /// <summary>
        /// Keeps a GameObject (or a component's GameObject) active whatever scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
                go.keptAcrossScenes = true;
        }

        public static void Destroy(Object target)
        {
            GameObject go = target as GameObject;
            if (go != null)
            {
                foreach (GameObject child in go.children.ToArray())
                    Destroy(child);
                foreach (Component component in go.components)
                    Live.Remove(component);
                go.parent?.children.Remove(go);
            }
            Live.Remove(target);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly List<GameObject> children = new List<GameObject>();
        internal GameObject parent;
        internal bool keptAcrossScenes;
        private readonly string scene;
        private bool activeSelf = true;

        /// <summary>
        /// The object belongs to the scene that is active when it is made.
        /// </summary>
        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManagement.SceneManager.GetActiveScene().name;
        }

        public bool activeInHierarchy
        {
            get
            {
                if (!activeSelf || !Live.Contains(this))
                    return false;
                if (parent != null)
                    return parent.activeInHierarchy;
                return keptAcrossScenes || scene == SceneManagement.SceneManager.GetActiveScene().name;
            }
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public void SetParent(GameObject newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// Calls the new component's Awake, as Unity does.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            EngineLoop.Call(component, "Awake");
            return component;
        }

        public Component GetComponent(Type type)
        {
            return components.Find(type.IsInstanceOfType);
        }

        public Component[] GetComponents(Type type)
        {
            return components.FindAll(type.IsInstanceOfType).ToArray();
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            if (includeInactive || activeInHierarchy)
            {
                found.AddRange(GetComponents(type));
                foreach (GameObject child in children)
                    found.AddRange(child.GetComponentsInChildren(type, includeInactive));
            }
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public static class Resources
    {
        /// <summary>
        /// Every live object of the type, inactive ones included.
        /// </summary>
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return Object.Live.FindAll(type.IsInstanceOfType).ToArray();
        }
    }

    public static class Application
    {
        /// <summary>
        /// There is no browser here: the URL is printed.
        /// </summary>
        public static void OpenURL(string url)
        {
            Console.WriteLine("Application.OpenURL: " + url);
        }
    }

    public static class Screen
    {
        public static int width
        {
            get { return 1920; }
        }

        public static int height
        {
            get { return 1080; }
        }
    }

    /// <summary>
    /// Stand-in only: the frame loop that a host (the example, a test) drives. One frame runs
    /// Update on every active MonoBehaviour, then one OnGUI pass.
    /// </summary>
    public static class EngineLoop
    {
        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in ActiveBehaviours())
            {
                if (behaviour.gameObject.activeInHierarchy)
                    Call(behaviour, "Update");
            }
            GUI.BeginPass();
            foreach (MonoBehaviour behaviour in ActiveBehaviours())
                Call(behaviour, "OnGUI");
            GUI.EndPass();
        }

        /// <summary>
        /// Drops every object and scene, as a fresh start of the engine.
        /// </summary>
        public static void Reset()
        {
            Object.Live.Clear();
            SceneManagement.SceneManager.LoadScene(string.Empty);
            EventSystems.EventSystem.current = null;
            GUI.Reset();
        }

        /// <summary>
        /// Like Unity, an exception in a message method is logged and the frame goes on.
        /// </summary>
        internal static void Call(Component component, string methodName)
        {
            MethodInfo method = component.GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine("[Error  :     Unity] " + ex.InnerException);
            }
        }

        private static List<MonoBehaviour> ActiveBehaviours()
        {
            var result = new List<MonoBehaviour>();
            foreach (Object live in Object.Live)
            {
                MonoBehaviour behaviour = live as MonoBehaviour;
                if (behaviour != null && behaviour.gameObject.activeInHierarchy)
                    result.Add(behaviour);
            }
            return result;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static string activeScene = string.Empty;

        public static Scene GetActiveScene()
        {
            return new Scene { name = activeScene };
        }

        /// <summary>
        /// Loads at once; objects of the other scenes stay but are inactive until their scene is
        /// loaded again.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            activeScene = sceneName;
        }
    }
}
