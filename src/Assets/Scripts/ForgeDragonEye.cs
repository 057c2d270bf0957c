/*
 * Replaces a dragon's eye renderers with one flat quad drawn by a custom shader material, then
 * animates that material's gaze, pupil, rage and opening values each frame. Initialize must run
 * first, because until it builds the material, LateUpdate and Apply do nothing. Express sets pupil
 * pressure and rage from a mood, and SetReveal scales how open the eye is. LateUpdate drifts the
 * gaze, eases the pupil, times blinks and pushes the values through Apply, pausing while the
 * language menu is open.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class ForgeDragonEye : MonoBehaviour
{
    public static readonly Vector3 StareLocalPosition = new Vector3(-.18f, 2.30f, 1.65f);
    public static readonly Vector3 StareScale = Vector3.one * 1.4f;
    Material iris; Mesh mesh; float age, rage, pressure, glanceAt;
    Vector2 gaze, target;
    float pupil = .045f, blinkAt = 7.2f, blinkAge = -1, reveal = 1;
    public float Aperture { get; private set; } = 1;
    public int TriangleCount => mesh ? mesh.triangles.Length / 3 : 0;
    public void Initialize(ForgeDragonTribute dragon)
    {
        // If this child is missing, the method returns with iris still null, so the component
        // stays inert.
        var stare = dragon.eyeSurface.Find("Iris radial tissue"); if (!stare) return;
        var standard = stare.GetComponent<Renderer>();
        // Hides every renderer under the eye, inactive ones included, except the one that will
        // draw the quad.
        foreach (var r in dragon.eye.GetComponentsInChildren<Renderer>(true)) r.enabled = r == standard;
        if (dragon.eyeLight) dragon.eyeLight.intensity = 0;

        mesh = new Mesh { name = "Angular ember eye" };
        // The quad is 1 unit wide and .46 tall, pushed .14 toward negative z.
        mesh.vertices = new[] { new Vector3(-.5f, -.23f, -.14f), new Vector3(.5f, -.23f, -.14f), new Vector3(.5f, .23f, -.14f), new Vector3(-.5f, .23f, -.14f) };
        mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        stare.GetComponent<MeshFilter>().sharedMesh = mesh;

        iris = new Material(Resources.Load<Shader>("Forge/DragonEye")) { name = "Dragon / ember stare" };
        standard.sharedMaterials = new[] { iris };
        standard.shadowCastingMode = ShadowCastingMode.Off;
        standard.receiveShadows = false;
    }
    public void SetReveal(float value) { reveal = Mathf.Clamp01(value); Apply(); }

    /// <summary>Tiny pupil transitions for the given mood.</summary>
    public void Express(ForgeDragonMurmur.Mood mood)
    {
        // Threat gives .65, Dry .35 and every other mood .12; Roar also sets rage to full and
        // pushes the next blink 5 seconds away.
        pressure = mood == ForgeDragonMurmur.Mood.Threat ? .65f : mood == ForgeDragonMurmur.Mood.Dry ? .35f : .12f;
        if (mood == ForgeDragonMurmur.Mood.Roar) { rage = 1; blinkAt = age + 5; }
    }

    void OnEnable()
    {
        age = glanceAt = 0; blinkAge = -1; blinkAt = 7.2f; rage = 0;
    }
    void LateUpdate()
    {
        if (!iris || ForgeLanguageMenu.IsOpen) return;
        // Rage decays at .65 per second, so a full roar fades in about 1.5 seconds.
        age += Time.deltaTime; rage = Mathf.MoveTowards(rage, 0, Time.deltaTime * .65f);
        if (age > glanceAt)
        {
            glanceAt = age + 3.8f;
            target = new Vector2(Mathf.Sin(age * 1.7f) * .005f, Mathf.Cos(age * 1.13f) * .002f);
        }
        // Exponential easing keeps the drift speed independent of frame rate.
        gaze = Vector2.Lerp(gaze, target, 1 - Mathf.Exp(-9 * Time.deltaTime));
        // The pupil target runs from .045 down to .023 as max(pressure × .65, rage) rises; for
        // Threat, .4225 gives about .0357.
        pupil = Mathf.Lerp(pupil, Mathf.Lerp(.045f, .023f, Mathf.Max(pressure * .65f, rage)), 1 - Mathf.Exp(-7 * Time.deltaTime));
        // Blinks start only when fully revealed: first at 7.2 seconds, then 9.1 seconds after each
        // start.
        if (age >= blinkAt && blinkAge < 0 && reveal > .99f) { blinkAge = 0; blinkAt = age + 9.1f; }
        float blink = 0;
        if (blinkAge >= 0)
        {
            blinkAge += Time.deltaTime;
            // Closes over .075 seconds, reopens over .19, and resets at .265.
            blink = blinkAge < .075f ? blinkAge / .075f : 1 - (blinkAge - .075f) / .19f;
            if (blinkAge > .265f) { blinkAge = -1; blink = 0; }
        }
        Aperture = reveal * (1 - Mathf.Clamp01(blink));
        Apply();
    }
    void Apply()
    {
        if (!iris) return;
        iris.SetVector("_Gaze", new Vector4(gaze.x, gaze.y, 0, 0));
        // Taking the minimum lets a lowered SetReveal value act at once, before the next
        // LateUpdate recomputes Aperture.
        iris.SetFloat("_Pupil", pupil); iris.SetFloat("_Rage", rage); iris.SetFloat("_Open", Mathf.Min(Aperture, reveal));
    }
    void OnDestroy() { if (iris) Destroy(iris); if (mesh) Destroy(mesh); }
}
