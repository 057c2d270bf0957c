/*
 * Stages a scripted tail-sweep death in the forge room. Growl audio rises while lamps flicker and
 * then cut out, a wall breaks into physics debris, and a tail mesh sweeps across the room. If the
 * tail reaches the player, the camera drops to the floor under a red vignette. Initialize must run
 * first: it finds the wall and rack, builds the audio, sparks, rim light and vignette, and starts
 * a coroutine that pre-builds inactive fragment bodies over many frames. Play waits for that work,
 * moves through named stages reported by Stage and StageChanged, and scales every captured light
 * by one shared gain. ResetPresentation undoes the run, but it keeps the prepared shards so the
 * sequence can replay.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
/// <summary>
/// An order of 500 makes this LateUpdate run after scripts with a lower order, so ApplyLights
/// overwrites any light intensity those scripts wrote earlier in the frame.
/// </summary>
[DefaultExecutionOrder(500)]
public sealed class ForgeDragonTailDeath : MonoBehaviour
{
    static readonly ProfilerMarker ReleaseMarker = new("Forge.Tail.Release"), BreakMarker = new("Forge.Tail.BreakWall");
    /// <summary>
    /// Times in seconds into the 5.02 s growl rise at which a blackout and arc begin. They pair
    /// index by index with CutLengths, so both arrays must stay the same length. For example, the
    /// cut at 2.7 with length .07 keeps the lights dark until 2.77.
    /// </summary>
    static readonly float[] Cuts = { 0.55f, 1.68f, 2.7f, 2.88f, 3.66f, 3.8f, 3.95f, 4.45f, 4.56f, 4.67f, 4.79f };
    static readonly float[] CutLengths = { .10f, .18f, .07f, .12f, .065f, .075f, .13f, .045f, .06f, .055f, .10f };
    GPT6ForgeRoom room;
    ForgeDragonTribute dragon;
    GameObject tail, fragments;
    Renderer wall;
    Transform rack;
    /// <summary>
    /// Holds only originals that were active when Hide turned them off, so ResetPresentation
    /// re-enables exactly those.
    /// </summary>
    readonly List<GameObject> hidden = new();
    /// <summary>
    /// Baseline intensity of each captured light, which ApplyLights multiplies by lightingGain.
    /// </summary>
    readonly Dictionary<Light, float> lights = new();
    /// <summary>
    /// Property blocks as they were at capture time, which RestoreLights puts back on the lamp
    /// glass.
    /// </summary>
    readonly Dictionary<Renderer, MaterialPropertyBlock> lampBlocks = new();
    readonly Dictionary<Renderer, Color> lampEmission = new();
    /// <summary>
    /// Originals queued while the breakup is being prepared; BreakWall hides them all in the same
    /// frame the fragments appear.
    /// </summary>
    readonly List<GameObject> pendingHide = new();
    /// <summary>
    /// Sorted by delay once preparation ends; nextShard indexes the next shard ReleaseShards will
    /// wake.
    /// </summary>
    readonly List<Shard> preparedShards = new();
    AudioSource growl, impact, electric, wind;
    AudioClip[] arcs;
    AudioClip powerCut;
    AudioClip swish;
    ParticleSystem electricalSparks;
    /// <summary>
    /// Scratch block reused by ApplyLights so it allocates nothing per frame.
    /// </summary>
    MaterialPropertyBlock lampWork;
    int nextShard;
    /// <summary>
    /// Set once PrewarmBreakup finishes and never cleared, because a reset only re-parks the shards
    /// and does not rebuild them.
    /// </summary>
    bool breakupReady;
    Coroutine breakupPreparation;
    public bool Active { get; private set; }
    /// <summary>
    /// Launch moves every launched fragment onto this layer and excludes the layer from the
    /// fragment's own body, so fragments do not collide with each other.
    /// </summary>
    const int DebrisLayer = 8;
    Collider playerCollider;
    Light impactRim;
    Texture2D deathVignette;
    public const float SweepDuration = 0.62f;
    Vector3 restorePosition;
    Quaternion restoreRotation;
    float restoreFov;
    /// <summary>
    /// Set by Play and cleared by ResetPresentation once the camera is returned. While it is set,
    /// LateUpdate also keeps reapplying the light gain.
    /// </summary>
    bool restoreNeeded;
    public string Stage { get; private set; } = "Idle";
    public bool FreeMovement { get; private set; }
    public int DynamicPieces { get; private set; }
    Material stone;
    Vector3 debrisHome;
    Quaternion debrisRotation;
    bool warningLighting;
    /// <summary>
    /// A value of -1 means no wound yet, and DrawWoundOverlay draws nothing.
    /// </summary>
    float woundedAt = -1f;
    float lightingGain = 1f;
    Coroutine warningFlicker;
    public event System.Action<string> StageChanged;

    public void Initialize(GPT6ForgeRoom owner)
    {
        lampWork = new MaterialPropertyBlock();
        // The room must be assigned here, before BuildElectricalSparks reads room.strikeSparks.
        room = owner; dragon = room.dragon; playerCollider = room.player.GetComponent<Collider>();
        // Matches the exact renderer name. If none matches, wall and stone stay null and
        // PrepareBreakup skips the wall grid.
        foreach (var r in room.GetComponentsInChildren<Renderer>(true)) if (r.name == "Left wall") { wall=r; stone=r.sharedMaterial; break; }
        // Only direct children of the room are searched.
        foreach (Transform child in room.transform) if (child.name == "05 / FINISHED WEAPON RACK") { rack=child; break; }
        // The local pose of the debris emitter is saved because Play moves it twice, and
        // ResetPresentation puts it back.
        debrisHome = dragon.debris.transform.localPosition; debrisRotation = dragon.debris.transform.localRotation;

        var source = Resources.Load<GameObject>("Forge/DragonTail");
        if (source) tail = Instantiate(source, transform);
        else Debug.LogError("Missing Forge/DragonTail asset");
        if (tail)
        {
            // The tail starts hidden with its colliders off, so it acts only as a visual during
            // the sweep.
            tail.transform.localScale = new Vector3(1.15f, 1.08f, 1.16f); tail.SetActive(false);
            foreach (var c in tail.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        }
        growl = Source("Tail / rising throat", 0.25f);
        impact = Source("Tail / masonry impact", 0.12f);
        electric = Source("Tail / failing electrics", 0.35f);
        wind = Source("Tail / displaced air", 0.15f);
        // A pitch of 0.7 matches the start of the pitch lerp in the rise loop, so the pitch does
        // not jump on the first frame.
        growl.clip = dragon.growlClip; growl.pitch = 0.7f; growl.loop = true;
        // The low-pass filter and cave reverb on the growl's object muffle it, so it sounds like
        // it comes from behind masonry.
        var shroud = growl.gameObject.AddComponent<AudioLowPassFilter>(); shroud.cutoffFrequency = 1450f;
        var cavern = growl.gameObject.AddComponent<AudioReverbFilter>(); cavern.reverbPreset = AudioReverbPreset.Cave;
        arcs = new[] { ForgeElectricalFailureAudio.Arc(0), ForgeElectricalFailureAudio.Arc(1), ForgeElectricalFailureAudio.Arc(2) };
        powerCut = ForgeElectricalFailureAudio.PowerCut();
        swish = Noise("Tail air pressure", 0.36f, true);
        BuildElectricalSparks();

        var rimGo = new GameObject("Tail / momentary impact rim"); rimGo.transform.SetParent(transform,false);
        impactRim=rimGo.AddComponent<Light>(); impactRim.type=LightType.Point; impactRim.color=new Color(1f,.67f,.40f); impactRim.range=8f; impactRim.intensity=0f; impactRim.shadows=LightShadows.None;
        deathVignette = new Texture2D(128, 128, TextureFormat.RGBA32, false)
        {
            name = "Lethal wound / dark red peripheral vision", wrapMode = TextureWrapMode.Clamp
        };
        var pixels = new Color[128 * 128];
        // Each pixel is mapped to -1..1 about the centre. Alpha is 0 inside radius .25 and eases
        // up to 1 at 1.18, so the corners (about 1.41) are fully dark. At an edge midpoint, radius
        // 1 gives InverseLerp 0.806, which smooths to about 0.90.
        for (int yPixel = 0; yPixel < 128; yPixel++)
            for (int xPixel = 0; xPixel < 128; xPixel++)
            {
                var p = new Vector2((xPixel - 63.5f) / 63.5f, (yPixel - 63.5f) / 63.5f);
                float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.25f, 1.18f, p.magnitude));
                pixels[yPixel * 128 + xPixel] = new Color(.32f, .008f, .004f, a);
            }
        deathVignette.SetPixels(pixels);
        // Uploads the texture without mipmaps and drops the CPU-side copy, so the texture cannot
        // be read or written after this.
        deathVignette.Apply(false, true);
        // Preparation starts now so that it is normally finished before Play needs it.
        breakupPreparation = StartCoroutine(PrewarmBreakup());
    }

    AudioSource Source(string label, float spatial)
    {
        // All four sources start at the same spot near the left wall. CaptureLights later moves
        // the electric source to a lamp, and Play moves the wind source.
        var go=new GameObject(label); go.transform.SetParent(transform,false); go.transform.position=new Vector3(-3,1.6f,-.7f);
        var source=go.AddComponent<AudioSource>(); source.playOnAwake=false; source.spatialBlend=spatial; source.minDistance=4f; source.maxDistance=16f; source.dopplerLevel=0f; return source;
    }
    /// <summary>
    /// Builds a mono 22050 Hz clip from smoothed white noise plus a sine tone. Fixed seeds make the
    /// clip identical on every run. With low set, heavy smoothing (0.07) gives a rumble shaped by a
    /// sine-squared swell and a 43 Hz tone. Otherwise the noise is brighter, decays exponentially
    /// and carries a 110 Hz tone. For example, 0.36 s gives 7938 samples.
    /// </summary>
    static AudioClip Noise(string name, float seconds, bool low)
    {
        const int rate = 22050; var data = new float[Mathf.CeilToInt(seconds * rate)]; var random = new System.Random(low ? 831 : 145); float state = 0f;
        for (int index = 0; index < data.Length; index++)
        {
            float t = index / (float)rate; float u = index / (float)data.Length;
            float white = (float)random.NextDouble() * 2f - 1f;
            state = Mathf.Lerp(state, white, low ? 0.07f : 0.62f);
            float envelope = low ? Mathf.Pow(Mathf.Sin(Mathf.PI * u),2f) : Mathf.Exp(-u*13f);
            float crack = Mathf.Sin(t*2f*Mathf.PI*(low?43f:110f))*.12f;
            data[index] = (state*.70f + crack) * envelope;
        }
        var clip = AudioClip.Create(name, data.Length, 1, rate, false); clip.SetData(data,0); return clip;
    }
    /// <summary>
    /// Sets the property before raising the event, so listeners that read Stage see the new value.
    /// </summary>
    void SetStage(string stage) { Stage=stage; StageChanged?.Invoke(stage); }

    /// <summary>
    /// Emission and shape are disabled, so sparks appear only through explicit Emit calls. World
    /// space keeps already-emitted sparks in place if the emitter object later moves.
    /// </summary>
    void BuildElectricalSparks()
    {
        var go = new GameObject("Failing lamp / hot contacts");
        go.transform.SetParent(transform,false);
        electricalSparks = go.AddComponent<ParticleSystem>();
        electricalSparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = electricalSparks.main;
        main.loop = false;
        main.playOnAwake = false;
        main.maxParticles = 60;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.gravityModifier = 1.8f;
        main.startLifetime = .25f;
        main.startSpeed = 0f;
        main.startSize = .013f;
        var emission = electricalSparks.emission;
        emission.enabled = false;
        var shape = electricalSparks.shape;
        shape.enabled = false;
        var renderer = go.GetComponent<ParticleSystemRenderer>();
        // Borrows the material from the room's strike sparks, so both effects share one look.
        renderer.sharedMaterial = room.strikeSparks.GetComponent<ParticleSystemRenderer>().sharedMaterial;
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        renderer.lengthScale = 2f;
        renderer.velocityScale = 0.025f;
    }

    /// <summary>
    /// The spread is deterministic: each spark's velocity and size come from its index through
    /// sine, cosine and modulo, so a given count always produces the same burst. Sparks start at
    /// the electric source, which CaptureLights placed just under a lamp.
    /// </summary>
    void ContactSparks(int count)
    {
        var position = electric.transform.position;
        for (int index = 0; index < count; index++)
            electricalSparks.Emit(new ParticleSystem.EmitParams
            {
                position = position,
                velocity = new Vector3(Mathf.Sin(index * 9.1f) * .8f, -.5f - (index % 3) * .18f, Mathf.Cos(index * 5.7f) * .55f),
                startColor = new Color(1f, .8f, .42f),
                startLifetime = .16f + (index % 4) * .055f,
                startSize = .008f + (index % 3) * .004f
            }, 1);
    }

    public void WallImpactFlicker()
    {
        // Ignored while Play is running, because the death sequence owns the lights then.
        if (Active) return;
        if (warningFlicker != null) StopCoroutine(warningFlicker);
        // Restores first and then captures, so the baseline comes from full intensities rather
        // than from levels an interrupted flicker had dimmed.
        RestoreLights(); CaptureLights();
        warningLighting = true;
        warningFlicker = StartCoroutine(RecoverWallImpactLights());
    }

    IEnumerator RecoverWallImpactLights()
    {
        // The timeline runs dark for 0.16 s, at 55% until 0.23 s, dark again until 0.33 s with a
        // second arc, then eases up to full by 0.62 s.
        const float duration = 0.62f;
        electric.pitch = 1f; electric.PlayOneShot(arcs[0], 0.18f);
        SetLights(0.006f);
        bool second = false;
        try
        {
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                if (elapsed >= 0.23f && !second) { second = true; electric.PlayOneShot(arcs[0], 0.11f); }
                // For example, at 0.475 s the recovery fraction is 0.5, which gives
                // SmoothStep(0.25, 1, 0.5) = 0.625.
                float recovery = elapsed < 0.16f ? 0.006f : elapsed < 0.23f ? 0.55f :
                    elapsed < 0.33f ? 0.006f : Mathf.SmoothStep(0.25f, 1f, (elapsed - 0.33f) / 0.29f);
                SetLights(recovery);
                yield return null;
            }
        }
        finally
        {
            // Runs when the loop ends, putting the original intensities and lamp blocks back.
            RestoreLights();
            warningFlicker = null;
        }
    }

    void RestoreLights()
    {
        // Full gain is written before the capture is cleared. Clearing first would leave the
        // lights dimmed with nothing left to restore them.
        SetLights(1f);
        foreach (var pair in lampBlocks) if (pair.Key) pair.Key.SetPropertyBlock(pair.Value);
        lights.Clear(); lampBlocks.Clear(); lampEmission.Clear(); warningLighting=false;
    }

    public IEnumerator Play()
    {
        // The previous run is reset before restoreNeeded is set, so the reset does not apply an
        // old camera pose.
        ResetPresentation(); Active = true; restoreNeeded = true; dragon.ReleaseView(false); room.player.EndWork();
        room.player.enabled = true; room.player.actionLocked = false; room.player.Capture();
        // Saves the camera pose before anything moves it, for ResetPresentation.
        restorePosition = room.view.transform.position; restoreRotation = room.view.transform.rotation;
        restoreFov = room.view.fieldOfView; CaptureLights();
        FreeMovement = true; room.sound.DuckAmbience(16f, 0.1f); SetStage("FreeSilence");
        float silenceStart = Time.time;
        if (!breakupReady)
        {
            if (breakupPreparation == null) breakupPreparation = StartCoroutine(PrewarmBreakup());
            while (!breakupReady) yield return null;
        }
        // The silence lasts at least 2 s in total, including any wait for preparation. For
        // example, a 0.5 s wait leaves 1.5 s more; a wait over 2 s continues at once.
        yield return new WaitForSeconds(Mathf.Max(0f, 2f - (Time.time - silenceStart)));
        {
            SetStage("RisingGrowl"); growl.volume = 0.04f; growl.Play();
            const float rise = 5.02f;
            var cutCursor = 0;
            float darkUntil = -1f;
            for (float elapsed = 0; elapsed < rise; elapsed += Time.deltaTime)
            {
                float progress = elapsed / rise;
                // The first frame overwrites the 0.04 start volume with 0.08, and the volume then
                // curves up to full over the rise.
                growl.volume = Mathf.Lerp(0.08f, 1f, Mathf.Pow(progress, 1.45f));
                growl.pitch = Mathf.Lerp(0.7f, 0.84f, progress);
                // At most one cut starts per frame. If two cut times fall inside the same frame,
                // the second fires on the next frame.
                if (cutCursor < Cuts.Length && elapsed >= Cuts[cutCursor])
                {
                    darkUntil = elapsed + CutLengths[cutCursor];
                    // Pitch cycles through .94, .995 and 1.05, in step with the three arc clips.
                    electric.pitch = .94f + (cutCursor % 3) * .055f;
                    electric.PlayOneShot(arcs[cutCursor % 3], 0.35f + cutCursor * 0.035f);
                    // The first two cuts give no sparks; cuts 2 to 6 emit 3 sparks and cuts 7 to
                    // 10 emit 7.
                    if (cutCursor >= 2) ContactSparks(cutCursor >= 7 ? 7 : 3);
                    cutCursor++;
                }
                // Between cuts the lights fade from 94% to 40% over the rise, so each blackout
                // reads against a dimming room.
                SetLights(elapsed < darkUntil ? 0.006f :
                    Mathf.Lerp(0.94f, 0.40f, progress));
                yield return null;
            }
            growl.Stop(); electric.Stop(); electric.pitch = 1f;
            // A gain of 0 switches every captured light fully off.
            electric.PlayOneShot(powerCut, 0.95f); ContactSparks(16); SetLights(0); SetStage("PowerCut");
            yield return new WaitForSeconds(0.30f); SetStage("DeadSilence"); yield return new WaitForSeconds(2.15f);
        }

        SetStage("BreachWarning"); wind.transform.position = new Vector3(-3.05f,1.6f,-.2f); wind.spatialBlend=.85f; wind.PlayOneShot(swish, 0.22f); dragon.debris.transform.position = new Vector3(-2.9f, 1.8f, -0.2f); dragon.debris.Emit(7);
        impactRim.transform.position = new Vector3(-2.55f, 1.8f, -.4f);
        // A half-sine rim pulse peaks at 0.8 after 0.175 s, hinting at the breach before the
        // sweep.
        for (float elapsed = 0; elapsed < 0.35f; elapsed += Time.deltaTime) { impactRim.intensity=.8f*Mathf.Sin(Mathf.PI*elapsed/.35f); yield return null; }
        SetStage("TailSweep");
        var view = room.view; var start = view.transform.position; var rotation = view.transform.rotation;
        // The wall breaks before the tail is shown. Shards start moving only when ReleaseShards
        // reaches their delays.
        BreakWall(); SetLights(.18f);
        impact.PlayOneShot(dragon.slamClip, 0.95f); wind.PlayOneShot(swish, 1f); dragon.debris.transform.position = new Vector3(-2.7f, 1.7f, -0.6f);
        if (tail)
        {
            PoseTail(0);
            tail.SetActive(true);
            foreach (var c in tail.GetComponents<Collider>())
                Physics.IgnoreCollision(c, room.player.GetComponent<Collider>());
        }
        bool struck = false, dustStarted = false; Vector3 fallEnd = start; Quaternion fallRotation = rotation; float hitAt = 0f;
        const float sweep = SweepDuration;
        // Runs 2.35 s. The tail finishes at SweepDuration, and the rest lets the fall and debris
        // play out.
        for (float elapsed = 0; elapsed < 2.35f; elapsed += Time.deltaTime)
        {
            // The clamp pins u at 1 after the sweep, and PoseTail(1) hides the tail.
            var u = Mathf.Clamp01(elapsed / sweep);
            PoseTail(u);
            ReleaseShards(elapsed);
            if (!dustStarted && elapsed >= .19f) { dustStarted = true; dragon.debris.Play(); }
            impactRim.transform.position = new Vector3(Mathf.Lerp(-2.7f,2.5f,u),2.05f,-1.5f);
            // The rim peaks at intensity 9 near elapsed 0.28 s, follows the tail, and goes to 0
            // once the sweep ends.
            impactRim.intensity = elapsed >= sweep ? 0 : 9f * Mathf.Sin(Mathf.PI*Mathf.Clamp01((elapsed+.09f)/.74f));
            var angle = Mathf.Deg2Rad * Mathf.Lerp(-34f, 36f, u);
            // Contact line: the tail's x, shifted by its yaw times the player's depth, plus 1.05
            // of reach. For example, at u=0.5 the angle is 1°, and with the player at z=-0.2 the
            // contact line is 0.5+0+1.05=1.55. The line moves +x over time, so a player further
            // left is hit sooner.
            float contactX = Mathf.Lerp(-5.8f,6.8f,u) + Mathf.Sin(angle)*(room.player.transform.position.z+.2f) + 1.05f;
            // There is a 0.22 s grace before any hit, and the struck flag makes the hit register
            // once.
            if (!struck && elapsed >= .22f && room.player.transform.position.x <= contactX)
            {
                // The fall starts from the view pose at the moment of the hit, because the player
                // was free to move until then.
                start = view.transform.position; rotation = view.transform.rotation;
                FreeMovement = false; room.player.actionLocked = true; room.player.enabled = false; room.player.Capture(); struck = true;
                hitAt = elapsed; woundedAt = Time.time; SetStage("PlayerHit"); impact.PlayOneShot(dragon.slamClip, 0.38f);
                bool BlockingHit(RaycastHit hit) => !TransientCollider(hit.collider);
                var side = (Vector3.right + view.transform.forward * .12f).normalized;
                float sideRange = 1.05f;
                // Shortens the slide so the camera stops 0.12 before the first surface a sphere of
                // radius .18 meets. Player, fragment and tail colliders do not count as blockers.
                foreach (var hit in Physics.SphereCastAll(start,.18f,side,sideRange,~0,QueryTriggerInteraction.Ignore))
                    if (BlockingHit(hit)) sideRange = Mathf.Min(sideRange,Mathf.Max(0f,hit.distance-.12f));
                // The resting height is at least 0.24 and 0.22 above the player's origin.
                fallEnd = start + side * sideRange; fallEnd.y = Mathf.Max(.24f, room.player.transform.position.y + .22f);
                // A downward ray from the start height lifts the resting point to 0.19 above the
                // highest blocking surface under it.
                foreach (var hit in Physics.RaycastAll(new Vector3(fallEnd.x,start.y,fallEnd.z),Vector3.down,start.y-fallEnd.y,~0,QueryTriggerInteraction.Ignore))
                    if (BlockingHit(hit)) fallEnd.y = Mathf.Max(fallEnd.y,hit.point.y+.19f);
                // A 76° roll lays the view on its side, as if the player has fallen.
                fallRotation = Quaternion.Euler(16f, rotation.eulerAngles.y + 13f, 76f);
            }
            if (struck)
            {
                const float drop = 0.94f;
                float fallElapsed = elapsed - hitAt; float t = Mathf.Clamp01(fallElapsed / drop);
                // Horizontal travel uses a cubic ease-out. Height uses smoothstep plus a 0.20 arc
                // that peaks at t=0.5.
                float eased = 1f - Mathf.Pow(1f - t, 3f);
                var p = Vector3.Lerp(start, fallEnd, eased);
                p.y = Mathf.Lerp(start.y, fallEnd.y, t*t*(3f-2f*t)) + Mathf.Sin(t*Mathf.PI)*.20f;
                // Dampen only the transition to the floor. The body remains
                // lifeless rather than performing an arcade recovery bounce.
                float bounce = fallElapsed > .94f ? Mathf.Exp(-(fallElapsed-.94f)*18f) *
                    Mathf.Sin((fallElapsed-.94f)*28f) * .018f : 0;
                p.y += bounce;
                view.transform.SetPositionAndRotation(p, Quaternion.Slerp(rotation, fallRotation, Mathf.SmoothStep(0,1,t)));
                // A 5° field-of-view kick decays quickly; for example, it is about 2.0° after 0.1
                // s.
                view.fieldOfView = restoreFov + Mathf.Exp(-fallElapsed*9f)*5f;
            }
            yield return null;
        }
        SetStage("Fallen");
        // The camera stays in the fallen pose, and lights stay under LateUpdate control, until
        // ResetPresentation.
        yield return new WaitForSeconds(.65f); Active = false;
    }

    /// <summary>
    /// Follows the same x and yaw lerps as the contact line in Play, bowing 0.5 toward +z and
    /// rolling up to 9° at mid-sweep. Any u of 1 or more hides the tail.
    /// </summary>
    void PoseTail(float u)
    {
        if (!tail) return;
        if (u >= 1f) { tail.SetActive(false); return; }
        tail.transform.SetPositionAndRotation(new Vector3(Mathf.Lerp(-5.8f,6.8f,u), 1.22f, -0.2f + Mathf.Sin(u*Mathf.PI)*0.5f), Quaternion.Euler(0,Mathf.Lerp(-34f,36f,u),-9f*Mathf.Sin(u*Mathf.PI)));
    }

    /// <summary>
    /// These colliders do not block the camera fall. The &amp;&amp; binds tighter than ||, so each
    /// null check guards only its own test.
    /// </summary>
    bool TransientCollider(Collider c) =>
        c.transform.IsChildOf(room.player.transform) ||
        fragments && c.transform.IsChildOf(fragments.transform) ||
        tail && c.transform.IsChildOf(tail.transform);

    void CaptureLights()
    {
        lights.Clear();
        lampBlocks.Clear();
        lampEmission.Clear();
        // Captures only enabled, lit lights above 1.85 m, skipping names that contain Fire or Eye.
        foreach (var light in room.GetComponentsInChildren<Light>(true))
            if (light.enabled && light.intensity > 0 && light.transform.position.y > 1.85f && !light.name.Contains("Fire") && !light.name.Contains("Eye")) lights[light] = light.intensity;
        foreach (var r in room.GetComponentsInChildren<Renderer>(true))
            if (r.name == "Warm lamp glass" && r.sharedMaterial.HasProperty("_EmissionColor"))
            {
                // The electrical fault follows the lamp glass itself rather than
                // a property shared by every translucent polycarbonate shell.
                var block = new MaterialPropertyBlock();
                r.GetPropertyBlock(block);
                lampBlocks[r] = block;
                lampEmission[r] = r.sharedMaterial.GetColor("_EmissionColor");
                // The electric source moves to each matching lamp in turn and ends under the last
                // one found, which is where the arcs and sparks come from.
                electric.transform.position = r.bounds.center - Vector3.up * .04f;
            }
    }

    void SetLights(float gain)
    {
        lightingGain = gain;
        ApplyLights();
    }

    void LateUpdate()
    {
        // Reapplies the gain every frame while a sequence or flicker is live, so other writers to
        // the same lights cannot undo the dimming.
        if (restoreNeeded || warningLighting) ApplyLights();
    }

    void ApplyLights()
    {
        // Destroyed lights and renderers are skipped rather than touched.
        foreach (var pair in lights) if (pair.Key) pair.Key.intensity = pair.Value * lightingGain;
        foreach (var pair in lampEmission) if (pair.Key)
        {
            // Reads the current block first so any other per-renderer properties survive; only
            // emission is scaled, and the shared material is left untouched.
            pair.Key.GetPropertyBlock(lampWork);
            lampWork.SetColor("_EmissionColor", pair.Value * lightingGain);
            pair.Key.SetPropertyBlock(lampWork);
        }
    }
    void Hide(GameObject go) { if (go && go.activeSelf && !hidden.Contains(go)) { hidden.Add(go); go.SetActive(false); } }

    /// <summary>
    /// Needs the prepared fragments; Play guarantees this by waiting on breakupReady. DynamicPieces
    /// counts only launchable shards, not the standing remnants.
    /// </summary>
    void BreakWall()
    {
        using var profile = BreakMarker.Auto();
        foreach (var piece in pendingHide) Hide(piece);
        fragments.SetActive(true);
        DynamicPieces = preparedShards.Count;
    }

    /// <summary>
    /// Wakes shards whose delay is at or below the sweep age, in delay order. It stops after 8
    /// shards or 0.4 ms of real time, leaving the rest for later frames.
    /// </summary>
    void ReleaseShards(float age)
    {
        using var profile = ReleaseMarker.Auto();
        int released=0;
        double start=Time.realtimeSinceStartupAsDouble;
        while (nextShard<preparedShards.Count && preparedShards[nextShard].delay<=age && released<8)
        {
            var shard=preparedShards[nextShard++];
            shard.body.gameObject.SetActive(true);
            if (playerCollider) Physics.IgnoreCollision(shard.collider,playerCollider);
            // Turning kinematic off before setting velocities lets the prepared launch values take
            // effect on a dynamic body.
            shard.body.isKinematic=false;
            shard.body.linearVelocity=shard.velocity;
            shard.body.angularVelocity=shard.spin;
            released++;
            if (Time.realtimeSinceStartupAsDouble-start>=0.0004) break;
        }
    }

    void QueueHide(GameObject go) { if (go && go.activeSelf && !pendingHide.Contains(go)) pendingHide.Add(go); }

    /// <summary>
    /// Clearing breakupPreparation lets Play tell whether a prepare is still running.
    /// </summary>
    IEnumerator PrewarmBreakup()
    {
        // Let the room settle before cloning render meshes. The finalized
        // fragments remain inactive until the sweep.
        yield return null;
        yield return PrepareBreakup();
        breakupReady = true;
        breakupPreparation = null;
    }

    /// <summary>
    /// Yields every 8 simple pieces or every 4 clones, spreading the cost of instantiation over
    /// frames.
    /// </summary>
    IEnumerator PrepareBreakup()
    {
        fragments = new GameObject("Third warning / simulated masonry"); fragments.SetActive(false);
        DynamicPieces = 0;
        int batch=0; nextShard=0;
        // A fixed seed gives the same debris layout and timing on every run.
        var rng = new System.Random(492);
        if (wall)
        {
            var bounds = wall.bounds;
            QueueHide(wall.gameObject);
            // Splits the wall bounds into a grid 10 cells along z and 5 up y, each cell the full
            // wall thickness. For example, a wall 3 tall and 5 deep gives cells 0.6 by 0.5.
            for (int z=0;z<10;z++) for(int y=0;y<5;y++)
            {
                var size = new Vector3(bounds.size.x, bounds.size.y/5, bounds.size.z/10);
                var position = new Vector3(bounds.center.x,bounds.min.y+(y+.5f)*size.y,bounds.min.z+(z+.5f)*size.z);
                // Only the middle three rows fly. The bottom and top rows stay as static remnants
                // that appear when the fragments are shown.
                bool collapse = y>0 && y<4;
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = collapse ? "Broken masonry" : "Standing wall remnant";
                go.transform.SetParent(fragments.transform); go.transform.position = position; go.transform.localScale = size;
                go.GetComponent<Renderer>().sharedMaterial = stone;
                if (collapse) Launch(go, rng, 9.5f);
                if (++batch%8==0) yield return null;
            }
        }
        var craftItems = new List<Transform>();
        if (rack) craftItems.Add(rack);
        // Craft items are the rack plus any direct child whose name starts with "13 /" or "06 /".
        foreach (Transform child in room.transform) if (child.name.StartsWith("13 /") || child.name.StartsWith("06 /")) craftItems.Add(child);
        foreach (var root in craftItems)
        {
            var renderers = new List<MeshRenderer>(root.GetComponentsInChildren<MeshRenderer>());
            // Largest renderers come first, so the 96-shard cap in CloneShard keeps the biggest
            // pieces.
            renderers.Sort((a,b)=>b.bounds.size.sqrMagnitude.CompareTo(a.bounds.size.sqrMagnitude));
            foreach (var source in renderers)
            {
                var meshFilter=source.GetComponent<MeshFilter>();
                if (!meshFilter || !meshFilter.sharedMesh || source.GetComponent<TextMesh>()) continue;
                // Skips pieces whose bounds diagonal is under 0.1, though the whole root is still
                // hidden at the break.
                if (source.bounds.size.magnitude < .1f) continue;
                CloneShard(source, meshFilter, rng);
                if (++batch%4==0) yield return null;
            }
            QueueHide(root.gameObject);
        }
        int facing = 0;
        foreach (var source in room.GetComponentsInChildren<MeshRenderer>())
        {
            var center = source.bounds.center;
            if (source.name == "Side brick course" && center.x < -2.8f && center.y > .5f && center.y < 2.5f)
            {
                // Only every third brick in the left-wall band gets a physics clone, but every
                // brick in the band is hidden.
                if (facing++ % 3 == 0) CloneShard(source, source.GetComponent<MeshFilter>(), rng);
                QueueHide(source.gameObject);
                if (++batch%8==0) yield return null;
            }
        }
        // Adds 28 small splinters along x=-2.9, from y 0.7 to 2.5 and z -2.1 to 2.7, launched at
        // the higher speed.
        for (int i=0;i<28;i++)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "Masonry splinter"; go.transform.SetParent(fragments.transform);
            go.transform.position = new Vector3(-2.9f, 0.7f + (float)rng.NextDouble()*1.8f, -2.1f + (float)rng.NextDouble()*4.8f);
            go.transform.localScale = new Vector3(.06f,.08f,.16f) * (.7f + (float)rng.NextDouble());
            go.GetComponent<Renderer>().sharedMaterial = stone;
            Launch(go, rng, 12f);
            if (++batch%8==0) yield return null;
        }
        // ReleaseShards depends on this delay ordering to stop at the first shard that is not yet
        // due.
        preparedShards.Sort((a,b)=>a.delay.CompareTo(b.delay));
    }

    void CloneShard(MeshRenderer source, MeshFilter filter, System.Random rng)
    {
        // The 96 limit counts every prepared shard, wall pieces and splinters included, so clones
        // stop once the total reaches it.
        if (preparedShards.Count>=96 || !filter || !filter.sharedMesh) return;
        string name = source.name.ToLowerInvariant();
        if (name.Contains("backboard") || name.Contains("tabletop") ||
            name.Contains("plank") || name.Contains("panel"))
        {
            // Broad authored work surfaces are divided along their long axis so
            // timber shards have sensible edge magnitudes.
            var mesh=filter.sharedMesh.bounds; var scale=source.transform.lossyScale;
            var size=Vector3.Scale(mesh.size,new Vector3(Mathf.Abs(scale.x),Mathf.Abs(scale.y),Mathf.Abs(scale.z)));
            // Picks the longest scaled axis to split along.
            int axis=size.x>size.y && size.x>size.z ? 0 : size.y>size.z ? 1 : 2;
            // Aims for pieces of about 0.55 each, from 1 to 4. For example, 1.6 long gives
            // ceil(2.91)=3 pieces, while 0.55 or less gives 1, which falls through to a whole-mesh
            // clone.
            int parts=Mathf.Clamp(Mathf.CeilToInt(size[axis]/.55f),1,4);
            if (parts>1)
            {
                for (int i=0;i<parts && preparedShards.Count<96;i++)
                {
                    // Pieces are laid out in mesh-local space and then placed through the source
                    // transform, so they line up with the original surface.
                    var localSize=mesh.size; localSize[axis]/=parts;
                    var localCenter=mesh.center; localCenter[axis]=mesh.min[axis]+(i+.5f)*localSize[axis];
                    var shard=GameObject.CreatePrimitive(PrimitiveType.Cube);
                    shard.name="Split timber / "+source.name; shard.transform.SetParent(fragments.transform);
                    shard.transform.SetPositionAndRotation(source.transform.TransformPoint(localCenter),source.transform.rotation);
                    shard.transform.localScale=Vector3.Scale(localSize,scale);
                    shard.GetComponent<Renderer>().sharedMaterial=source.sharedMaterial;
                    Launch(shard,rng,8.5f);
                }
                return;
            }
        }
        var go=new GameObject("Swept prop / "+source.name); go.transform.SetParent(fragments.transform);
        go.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
        // Several source objects use asset-specific scale conventions. Preserve
        // their baked scene scale instead of repairing every typed transform.
        go.transform.localScale=source.transform.lossyScale;
        go.AddComponent<MeshFilter>().sharedMesh=filter.sharedMesh;
        var rend=go.AddComponent<MeshRenderer>(); rend.sharedMaterials=source.sharedMaterials;
        // The box collider matches the mesh's local bounds, which are scaled by the copied lossy
        // scale.
        var col=go.AddComponent<BoxCollider>(); col.center=filter.sharedMesh.bounds.center; col.size=filter.sharedMesh.bounds.size;
        Launch(go,rng,8.5f);
    }

    /// <summary>
    /// Prepares a parked, kinematic, inactive body and records its launch data. Props at speed 8.5
    /// wait 0.2 to 0.25 s, while wall pieces (9.5) and splinters (12) wait 0.1 to 0.15 s. Velocity
    /// is mostly +x at speed to speed+2, 1 to 4 upward and up to ±2 sideways. The current pose is
    /// saved for resets.
    /// </summary>
    void Launch(GameObject go, System.Random rng, float speed)
    {
        var body=go.AddComponent<Rigidbody>(); body.isKinematic=true; body.mass=2; body.linearDamping=.55f; body.angularDamping=.9f; body.maxAngularVelocity=9;
        go.layer=DebrisLayer;
        body.excludeLayers=1<<DebrisLayer;
        body.collisionDetectionMode=CollisionDetectionMode.ContinuousSpeculative;
        preparedShards.Add(new Shard {
            body=body, collider=go.GetComponent<Collider>(), position=go.transform.position, rotation=go.transform.rotation,
            delay = (speed < 9f ? 0.2f : 0.1f) + (float)rng.NextDouble()*.05f,
            velocity=new Vector3(speed + (float)rng.NextDouble()*2f, 1f + (float)rng.NextDouble()*3f, ((float)rng.NextDouble()-.5f)*4f),
            spin=new Vector3((float)rng.NextDouble()*4f,(float)rng.NextDouble()*6f,(float)rng.NextDouble()*5f)
        });
        go.SetActive(false);
        var playerCollider=room.player.GetComponent<Collider>();
        if (playerCollider)
            // Structural chunks pass visually over the player without adding a
            // contact condition or depending on timing jitter.
            foreach (var c in go.GetComponents<Collider>()) Physics.IgnoreCollision(c,playerCollider);
    }

    /// <summary>
    /// Undoes what Play and the flicker changed but keeps the prepared shards, parking them back at
    /// their saved poses.
    /// </summary>
    public void ResetPresentation()
    {
        if (warningFlicker != null) StopCoroutine(warningFlicker);
        // Writes Stage directly, so StageChanged is not raised for the return to Idle.
        Active = false; FreeMovement=false; Stage="Idle"; woundedAt=-1f;
        if (impactRim) impactRim.intensity=0;
        if (growl) growl.Stop(); if (impact) impact.Stop(); if (electric) electric.Stop(); if (wind) wind.Stop();
        if (electricalSparks) electricalSparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        RestoreLights();
        warningFlicker=null;
        foreach (var obj in hidden) if (obj) obj.SetActive(true); hidden.Clear();
        if (fragments) fragments.SetActive(false);
        foreach (var shard in preparedShards)
        {
            if (!shard.body) continue;
            // Interrupting during the open silence must retire any already
            // released chunk. Rebuilding every clone here would add avoidable
            // hitching to abort/death recovery after the pre-break shell exists.
            if (!shard.body.isKinematic) { shard.body.linearVelocity=Vector3.zero; shard.body.angularVelocity=Vector3.zero; shard.body.isKinematic=true; }
            shard.body.gameObject.SetActive(false);
            shard.body.transform.SetPositionAndRotation(shard.position,shard.rotation);
        }
        nextShard=0; DynamicPieces=0;
        if (tail) tail.SetActive(false);
        if (dragon && dragon.debris) dragon.debris.transform.SetLocalPositionAndRotation(debrisHome, debrisRotation);
        // Returns the camera only if Play ran since the last reset.
        if (restoreNeeded && room && room.player) { room.player.AdoptViewPose(restorePosition, restoreRotation); room.view.fieldOfView=restoreFov; room.player.actionLocked=false; room.player.enabled=true; restoreNeeded=false; }
    }

    /// <summary>
    /// Uses GUI drawing calls, so it must be called during OnGUI. It draws a red full-screen flash
    /// starting at alpha .19 and decaying (about .0095 after 0.5 s), then the vignette fading in
    /// from .38 to .88 over 2.4 s.
    /// </summary>
    public void DrawWoundOverlay()
    {
        if (woundedAt < 0 || !deathVignette) return;
        float elapsed = Time.time - woundedAt;
        var old = GUI.color;
        GUI.color = new Color(.58f, .018f, .009f,
            .19f*Mathf.Exp(-elapsed*6f));
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height),
            Texture2D.whiteTexture);
        GUI.color = new Color(1f,1f,1f,Mathf.Lerp(.38f,.88f,
            Mathf.Clamp01(elapsed/2.4f)));
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), deathVignette);
        GUI.color = old;
    }

    void OnDestroy()
    {
        // Destroys the fragment hierarchy, the generated texture and the audio clips this
        // component obtained or built.
        if (fragments) Destroy(fragments);
        if (deathVignette) Destroy(deathVignette);
        if (arcs != null) foreach (var clip in arcs) if (clip) Destroy(clip);
        if (powerCut) Destroy(powerCut); if (swish) Destroy(swish);
    }

    /// <summary>
    /// Position and rotation are the resting pose captured at preparation. Delay is in seconds from
    /// the start of the sweep.
    /// </summary>
    struct Shard { public Rigidbody body; public Collider collider; public Vector3 velocity, spin, position; public Quaternion rotation; public float delay; }
}
