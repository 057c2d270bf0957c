/*
 * Replaces a sword's colliders with box colliders fitted to the solid meshes under the model's
 * Visual/Body. Moving parts listed by the evolution, runeblade and seafood rigs become separate
 * attachment points. Each mesh's bounds are expressed in the space of the innermost moving part
 * containing it, or of the body otherwise. Each attachment gets one child holding boxes, with the
 * body cut into six height slices and moving parts kept whole. Boxes are enabled only on the floor
 * or as tribute and are triggers only as tribute, after which the sword refreshes its pickup
 * colliders.
 */
using System.Collections.Generic;
using UnityEngine;
using ForgeTax.Seafood; using ForgeTax.Standalone;
public static class ForgeSwordCollision {
    /// <summary>Body and moving-part box colliders sized from the visible meshes.</summary>
    public static void Fit(GPT6Sword sword, GameObject model) {
        // Disabled before Destroy because Destroy only takes effect at the end of the frame, and
        // the old colliders would otherwise still act until then.
        foreach (Collider old in sword.GetComponentsInChildren<Collider>(true)) { old.enabled = false; Object.Destroy(old); }
        // With no body, no new colliders are built and pickup colliders are not refreshed.
        Transform body = model.transform.Find("Visual/Body"); if (!body) return;
        List<Transform> moving = new List<Transform>();
        // Keeps only parts under the body, each once.
        void add(Transform[] parts) { if (parts != null) foreach (Transform p in parts) if (p && p.IsChildOf(body) && !moving.Contains(p)) moving.Add(p); }
        EvolutionRig evolution = model.GetComponent<EvolutionRig>();
        if (evolution) { add(evolution.blades); add(evolution.rotors); add(evolution.pistons); add(evolution.pressJaws); }
        RunebladeRig runeblade = model.GetComponent<RunebladeRig>();
        if (runeblade) { add(runeblade.rotors); add(runeblade.satellites); if (runeblade.surgeRoot) add(new[]{runeblade.surgeRoot}); }
        SeafoodPresentation seafood = model.GetComponent<SeafoodPresentation>(); if (seafood) { add(seafood.tassels); add(seafood.fragments); }
        Dictionary<Transform, List<Bounds>> byAttachment = new Dictionary<Transform, List<Bounds>> { [body] = new List<Bounds>() };
        foreach (MeshFilter filter in body.GetComponentsInChildren<MeshFilter>(true)) {
            // Every visible solid mesh participates.
            if (!filter.sharedMesh || !filter.GetComponent<MeshRenderer>() || !ForgeWeaponGeometry.IsSolid(filter.GetComponent<Renderer>(), model.transform)) continue;
            Transform owner = body;
            // Picks the deepest moving part containing the mesh, whatever the list order, because
            // a part replaces owner only when it lies inside the current owner.
            foreach (Transform part in moving) if (filter.transform.IsChildOf(part) && part.IsChildOf(owner)) owner = part;
            if (!byAttachment.TryGetValue(owner, out List<Bounds> bounds)) byAttachment[owner] = bounds = new List<Bounds>();
            // Maps mesh-local points into the owner's local space, so the boxes move with the
            // part.
            Matrix4x4 local = owner.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            Bounds sourceBounds = filter.sharedMesh.bounds; Bounds b = new Bounds(local.MultiplyPoint3x4(sourceBounds.center), Vector3.zero);
            // Transforms all eight corners so a rotated mesh still gets an enclosing axis-aligned
            // box; bits 0, 1 and 2 of index choose the sign on x, y and z, so index 5 gives (+, -,
            // +).
            for (int index = 0; index < 8; index++) {
                Vector3 signs = new Vector3((index & 1) == 0 ? -1 : 1, (index & 2) == 0 ? -1 : 1, (index & 4) == 0 ? -1 : 1);
                b.Encapsulate(local.MultiplyPoint3x4(sourceBounds.center + Vector3.Scale(sourceBounds.extents, signs)));
            }
            bounds.Add(b);
        }
        foreach (var pair in byAttachment) {
            List<Bounds> parts = pair.Value; if (parts.Count == 0) continue;
            Bounds all = parts[0]; for (int i = 1; i < parts.Count; i++) all.Encapsulate(parts[i]);
            GameObject hull = new GameObject("Visible body collision"); hull.layer = sword.gameObject.layer;
            // Six slices let the body's boxes hug tapering shapes; moving parts get a single box.
            hull.transform.SetParent(pair.Key, false); int coarse = pair.Key == body ? 6 : 1;
            for (int ci = 0; ci < coarse; ci++) {
            // Example: bounds from y = 0 to 1.2 give body slices 0.2 high, the first spanning 0 to
            // 0.2.
            float y0 = Mathf.Lerp(all.min.y, all.max.y, (float)ci / coarse), y1 = Mathf.Lerp(all.min.y, all.max.y, (float)(ci+1) / coarse);
            Bounds hullBounds = default; bool sliceCovered = false;
            foreach (Bounds b in parts) {
                if (b.max.y < y0 || b.min.y > y1) continue;
                // Each overlapping mesh box is clipped to the slice height before merging.
                Vector3 min = b.min, max = b.max; min.y = Mathf.Max(min.y, y0); max.y = Mathf.Min(max.y, y1);
                Bounds slice = new Bounds((min + max) * .5f, max - min);
                if (!sliceCovered) { hullBounds = slice; sliceCovered = true; } else hullBounds.Encapsulate(slice);
            }
            // Slices with no mesh get no collider.
            if (!sliceCovered) continue;
            BoxCollider box = hull.AddComponent<BoxCollider>();
            // Every box is at least 0.025 on each axis.
            box.center = hullBounds.center; box.size = Vector3.Max(hullBounds.size, Vector3.one * .025f); box.enabled = sword.place == GPT6Sword.Place.Floor || sword.place == GPT6Sword.Place.Tribute; box.isTrigger = sword.place == GPT6Sword.Place.Tribute; }
        }
        sword.RefreshPickupColliders();
    }
}
