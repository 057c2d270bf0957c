/*
 * F2 toggles a command console that spawns a sword of a chosen kind and level through the room,
 * and Escape closes it. Static IsOpen and BlocksInput let other code ignore input while the
 * console is open. Opening releases the player's cursor and remembers whether it was captured, and
 * closing or disabling recaptures it only in that case. Text typed into the IMGUI field runs
 * through Execute on Enter, and the returned message is shown below.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// 개발·플레이 점검용 F2 명령 콘솔입니다.
/// </summary>
[DefaultExecutionOrder(-500)]
public sealed class ForgeDebugConsole : MonoBehaviour
{
    GPT6ForgeRoom room;
    string input = "";
    string output = "spawn dragon 20  |  help";
    /// <summary>
    /// Requests keyboard focus for the text field on the next OnGUI, after which it is cleared.
    /// </summary>
    bool focus;
    /// <summary>
    /// Capture state at the moment of opening, used to decide whether closing recaptures the
    /// cursor.
    /// </summary>
    bool wasCaptured;
    GUIStyle field, label;

    public static bool IsOpen { get; private set; }
    public static bool BlocksInput
    {
        // Also true on the frame F2 is pressed, so that press counts as blocked whether other
        // scripts read this before or after Update flips IsOpen.
        get { return IsOpen || Keyboard.current != null && Keyboard.current.f2Key.wasPressedThisFrame; }
    }

    public void Initialize(GPT6ForgeRoom owner) => room = owner;

    void Update()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null)
            return;
        // F2 toggles both ways, while Escape only closes.
        if (keyboard.f2Key.wasPressedThisFrame || IsOpen && keyboard.escapeKey.wasPressedThisFrame)
            SetOpen(!IsOpen);
    }

    void SetOpen(bool value)
    {
        IsOpen = value;
        focus = value;
        if (value)
        {
            wasCaptured = room.player.Captured;
            room.player.ReleaseCursor();
        }
        else if (wasCaptured)
            room.player.Capture();
    }

    public string Execute(string command)
    {
        // Empty entries are dropped, so "spawn  dragon  20" with extra spaces still yields three
        // words.
        string[] words = command.Trim().Split(new[] { ' ' },
            System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 1 && words[0].Equals("help", System.StringComparison.OrdinalIgnoreCase))
            return ForgeLocalization.T("debug.d8f74f86d3");
        if (words.Length != 3 || !words[0].Equals("spawn", System.StringComparison.OrdinalIgnoreCase))
            return ForgeLocalization.T("debug.f2141ac83e");

        int level;
        // Accepts 0 to 20 with an optional leading '+', so "+15" gives 15 while "21" or "-1" is
        // rejected.
        if (!int.TryParse(words[2].TrimStart('+'), out level) || level < 0 || level > 20)
            return ForgeLocalization.T("debug.a1ba970593");
        string token = words[1].ToLowerInvariant();
        // 영어 토큰과 대장간에 표시되는 검 이름을 모두 받습니다.
        string[] names = {
            "fortress", "holy", "saw", "dragon", "rune", "split", "seafood", "funerary"
        };
        string[] localized = { "성채검", "성검", "톱니검", "용아검", "룬검", "분열검", "해물검", "장송검" };
        // Both arrays share one order, so the index found in either is the kind passed to
        // DebugSpawnSword; lowercasing leaves the Korean names unchanged.
        int kind = System.Array.IndexOf(names, token);
        if (kind < 0)
            kind = System.Array.IndexOf(localized, token);
        if (kind < 0)
            return ForgeLocalization.T("debug.7c592efbae");
        return room.DebugSpawnSword(kind, level);
    }

    void OnGUI()
    {
        if (!IsOpen)
            return;
        // Styles are built lazily inside OnGUI, where GUI.skin is available, and rebuilt if the
        // room's interface font changes.
        if (field == null || field.font != room.interfaceFont)
        {
            field = new GUIStyle(GUI.skin.textField) { font = room.interfaceFont, fontSize = 22 };
            label = new GUIStyle(GUI.skin.label) { font = room.interfaceFont, fontSize = 18, wordWrap = true };
        }
        GUI.Box(new Rect(12f, 12f, Mathf.Min(920, Screen.width - 24), 190f), GUIContent.none);
        GUI.Label(new Rect(24f, 20f, 860f, 28f), ForgeLocalization.T("debug.307bdde6e1"), label);
        // Enter는 TextField보다 먼저 처리해 명령을 실행합니다.
        Event current = Event.current;
        if (current.type == EventType.KeyDown && (current.keyCode == KeyCode.Return ||
            current.keyCode == KeyCode.KeypadEnter))
        {
            output = Execute(input);
            input = "";
            focus = true;
            // Consuming the event keeps the TextField from receiving the Enter key; clearing input
            // and re-requesting focus leaves the field ready for the next command.
            current.Use();
        }
        GUI.SetNextControlName("ForgeCommand");
        // Input is capped at 120 characters.
        input = GUI.TextField(new Rect(24f, 58f, Mathf.Min(884, Screen.width - 48), 36f), input, 120, field);
        if (focus)
        {
            GUI.FocusControl("ForgeCommand");
            focus = false;
        }
        GUI.Label(new Rect(24f, 102f, Mathf.Min(884, Screen.width - 48), 94f), output, label);
    }

    void OnDisable()
    {
        if (IsOpen && room && room.player && wasCaptured)
            room.player.Capture();
        // IsOpen is static, so it is reset here to keep other scripts from seeing the console as
        // open after this object is disabled.
        IsOpen = false;
    }
}
