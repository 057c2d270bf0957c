/*
 * Crossfades two sword models by cloning their mesh renderers into shader-driven shells parented
 * to this object. CaptureOld must run first to snapshot the outgoing model. Reveal then snapshots
 * the incoming model, hides its originals and starts the timer; it does nothing if no old shells
 * were captured. LateUpdate calls Pose each frame until Duration passes or the sword breaks or
 * shows its rainbow. Clear then re-enables everything hidden and destroys the shells and their
 * materials.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Blends the previous sword model into the newly revealed one with a glowing shell effect.</summary>
[DefaultExecutionOrder(200)]
public sealed class ForgeSwordMetamorphosis : MonoBehaviour
{
    /// <summary>
    /// Matches the end of the glow fade in Pose (.28 + .34 = .62), by which point the old shells
    /// are gone and the new ones are fully revealed.
    /// </summary>
    public const float Duration = .62f;
    GPT6Sword sword;
    readonly List<Shell> oldShapes = new();
    readonly List<Shell> newShapes = new();
    readonly List<Renderer> hidden = new();
    readonly List<Renderer> arrivingEffects = new();
    float began;
    Shader shader;
    public bool Playing { get; private set; }

    public void CaptureOld(GameObject model)
    {
        // Clearing first restores renderers hidden by an unfinished run and destroys its shells,
        // so a restart mid-animation leaves nothing behind.
        Clear(); sword = GetComponent<GPT6Sword>();
        shader = Resources.Load<Shader>("Forge/SwordMetamorphosis");
        if (shader && model) Capture(model, oldShapes, false);
    }
    public void Reveal(GameObject model)
    {
        if (!shader || oldShapes.Count == 0) return;
        Capture(model, newShapes, true);
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>())
            if (renderer is not MeshRenderer && renderer.enabled) { arrivingEffects.Add(renderer); renderer.enabled = false; }
        // Posing at age 0 makes the first frame show old shells fully revealed, new shells at 0
        // and glow at 4.5, so nothing pops before LateUpdate runs.
        began = Time.time; Playing = true; Pose(0f);
    }
    void Capture(GameObject model, List<Shell> destination, bool follow)
    {
        foreach (MeshRenderer source in model.GetComponentsInChildren<MeshRenderer>())
        {
            MeshFilter filter = source.GetComponent<MeshFilter>();
            // Disabled renderers, renderers without a mesh and those named with an "Outline"
            // prefix get no shell.
            if (!source.enabled || !filter || !filter.sharedMesh || source.name.StartsWith("Outline")) continue;
            GameObject output = new(follow ? "Forming steel" : "Previous steel silhouette");
            output.layer = source.gameObject.layer; output.transform.SetParent(transform, false);
            MeshFilter copied = output.AddComponent<MeshFilter>(); copied.sharedMesh = filter.sharedMesh;
            MeshRenderer meshRenderer = output.AddComponent<MeshRenderer>(); meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            Material[] materials = source.sharedMaterials; Material[] shell = new Material[materials.Length];
            // Colors come from the renderer's property block when it sets them, and from the
            // shared material otherwise.
            MaterialPropertyBlock properties = new(); source.GetPropertyBlock(properties);
            for (int slot = 0; slot < materials.Length; slot++)
            {
                Material material = new(shader); shell[slot] = material; Material old = materials[slot];
                foreach (string color in new[] { "_BaseColor", "_EmissionColor" })
                    if (old.HasProperty(color)) material.SetColor(color, properties.HasColor(color) ? properties.GetColor(color) : old.GetColor(color));
                foreach (string scalar in new[] { "_Metallic", "_Smoothness" })
                    if (old.HasProperty(scalar)) material.SetFloat(scalar, old.GetFloat(scalar));
                if (old.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", old.GetTexture("_BaseMap"));
            }
            meshRenderer.sharedMaterials = shell; Shell item = new() { shape = output.transform, source = source.transform, renderer = meshRenderer, materials = shell };
            Follow(item); destination.Add(item);
            // Only the incoming model's renderers are hidden here; the outgoing model's renderers
            // are left as they are.
            if (follow) { hidden.Add(source); source.enabled = false; }
        }
    }
    void Follow(Shell shell)
    {
        if (!shell.source) return;
        shell.shape.SetPositionAndRotation(shell.source.position, shell.source.rotation);
        Vector3 scale = shell.source.lossyScale, owner = transform.lossyScale;
        // Dividing by this object's lossy scale gives the child a world scale equal to the
        // source's; a zero axis on the owner yields an infinite scale.
        shell.shape.localScale = new Vector3(scale.x / owner.x, scale.y / owner.y, scale.z / owner.z);
    }
    void LateUpdate()
    {
        if (!Playing) return;
        if (!sword || sword.broken || sword.Evolution.RainbowVisible) { Clear(); return; }
        float age = Time.time - began;
        if (age >= Duration) { Clear(); return; }
        Pose(age);
    }
    void Pose(float age)
    {
        // Old shells fade from 1 to 0 over age 0 to .34; new shells rise from age .16 to .48; glow
        // holds at 4.5 until .28 and reaches 0 at .62.
        float old = 1f - Mathf.SmoothStep(0f, 1f, age / .34f);
        float arrive = Mathf.SmoothStep(0f, 1f, (age - .16f) / .32f);
        float glow = 4.5f * (1f - Mathf.SmoothStep(0f, 1f, (age - .28f) / .34f));
        foreach (Shell shell in oldShapes) Set(shell, old, glow);
        // Only new shells track their sources each frame; old shells stay where they were
        // captured.
        foreach (Shell shell in newShapes) { Follow(shell); Set(shell, arrive, glow); }
        foreach (Renderer renderer in arrivingEffects) if (renderer) renderer.enabled = age >= .38f;
    }
    static void Set(Shell shell, float reveal, float glow)
    {
        foreach (Material material in shell.materials) { material.SetFloat("_Reveal", reveal); material.SetFloat("_Glow", glow); }
    }
    void Clear()
    {
        foreach (Renderer renderer in hidden) if (renderer) renderer.enabled = true;
        hidden.Clear();
        foreach (Renderer renderer in arrivingEffects) if (renderer) renderer.enabled = true;
        arrivingEffects.Clear();
        foreach (Shell shell in oldShapes) Dispose(shell);
        foreach (Shell shell in newShapes) Dispose(shell);
        oldShapes.Clear(); newShapes.Clear(); Playing = false;
    }
    static void Dispose(Shell shell)
    {
        // Destroy takes effect only at the end of the frame, so deactivating hides the shell at
        // once.
        if (shell.shape) { shell.shape.gameObject.SetActive(false); Destroy(shell.shape.gameObject); }
        foreach (Material material in shell.materials) if (material) Destroy(material);
    }
    void OnDisable() { Clear(); }
    sealed class Shell { public Transform shape, source; public Renderer renderer; public Material[] materials; }
}
