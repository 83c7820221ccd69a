// Stand-in for UnityEngine (Unity can't be had here): ray casts against box colliders, RaycastHit, LayerMask.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public struct LayerMask
    {
        /// <summary>
        /// The layer names come from the fixed table below, and any layer that table leaves out has
        /// no name. In Unity, layer names come from the project's layer settings.
        /// </summary>
        private static readonly string[] Names = new string[32];

        static LayerMask()
        {
            var table = new (int, string)[]
            {
                (0, "Default"), (1, "TransparentFX"), (2, "Ignore Raycast"), (4, "Water"), (5, "UI"), (8, "effect"),
                (9, "character"), (10, "piece"), (11, "terrain"), (12, "item"), (13, "ghost"), (14, "character_trigger"),
                (15, "static_solid"), (16, "piece_nonsolid"), (17, "character_ghost"), (18, "hitbox"), (19, "skybox"),
                (20, "Default_small"), (21, "WaterVolume"), (22, "weapon"), (23, "blocker"), (28, "vehicle"),
            };
            foreach (var (layer, name) in table) Names[layer] = name;
        }

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            var mask = 0;
            foreach (var name in layerNames)
            {
                var layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }

            return mask;
        }
    }

    // Only BoxColliders are hit: each as an oriented box through its transform (one hit, where the ray enters).
    public static class Physics
    {
        /// <summary>
        /// The default mask of -1 includes every layer, even "Ignore Raycast". Unity's default
        /// mask, Physics.DefaultRaycastLayers, leaves that layer out.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (var o in Object.Live.Values)
            {
                // UseGlobal is treated the same as Collide, so triggers are hit. Unity instead
                // follows Physics.queriesHitTriggers for UseGlobal.
                if (o is BoxCollider box && box.enabled && box.gameObject.activeInHierarchy
                    && (layerMask & (1 << box.gameObject.layer)) != 0
                    && !(box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                    && Hit(box, ray, maxDistance, out var hit)) hits.Add(hit);
            }

            return hits.ToArray();
        }

        // Slab test in the box's local space (scaled, so the ray parameter stays the world distance).
        private static bool Hit(BoxCollider box, Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var t = box.transform;
            var scale = t.lossyScale;
            if (scale.x == 0f || scale.y == 0f || scale.z == 0f) return false;
            var inverse = Quaternion.Inverse(t.rotation);
            var origin = Transform.Divide(inverse * (ray.origin - t.position), scale);
            var direction = Transform.Divide(inverse * ray.direction, scale);
            var half = new Vector3(Math.Abs(box.size.x), Math.Abs(box.size.y), Math.Abs(box.size.z)) * 0.5f;
            float near = float.NegativeInfinity, far = float.PositiveInfinity, side = 0f;
            var axis = -1;
            for (var i = 0; i < 3; i++)
            {
                float low = box.center[i] - half[i], high = box.center[i] + half[i];
                if (Math.Abs(direction[i]) < 1e-12f)
                {
                    if (origin[i] < low || origin[i] > high) return false;
                    continue;
                }

                float a = (low - origin[i]) / direction[i], b = (high - origin[i]) / direction[i];
                if (a > b) (a, b) = (b, a);
                if (a > near)
                {
                    near = a;
                    axis = i;
                    side = direction[i] > 0f ? -1f : 1f;
                }

                far = Math.Min(far, b);
            }

            if (axis < 0 || near > far || near < 0f || near > maxDistance) return false;
            var normal = Vector3.zero;
            normal[axis] = side;
            hit = new RaycastHit
            {
                point = ray.GetPoint(near), distance = near, collider = box,
                normal = (t.rotation * Transform.Divide(normal, scale)).normalized,
            };
            return true;
        }
    }
}
