/*
 * Replaces a sword's look with a shared, procedurally built broken-blade mesh. Warm builds three
 * URP Lit materials and one mesh into static fields shared by every instance. Prepare calls Warm,
 * creates an inactive child holding that mesh and a trigger box matching its bounds, and asks the
 * sword to refresh its pickup colliders. Build hides the sword's own visual, its evolution model,
 * every renderer and every particle system, then shows the pieces; RemovePieces hides them again.
 */
using System.Collections.Generic;
using UnityEngine;
/// <summary>A broken-sword volume and dormant touch zone.</summary>
public sealed class ForgeScrapVisual : MonoBehaviour {
    /// <summary>
    /// These statics are shared by all instances; Warm creates them and nothing here destroys them.
    /// </summary>
    static Material metal, edge, grip; static Mesh fragment;
    GameObject pieces;
    public void Prepare() {
        // Returns early once pieces exists, so repeated calls create only one child.
        if (pieces) return; Warm();
        pieces = new GameObject("Broken steel receipt"); pieces.transform.SetParent(transform, false);
        pieces.AddComponent<MeshFilter>().sharedMesh = fragment;
        pieces.AddComponent<MeshRenderer>().sharedMaterials = new[] { metal, edge, grip };
        BoxCollider box = pieces.AddComponent<BoxCollider>();
        box.center = fragment.bounds.center; box.size = fragment.bounds.size; box.isTrigger = true;
        // Kept inactive until Build, so the trigger stays dormant.
        pieces.SetActive(false);
        GetComponent<GPT6Sword>()?.RefreshPickupColliders();
    }
    public void Build(GPT6Sword sword) {
        ForgeSwordVisual original = sword.GetComponent<ForgeSwordVisual>(); if (original) original.enabled = false;
        if (sword.Evolution) { sword.Evolution.enabled = false; if (sword.Evolution.Current) sword.Evolution.Current.SetActive(false); }
        foreach (Renderer r in sword.GetComponentsInChildren<Renderer>()) r.enabled = false;
        foreach (ParticleSystem p in sword.GetComponentsInChildren<ParticleSystem>()) p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        // The renderer is re-enabled explicitly because the loop above may have disabled it when
        // the pieces were already active under the sword.
        Prepare(); pieces.GetComponent<Renderer>().enabled = true; pieces.SetActive(true);
    }
    public static void Warm() {
        // Checks only metal and fragment; all five statics are assigned together below.
        if (metal && fragment) return;
        metal = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Salvage / oxidized steel" };
        metal.SetColor("_BaseColor", new Color(.19f, .21f, .22f)); metal.SetFloat("_Metallic", .76f); metal.SetFloat("_Smoothness", .24f);
        edge = new Material(metal) { name = "Salvage / newly fractured bevel" };
        edge.SetColor("_BaseColor", new Color(.48f, .49f, .46f)); edge.SetFloat("_Smoothness", .36f);
        grip = new Material(metal) { name = "Salvage / worn leather and oxide" }; grip.SetColor("_BaseColor", new Color(.16f, .075f, .032f)); grip.SetFloat("_Metallic", .05f); grip.SetFloat("_Smoothness", .15f);
        var m = new ScrapMesh();
        // Each Plate call adds one flat shard, taking outline points, a placement offset, a
        // rotation about Z in degrees, a thickness and a submesh index (0 metal, 2 grip).
        m.Plate(new[]{new Vector2(-.065f,-.06f),new Vector2(.068f,-.06f),new Vector2(.065f,.22f),new Vector2(.018f,.185f),new Vector2(-.01f,.24f),new Vector2(-.064f,.2f)}, new Vector3(-.085f,0,-.01f), -12, .045f, 0);
        m.Plate(new[]{new Vector2(-.058f,-.13f),new Vector2(-.013f,-.1f),new Vector2(.012f,-.155f),new Vector2(.056f,-.12f),new Vector2(.043f,.17f),new Vector2(0,.26f),new Vector2(-.046f,.17f)}, new Vector3(.13f,.14f,.004f), 24, .035f, 0);
        m.Plate(new[]{new Vector2(-.18f,-.04f),new Vector2(-.14f,-.058f),new Vector2(.015f,-.015f),new Vector2(.15f,-.035f),new Vector2(.17f,-.01f),new Vector2(.014f,.027f),new Vector2(-.15f,.005f)}, new Vector3(-.085f,-.073f,.002f), -12, .055f, 0);
        m.Plate(new[]{new Vector2(-.035f,-.15f),new Vector2(.025f,-.15f),new Vector2(.037f,.035f),new Vector2(-.04f,.035f)}, new Vector3(-.11f,-.14f,-.004f), -12, .063f, 2);
        // Six thin strips, stepped 0.004 in x and 0.025 in y, form the wrapped grip, all on the
        // grip submesh.
        for (int i = 0; i < 6; i++) m.Plate(new[]{new Vector2(-.035f,-.007f),new Vector2(.035f,-.004f),new Vector2(.035f,.008f),new Vector2(-.035f,.003f)}, new Vector3(-.125f+i*.004f,-.26f+i*.025f,-.043f), -12, .009f, 2);
        m.Plate(new[]{new Vector2(-.048f,-.025f),new Vector2(-.028f,-.043f),new Vector2(.031f,-.04f),new Vector2(.043f,-.014f),new Vector2(.029f,.018f),new Vector2(-.029f,.021f)}, new Vector3(-.144f,-.322f,-.008f), -12, .07f, 0);
        m.Plate(new[]{new Vector2(-.08f,-.017f),new Vector2(.035f,-.03f),new Vector2(.065f,.002f),new Vector2(-.016f,.027f)}, new Vector3(.19f,-.11f,.018f), -38, .020f, 0);
        fragment = m.Finish();
    }
    sealed class ScrapMesh {
        /// <summary>
        /// v holds unshared vertices; t holds triangle indices for submeshes 0, 1 and 2, which line
        /// up with the metal, edge and grip materials.
        /// </summary>
        readonly List<Vector3> v = new List<Vector3>(); readonly List<int>[] t = { new List<int>(), new List<int>(), new List<int>() };
        /// <summary>
        /// Every triangle gets three fresh vertices, so RecalculateNormals yields flat, faceted
        /// shading.
        /// </summary>
        void Tri(Vector3 a, Vector3 b, Vector3 c, int m) { int n = v.Count; v.Add(a); v.Add(b); v.Add(c); t[m].Add(n); t[m].Add(n + 1); t[m].Add(n + 2); }
        public void Plate(Vector2[] outline, Vector3 offset, float angle, float depth, int surface) {
            Quaternion r = Quaternion.Euler(0, 0, angle); Vector2 center = Vector2.zero;
            foreach (Vector2 p in outline) center += p; center /= outline.Length;
            for (int i = 0; i < outline.Length; i++) {
                Vector2 a = outline[i], n = outline[(i + 1) % outline.Length];
                // Inner bevel points sit 12% of the way from each outline point toward the
                // centroid.
                Vector2 ia = Vector2.Lerp(a, center, .12f), ib = Vector2.Lerp(n, center, .12f);
                Vector3 fa = offset + r * new Vector3(a.x, a.y, 0), fb = offset + r * new Vector3(n.x, n.y, 0), fia = offset + r * new Vector3(ia.x, ia.y, -depth/2), fib = offset + r * new Vector3(ib.x, ib.y, -depth/2), fc = offset + r * new Vector3(center.x, center.y, -depth/2);
                // Front side at z = -depth/2: a fan to the centroid on the plate's own submesh,
                // plus a bevel strip on submesh 1 unless the plate is grip, which stays on submesh
                // 2.
                Tri(fc, fib, fia, surface); Tri(fia, fib, fb, surface == 2 ? 2 : 1); Tri(fia, fb, fa, surface == 2 ? 2 : 1);
                // The back face is shifted by depth to z = +depth/2, and its bevel meets the
                // unshifted outline points at z = 0, which become the sharp rim between the two
                // bevels.
                Vector3 z = Vector3.forward * depth; Tri(fc + z, fia + z, fib + z, surface); Tri(fia + z, fa, fb, surface); Tri(fia + z, fb, fib + z, surface);
            }
        }
        /// <summary>
        /// UVs are planar: x and y offset by 0.5, with z ignored.
        /// </summary>
        public Mesh Finish() { var mesh = new Mesh { name = "Broken sword / beveled salvage" }; mesh.SetVertices(v); mesh.SetUVs(0, v.ConvertAll(p => new Vector2(p.x + .5f, p.y + .5f))); mesh.subMeshCount = 3; for (int i = 0; i < 3; i++) mesh.SetTriangles(t[i], i); mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh; }
    }
    public void RemovePieces() { if (pieces) pieces.SetActive(false); }
}
