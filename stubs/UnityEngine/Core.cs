// Stand-in for the game engine's core (no engine can be had here): objects, components, the
// transform tree, coroutines and the frame loop, with only the members the kit and the host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        internal bool destroyed;

        public string name { get; set; }

        // A destroyed object counts as null, as the engine's objects do.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull == bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Takes effect at once without OnDestroy; the engine destroys at the end of the frame and
        /// calls OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                gameObject.DestroyTree();
            }
            else if (obj is Component component && (object)component.gameObject != null)
            {
                component.gameObject.components.Remove(component);
                component.destroyed = true;
            }
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            // Only GameObjects clone here, their components fresh with default fields; the engine
            // clones any object with its serialized values.
            return (original as GameObject).Clone(null) as T;
        }

        /// <summary>
        /// Does nothing here, where there are no scene loads; the engine keeps the object across
        /// them.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal readonly List<GameObject> children = new List<GameObject>();
        internal GameObject parent;

        public int layer;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
            AddComponent<Transform>();
        }

        public Transform transform
        {
            get { return GetComponent<Transform>(); }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        // Adding a RectTransform replaces the Transform; Awake and OnEnable run at once.
        internal Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            if (component is RectTransform)
            {
                components.RemoveAll(c => c.GetType() == typeof(Transform));
            }
            component.gameObject = this;
            components.Add(component);
            // Start and Update are never called here, unlike the engine, which calls Start before
            // the first frame and Update every frame.
            component.Call("Awake");
            component.Call("OnEnable");
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>()
        {
            T found = GetComponent<T>();
            for (int i = 0; found == null && i < children.Count; i++)
            {
                found = children[i].GetComponentInChildren<T>();
            }
            return found;
        }

        public static GameObject Find(string name)
        {
            return live.FirstOrDefault(g => g.name == name);
        }

        /// <summary>
        /// A message no component answers is dropped silently; the engine's default SendMessage
        /// logs an error then.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (Component component in components.ToList())
            {
                component.Call(methodName);
            }
        }

        internal void DestroyTree()
        {
            foreach (GameObject child in children.ToList())
            {
                child.DestroyTree();
            }
            if ((object)parent != null)
            {
                parent.children.Remove(this);
            }
            foreach (Component component in components)
            {
                component.destroyed = true;
            }
            destroyed = true;
            live.Remove(this);
        }

        internal GameObject Clone(GameObject newParent)
        {
            GameObject copy = new GameObject(newParent == null ? name + "(Clone)" : name);
            foreach (Component component in components.Where(c => c.GetType() != typeof(Transform)))
            {
                copy.AddComponent(component.GetType());
            }
            if (newParent != null)
            {
                copy.transform.SetParent(newParent.transform, false);
            }
            foreach (GameObject child in children)
            {
                child.Clone(copy);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        internal void Call(string methodName)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, AnyInstance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public class Transform : Component
    {
        /// <summary>
        /// Two plain fields: setting one never moves the other, while in the engine position
        /// follows localPosition and the parents.
        /// </summary>
        public Vector3 position;
        public Vector3 localPosition;

        public int childCount
        {
            get { return gameObject.children.Count; }
        }

        public Transform GetChild(int index)
        {
            return gameObject.children[index].transform;
        }

        /// <summary>
        /// worldPositionStays is ignored; in the engine true keeps the world position by changing
        /// the local one.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if ((object)gameObject.parent != null)
            {
                gameObject.parent.children.Remove(gameObject);
            }
            gameObject.parent = parent == null ? null : parent.gameObject;
            if (parent != null)
            {
                parent.gameObject.children.Add(gameObject);
            }
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 sizeDelta;

        public Rect rect
        {
            // Built from sizeDelta alone with the pivot at the centre; in the engine the size also
            // includes the span between the anchors.
            get { return new Rect(-sizeDelta.x / 2, -sizeDelta.y / 2, sizeDelta.x, sizeDelta.y); }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal)
            {
                sizeDelta.x = size;
            }
            else
            {
                sizeDelta.y = size;
            }
        }
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return EngineLoop.Start(this, routine);
        }

        public Coroutine StartCoroutine(string methodName)
        {
            return StartCoroutine((IEnumerator)GetType().GetMethod(methodName, AnyInstance).Invoke(this, null));
        }
    }

    public sealed class Coroutine
    {
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone
        {
            get { return true; }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// The required type is not added here; the engine adds it along with the component.
        /// </summary>
        public RequireComponent(Type requiredComponent)
        {
        }
    }

    /// <summary>
    /// The frame loop: the host calls RunFrame in a loop. A frame delivers screen size changes to
    /// root canvases, advances playing videos and resumes coroutines whose wait is over.
    /// </summary>
    public static class EngineLoop
    {
        private class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator body;
            public double resumeAt;
        }

        private static readonly List<Routine> routines = new List<Routine>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator body)
        {
            Routine routine = new Routine { owner = owner, body = body };
            if (Step(routine))
            {
                routines.Add(routine);
            }
            return new Coroutine();
        }

        // Runs to the next yield; an exception is logged and ends the coroutine, as in the engine.
        private static bool Step(Routine routine)
        {
            try
            {
                if (!routine.body.MoveNext())
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
                return false;
            }
            if (routine.body.Current is WaitForSeconds wait)
            {
                routine.resumeAt = clock.Elapsed.TotalSeconds + wait.seconds;
            }
            return true;
        }

        public static void RunFrame()
        {
            if (Screen.changed)
            {
                Screen.changed = false;
                foreach (GameObject root in GameObject.live.Where(g => (object)g.parent == null && g.GetComponent<Canvas>() != null).ToList())
                {
                    root.GetComponent<Canvas>().FollowScreen();
                    root.SendMessage("OnRectTransformDimensionsChange");
                }
            }
            foreach (Video.VideoPlayer player in GameObject.live.SelectMany(g => g.components.OfType<Video.VideoPlayer>()).ToList())
            {
                player.Tick();
            }
            foreach (Routine routine in routines.ToList())
            {
                object wait = routine.body.Current;
                // Any other yield, a Coroutine included, resumes on the next frame; the engine
                // waits for a yielded Coroutine to finish.
                bool over = wait is WaitForSeconds ? clock.Elapsed.TotalSeconds >= routine.resumeAt
                    : !(wait is AsyncOperation operation) || operation.isDone;
                if (routine.owner == null || (over && !Step(routine)))
                {
                    routines.Remove(routine);
                }
            }
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Reads a prefab from Resources/{path}.txt beside the engine: one line an object, "Name:"
        /// then its component types; an indented line is a child of the first; # starts a comment.
        /// </summary>
        public static Object Load(string path)
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".txt");
            if (!File.Exists(file))
            {
                return null;
            }
            GameObject root = null;
            foreach (string line in File.ReadAllLines(file).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
            {
                string[] parts = line.Trim().Split(' ');
                GameObject gameObject = new GameObject(parts[0].TrimEnd(':'));
                foreach (string typeName in parts.Skip(1))
                {
                    gameObject.AddComponent(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).First(t => t != null));
                }
                if (root == null)
                {
                    root = gameObject;
                }
                else
                {
                    gameObject.transform.SetParent(root.transform, false);
                }
                // An asset is not part of the scene.
                GameObject.live.Remove(gameObject);
            }
            return root;
        }
    }
}
