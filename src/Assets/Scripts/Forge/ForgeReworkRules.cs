using UnityEngine;

/// <summary>
/// 改版规则：元素遗物不再进牌组（Rank 恒为 0），只给剑上色、给敲击加元素粒子；
/// 狂热按 ForgeSwordEffects 的时间戳走（feverStarted / feverUntil / feverDuration）。
/// </summary>
public static class ForgeReworkRules
{
    // 计时牌归零后仍算狂热的最后一下（输入延迟的余量）
    public const float FeverGrace = .2f;

    public static ForgeElement Element(string id) => id == "fire" ? ForgeElement.Fire : id == "water" ? ForgeElement.Water : id == "growth" ? ForgeElement.Growth
        : id == "earth" ? ForgeElement.Earth : id == "lightning" ? ForgeElement.Lightning : ForgeElement.None;
    public static string ElementId(ForgeElement e) => e == ForgeElement.Fire ? "fire" : e == ForgeElement.Water ? "water" : e == ForgeElement.Growth ? "growth"
        : e == ForgeElement.Earth ? "earth" : e == ForgeElement.Lightning ? "lightning" : "";
    public static Color Tint(ForgeElement e) => e == ForgeElement.Iron ? new Color(1f, .42f, .1f) : e == ForgeElement.Fire ? new Color(1f, .22f, .04f)
        : e == ForgeElement.Water ? new Color(.16f, .55f, 1f) : e == ForgeElement.Growth ? new Color(.36f, .92f, .3f)
        : e == ForgeElement.Earth ? new Color(.72f, .5f, .24f) : e == ForgeElement.Lightning ? new Color(.62f, .66f, 1f) : Color.white;

    /// <summary>Strikes count as frenzy until the clock runs out; FinishFever then closes it.</summary>
    public static bool Fever(ForgeSwordEffects e, float now) => e.feverUntil > 0 && now < e.feverUntil;
    /// <summary>What the overlays show: the frenzy minus its grace, so the anvil's clock reads 0.0 as it ends.</summary>
    public static bool FeverVisible(ForgeSwordEffects e, float now) => e.feverUntil > 0 && now >= e.feverStarted && now < e.feverUntil - FeverGrace;
    public static float FeverAge(ForgeSwordEffects e, float now) => Mathf.Max(0f, now - e.feverStarted);
    public static float FeverEnvelope(float age) => Mathf.SmoothStep(0f, 1f, age / .12f);
    public static Color FeverColor(float age, float offset)
    {
        float h = (age * .9f + offset) * Mathf.PI * 2f;
        return new Color(Mathf.Clamp01(.5f + .75f * Mathf.Cos(h)), Mathf.Clamp01(.5f + .75f * Mathf.Cos(h - 2.0944f)), Mathf.Clamp01(.5f + .75f * Mathf.Cos(h - 4.1888f)));
    }
    /// <summary>A restored frenzy whose time ran out meanwhile ends without its finish bonus.</summary>
    public static void Expire(ForgeSwordEffects e, float now) { if (e.feverUntil > 0 && now >= e.feverUntil) { e.feverUntil = 0; e.bellowsHits = 0; } }
}
