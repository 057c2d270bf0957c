using UnityEngine;

/// <summary>추첨표: 결과마다 뽑기 표가 몇 장인지. 기본보다 늘어난 표는 +, 지워진 표는 ×.</summary>
public sealed class ForgeTicketPaper : MonoBehaviour
{
    /// <summary>One row per outcome, Destruction through GreatSuccess.</summary>
    public TextMesh[] rows;
    static double[] standard;

    public void Show(double[] tickets)
    {
        standard ??= ForgeEconomy.Deck(new ForgeCampaign());
        for (int i = 0; i < rows.Length && i < tickets.Length; i++)
        {
            if (!rows[i]) continue;
            int now = (int)tickets[i], usual = (int)standard[i];
            rows[i].text = now + "  " + new string('|', Mathf.Min(now, usual)) + new string('+', Mathf.Max(0, now - usual)) + new string('×', Mathf.Max(0, usual - now));
            rows[i].color = ForgeAnvilDisplay.OutcomeColor(i);
        }
    }
}
