// Stand-in for the Unity engine's GameObject and Component: not Unity, just what this project's code calls.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component
    {
        public GameObject gameObject;
    }

    public class GameObject
    {
        private static readonly Dictionary<string, GameObject> scene = new Dictionary<string, GameObject>();
        private readonly List<Component> components = new List<Component>();
        public string name;

        public GameObject(string name)
        {
            this.name = name;
            lock (scene)
            {
                // A later GameObject with the same name replaces an earlier one here, so Find
                // returns only the newest of them.
                scene[name] = this;
            }
        }

        public static GameObject Find(string name)
        {
            lock (scene)
            {
                GameObject found;
                scene.TryGetValue(name, out found);
                return found;
            }
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components)
            {
                if (component is T) return (T)component;
            }
            return null;
        }

        // Calls the named method, private ones too, on each component that has it, as Unity calls Start and Update.
        public void SendMessage(string methodName)
        {
            foreach (Component component in components.ToArray())
            {
                MethodInfo method = component.GetType().GetMethod(methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new System.Type[0], null);
                // A message that no component takes is skipped silently in this stub, where Unity
                // by default logs a no-receiver error.
                if (method != null) method.Invoke(component, null);
            }
        }
    }
}
