// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): objects, game objects and
// components with their Awake/OnEnable/Start/Update/LateUpdate/OnDisable/OnDestroy messages, transforms
// and rect transforms, Time, Screen, Application, SystemInfo, Resources, Physics, Camera and the frame
// step UnityHost.Step that a host calls once per frame.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public class Object
    {
        static int _nextId;
        readonly int _id = --_nextId;
        string _name = "";
        internal bool _destroyed, _pendingDestroy;

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object x, Object y)
        {
            if (x is null) return y is null || y._destroyed;
            if (y is null) return x._destroyed;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// The delay t is ignored in this stub: the object goes at the end of the current step, or
        /// at once when no step is running. Unity destroys it t seconds later, and always defers
        /// destruction until after the current update loop.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj._destroyed || obj._pendingDestroy) return;
            if (UnityHost.InStep) { obj._pendingDestroy = true; UnityHost.Pending.Add(obj); }
            else UnityHost.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // This stub moves the whole root hierarchy of any object it is given, whereas Unity's
            // DontDestroyOnLoad only works on root game objects and components on them.
            if (go != null) go.transform.root.gameObject._scene = new Scene("DontDestroyOnLoad");
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.Live)
            {
                if (go._destroyed || (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go._components) if (c is T t && !c._destroyed) found.Add(t);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found.ToArray();
        }
        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            var all = FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None);
            return all.Length > 0 ? all[0] : null;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> _components = new();
        internal bool _activeSelf = true;
        internal Scene _scene;
        Transform _transform;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _scene = SceneManager.GetActiveScene();
            Live.Add(this);
            _transform = Array.Exists(components, t => typeof(RectTransform).IsAssignableFrom(t)) ? new RectTransform() : new Transform();
            _transform._go = this;
            _components.Add(_transform);
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => _transform;
        public Scene scene => transform.root.gameObject._scene;
        /// <summary>
        /// This stub accepts any string as a tag, unlike Unity, which throws when a tag that is not
        /// defined is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (_transform._parent == null || _transform._parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            UnityHost.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && _transform is not RectTransform) ReplaceTransform(new RectTransform());
                return _transform;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c._go = this;
            _components.Add(c);
            UnityHost.Refresh(c);
            return c;
        }

        void ReplaceTransform(Transform t)
        {
            var old = _transform;
            t._go = this;
            t._parent = old._parent;
            if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = t;
            t._children.AddRange(old._children);
            foreach (var child in t._children) child._parent = t;
            t._localPosition = old._localPosition; t._localRotation = old._localRotation; t._localScale = old._localScale;
            _components[_components.IndexOf(old)] = t;
            old._destroyed = true;
            _transform = t;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in _components) if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go._components) if (!c._destroyed && c is T t) list.Add(t);
            foreach (var child in go._transform._children) Collect(child.gameObject, includeInactive, list);
        }
    }

    public class Component : Object
    {
        internal GameObject _go;
        internal bool _awoken, _on, _started;

        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;
        public override string name { get => _go != null ? _go.name : base.name; set { if (_go != null) _go.name = value; else base.name = value; } }
        public bool CompareTag(string tag) => _go.CompareTag(tag);
        public T GetComponent<T>() => _go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; if (_go != null) UnityHost.Refresh(this); }
        }
        public bool isActiveAndEnabled => _enabled && _go != null && _go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new();
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;

        internal Transform() { }

        /// <summary>
        /// In this stub the parent can only be read. Unity's parent property can also be set, which
        /// acts like SetParent with worldPositionStays true.
        /// </summary>
        public Transform parent { get => _parent; }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                rotation = rot;
                position = pos;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            UnityHost.RefreshTree(gameObject);
        }
        static float Div(float a, float b) => b == 0f ? a : a / b;

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, _localRotation, _localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
    }

    // A rect transform keeps anchors, pivot, sizeDelta and anchoredPosition; its rect comes from the
    // parent's rect (a root with a Canvas spans the screen divided by the canvas' scaleFactor).
    public sealed class RectTransform : Transform
    {
        Vector2 _anchorMin = new(0.5f, 0.5f), _anchorMax = new(0.5f, 0.5f), _pivot = new(0.5f, 0.5f);
        Vector2 _sizeDelta = new(100f, 100f), _anchoredPosition;

        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }
        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }
        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }
        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }

        public Vector2 offsetMin
        {
            get => _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set
            {
                Vector2 d = value - offsetMin;
                _sizeDelta -= d;
                _anchoredPosition += Vector2.Scale(d, Vector2.one - _pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set
            {
                Vector2 d = value - offsetMax;
                _sizeDelta += d;
                _anchoredPosition += Vector2.Scale(d, _pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size;
                if (_parent is RectTransform p) size = Vector2.Scale(p.rect.size, _anchorMax - _anchorMin) + _sizeDelta;
                else if (gameObject.GetComponent<Canvas>() is Canvas c && c != null && c.renderMode == RenderMode.ScreenSpaceOverlay)
                {
                    float sf = c.scaleFactor > 0f ? c.scaleFactor : 1f;
                    size = new Vector2(Screen.width / sf, Screen.height / sf);
                }
                else size = _sizeDelta;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 AnchorReference()
        {
            if (_parent is not RectTransform p) return Vector2.zero;
            Rect pr = p.rect;
            var a = new Vector2(Mathf.LerpUnclamped(_anchorMin.x, _anchorMax.x, _pivot.x), Mathf.LerpUnclamped(_anchorMin.y, _anchorMax.y, _pivot.y));
            return pr.min + Vector2.Scale(pr.size, a);
        }

        public override Vector3 localPosition
        {
            get { Vector2 p = AnchorReference() + _anchoredPosition; return new Vector3(p.x, p.y, _localPosition.z); }
            set { _anchoredPosition = (Vector2)value - AnchorReference(); _localPosition.z = value.z; }
        }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
    }

    public sealed class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public float maxAngularVelocity { get; set; } = 7f;
    }

    public sealed class SphereCollider : Component
    {
        public float radius { get; set; } = 0.5f;
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    // Screen size; the host may set it (Unity's own are read-only).
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        /// <summary>
        /// This stub returns a fixed value, while Unity returns the version set in the project's
        /// player settings.
        /// </summary>
        public static string version { get; } = "1.0";
    }

    public static class SystemInfo
    {
        // Graphics.CopyTexture copies 2D regions between Texture2Ds and RenderTextures in either direction.
        public static CopyTextureSupport copyTextureSupport => CopyTextureSupport.Basic | CopyTextureSupport.DifferentTypes
            | CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture;
    }

    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> Builtin = new();
        /// <summary>
        /// This stub creates and caches an empty instance of T, named after the file part of path.
        /// Unity instead returns the engine's built-in asset at that path.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!Builtin.TryGetValue((typeof(T), path), out var o) || o == null)
                Builtin[(typeof(T), path)] = o = (T)Activator.CreateInstance(typeof(T), true);
            o.name = System.IO.Path.GetFileNameWithoutExtension(path);
            return (T)o;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Gravity is read-only and fixed in this stub, while Unity's Physics.gravity can also be
        /// set.
        /// </summary>
        public static Vector3 gravity { get; } = new(0f, -9.81f, 0f);
    }

    public static class Debug
    {
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    // The host's side of the engine: one call per frame, and a reset between runs.
    public static class UnityHost
    {
        internal static bool InStep;
        internal static readonly List<Object> Pending = new();
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        /// <summary>Exceptions thrown by messages (Awake, Update, ...), which Unity logs and carries on after.</summary>
        public static readonly List<Exception> Errors = new();

        public static void Step(float dt)
        {
            Time.frameCount++;
            // deltaTime always equals unscaledDeltaTime here, because this stub has no
            // Time.timeScale, which Unity uses to scale deltaTime and time.
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.time += dt; Time.unscaledTime += dt;
            InStep = true;
            try
            {
                // This step sends no FixedUpdate messages, unlike Unity, which calls FixedUpdate
                // at fixed time steps.
                foreach (var b in Behaviours()) if (!b._destroyed && b._on && !b._started) { b._started = true; Send(b, "Start"); }
                foreach (var b in Behaviours()) if (!b._destroyed && b._on && b._started) Send(b, "Update");
                foreach (var b in Behaviours()) if (!b._destroyed && b._on && b._started) Send(b, "LateUpdate");
            }
            finally { InStep = false; }
            var pending = Pending.ToArray();
            Pending.Clear();
            foreach (var o in pending) DestroyNow(o);
            UnityEngine.UI.Graphic.RebuildDirty();
            UnityEngine.InputSystem.InputHost.EndFrame();
        }

        public static void Reset()
        {
            InStep = false;
            foreach (var go in GameObject.Live.ToArray()) if (go.transform._parent == null) DestroyNow(go);
            foreach (var o in Pending) o._pendingDestroy = false;
            Pending.Clear();
            Time.frameCount = 0; Time.time = Time.unscaledTime = Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Time.fixedDeltaTime = 0.02f;
            Screen.width = 1920; Screen.height = 1080;
            RenderTexture.active = null;
            SceneManager.Active = new Scene("SampleScene");
            Errors.Clear();
            UnityEngine.InputSystem.InputHost.Reset();
        }

        static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in GameObject.Live)
                foreach (var c in go._components) if (c is MonoBehaviour m) list.Add(m);
            return list;
        }

        internal static void Send(Component c, string message)
        {
            if (c is not MonoBehaviour) return;
            var type = c.GetType();
            if (!Messages.TryGetValue((type, message), out var m))
            {
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e)
            {
                Errors.Add(e.InnerException);
                Debug.LogException(e.InnerException);
            }
        }

        // Runs Awake once the object is active, then OnEnable/OnDisable as the behaviour turns on or off.
        internal static void Refresh(Component c)
        {
            if (c._destroyed || c._go == null) return;
            bool active = c._go.activeInHierarchy;
            if (active && !c._awoken) { c._awoken = true; Send(c, "Awake"); if (c._destroyed) return; active = c._go.activeInHierarchy; }
            if (c is not Behaviour b) return;
            bool on = active && b._enabled;
            if (on == b._on) return;
            b._on = on;
            Send(b, on ? "OnEnable" : "OnDisable");
        }

        internal static void RefreshTree(GameObject go)
        {
            foreach (var c in go._components.ToArray()) Refresh(c);
            foreach (var child in go.transform._children.ToArray()) RefreshTree(child.gameObject);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj._destroyed) return;
            obj._pendingDestroy = false;
            switch (obj)
            {
                case GameObject go:
                    var all = go.GetComponentsInChildren<Component>(true);
                    foreach (var c in all) if (c is Behaviour b && b._on) { b._on = false; Send(b, "OnDisable"); }
                    foreach (var c in all) if (c._awoken && !c._destroyed) Send(c, "OnDestroy");
                    go.transform._parent?._children.Remove(go.transform);
                    go.transform._parent = null;
                    MarkDestroyed(go);
                    break;
                // Destroying a Transform is silently ignored in this stub, whereas Unity refuses
                // it and logs an error.
                case Transform:
                    break;
                case Component c:
                    if (c is Behaviour cb && cb._on) { cb._on = false; Send(cb, "OnDisable"); }
                    if (c._awoken) Send(c, "OnDestroy");
                    c._go._components.Remove(c);
                    c._destroyed = true;
                    break;
                case Texture t:
                    t.Free();
                    t._destroyed = true;
                    break;
                default:
                    obj._destroyed = true;
                    break;
            }
        }

        static void MarkDestroyed(GameObject go)
        {
            go._destroyed = true;
            GameObject.Live.Remove(go);
            foreach (var c in go._components) c._destroyed = true;
            foreach (var child in go.transform._children) MarkDestroyed(child.gameObject);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        readonly string _name;
        internal Scene(string name) { _name = name; }
        public string name => _name;
        public override string ToString() => _name;
    }

    public static class SceneManager
    {
        internal static Scene Active = new("SampleScene");
        public static Scene GetActiveScene() => Active;

        // Unloads the objects of the active scene (all but those kept by DontDestroyOnLoad) and makes
        // sceneName the active scene.
        public static void LoadScene(string sceneName)
        {
            // This stub unloads at once and the new scene starts empty. Unity completes the load
            // in the next frame and creates the objects saved in that scene.
            foreach (var go in GameObject.Live.ToArray())
                if (go.transform._parent == null && go._scene.name == Active.name) UnityHost.DestroyNow(go);
            Active = new Scene(sceneName);
        }
    }
}
