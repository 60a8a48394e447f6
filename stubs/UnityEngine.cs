// Stand-in for the Unity engine (UnityEngine with .Audio, .SceneManagement and .UI, and TextMesh Pro): only the
// members that the plugins and the example call, enough to run them. It is not the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // as in Unity, == also counts a destroyed object as null
    public class Object
    {
        internal bool destroying, destroyed;

        public string name { get; set; }

        private static bool Alive(Object obj) { return (object)obj != null && !obj.destroyed; }
        public static bool operator ==(Object a, Object b) { return Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true; }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        // Destroys at once, where Unity waits for the end of the frame; OnDisable and OnDestroy still see it alive.
        public static void Destroy(Object obj) { if (Alive(obj) && !obj.destroying) obj.DestroyNow(); }

        internal virtual void DestroyNow() { destroyed = true; }
    }
#pragma warning restore CS0660, CS0661

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; transform = new Transform { gameObject = this }; }

        public Transform transform { get; }
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here; Unity throws when a tag is set that is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; }
        public SceneManagement.Scene scene { get; internal set; }

        /// <summary>
        /// Only Awake is sent here; for an active, enabled behaviour Unity also sends OnEnable at
        /// once, and Start before its first Update.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        /// <summary>
        /// The Transform is not in the component list, so GetComponent&lt;Transform&gt;() gives
        /// null here, unlike Unity, which returns the object's transform.
        /// </summary>
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        internal IEnumerable<GameObject> SelfAndChildren() { return new[] { this }.Concat(transform.children.SelectMany(child => child.gameObject.SelfAndChildren())); }

        // Calls the method on every behaviour of this object and its children, as the player loop does each frame.
        public void BroadcastMessage(string methodName)
        {
            // A method that no behaviour has is skipped silently here; Unity's default
            // RequireReceiver option logs an error.
            foreach (var behaviour in SelfAndChildren().SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList()) behaviour.Send(methodName);
        }

        internal void Remove(Component component) { components.Remove(component); }

        internal override void DestroyNow()
        {
            var objects = SelfAndChildren().ToList();
            var parts = objects.Concat<Object>(objects.SelectMany(o => o.components)).ToList();
            var behaviours = parts.OfType<MonoBehaviour>().ToList();
            parts.ForEach(part => part.destroying = true);
            behaviours.ForEach(b => b.Send("OnDisable"));
            behaviours.ForEach(b => b.Send("OnDestroy"));
            transform.SetParent(null, false);
            parts.ForEach(part => part.destroyed = true);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        /// <summary>
        /// Only the first matching component of each object is collected here; Unity returns every
        /// matching component.
        /// </summary>
        public T[] GetComponentsInChildren<T>() { return gameObject.SelfAndChildren().Select(o => o.GetComponent<T>()).Where(c => c != null).ToArray(); }

        internal override void DestroyNow()
        {
            destroying = true;
            (this as MonoBehaviour)?.Send("OnDisable");
            (this as MonoBehaviour)?.Send("OnDestroy");
            gameObject.Remove(this);
            destroyed = true;
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (newParent != null) newParent.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this only stores the flag; Unity sends OnDisable or OnEnable to a MonoBehaviour
        /// on an active object when it changes.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal void Send(string message)
        {
            if (this == null) return;
            var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null) method.Invoke(this, null);
        }
    }

    public class ScriptableObject : Object { }
    public class Collider : Component { }
    public sealed class Animator : Behaviour { }
    public sealed class AudioClip : Object { }
    public sealed class AnimationCurve { }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff }

    public sealed class AudioSource : Behaviour
    {
        private AnimationCurve customRolloff;

        public bool playOnAwake { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float spatialBlend { get; set; }
        public bool spatialize { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public int priority { get; set; } = 128;
        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { customRolloff = curve; }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) { return customRolloff; }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle { get; internal set; }
    }

    public static class SceneManager
    {
        private static int lastHandle;

        public static event Action<Scene> sceneUnloaded;

        public static Scene CreateScene(string sceneName) { return new Scene { handle = ++lastHandle }; }
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { go.scene = scene; }

        // Raises sceneUnloaded at once; the scene's objects are left to the caller.
        public static void UnloadSceneAsync(Scene scene) { sceneUnloaded?.Invoke(scene); }
    }
}

namespace UnityEngine.UI
{
    public sealed class Image : Behaviour { }
}

namespace TMPro
{
    public sealed class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text { get; set; }
    }
}
