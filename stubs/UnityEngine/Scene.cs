/*
 * Stand-in for the Unity engine: the scene as one static world of live components, with the
 * Awake and OnDestroy messages sent by reflection as Unity sends them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        private static readonly List<Component> _live = new List<Component>();

        public string name { get; set; }

        /// <summary>
        /// Takes a component, or every component of a GameObject, out of the scene and sends each
        /// its OnDestroy; anything else, such as a texture, is left to the garbage collector.
        /// </summary>
        public static void Destroy(Object obj) {
            if (obj is GameObject) {
                foreach (Component component in _live.Where(c => c.gameObject == obj).ToArray()) {
                    Destroy(component);
                }
            } else if (obj is Component && _live.Remove((Component)obj)) {
                obj.SendMessage("OnDestroy");
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object {
            return _live.OfType<T>().ToArray();
        }

        internal static void Add(Component component) {
            _live.Add(component);
            component.SendMessage("Awake");
        }

        private void SendMessage(string message) {
            for (Type type = GetType(); type != null; type = type.BaseType) {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) {
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public class GameObject : Object {
        private bool _active = true;

        public GameObject(string name) {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
        }

        public string tag { get; set; } = "Untagged";

        public Transform transform { get; private set; }

        public bool activeInHierarchy {
            get { return _active; }
        }

        public void SetActive(bool value) {
            _active = value;
        }

        public T AddComponent<T>() where T : Component, new() {
            T component = new T();
            component.gameObject = this;
            Add(component);
            return component;
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }

        public Transform transform {
            get { return gameObject.transform; }
        }
    }

    public class Transform : Component {
        public Quaternion rotation { get; set; } = Quaternion.identity;
    }

    public class Behaviour : Component {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour {
        private static readonly List<IEnumerator> _coroutines = new List<IEnumerator>();

        /// <summary>
        /// Runs the coroutine to its first yield before it returns, as Unity does.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) {
            if (routine.MoveNext()) {
                _coroutines.Add(routine);
            }
        }

        /// <summary>
        /// Runs one frame of the host: resumes each coroutine whose yielded AsyncOperation is done;
        /// any other yield, null among them, waits one frame.
        /// </summary>
        public static void RunFrame() {
            foreach (IEnumerator routine in _coroutines.ToArray()) {
                AsyncOperation operation = routine.Current as AsyncOperation;
                if ((operation == null || operation.isDone) && !routine.MoveNext()) {
                    _coroutines.Remove(routine);
                }
            }
        }
    }

    public abstract class AsyncOperation {
        public abstract bool isDone { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute {
        public AddComponentMenu(string menuName) {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute {
        public RequireComponent(Type requiredComponent) {
        }
    }
}
