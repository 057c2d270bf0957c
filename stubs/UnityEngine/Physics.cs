// Part of the headless stand-in for Unity's engine (not Unity): colliders, bodies, ray queries against bounds, the camera. No simulation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum ForceMode { Force, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Material sharedMaterial;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        protected virtual Bounds Local => new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds
        {
            get
            {
                var l = Local; var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(l.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(l.center + Vector3.Scale(l.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        /// <summary>
        /// Both methods return the nearest point on the world axis-aligned bounds. Unity's
        /// ClosestPoint uses the collider's real shape, so for spheres, capsules and rotated boxes
        /// the results differ.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
        public Vector3 ClosestPointOnBounds(Vector3 p) => bounds.ClosestPoint(p);
        internal bool Live => enabled && this && gameObject.activeInHierarchy;
    }
    public class BoxCollider : Collider { public Vector3 center, size = Vector3.one; protected override Bounds Local => new Bounds(center, size); }
    public class SphereCollider : Collider { public Vector3 center; public float radius = .5f; protected override Bounds Local => new Bounds(center, Vector3.one * radius * 2); }
    public class CapsuleCollider : Collider
    {
        public Vector3 center; public float radius = .5f, height = 2; public int direction = 1;
        protected override Bounds Local { get { var s = Vector3.one * radius * 2; s[direction] = Mathf.Max(height, radius * 2); return new Bounds(center, s); } }
    }
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh; public bool convex;
        protected override Bounds Local => sharedMesh ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }
    public sealed class CharacterController : Collider
    {
        public float height = 2, radius = .5f, stepOffset = .3f, slopeLimit = 45, skinWidth = .08f, minMoveDistance = .001f;
        public Vector3 center;
        public Vector3 velocity { get; private set; }
        public bool isGrounded { get; private set; } = true;
        public bool detectCollisions = true;
        public CollisionFlags collisionFlags { get; private set; }
        protected override Bounds Local => new Bounds(center, new Vector3(radius * 2, height, radius * 2));
        // the fixed colliders it can meet (not its own, not triggers, not bodies)
        Collider[] Solids() => GameObject.all.ToArray().Where(g => g && g.activeInHierarchy && !g.transform.IsChildOf(transform))
            .SelectMany(g => g.GetComponents<Collider>()).Where(c => c.Live && !c.isTrigger && c is not CharacterController && !c.attachedRigidbody).ToArray();
        // a plain collision: sideways moves stop at solids above its step, and it stands on the highest top beneath it within a step
        public CollisionFlags Move(Vector3 motion)
        {
            var from = transform.position; var solids = Solids();
            float feet = bounds.min.y;
            collisionFlags = CollisionFlags.None;
            bool Free() { var b = bounds; var body = new Bounds(b.center + Vector3.up * stepOffset * .5f, b.size - new Vector3(skinWidth, stepOffset, skinWidth)); return !solids.Any(c => c.bounds.Intersects(body)); }
            foreach (var side in new[] { new Vector3(motion.x, 0, motion.z), new Vector3(motion.x, 0, 0), new Vector3(0, 0, motion.z) })
            {
                if (side == Vector3.zero) continue;
                transform.position = from + side;
                if (Free()) break;
                transform.position = from; collisionFlags = CollisionFlags.Sides;
            }
            transform.position += Vector3.up * motion.y;
            isGrounded = false;
            if (motion.y <= 0)
            {
                var p = transform.position; float ground = float.NegativeInfinity;
                foreach (var b in solids.Select(c => c.bounds))
                    if (p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z && b.max.y <= feet + stepOffset) ground = Mathf.Max(ground, b.max.y);
                float drop = bounds.min.y - ground;
                if (drop <= skinWidth) { transform.position += Vector3.up * (-drop); isGrounded = true; collisionFlags |= CollisionFlags.Below; }
            }
            velocity = Time.deltaTime > 0 ? (transform.position - from) / Time.deltaTime : Vector3.zero;
            return collisionFlags;
        }
        /// <summary>
        /// SimpleMove passes the y component through and applies no gravity, and it always returns
        /// true. Unity's SimpleMove ignores y, applies gravity itself and returns isGrounded.
        /// </summary>
        public bool SimpleMove(Vector3 speed) { Move(speed * Time.deltaTime); return true; }
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true, detectCollisions = true, freezeRotation;
        public int excludeLayers, includeLayers;
        public float mass = 1, linearDamping, angularDamping = .05f, maxAngularVelocity = 7, maxLinearVelocity = 1e16f;
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDrag { get => angularDamping; set => angularDamping = value; }
        public Vector3 linearVelocity, angularVelocity, centerOfMass;
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public RigidbodyConstraints constraints;
        bool sleeping;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// MovePosition and MoveRotation set the transform at once. In Unity the body moves at the
        /// next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        /// <summary>
        /// The velocity changes at once and nothing ever turns it into movement, since this stub
        /// runs no simulation. Unity applies forces at the next physics step and then moves the
        /// body.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force) { if (!isKinematic) linearVelocity += mode == ForceMode.VelocityChange ? f : mode == ForceMode.Impulse ? f / mass : f * Time.fixedDeltaTime / (mode == ForceMode.Acceleration ? 1 : mass); }
        /// <summary>
        /// The torque is added straight to angularVelocity, with mode, mass, inertia and the time
        /// step all ignored. Unity scales torque by these.
        /// </summary>
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += t; }
        public void Sleep() => sleeping = true;
        public void WakeUp() => sleeping = false;
        public bool IsSleeping() => sleeping;
    }

    public struct ContactPoint { public Vector3 point, normal; public Collider thisCollider, otherCollider; public float separation; }
    public class Collision
    {
        public Vector3 relativeVelocity, impulse;
        public Collider collider;
        public ContactPoint[] contacts = new ContactPoint[0];
        public int contactCount => contacts.Length;
        public GameObject gameObject => collider ? collider.gameObject : null;
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
        public ContactPoint GetContact(int i) => contacts[i];
    }

    public struct RaycastHit
    {
        public Vector3 point, normal; public float distance; public Collider collider;
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        public const int DefaultRaycastLayers = ~4, AllLayers = ~0, IgnoreRaycastLayer = 4;
        static readonly HashSet<(Collider, Collider)> ignored = new();
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { if (ignore) ignored.Add((a, b)); else { ignored.Remove((a, b)); ignored.Remove((b, a)); } }
        public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains((a, b)) || ignored.Contains((b, a));

        /// <summary>
        /// Every collider is tested as its world axis-aligned box. As a result spheres, capsules
        /// and rotated boxes are hit where Unity would miss them, and a sphere cast only grows that
        /// box by the radius on each side.
        /// </summary>
        internal static bool Hit(Collider c, Ray ray, float max, float radius, out RaycastHit hit)
        {
            hit = default;
            var b = c.bounds; b.Expand(radius * 2);
            Vector3 o = ray.origin, d = ray.direction; float near = 0, far = max;
            Vector3 n = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < b.min[i] || o[i] > b.max[i]) return false; continue; }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                var ni = Vector3.zero; ni[i] = -Mathf.Sign(d[i]);
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; n = ni; }
                far = Mathf.Min(far, t2);
                if (near > far) return false;
            }
            // An origin inside the box gives a hit at distance 0 with a zero normal. Unity's
            // Raycast does not detect colliders that contain the ray's origin.
            hit = new RaycastHit { point = o + d * near, normal = n, distance = near, collider = c };
            return true;
        }
        static IEnumerable<RaycastHit> Cast(Ray ray, float radius, float max, int mask, QueryTriggerInteraction q)
        {
            ray = new Ray(ray.origin, ray.direction.normalized);
            var list = new List<RaycastHit>();
            foreach (var go in GameObject.all.ToArray())
            {
                if (!go || !go.activeInHierarchy || (mask & (1 << go.layer)) == 0) continue;
                foreach (var c in go.GetComponents<Collider>())
                    if (c.Live && !(c.isTrigger && q == QueryTriggerInteraction.Ignore) && Hit(c, ray, max, radius, out var h)) list.Add(h);
            }
            // Hits come back sorted nearest first. Unity does not guarantee an order for
            // RaycastAll or SphereCastAll.
            return list.OrderBy(h => h.distance);
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(new Ray(origin, direction), out _, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(new Ray(origin, direction), out hit, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = Cast(ray, 0, maxDistance, layerMask, q).ToList();
            hit = all.FirstOrDefault();
            return all.Count > 0;
        }
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray, out _, maxDistance, layerMask, q);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(ray, 0, maxDistance, layerMask, q).ToArray();
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(new Ray(origin, direction), maxDistance, layerMask, q);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(new Ray(origin, direction), radius, maxDistance, layerMask, q).ToArray();
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60, nearClipPlane = .3f, farClipPlane = 1000, orthographicSize = 5, depth;
        public bool orthographic, allowHDR = true, allowMSAA = true;
        public Rect rect = new Rect(0, 0, 1, 1);
        public Color backgroundColor = Color.black;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public int cullingMask = -1;
        public float aspect => rect.width * Screen.width / Mathf.Max(1, rect.height * Screen.height);
        public int pixelWidth => (int)(rect.width * Screen.width);
        public int pixelHeight => (int)(rect.height * Screen.height);
        /// <summary>
        /// If no enabled camera is tagged MainCamera, this still returns another enabled camera.
        /// Unity's Camera.main returns null in that case.
        /// </summary>
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID).Where(c => c.enabled).OrderBy(c => c.CompareTag("MainCamera") ? 0 : 1).FirstOrDefault();
        /// <summary>
        /// This returns main here. Unity's Camera.current is the camera that is rendering at that
        /// moment, and null outside rendering.
        /// </summary>
        public static Camera current => main;
        // viewport (0..1, z = distance along the view) to world
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            // The perspective formula is always used and orthographic is never read. Unity maps
            // orthographic cameras using orthographicSize.
            float h = Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad) * v.z * 2, w = h * aspect;
            return transform.TransformPoint(Vector3.zero) + transform.rotation * new Vector3((v.x - .5f) * w, (v.y - .5f) * h, v.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float h = Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad) * l.z * 2, w = h * aspect;
            return Mathf.Abs(l.z) < 1e-6f ? new Vector3(.5f, .5f, l.z) : new Vector3(l.x / w + .5f, l.y / h + .5f, l.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 s) => new Vector3(s.x / Screen.width, s.y / Screen.height, s.z);
        public Vector3 ViewportToScreenPoint(Vector3 v) => new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        /// <summary>
        /// The ray starts at the camera's position. In Unity it starts on the near clip plane.
        /// </summary>
        public Ray ViewportPointToRay(Vector3 v) { var p = ViewportToWorldPoint(new Vector3(v.x, v.y, 1)); return new Ray(transform.position, p - transform.position); }
    }
}
