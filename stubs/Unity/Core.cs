// Stand-in for the engine's (Unity's) object model, time, camera, colliders and physics, with the
// frame loop that the host drives. Only the members that the plugin and the host call.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private static int nextInstanceId;
        private readonly int instanceId = ++nextInstanceId;
        internal bool destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return instanceId; }

        // A destroyed object compares equal to null, as the engine does.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }

        /// <summary>
        /// This does nothing here; in Unity it keeps the object alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            var found = new List<T>();
            foreach (Component component in FrameLoop.Components) if (component is T match) found.Add(match);
            return found.ToArray();
        }

        /// <summary>Destroys at once: a game object with its children and components, or one component.</summary>
        public static void Destroy(Object target)
        {
            // Unity only marks the object here and destroys it after the current Update loop. In
            // this stub the target already compares equal to null, and OnDestroy has already run,
            // when this call returns.
            if (target == null) return;
            GameObject gameObject = target as GameObject;
            if (gameObject != null)
            {
                foreach (GameObject child in GameObject.All.ToArray())
                    if (child.transform.parent == gameObject.transform) Destroy(child);
                foreach (Component component in gameObject.Components.ToArray()) Destroy(component);
                gameObject.destroyed = true;
                GameObject.All.Remove(gameObject);
                return;
            }
            Component part = target as Component;
            if (part != null)
            {
                if (part is MonoBehaviour) FrameLoop.Send(part, "OnDestroy");
                part.gameObject.Components.Remove(part);
                FrameLoop.Components.Remove(part);
            }
            target.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeInHierarchy { get { return !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            FrameLoop.Components.Add(component);
            if (component is MonoBehaviour) FrameLoop.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in Components) if (component is T found) return found;
            return default(T);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public T GetComponentInParent<T>()
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                T found = at.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }
    }

    /// <summary>
    /// Position and a view without roll: localEulerAngles.x is pitch (positive looks down),
    /// .y is yaw (positive turns right), in degrees.
    /// </summary>
    public sealed class Transform : Component
    {
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localEulerAngles { get; set; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position, angles = eulerAngles;
            parent = newParent;
            if (!worldPositionStays) return;
            position = world;
            eulerAngles = angles;
        }

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.TransformPoint(localPosition); }
            set { localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
        }

        public Vector3 eulerAngles
        {
            get
            {
                Vector3 f = forward;
                // Pitch comes out in -90..90 and yaw in -180..180, and z is always 0. Unity
                // reports eulerAngles in the range 0..360.
                return new Vector3(-Mathf.Asin(Mathf.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg, Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg, 0f);
            }
            set { localEulerAngles = parent == null ? value : value - parent.eulerAngles; }
        }

        public Vector3 forward { get { return Rotate(0f, 0f, 1f); } }
        public Vector3 right { get { return Rotate(1f, 0f, 0f); } }
        public Vector3 up { get { return Rotate(0f, 1f, 0f); } }

        public Vector3 TransformPoint(Vector3 local) { return position + Rotate(local.x, local.y, local.z); }

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 d = world - position;
            return new Vector3(Vector3.Dot(d, right), Vector3.Dot(d, up), Vector3.Dot(d, forward));
        }

        private Vector3 Rotate(float x, float y, float z)
        {
            float pitch = localEulerAngles.x * Mathf.Deg2Rad, yaw = localEulerAngles.y * Mathf.Deg2Rad;
            float sp = Mathf.Sin(pitch), cp = Mathf.Cos(pitch), sy = Mathf.Sin(yaw), cy = Mathf.Cos(yaw);
            // Pitch about the x axis, then yaw about the y axis.
            float ry = y * cp - z * sp, rz = y * sp + z * cp;
            Vector3 local = new Vector3(x * cy + rz * sy, ry, -x * sy + rz * cy);
            if (parent == null) return local;
            return parent.right * local.x + parent.up * local.y + parent.forward * local.z;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy && !destroyed; } }
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Any enabled camera on an active object counts here, and the first one in the component
        /// list wins. Unity's Camera.main returns only an enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main
        {
            get
            {
                foreach (Component component in FrameLoop.Components)
                    if (component is Camera camera && camera.isActiveAndEnabled) return camera;
                return null;
            }
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public abstract Bounds bounds { get; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }

        /// <summary>The world box around the turned box.</summary>
        public override Bounds bounds
        {
            get
            {
                Vector3 e = size * 0.5f, r = transform.right, u = transform.up, f = transform.forward;
                Vector3 extents = new Vector3(
                    Math.Abs(r.x) * e.x + Math.Abs(u.x) * e.y + Math.Abs(f.x) * e.z,
                    Math.Abs(r.y) * e.x + Math.Abs(u.y) * e.y + Math.Abs(f.y) * e.z,
                    Math.Abs(r.z) * e.x + Math.Abs(u.z) * e.y + Math.Abs(f.z) * e.z);
                return new Bounds(transform.TransformPoint(center), extents * 2f);
            }
        }
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) { return mask.value; }
        public static implicit operator LayerMask(int value) { return new LayerMask { value = value }; }
    }

    public static class Physics
    {
        /// <summary>True when the ray meets an enabled box collider on a layer in layerMask within maxDistance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            foreach (Component component in FrameLoop.Components)
            {
                BoxCollider box = component as BoxCollider;
                if (box == null || !box.enabled || !box.gameObject.activeInHierarchy || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (Hits(box.bounds, origin, direction, maxDistance)) return true;
            }
            return false;
        }

        private static bool Hits(Bounds box, Vector3 origin, Vector3 direction, float maxDistance)
        {
            float near = 0f, far = maxDistance;
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            float[] lo = { box.min.x, box.min.y, box.min.z }, hi = { box.max.x, box.max.y, box.max.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-9f)
                {
                    if (o[axis] < lo[axis] || o[axis] > hi[axis]) return false;
                    continue;
                }
                float t1 = (lo[axis] - o[axis]) / d[axis], t2 = (hi[axis] - o[axis]) / d[axis];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return false;
            }
            return true;
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// These are always 1920 by 1080 here; in Unity they give the current screen or window size
        /// in pixels.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    /// <summary>
    /// The host's frame loop, in the engine's order: Update on every behaviour, then LateUpdate,
    /// then OnGUI. A disabled behaviour gets none of them. Not an engine type.
    /// </summary>
    public static class FrameLoop
    {
        internal static readonly List<Component> Components = new List<Component>();
        private static readonly Dictionary<string, MethodInfo> Messages = new Dictionary<string, MethodInfo>();

        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            // Scaled and unscaled time always advance together because the stub has no time scale.
            // In Unity, Time.timeScale can slow or stop deltaTime and time.
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            InputSystem.InputState.BeginFrame();
            // Start, OnEnable and FixedUpdate are never sent here. Unity calls Start once before a
            // behaviour's first Update.
            SendAll("Update");
            SendAll("LateUpdate");
            GUI.Labels.Clear();
            // OnGUI runs once a frame here, whereas Unity may call it several times a frame, once
            // for each GUI event such as layout and repaint.
            SendAll("OnGUI");
        }

        private static void SendAll(string message)
        {
            foreach (Component component in Components.ToArray())
                if (component is Behaviour behaviour && behaviour.isActiveAndEnabled) Send(component, message);
        }

        /// <summary>An exception in a message is logged and the loop goes on, as the engine does.</summary>
        internal static void Send(Component component, string message)
        {
            MethodInfo method = Find(component.GetType(), message);
            if (method == null) return;
            try { method.Invoke(component, null); }
            catch (TargetInvocationException failure)
            {
                Console.WriteLine("Exception in " + component.GetType().Name + "." + message + ": " + failure.InnerException);
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            string key = type.FullName + ":" + message;
            MethodInfo found;
            if (Messages.TryGetValue(key, out found)) return found;
            for (Type at = type; at != null && found == null; at = at.BaseType)
                found = at.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Messages[key] = found;
            return found;
        }
    }
}
