/*
 * Stand-in for Unity's world side: a top-down camera that turns screen points into rays, planes,
 * box colliders with physics ray casts, a navigation mesh of flat walkable rectangles, and scenes
 * that replace the loaded objects. Only the members that src/ and example/ call.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
        public Vector3 GetPoint(float distance) { return origin + direction * distance; }
    }

    public struct Plane
    {
        private readonly Vector3 normal;
        private readonly float distance;
        public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal; distance = -Vector3.Dot(inNormal, inPoint); }

        public bool Raycast(Ray ray, out float enter)
        {
            float along = Vector3.Dot(ray.direction, normal);
            float toPlane = -Vector3.Dot(ray.origin, normal) - distance;
            if (Math.Abs(along) < 1e-6f) { enter = 0f; return false; }
            enter = toPlane / along;
            return enter > 0f;
        }
    }

    /// <summary>
    /// A camera looking straight down from its position; orthographicSize is half the world height
    /// that the screen shows, so screen x runs along world x and screen y along world z.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// This stub returns the first camera found and ignores tags, unlike Unity, which returns
        /// the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main { get { foreach (Camera c in FindObjectsOfType<Camera>()) return c; return null; } }
        public float orthographicSize { get; set; } = 27f;

        public Ray ScreenPointToRay(Vector3 pos)
        {
            // The ray always points straight down and ignores the camera's rotation and
            // projection, which Unity's ScreenPointToRay takes into account.
            float unitsPerPixel = orthographicSize * 2f / Screen.height;
            Vector3 p = transform.position;
            Vector3 origin = new Vector3(p.x + (pos.x - Screen.width * 0.5f) * unitsPerPixel, p.y, p.z + (pos.y - Screen.height * 0.5f) * unitsPerPixel);
            return new Ray(origin, Vector3.down);
        }

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            float pixelsPerUnit = Screen.height / (orthographicSize * 2f);
            Vector3 p = transform.position;
            return new Vector3((world.x - p.x) * pixelsPerUnit + Screen.width * 0.5f, (world.z - p.z) * pixelsPerUnit + Screen.height * 0.5f, 0f);
        }
    }

    public class Collider : Behaviour
    {
        public bool isTrigger { get; set; }
    }

    /// <summary>An axis-aligned box around the object's position; rotation is not applied.</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal bool Raycast(Ray ray, float maxDistance, out float hit)
        {
            Vector3 c = transform.position + center;
            // This stub uses the local scale, while Unity sizes the box by its world scale, which
            // includes the parents' scale.
            Vector3 s = transform.localScale;
            float[] o = { ray.origin.x, ray.origin.y, ray.origin.z }, d = { ray.direction.x, ray.direction.y, ray.direction.z };
            float[] lo = { c.x - size.x * s.x / 2, c.y - size.y * s.y / 2, c.z - size.z * s.z / 2 };
            float[] hi = { c.x + size.x * s.x / 2, c.y + size.y * s.y / 2, c.z + size.z * s.z / 2 };
            // Because near starts at 0, a ray whose origin lies inside a box hits it at distance
            // 0. Unity's Physics.Raycast does not report colliders that the ray starts inside.
            float near = 0f, far = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-6f) { if (o[i] < lo[i] || o[i] > hi[i]) { hit = 0f; return false; } continue; }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            hit = near;
            return near <= far;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = new RaycastHit();
            bool found = false;
            Ray ray = new Ray(origin, direction);
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)) continue;
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (box.Raycast(ray, maxDistance, out float t) && (!found || t < hitInfo.distance))
                {
                    found = true;
                    hitInfo = new RaycastHit { point = ray.GetPoint(t), distance = t, collider = box };
                }
            }
            return found;
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    /// <summary>Walkable ground as flat rectangles at a height, added by the scene.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;
        private static readonly List<(Rect area, float y)> areas = new List<(Rect, float)>();

        public static void AddArea(Rect area, float y) { areas.Add((area, y)); }
        public static void Clear() { areas.Clear(); }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // The areaMask argument is ignored here, while Unity samples only the areas in the
            // mask.
            hit = new NavMeshHit();
            float best = float.MaxValue;
            foreach ((Rect area, float y) in areas)
            {
                Vector3 p = new Vector3(Mathf.Clamp(sourcePosition.x, area.xMin, area.xMax), y, Mathf.Clamp(sourcePosition.z, area.yMin, area.yMax));
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= maxDistance && d < best) { best = d; hit.position = p; }
            }
            return best < float.MaxValue;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public bool IsValid() { return !string.IsNullOrEmpty(name); }
    }

    public static class SceneManager
    {
        internal const string DontDestroyScene = "DontDestroyOnLoad";
        private static string active = "";

        public static Scene GetActiveScene() { return new Scene { name = active }; }

        /// <summary>Unloads every root object of the old scene, then makes the new one active.</summary>
        public static void LoadScene(string sceneName)
        {
            // This stub unloads and switches scenes at once, while Unity's SceneManager.LoadScene
            // finishes loading only in the next frame.
            foreach (GameObject go in GameObject.all.ToArray())
            {
                if (go.transform.parent == null && go.scene != DontDestroyScene) Object.Destroy(go);
            }
            AI.NavMesh.Clear();
            active = sceneName;
        }
    }
}
