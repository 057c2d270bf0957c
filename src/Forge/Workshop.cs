/*
 * Marks a workshop object with its kind, label, description, relic index and accent renderers,
 * read by other code.
 */
using UnityEngine;

/// <summary>
/// 작업실 구조물.
/// </summary>
public sealed class GPT6ForgeInteractable : MonoBehaviour
{
    public enum Kind
    {
        Furnace,
        Anvil,
        Window,
        Ledger,
        Relic,
        Vent,
        Bell,
        Reroll,
        SwordDeposit
    }
    public Kind kind;
    public string label;
    [TextArea] public string description;
    public int relicIndex;
    public Renderer[] accents;
}
