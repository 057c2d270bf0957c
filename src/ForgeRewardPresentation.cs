/// <summary>Words for the anvil's context line when an effect moved no gold.</summary>
public static class ForgeRewardPresentation
{
    /// <summary>"Item  text" for an item's proc; the bare text for the strike's own outcome.</summary>
    public static string EffectLabel(ForgeProc proc)
    {
        var item = ForgeEconomy.Item(proc.item);
        return item == null ? proc.text : item.Name + "  " + proc.text;
    }
}
