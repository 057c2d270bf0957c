/*
 * Defines the forge's outcome and element enums, each with a trailing None member, plus
 * non-negative weight bonuses for the two success outcomes.
 */
using System;
using System.Security.Cryptography;
using UnityEngine;

public enum ForgeOutcome { Destruction, Damage, Hold, Success, GreatSuccess, None }
public enum ForgeElement { Iron, Fire, Water, Growth, Earth, Lightning, None }

[Serializable]
public struct ForgeProbabilityModifiers
{
    [Min(0)] public float successWeightBonusPercent;
    [Min(0)] public float greatSuccessWeightBonusPercent;
}
