/*
 * Builds three cached IMGUI label styles (title, body, action) from a font at a scale tied to
 * screen height. These styles are used to measure and draw dark panels and captions. Prepare must
 * run before PanelHeight, Panel or Caption, because those read the shared static styles. Prepare
 * rebuilds the styles only when the font or scale changes. PanelHeight mirrors the vertical layout
 * that Panel draws, so a caller can size its Rect before drawing.
 */
using UnityEngine;

/// <summary>Shared scaling panels for player-facing readouts. The HUD draws
/// into a fixed-size 1080p canvas, so its type is allowed to scale above that
/// authored size on bigger windows without becoming desktop-sized.</summary>
public static class ForgeReadableUI
{
    static GUIStyle title, body, action;
    static Font cachedFont;
    static float cachedScale;

    /// <summary>
    /// Scale is 1 at 1080 px tall. At 540 px the raw 0.5 clamps to 0.55, and at 2160 px or more it
    /// stays 2.
    /// </summary>
    public static float Scale => Mathf.Clamp(Screen.height / 1080f, 0.55f, 2f);

    public static void Prepare(Font font)
    {
        float scale = Scale;
        // A null title means Prepare has never run. Otherwise the styles are rebuilt only after a
        // font change or window resize.
        if (title != null && cachedFont == font && Mathf.Approximately(cachedScale, scale)) return;
        cachedFont = font;
        cachedScale = scale;
        // At scale 1 the sizes are body 24, title 29 and action 21 px; at 0.55 body rounds to 13.
        body = new GUIStyle(GUI.skin.label) { font = font, fontSize = Mathf.RoundToInt(24 * scale),
            wordWrap = true, alignment = TextAnchor.UpperLeft, padding = new RectOffset(), richText = false };
        body.normal.textColor = new Color(0.96f, 0.93f, 0.84f);
        // Title copies body's settings and is the only style with rich text enabled.
        title = new GUIStyle(body) { fontSize = Mathf.RoundToInt(29 * scale), fontStyle = FontStyle.Bold, richText = true };
        title.normal.textColor = new Color(1f, 0.91f, 0.7f);
        action = new GUIStyle(body) { fontSize = Mathf.RoundToInt(21 * scale) };
        action.normal.textColor = new Color(0.78f, 0.86f, 0.88f);
    }

    /// <summary>
    /// Null or empty text measures as zero, so missing sections add no height.
    /// </summary>
    static float Height(string text, GUIStyle style, float width)
        => string.IsNullOrEmpty(text) ? 0 : style.CalcHeight(new GUIContent(text), width);

    public static float PanelHeight(float width, string heading, string text, string footer = "")
    {
        float scale = Scale;
        // Leaves 24 * scale of padding on each side, matching Panel's text column.
        float inner = width - 48 * scale;
        // 36 * scale covers Panel's 18 * scale top inset plus an equal bottom margin. The 25 *
        // scale footer gap matches Panel's 12 before the divider plus 13 after it.
        return 36 * scale + Height(heading, title, inner) +
               (string.IsNullOrEmpty(text) ? 0 : 12 * scale + Height(text, body, inner)) +
               (string.IsNullOrEmpty(footer) ? 0 : 25 * scale + Height(footer, action, inner));
    }

    public static void Panel(Rect r, string heading, string text, string footer = "",
        Color? footerColor = null)
    {
        float scale = Scale;
        var restore = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.42f);
        // The shadow is offset by 4 and 5 scaled units and drawn first, so only its lower-right
        // edge shows past the panel.
        GUI.DrawTexture(new Rect(r.x + 4 * scale, r.y + 5 * scale, r.width, r.height), Texture2D.whiteTexture);
        GUI.color = new Color(0.027f, 0.024f, 0.019f, 0.98f);
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = new Color(0.33f, 0.28f, 0.19f);
        // Draws a 3 * scale wide accent strip on the panel's left edge.
        GUI.DrawTexture(new Rect(r.x, r.y, 3 * scale, r.height), Texture2D.whiteTexture);
        GUI.color = Color.white;
        float x = r.x + 24 * scale, y = r.y + 18 * scale, width = r.width - 48 * scale;
        float height = Height(heading, title, width);
        GUI.Label(new Rect(x, y, width, height), heading, title);
        y += height;
        if (!string.IsNullOrEmpty(text))
        {
            y += 12 * scale; height = Height(text, body, width);
            GUI.Label(new Rect(x, y, width, height), text, body); y += height;
        }
        if (!string.IsNullOrEmpty(footer))
        {
            y += 12 * scale; GUI.color = new Color(0.30f, 0.27f, 0.22f);
            // The divider is one scaled unit tall.
            GUI.DrawTexture(new Rect(x, y, width, scale), Texture2D.whiteTexture);
            GUI.color = Color.white; y += 13 * scale;
            var color = action.normal.textColor;
            // The footer colour is applied to the shared action style only for this label. It is
            // then restored so later panels get the default colour.
            if (footerColor.HasValue) action.normal.textColor = footerColor.Value;
            GUI.Label(new Rect(x, y, width, Height(footer, action, width)), footer, action);
            action.normal.textColor = color;
        }
        // Restores the caller's GUI.color, which the panel drawing changed several times.
        GUI.color = restore;
    }

    public static void Caption(float centerX, float y, float maxWidth, string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        float scale = Scale;
        // The box hugs single-line text plus 18 * scale padding per side. It is capped at
        // maxWidth, where the body style then wraps.
        float width = Mathf.Min(maxWidth, body.CalcSize(new GUIContent(text)).x + 36 * scale);
        float height = body.CalcHeight(new GUIContent(text), width - 36 * scale) + 20 * scale;
        var restore = GUI.color;
        GUI.color = new Color(0.025f, 0.023f, 0.019f, 0.96f);
        GUI.DrawTexture(new Rect(centerX - width / 2f, y, width, height), Texture2D.whiteTexture);
        GUI.color = Color.white;
        GUI.Label(new Rect(centerX - width / 2f + 18 * scale, y + 10 * scale, width - 36 * scale, height - 20 * scale), text, body);
        GUI.color = restore;
    }
}
