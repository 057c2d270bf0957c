using UnityEngine;

/// <summary>标记武器上的纯特效节点（光晕、拖尾、粒子）：不参与包围盒、碰撞或放缩。</summary>
public sealed class ForgeWeaponEffect : MonoBehaviour { }
