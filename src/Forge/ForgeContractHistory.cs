using System;
using UnityEngine;
using UnityEngine.SceneManagement;

// ============================================================================
// DATA CONTRACTS
// ============================================================================

/// <summary>Permanent, ornamental history of a completed named-sword contract.</summary>
[Serializable]
public sealed class ForgeContractHistory
{
    /// <summary>
    /// Public fields keep these in Unity serialization. bestValue is a double, as a sword's value
    /// is.
    /// </summary>
    public int clears;
    public int bestRound;
    public double bestValue;
}
