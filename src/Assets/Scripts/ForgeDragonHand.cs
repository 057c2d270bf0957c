/*
 * Poses a wrist and its finger and tip chains by writing local rotations directly from reach, grip
 * and pull weights, and Rest returns them to the all-zero pose.
 */
using UnityEngine;

/// <summary>Pure-transform finger articulation for dragon manipulation animations. No IK rig or physics.</summary>
public sealed class ForgeDragonHand : MonoBehaviour
{
    public Transform wrist;
    public Transform[] fingers;
    public Transform[] tips;

    public void Pose(float reach, float grip, float pull, float time)
    {
        if (wrist) wrist.localRotation = Quaternion.Euler(-1.5f * reach + 2 * grip, -12 * reach + 14 * grip, -1.5f * reach + grip);
        if (fingers == null) return;
        for (int i = 0; i < fingers.Length; i++)
        {
            // Grip curls fingers in a staggered order: finger 2 starts at grip ≈ .23 and is fully
            // curled by ≈ .93.
            float spread = Mathf.SmoothStep(0, 1, Mathf.Clamp01(grip * 1.45f - i * .17f));
            // Yaw fans the fingers symmetrically about the middle index.
            if (fingers[i]) fingers[i].localRotation = Quaternion.Euler(8 * reach - 6 * spread + pull * 1.5f, (i - (fingers.Length - 1) * .5f) * (5 * reach - 3 * spread), 0);
            if (tips != null && i < tips.Length && tips[i]) tips[i].localRotation = Quaternion.Euler(2 * reach - 5 * spread + pull * 2, 0, (i - (fingers.Length - 1) * .5f) * spread);
        }
    }
    public void Rest() => Pose(0, 0, 0, 0);
}
