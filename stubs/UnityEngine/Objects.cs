// Stand-in for UnityEngine's objects, components, transforms, time and capture: only the members the plug-in and
// the other stand-ins call. Not Unity's code; Stubs.Engine runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Stubs;

namespace UnityEngine
{
    /// <summary>
    /// HideAndDontSave is kept only as a value; nothing in this stub reads hideFlags.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        static int s_lastId;
        readonly int m_id = ++s_lastId;
        internal bool m_destroyed;
        string m_name;

        public virtual string name { get => m_name; set => m_name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;

        // Takes effect at the end of the frame.
        public static void Destroy(Object o) => Engine.DestroyLater(o);

        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_keepOnLoad = true;
        }

        static bool Alive(Object o) => o is not null && !o.m_destroyed;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_keepOnLoad;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
            Engine.Created(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes, unlike Unity, where SetActive also runs OnEnable or OnDisable on
        /// the object's behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Awake runs at once.
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            Engine.Added(c);
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(string type) => m_components.FirstOrDefault(c => c.GetType().Name == type);
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            (includeInactive || activeInHierarchy ? GetComponents<T>() : new T[0])
                .Concat(transform.m_children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs to the first yield at once.
        public void StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public class Transform : Component
    {
        Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent
        {
            get => m_parent;
            set
            {
                m_parent?.m_children.Remove(this);
                m_parent = value;
                // The local position and rotation are kept, so the world position moves with the
                // new parent, unlike Unity, where assigning parent keeps the world position.
                value?.m_children.Add(this);
            }
        }

        public Transform root => m_parent == null ? this : m_parent.root;

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.position + m_parent.rotation * localPosition;
            set => localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
    }

    // Simulated: every frame advances each of them by Engine.Step.
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime => Engine.Step;
        public static float unscaledDeltaTime => Engine.Step;
        public static float realtimeSinceStartup => time;
    }

    public sealed class WaitForEndOfFrame { }

    public class CharacterController : Component
    {
        public float radius { get; set; } = 0.4f;
    }

    /// <summary>
    /// This is a plain class whose alpha starts at 0, unlike Unity, where CanvasGroup is a
    /// component and alpha starts at 1.
    /// </summary>
    public class CanvasGroup
    {
        public float alpha { get; set; }
    }

    // A renderer is not rebuilt: a captured screen is blank.
    public class Texture2D : Object
    {
        public int width { get; }
        public int height { get; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        public byte[] EncodeToJPG(int quality)
        {
            using var stream = new System.IO.MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(new byte[width * height * 3], width, height,
                StbImageWriteSharp.ColorComponents.RedGreenBlue, stream, quality);
            return stream.ToArray();
        }
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// The size is always 320 by 180, unlike Unity, where the texture takes the size of the
        /// screen.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(320, 180);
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
        internal static Scene s_active;
        public static Scene GetActiveScene() => s_active;
    }
}
