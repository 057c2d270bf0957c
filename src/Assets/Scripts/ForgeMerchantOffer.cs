/*
 * Holds two serializable records: a merchant offer whose price grows with each purchase and whose
 * name comes from the codex for blades or the item table otherwise, and a run record formatting
 * elapsed time and best grade.
 */
using System;

[Serializable]
public sealed class ForgeMerchantOffer
{
    public string id;
    public double price, firstPrice;
    public int stock = 1, grade, quantity = 1, purchases;
    public bool sold;
    public int Capacity => Math.Max(1, stock);
    /// <summary>
    /// Stock below 1 still counts as one slot: stock 3 with 2 purchases leaves 1, and stock 0 with
    /// none bought leaves 1.
    /// </summary>
    public int Remaining => sold ? 0 : Math.Max(0, Capacity - purchases);
    // 同一货位每卖出一件，下一件贵 25%
    public double PriceMultiplier => Math.Pow(1.25, purchases);
    public bool IsSword => id == "sword" || id == "worldtree" || id == "seafood" || id == "funerary";
    public int SwordId => id == "worldtree" ? 100 + grade / 2 : id == "seafood" ? 200 + grade / 2 : id == "funerary" ? 3000 + grade / 2 : ForgeSwordEvolution.ResolveId(grade, 0, 0);
    public string Name
    {
        get
        {
            if (IsSword) { int sword = SwordId; return ForgeLocalization.T("sword." + sword + ".name", Array.Find(ForgeCodex.Entries, e => e.id == sword)?.name ?? ForgeLocalization.T("ui.iron_sword")); }
            var item = ForgeEconomy.Item(id);
            return item == null ? id : item.Name;
        }
    }
}

[Serializable]
public sealed class ForgeRunRecord
{
    public float seconds;
    public int highestGrade, swordCreditsEarned;
    public double goldEarned;
    /// <summary>
    /// Hours appear only past one hour: 3725 s gives 1:02:05, and 125.9 s floors to 125 s and gives
    /// 2:05.
    /// </summary>
    public string Duration { get { var t = TimeSpan.FromSeconds(Math.Floor(Math.Max(0, seconds))); return t.TotalHours >= 1 ? (int)t.TotalHours + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00") : t.Minutes + ":" + t.Seconds.ToString("00"); } }
    public string BestSword => "+" + Math.Max(0, highestGrade);
}
