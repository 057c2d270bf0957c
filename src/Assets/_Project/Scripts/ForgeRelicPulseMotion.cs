/*
 * Plays a one-shot pop on its object and then destroys it, using unscaled time so timeScale does
 * not affect it. Scale eases from 0.15 to full in 0.07 s with a 10% overshoot and a brief tilt.
 * From 0.25 s the object shrinks while rising slightly, reaching zero scale at 0.37 s, when it is
 * destroyed.
 */
using UnityEngine;
using Object = UnityEngine.Object;

public sealed class ForgeRelicPulseMotion : MonoBehaviour
{
    Vector3 home;
    float age;
    void Awake() { home = transform.localPosition; transform.localScale = Vector3.one * 0.15f; }
    void Update()
    {
        age += Time.unscaledDeltaTime;
        float grow = Mathf.Clamp01(age / 0.07f), rest = Mathf.Clamp01((age - 0.25f) / 0.12f);
        float punch = 1f + 0.10f * Mathf.Sin(Mathf.Clamp01(age / 0.16f) * Mathf.PI);
        transform.localScale = Vector3.one * (Mathf.SmoothStep(0.15f, 1f, grow) * punch * (1f - rest * rest));
        transform.localPosition = home + Vector3.up * (-0.024f * (1f - grow) + rest * 0.012f);
        transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(Mathf.Clamp01(age / 0.24f) * Mathf.PI) * -7f);
        if (age >= 0.37f) Object.Destroy(gameObject);
    }
}
