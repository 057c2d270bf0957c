/*
 * Draws a dark two-line plaque at top centre with the contract's day status and the next
 * settlement threshold. It shows only while the player focuses the bell or the window station and
 * no start screen, tutorial, busy state, sword issuing, finished run or language menu is active.
 * Initialize must hand over the room first; until then OnGUI returns without drawing.
 */
using UnityEngine;

/// <summary>
/// 종이나 창구를 바라볼 때 계약의 남은 기한과 다음 정산 기준을 상단 현판으로 보여줍니다.
/// </summary>
public sealed class ForgeContractOutlook : MonoBehaviour
{
    GPT6ForgeRoom room;

    public void Initialize(GPT6ForgeRoom owner) => room = owner;

    void OnGUI()
    {
        if (!room || room.StartScreenActive || room.TutorialActive || room.Busy ||
            room.IssuingSwords || room.runComplete || ForgeLanguageMenu.IsOpen)
            return;
        GPT6ForgeInteractable focus = room.FocusedStation;
        if (!focus || focus.kind != GPT6ForgeInteractable.Kind.Bell &&
            focus.kind != GPT6ForgeInteractable.Kind.Window)
            return;

        ForgeCampaign campaign = room.Campaign;
        // Endless campaigns never reach a last day; otherwise, for example, round 7 with a
        // deadline of 7 counts as the last day.
        bool lastDay = !campaign.endless && campaign.round >= campaign.ContractDeadline;
        string status = campaign.endless
            ? ForgeLocalization.F("contract.endless", campaign.round)
            : ForgeLocalization.F("contract.remaining", campaign.round, campaign.ContractDeadline);

        // 다음 정산 기준은 다음 계약일 quota에 letter 등급 배율을 반영합니다.
        double nextQuota = ForgeEconomy.Round(ForgeEconomy.Data.config.Quota(campaign.round + 1) *
            (campaign.Rank("letter") > 0 ? 0.95 : 1d));
        // On the last day the computed quota is not shown; otherwise, for example, a next-round
        // quota of 1000 with a letter rank above zero becomes Round(950).
        string next = lastDay
            ? ForgeLocalization.T("contract.lastday")
            : ForgeLocalization.F("contract.next", ForgeEnhancementBalance.Money(nextQuota));

        // Matrix and colour are saved here and restored at the end so later IMGUI drawing does not
        // inherit this scale or tint.
        Matrix4x4 oldMatrix = GUI.matrix;
        Color oldColor = GUI.color;
        // 1920x1080 기준 좌표계로 배율합니다.
        float scale = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
        GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);

        // 상단 중앙의 어두운 면에 2줄로 배치합니다.
        Rect panel = new Rect((Screen.width / scale - 700f) / 2f, 45f, 700f, 100f);
        // The panel's x uses Screen.width / scale because the matrix scales every coordinate, so
        // at 3840x2160 (scale 2) the virtual width is 1920 and x is 610.
        GUI.color = new Color(0.045f, 0.032f, 0.018f, 0.95f);
        GUI.DrawTexture(panel, Texture2D.whiteTexture);
        GUI.color = Color.white;
        GUIStyle style = new GUIStyle(GUI.skin.label)
        {
            font = room.interfaceFont,
            fontSize = 25,
            alignment = TextAnchor.MiddleCenter
        };
        style.normal.textColor = new Color(0.91f, 0.84f, 0.66f);
        GUI.Label(new Rect(panel.x + 12f, panel.y + 7f, panel.width - 24f, 38f), status, style);

        style.fontSize = 28;
        style.normal.textColor = lastDay ? new Color(0.72f, 0.86f, 0.81f) : Color.white;
        // Shrinks the second line one point at a time from 28 until it fits the panel width minus
        // 32, stopping at 17 even if it still overflows.
        while (style.fontSize > 17 && style.CalcSize(new GUIContent(next)).x > panel.width - 32f)
            style.fontSize--;
        GUI.Label(new Rect(panel.x + 12f, panel.y + 45f, panel.width - 24f, 45f), next, style);
        GUI.color = oldColor;
        GUI.matrix = oldMatrix;
    }
}
