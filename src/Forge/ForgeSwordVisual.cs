using UnityEngine;

/// <summary>The plain steel stands in whenever no evolved model is mounted. Mounts and scrap switch it off.</summary>
[DefaultExecutionOrder(160)]
public sealed class ForgeSwordVisual : MonoBehaviour
{
    GPT6Sword sword;
    void Awake() => sword = GetComponent<GPT6Sword>();
    void LateUpdate() { if (sword && sword.steel) sword.steel.enabled = !sword.broken && !(sword.Evolution && sword.Evolution.Active); }
}
