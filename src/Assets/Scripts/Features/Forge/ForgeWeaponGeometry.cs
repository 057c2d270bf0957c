/*
 * Computes a weapon model's bounding box in the model's own space and derives a display scale from
 * it. The box uses only mesh and skinned-mesh renderers. It skips any renderer that sits under a
 * ForgeWeaponEffect before the walk reaches the model. When a Visual/Body child exists, it also
 * skips renderers outside that child.
 */
using UnityEngine;

/// <summary>模型边界只采物理体素，剑柄贴图不污染包围盒、碰撞或放缩。</summary>
public static class ForgeWeaponGeometry {
    public static bool IsSolid(Renderer renderer, Transform model) {
        // Only MeshRenderer and SkinnedMeshRenderer count, so any other renderer type is never
        // part of the box.
        if (!renderer || (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))) return false;
        // The upward walk stops at the model, so effects on the model's own ancestors are ignored.
        for (Transform current = renderer.transform; current; current = current.parent) {
            if (current.GetComponent<ForgeWeaponEffect>()) return false;
            if (current == model) break;
        }
        // Without a Visual/Body child, every renderer that passed the checks above counts.
        Transform body = model.Find("Visual/Body");
        return !body || renderer.transform == body || renderer.transform.IsChildOf(body);
    }

    /// <summary>
    /// If no renderer passes, this returns a zero-size Bounds at the origin.
    /// </summary>
    public static Bounds BoundsIn(Transform model) {
        bool seeded = false; var total = new Bounds();
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true)) {
            if (!IsSolid(renderer, model)) continue;
            // The matrix maps renderer-local points into model-local space, so the box is aligned
            // to the model's axes.
            var local = renderer.localBounds; var matrix = model.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            for (int corner = 0; corner < 8; corner++) {
                // Each corner index picks a sign per axis from its bits, so corner 5 (bits 1 and
                // 4) gives (+x, −y, +z).
                var point = local.center + Vector3.Scale(local.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                var transformed = matrix.MultiplyPoint3x4(point);
                // The first corner seeds the box so the origin is never pulled in by accident.
                if (!seeded) { total = new Bounds(transformed, Vector3.zero); seeded = true; } else total.Encapsulate(transformed);
            }
        }
        return total;
    }

    /// <summary>
    /// If the largest side is 1.2, the scale is 0.48 / 1.2 = 0.4. A side of 0.5 gives 0.96, which
    /// is capped at 0.5. Sides under 0.01 are treated as 0.01 to avoid dividing by near zero.
    /// </summary>
    public static float MerchantScale(Bounds body, float maximum = 0.48f) => Mathf.Min(0.5f, maximum / Mathf.Max(0.01f, Mathf.Max(body.size.x, Mathf.Max(body.size.y, body.size.z))));
}
