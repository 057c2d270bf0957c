using System;

/// <summary>One row of Forge/Economy's items: a relic (bought with sword credits) or a consumable (sold by the ghost merchant for gold).</summary>
[Serializable] public sealed class ForgeItemDefinition
{
    public string id, name, visual, family, unlock;
    public int price, min = 1, rarity, quantity = 1;
    public bool consumable;
    public double goldFraction, goldMinimum;
    // 改版后遗物只有持有/未持有：上限 1，未到出现轮次为 0
    public int Cap(int round) => consumable || round < min ? 0 : 1;
    public string Name => ForgeLocalization.T("item." + id + ".name", name);
}

/// <summary>One effect that fired on a strike: the item, its printed text and the sword's value around it.</summary>
[Serializable] public sealed class ForgeProc
{
    public string item, text;
    public double before, after;
    public ForgeProc(string item, string text, double before, double after) { this.item = item; this.text = text; this.before = before; this.after = after; }
}
