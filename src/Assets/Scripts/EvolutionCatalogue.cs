/*
 * Asset listing sword evolution entries, each pairing an id, grade, family and display name with a
 * prefab.
 */
using UnityEngine;

namespace ForgeTax.Standalone
{
        [CreateAssetMenu(menuName = "ForgeTax/Sword evolution catalogue")]
    public sealed class EvolutionCatalogue : ScriptableObject
{
    [System.Serializable] public class Entry { public int id; public int grade; public int family; public string displayName; public GameObject prefab; }
    public Entry[] entries;
    }
}
