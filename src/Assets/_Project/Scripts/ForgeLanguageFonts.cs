using UnityEngine;

/// <summary>Korean and English keep the authored interface font; other languages use the universal font.</summary>
public sealed class ForgeLanguageFonts : MonoBehaviour
{
    GPT6ForgeRoom room;
    Font authored;
    public void Initialize(GPT6ForgeRoom owner)
    {
        room = owner; authored = owner.interfaceFont;
        ForgeLocalization.Changed += Apply;
        Apply();
    }
    void Apply()
    {
        if (!room) return;
        string code = ForgeLocalization.LanguageCode;
        Font universal = code == "ko" || code == "en" ? null : ForgeLocalization.UniversalFont;
        room.interfaceFont = universal ? universal : authored;
    }
    void OnDestroy() => ForgeLocalization.Changed -= Apply;
}
