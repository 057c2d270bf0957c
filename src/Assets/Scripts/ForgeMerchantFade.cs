/*
 * Makes a whole child hierarchy fadeable, and also declares serializable language-pack records and
 * a bobbing merchant item. Prepare records each child light's intensity and gives every non-null
 * shared material on child renderers its own copy. Copies that use the ForgeTax merchant shader or
 * a Universal Render Pipeline shader are switched to alpha-blended transparency. SetVisibility
 * then pushes a visibility factor into per-slot property blocks and scales the lights from their
 * recorded intensities. Prepare must run before SetVisibility, since the block, lights and
 * brightness arrays are created there, and OnDestroy frees the copies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable] public sealed class ForgeLanguageInfo { public string code; public string nativeName; }
[Serializable] public sealed class ForgeLanguageTranslation { public string key; public string text; }
[Serializable] public sealed class ForgeLanguagePack { public string code; public string nativeName; public ForgeLanguageTranslation[] entries; }

public sealed class ForgeMerchantFade : MonoBehaviour {
    /// <summary>
    /// Each entry pairs a renderer with the copied material array, so array positions match that
    /// renderer's material slot indices.
    /// </summary>
    private readonly List<Surface> surfaces = new List<Surface>();
    private readonly List<Material> copies = new List<Material>();
    private Light[] lights;
    /// <summary>
    /// brightness[i] is the intensity of lights[i] captured in Prepare, so fading never compounds:
    /// 2.0 at value 0.5 gives 1.0, and value 1 restores 2.0.
    /// </summary>
    private float[] brightness;
    private MaterialPropertyBlock block;

    /// <summary>
    /// Running this again copies the already copied materials and adds the renderers to surfaces a
    /// second time.
    /// </summary>
    public void Prepare() {
        block = new MaterialPropertyBlock();
        lights = GetComponentsInChildren<Light>();
        brightness = new float[lights.Length];
        for (var index = 0; index < lights.Length; index++) {
            brightness[index] = lights[index].intensity;
        }
        foreach (var renderer in GetComponentsInChildren<Renderer>()) {
            var materials = renderer.sharedMaterials;
            for (var index = 0; index < materials.Length; index++) {
                // Null slots stay null in the array, so slot positions still line up with material
                // indices.
                if (!materials[index]) {
                    continue;
                }
                // Working on a copy keeps the fade from changing other objects that share the
                // asset; the copy is destroyed in OnDestroy.
                var material = new Material(materials[index]);
                copies.Add(material);
                materials[index] = material;
                // Only these shaders are converted to transparent blending; copies using other
                // shaders keep their original blend state.
                if (material.shader.name == "ForgeTax/Merchant/MaterialSurface" || material.shader.name.StartsWith("Universal Render Pipeline/")) {
                    if (material.HasProperty("_Surface")) {
                        material.SetFloat("_Surface", 1f);
                    }
                    if (material.HasProperty("_SrcBlend")) {
                        material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    }
                    if (material.HasProperty("_DstBlend")) {
                        material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    }
                    if (material.HasProperty("_ZWrite")) {
                        material.SetFloat("_ZWrite", 0f);
                    }
                    material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.SetOverrideTag("RenderType", "Transparent");
                    // 3000 is Unity's Transparent render queue, so these draw after opaque
                    // geometry.
                    material.renderQueue = 3000;
                    material.SetShaderPassEnabled("ShadowCaster", false);
                }
            }
            renderer.sharedMaterials = materials;
            surfaces.Add(new Surface { renderer = renderer, materials = materials });
        }
        // Starts fully visible, which also writes an initial property block for every slot.
        SetVisibility(1f);
    }

    /// <summary>
    /// No clamping is applied: 0 hides, 1 shows fully, and values above 1 push lights past their
    /// recorded intensity.
    /// </summary>
    public void SetVisibility(float value) {
        foreach (var surface in surfaces) {
            if (!surface.renderer) {
                continue;
            }
            for (var index = 0; index < surface.materials.Length; index++) {
                var material = surface.materials[index];
                if (!material) {
                    continue;
                }
                // One shared block is refilled for each slot and then assigned to that slot alone
                // through the indexed overload.
                surface.renderer.GetPropertyBlock(block);
                block.SetFloat("_Visibility", value);
                // The fallback scales the material's own alpha, so the fade is relative to the
                // authored colour: alpha 0.8 at value 0.5 becomes 0.4.
                if (!material.HasProperty("_Visibility") && material.HasProperty("_BaseColor")) {
                    var colour = material.GetColor("_BaseColor");
                    colour.a *= value;
                    block.SetColor("_BaseColor", colour);
                }
                surface.renderer.SetPropertyBlock(block, index);
            }
        }
        for (var index = 0; index < lights.Length; index++) {
            if (lights[index]) {
                lights[index].intensity = brightness[index] * value;
            }
        }
    }

    private void OnDestroy() {
        foreach (var material in copies) {
            if (material) {
                Destroy(material);
            }
        }
    }

    private sealed class Surface { public Renderer renderer; public Material[] materials; }
}

public sealed class ForgeMerchantItem : MonoBehaviour {
    public ForgeGhostMerchant merchant;
    public int index;
    public Transform model;
    private Vector3 rest;

    /// <summary>
    /// rest is captured once, so Update offsets from a fixed point instead of drifting.
    /// </summary>
    private void Start() {
        rest = transform.localPosition;
    }

    private void Update() {
        // The bob is ±0.025 units with a period of about 4.65 s, and index shifts the phase so
        // neighbouring items move out of step.
        transform.localPosition = rest + Vector3.up * Mathf.Sin(Time.time * 1.35f + index * 1.8f) * 0.025f;
        if (model) {
            // Yaw swings ±14 degrees while the current z rotation is kept.
            model.localRotation = Quaternion.Euler(0f, Mathf.Sin(Time.time * 0.55f + index) * 14f, model.localEulerAngles.z);
        }
    }

    /// <summary>
    /// An index outside merchantOffers throws when this is read.
    /// </summary>
    public ForgeMerchantOffer Offer { get { return merchant.room.Campaign.merchantOffers[index]; } }
}
