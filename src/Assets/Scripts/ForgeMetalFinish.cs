/*
 * Retunes metallic materials in place to a tempered-metal shader loaded from Resources. It skips
 * materials tagged as authored, those with metallic below 0.45, textured materials, gem, crystal
 * or enamel names, and any case where the shader is missing.
 */
using UnityEngine;

public static class ForgeMetalFinish {
    public static void Configure(Material material) {
        if (material.GetTag("ForgeSurfaceFinish", false) == "Authored") {
            return;
        }
        if (!material.HasProperty("_Metallic") || material.GetFloat("_Metallic") < 0.45f) {
            return;
        }
        if (material.GetTexture("_BumpMap") != null || material.GetTexture("_MetallicGlossMap") != null) {
            return;
        }
        var tempered = Resources.Load<Shader>("Forge/TemperedMetal");
        if (!tempered) {
            return;
        }
        var name = material.name.ToLowerInvariant();
        if (name.Contains("gem") || name.Contains("crystal") || name.Contains("enamel")) {
            return;
        }
        // Precious-sounding names get a glossier, less worn finish.
        var precious = name.Contains("gold") || name.Contains("brass") || name.Contains("silver") || name.Contains("bevel") || name.Contains("edge") || name.Contains("trim");
        var glossiness = material.GetFloat("_Smoothness");
        material.shader = tempered;
        // Smoothness 0.6 becomes 0.522 for precious names (range 0.42–0.73); otherwise it becomes
        // 0.45, which is clamped to 0.43.
        material.SetFloat("_Smoothness", precious ? Mathf.Clamp(glossiness * 0.87f, 0.42f, 0.73f) : Mathf.Clamp(glossiness * 0.75f, 0.22f, 0.43f));
        material.SetFloat("_FinishWear", precious ? 0.28f : 0.62f);
        material.SetFloat("_Relief", precious ? 0.035f : 0.09f);
    }
}
