/*
 * Stages the dragon's side of the forge encounter and the result screen that follows it, driven
 * mostly by coroutines that move the camera, claw, eye and swords frame by frame. A collection
 * freezes the player's view, turns it to the window and plays the approach. The claw then pulls
 * the swords through, taking a separate snagged path when the gate reports an oversize blade.
 * Punish escalates by warning count from an eye stare to a wall slam to the tail death and a fade
 * to black. Every phase change goes through SetStage, which raises StageChanged. The saved view
 * pose, darkness, ResultVisible and resultAt are shared between the coroutines and the IMGUI
 * drawing and input code.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public sealed partial class ForgeDragonTribute : MonoBehaviour
{
    /// <summary>
    /// Plain string label of the current phase. It is changed only through SetStage and starts as
    /// "Idle".
    /// </summary>
    public string Stage { get; private set; } = "Idle";
    GUIStyle endingTitle, endingText, endingSmall, endingValue;
    Texture2D endingSword;
    /// <summary>
    /// Compared with codex entry ids by IsEndingSword and starts at -1.
    /// </summary>
    int endingSwordId = -1;
    /// <summary>
    /// Time.time captured by ShowResult. It drives the record's half-second fade-in and the
    /// two-second delay in CanContinue.
    /// </summary>
    float resultAt;
    /// <summary>
    /// Set as soon as ReturnToTitle starts. It turns CanContinue false, so further clicks cannot
    /// start a second load, and it dims the death record to 35% alpha.
    /// </summary>
    bool returningToTitle;
    public GPT6ForgeRoom room;
    public Transform claw, eye, eyeSurface;
    public ParticleSystem breath, roomFlames, debris;
    public Light eyeLight, fireLight;
    public AudioClip scrapeClip, growlClip, slamClip, breathClip;
    /// <summary>
    /// Created in Awake as child objects, each with its own spatial blend and distance range so the
    /// sounds appear to come from different places.
    /// </summary>
    AudioSource voice, wallImpact, approach, snatch;
    ForgeDragonHand hand;
    /// <summary>
    /// Written by FreezeView and restored by ReleaseView. LookAtWindow and the merchant branch of
    /// ShowShop overwrite it, so a later release returns to their final pose instead of the pose
    /// held before the freeze.
    /// </summary>
    Vector3 savedPosition;
    Quaternion savedRotation;
    float savedFov;
    /// <summary>
    /// frozen makes ReleaseView do nothing unless a freeze is pending. playerWasEnabled keeps the
    /// controller's state from before the freeze so release does not enable a controller that was
    /// already off.
    /// </summary>
    bool frozen, playerWasEnabled;
    /// <summary>
    /// Alpha from 0 to 1 of the full-screen black quad drawn by DrawOverlay. The death fade raises
    /// it and Reveal lowers it.
    /// </summary>
    float darkness;

    /// <summary>
    /// Draws a solid rectangle, used here as a thin rule, with the given alpha replacing the
    /// color's own alpha. GUI.color stays at that tint after the call.
    /// </summary>
    static void EndingRule(Rect rect, Color color, float alpha)
    {
        color.a = alpha;
        GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture);
    }

    /// <summary>
    /// Tints all four text states of the passed style, then copies it and lowers the copy's font
    /// one point at a time until the wrapped height fits the rect or the size reaches 16. For
    /// example, a 30-point title wrapping to three lines in an 80-unit lane shrinks until it fits.
    /// The caller's font size is kept, but its colors are changed.
    /// </summary>
    static void EndingLabel(Rect rect, string text, GUIStyle style, Color color, float alpha)
    {
        color.a = alpha;
        TintLabel(style, color); GUI.color = Color.white;
        GUIStyle fitted = new GUIStyle(style);
        // Longer proper nouns and EN/FR translations must remain inside their own lanes
        // instead of overlapping the adjacent rule or statistic.
        while (fitted.fontSize > 16 && fitted.CalcHeight(new GUIContent(text), rect.width) > rect.height)
            fitted.fontSize--;
        GUI.Label(rect, text, fitted);
    }

    /// <summary>
    /// Shrinks the font from the given size until the text fits the rect minus 12 units of padding,
    /// with 16 as the floor. When hovered it draws in a warm highlight with a 76-unit rule centred
    /// under the rect. The click comes from an invisible GUI.Button over the same rect, and the
    /// method returns false whenever GUI.enabled is off.
    /// </summary>
    bool EndingButton(Rect rect, string text, Color color, float alpha, int size = 26)
    {
        bool hot = GUI.enabled && rect.Contains(Event.current.mousePosition);
        GUIStyle label = new GUIStyle(endingText) { fontSize = size };
        // Fit the measured translation rather than guessing; the result screen is used in EN/FR.
        while (label.fontSize > 16 && label.CalcSize(new GUIContent(text)).x > rect.width - 12f) label.fontSize--;
        EndingLabel(rect, text, label, hot ? new Color(1f, .91f, .67f) : color, alpha);
        if (hot) EndingRule(new Rect(rect.center.x - 38f, rect.yMax, 76f, 1f), color, alpha * .7f);
        return GUI.enabled && GUI.Button(rect, GUIContent.none, GUIStyle.none);
    }

    public ForgeDragonEye LivingEye { get; private set; }
    public ForgeDragonTailDeath TailDeath { get; private set; }
    public event System.Action<string> StageChanged;
    public bool ResultVisible { get; private set; }
    public ForgeTributeGate Gate { get; private set; }
    /// <summary>
    /// Only a loss can continue, and only two seconds after the record appears. For example, with
    /// ShowResult at t=10 a click counts from t=12, and never while the language menu is open or a
    /// return is already under way.
    /// </summary>
    public bool CanContinue { get { return ResultVisible && !room.won && !returningToTitle
                && !ForgeLanguageMenu.IsOpen && Time.time - resultAt >= 2f; } }
    /// <summary>
    /// The flag is set before anything else so CanContinue drops at once. The coroutine resets
    /// tutorial progress, waits 0.3 s, then reloads the active scene by its path.
    /// </summary>
    IEnumerator ReturnToTitle()
    {
        returningToTitle = true;
        ForgeTutorialProgress.Restart();
        yield return new WaitForSeconds(.3f);
        yield return SceneManager.LoadSceneAsync(SceneManager.GetActiveScene().path);
    }
    /// <summary>
    /// Saves GUI.matrix, color and depth and restores them at the end, painting an opaque
    /// near-black screen first. Layout uses a virtual canvas 1080 units high: scale is min(w/1920,
    /// h/1080) and the virtual width is Screen.width/scale. For example, at 2560x1080 the scale is
    /// 1, the width is 2560 and the centre is 1280.
    /// </summary>
    void DrawDeathRecord()
    {
        Matrix4x4 old = GUI.matrix; Color oldColor = GUI.color; int oldDepth = GUI.depth;
        GUI.depth = -950; GUI.color = new Color(.012f, .009f, .007f, 1f);
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
        float scale = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
        float width = Screen.width / scale;
        GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
        // Fades in over 0.5 s. Once a return has started, the alpha is capped at 0.35.
        float center = width * .5f, elapsed = Time.time - resultAt, alpha = Mathf.Clamp01(elapsed / .5f) * (returningToTitle ? .35f : 1f);
        GUIStyle title = new GUIStyle(GUI.skin.label){font=room.interfaceFont,fontSize=66,alignment=TextAnchor.MiddleCenter};
        TintLabel(title, new Color(.78f,.17f,.105f,alpha));GUI.color = Color.white;
        GUI.Label(new Rect(0,230,width,95),ForgeLocalization.T("result.died"),title);
        ForgeRunRecord record=room.Campaign.Record;
        // Paired with values by index, so both arrays must keep the same length and order.
        string[] labels={ForgeLocalization.T("result.time"),ForgeLocalization.T("result.best"),ForgeLocalization.T("result.gold"),ForgeLocalization.T("result.credits"),ForgeLocalization.T("result.round")};
        string[] values={record.Duration,record.BestSword,ForgeEnhancementBalance.Money(record.goldEarned)+" G",record.swordCreditsEarned.ToString(),room.Campaign.round.ToString()};
        GUIStyle item=new GUIStyle(title){fontSize=23,alignment=TextAnchor.MiddleLeft,wordWrap=true};TintLabel(item,new Color(.55f,.52f,.46f,alpha));
        GUIStyle value=new GUIStyle(title){fontSize=28,alignment=TextAnchor.MiddleRight};TintLabel(value,new Color(.88f,.82f,.7f,alpha));
        for(int i=0;i<labels.Length;i++)
        {
            // Rows sit 55 units apart from y=395. The shared value style is reset to 28 points
            // every row because the shrink loop lowers it to fit 540 units, down to a minimum of
            // 18.
            float y=395+i*55;GUI.Label(new Rect(center-425,y,300,52),labels[i],item);value.fontSize=28;
            while(value.fontSize>18&&value.CalcSize(new GUIContent(values[i])).x>540f)value.fontSize--;
            GUI.Label(new Rect(center-115,y,540,42),values[i],value);
        }
        // The death screen uses the launcher's sword pointer rather than inventing a
        // second cursor style. Its matching "click to continue" copy keeps the same
        // restrained print tone as the rest of the Forge interface.
        if (CanContinue)
        {
            // The same drift moves the pointer and the prompt together by up to ±6 units, while
            // the pointer alpha pulses between 0.7 and 1.0.
            float drift=Mathf.Sin((elapsed-2)*2.5f)*6;
            GUI.color=new Color(1f,.91f,.69f,.85f+Mathf.Sin(elapsed*2.5f)*.15f);
            GUI.DrawTexture(new Rect(center-29,759+drift,58,84),room.MousePromptTexture);GUI.color=Color.white;
            GUIStyle press=new GUIStyle(title){fontSize=23};TintLabel(press,new Color(.83f,.77f,.64f));
            GUI.Label(new Rect(center-160,858+drift,320,38),ForgeLocalization.T("result.continue"),press);
        }
        GUI.matrix=old; GUI.color=oldColor; GUI.depth=oldDepth;
    }

    /// <summary>
    /// Setting the same color on the hover, active and focused states keeps a label from changing
    /// color under the mouse.
    /// </summary>
    static void TintLabel(GUIStyle style, Color tint)
    {
        style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor = tint;
    }

    /// <summary>
    /// TailDeath must exist before the closing ResetPresentation runs, because that call resets it
    /// too. That final reset leaves the claw and eye hidden, lights at zero, audio stopped and the
    /// stage at Idle.
    /// </summary>
    void Awake()
    {
        LivingEye = eye.gameObject.AddComponent<ForgeDragonEye>();
        LivingEye.Initialize(this);
        GameObject voiceObject = new GameObject("Dragon voice");
        voiceObject.transform.SetParent(transform, false);
        voiceObject.transform.localPosition = new Vector3(0f, 1.8f, .5f);
        voice = voiceObject.AddComponent<AudioSource>();
        voice.spatialBlend = .85f; voice.minDistance = 1f; voice.maxDistance = 12f; voice.volume = .82f;
        GameObject impactObject = new GameObject("Dragon wall impact");
        impactObject.transform.SetParent(transform, false);
        impactObject.transform.localPosition = new Vector3(0f, 1.8f, 0f);
        wallImpact=impactObject.AddComponent<AudioSource>();
        wallImpact.spatialBlend=.08f;wallImpact.minDistance=3f;wallImpact.maxDistance=12f;
        wallImpact.volume=.7613999f;wallImpact.dopplerLevel=0f;wallImpact.playOnAwake=false;
        // The clip from Resources replaces the inspector's slamClip only when it loads.
        AudioClip recordedSlam=Resources.Load<AudioClip>("Forge/Audio/WallSlam");
        if(recordedSlam!=null)slamClip=recordedSlam;
        GameObject approachObject = new GameObject("Dragon approaching beyond wall");
        approachObject.transform.SetParent(transform, false);
        approach = approachObject.AddComponent<AudioSource>();
        approach.playOnAwake = false; approach.spatialBlend = .25f; approach.minDistance = 6f;
        approach.maxDistance = 16f; approach.dopplerLevel = 0f;
        approach.clip = Resources.Load<AudioClip>("Forge/Audio/DragonApproach");
        GameObject snatchObject = new GameObject("Dragon snatch displacement");
        snatchObject.transform.SetParent(transform, false); snatchObject.transform.localPosition = new Vector3(0, 1.18f, -.2f);
        snatch = snatchObject.AddComponent<AudioSource>(); snatch.playOnAwake = false; snatch.spatialBlend = .55f;
        snatch.minDistance = 3f; snatch.maxDistance = 12f; snatch.dopplerLevel = 0f; snatch.volume = .63f;
        snatch.clip = Resources.Load<AudioClip>("Forge/Audio/DragonSnatchRecorded");
        Gate = GetComponent<ForgeTributeGate>();
        if (!Gate) Gate = gameObject.AddComponent<ForgeTributeGate>();
        Gate.Initialize();
        TailDeath = gameObject.AddComponent<ForgeDragonTailDeath>();
        TailDeath.Initialize(room);
        ResetPresentation();
    }
    /// <summary>
    /// Listeners are called on every call, including when the stage is set to the value it already
    /// has.
    /// </summary>
    void SetStage(string stage) { Stage = stage; StageChanged?.Invoke(stage); }
    /// <summary>
    /// Moves voice back to its default offset first, because the eye warning in Punish moves it to
    /// the eye.
    /// </summary>
    void Sound(AudioClip clip, float volume = 1)
    {
        voice.transform.localPosition = new Vector3(0, 1.8f, .5f);
        if (clip != null) voice.PlayOneShot(clip, volume);
    }
    /// <summary>
    /// The player controller is disabled while the pose is saved, so the coroutines can drive the
    /// camera directly. Capture is then called on the player.
    /// </summary>
    void FreezeView()
    {
        savedPosition = room.view.transform.localPosition;
        savedRotation = room.view.transform.localRotation;
        savedFov = room.view.fieldOfView;
        playerWasEnabled = room.player.enabled;
        room.player.enabled = false;
        frozen = true;
        room.player.Capture();
    }
    /// <summary>
    /// A terminal release keeps the player disabled and frees the cursor. Otherwise the player is
    /// re-enabled only if it was enabled before the freeze, and the cursor is captured again.
    /// </summary>
    public void ReleaseView(bool terminal)
    {
        if (!frozen) return;
        room.view.transform.localPosition = savedPosition;
        room.view.transform.localRotation = savedRotation;
        room.view.fieldOfView = savedFov;
        // Inspection may move the true engine-facing camera axis. Carry that position and
        // orientation into the return motion; otherwise closing the seam would refresh the
        // player transform and visibly warp through the corner as yaw/pitch were replayed.
        room.player.AdoptViewPose(room.view.transform.position, room.view.transform.rotation);
        room.player.enabled = !terminal && playerWasEnabled;
        frozen = false;
        if (terminal) room.player.ReleaseCursor(); else room.player.Capture();
    }
    /// <summary>
    /// Passes a smoothstep-eased fraction each frame, then exactly 1 so the final pose is always
    /// reached. A duration of zero or less only calls tick(1).
    /// </summary>
    IEnumerator Animate(float seconds, System.Action<float> tick)
    {
        for (float elapsed=0;elapsed<seconds;elapsed+=Time.deltaTime) { tick(Mathf.SmoothStep(0,1,elapsed/seconds)); yield return null; }
        tick(1);
    }
    IEnumerator LookAtWindow()
    {
        Quaternion from = room.view.transform.rotation;
        // Aims at a point 1.62 up and slightly behind the dragon's origin, converted to world
        // space.
        Quaternion to = Quaternion.LookRotation(transform.TransformPoint(new Vector3(0,1.62f,-.08f)) - room.view.transform.position);
        yield return Animate(.4f, u => room.view.transform.rotation = Quaternion.Slerp(from,to,u));
        // Re-saves the pose so a later ReleaseView returns to the window-facing view.
        savedPosition = room.view.transform.localPosition; savedRotation = room.view.transform.localRotation;
    }
    /// <summary>
    /// The camera targets the average of the non-null slot positions. It stands 1.85 back along the
    /// forward axis of the last non-null slot and 0.15 up. The reveal runs in a parallel coroutine,
    /// and after the 0.7 s move plus a 1.85 s hold the method still waits until the reveal has
    /// happened.
    /// </summary>
    public IEnumerator ShowShop(System.Action reveal, IEnumerator payout = null)
    {
        Vector3 start = room.view.transform.position; Quaternion rotation = room.view.transform.rotation;
        Vector3 center = Vector3.zero; int count = 0; Transform mainSlot = null;
        foreach (GPT6ItemSlot slot in room.shopSlots) if (slot) { center += slot.transform.position; mainSlot = slot.transform; count++; }
        // With no slots there is no camera move: the payout finishes, then the reveal runs at
        // once.
        if (count == 0) { if (payout != null) yield return payout; reveal(); yield break; }
        center /= count; Vector3 destination = center - mainSlot.forward * 1.85f + Vector3.up * .15f;
        Quaternion facing = Quaternion.LookRotation(center - Vector3.up * .08f - destination, Vector3.up);
        SetStage("ShopFocus"); bool revealed=false;
        // The wrapper sets revealed, which the wait loop below polls every frame.
        StartCoroutine(RevealDuringShop(() => { reveal(); revealed = true; }, payout));
        yield return Animate(.7f, u => room.view.transform.SetPositionAndRotation(Vector3.Lerp(start,destination,u), Quaternion.Slerp(rotation,facing,u)));
        // The player must first notice that the pedestals are open; otherwise the
        // unfurling placards read like a sudden dialogue prompt. A beat of steady
        // inspection lets the transaction sequence on itself.
        yield return new WaitForSeconds(.65f);
        yield return new WaitForSeconds(1.2f);
        // The merchant takes the active shop before its card is built. The purchase has already
        // been accepted; leaving here would otherwise erase an inspectable reward mid-transaction.
        while(!revealed) yield return null;
        // The same shop can continue into the merchant. The silhouette arrives before player control
        // returns, so the merchant never appears at a second decorative stage.
        if (room.merchant && room.Campaign.MerchantOpen)
        {
            SetStage("MerchantVisit");
            // In this branch the camera is not moved back. The saved pose becomes wherever Arrive
            // leaves it, so ReleaseView restores that pose.
            yield return room.merchant.Arrive(start);
            savedPosition = room.view.transform.localPosition;
            savedRotation = room.view.transform.localRotation;
            SetStage("Resolved");
            yield break;
        }
        SetStage("ShopReturn");
        // Lerps back to the world-space pose captured at the start.
        yield return Animate(.65f, u => room.view.transform.SetPositionAndRotation(Vector3.Lerp(destination,start,u), Quaternion.Slerp(facing,rotation,u)));
        SetStage("Resolved");
    }
    /// <summary>
    /// The reveal happens at whichever comes later: 1.35 s after the start, or the end of the
    /// payout. A 0.5 s payout waits a further 0.85 s, while a 2 s payout reveals at 2 s.
    /// </summary>
    IEnumerator RevealDuringShop(System.Action reveal, IEnumerator payout)
    {
        // The coin must finish entering its receptacle before the shop dismantles itself.
        // Otherwise the container opens while the far wall is still illuminated and the
        // player unexpectedly loses part of the inspection view they had just reached.
        float earliest = Time.time + 1.35f;
        if (payout != null) yield return payout;
        if (Time.time < earliest) yield return new WaitForSeconds(earliest - Time.time);
        reveal();
        // Changes the stage only if it is still ShopFocus, so it never overwrites a stage set
        // elsewhere.
        if (Stage == "ShopFocus") SetStage("ShopArrival");
    }
    /// <summary>
    /// Linear clamped fraction, unlike Animate's smoothstep, so the tick callbacks apply their own
    /// easing. It ends with tick(1).
    /// </summary>
    IEnumerator SnatchTween(float seconds, System.Action<float> tick)
    {
        for (float elapsed = 0; elapsed < seconds; elapsed += Time.deltaTime) { tick(Mathf.Clamp01(elapsed/seconds)); yield return null; }
        tick(1);
    }
    /// <summary>
    /// The approach sound travels from 5 m to 1.1 m over 1.45 s while its volume rises from 0.95 to
    /// 1. The camera offsets are applied relative to the pose captured here, which is restored
    /// exactly afterward.
    /// </summary>
    public IEnumerator ApproachWindow()
    {
        SetStage("Approaching");
        if (approach != null)
        {
            approach.transform.localPosition = new Vector3(.9f,1.05f,5f); approach.volume=.95f; approach.Play();
        }
        if (room.sound != null) room.sound.DuckAmbience(1.6f, .38f);
        // The muzzle settles at the corner in two small beats, so the nearly buried edge
        // reads as condensation and high-frequency contact.
        Vector3 viewPose=room.view.transform.localPosition; Quaternion viewRotation=room.view.transform.localRotation;
        yield return SnatchTween(1.45f,u=>{
            // Converts the fraction back to seconds for the timed pulses below.
            float time=u*1.45f;
            if(approach!=null)approach.transform.localPosition=Vector3.Lerp(new Vector3(.9f,1.05f,5f),new Vector3(.12f,1.05f,1.1f),u);
            if(approach!=null)approach.volume=Mathf.Lerp(.95f,1f,u);
            // The seam narrows at the live window, so a single translation is too artificial.
            // After getting closer, the nearest (right) eye rolls downward and outward as if the
            // muzzle is settling into the lower corner; the farther eye is mainly hidden by the room.
            float dipTime=time-.08f, rollTime=time-.72f;
            // Each pulse is a half-sine damped by an exponential: the dip starts at 0.08 s and
            // lasts 0.28 s, the roll starts at 0.72 s and lasts 0.34 s. Min clamps the phase to π,
            // so each pulse is zero after its window. For example, at dipTime 0.14 the dip is 1 ×
            // e^-0.56 ≈ 0.57.
            float dip=dipTime>=0f?Mathf.Sin(Mathf.Min(dipTime/.28f,1)*Mathf.PI)*Mathf.Exp(-dipTime*4):0;
            float roll=rollTime>=0f?Mathf.Sin(Mathf.Min(rollTime/.34f,1)*Mathf.PI)*Mathf.Exp(-rollTime*3):0;
            // The combined mass lowers the camera by up to 0.026 per unit along its own down axis
            // and pitches it 0.6° and rolls it 0.11° per unit.
            float mass=dip*.58f+roll;
            // Sideways jitter of at most 2 mm, starting with the roll and decaying quickly.
            float quake=rollTime>=0f?Mathf.Sin(rollTime*24)*Mathf.Exp(-rollTime*7)*.002f:0;
            room.view.transform.localPosition=viewPose+viewRotation*new Vector3(quake,-.026f*mass,0);
            room.view.transform.localRotation=viewRotation*Quaternion.Euler(.6f*mass,0,.11f*mass);
        });
        room.view.transform.localPosition=viewPose;room.view.transform.localRotation=viewRotation;
        if (approach != null) approach.Stop();
        SetStage("Listening");
        yield return new WaitForSeconds(.12f);
    }
    /// <summary>
    /// Whether the swords snag is decided before anything moves. The view stays frozen when this
    /// returns, so releasing it is left to the caller through ReleaseView.
    /// </summary>
    public IEnumerator Collect(IReadOnlyList<GPT6Sword> swords)
    {
        bool snag=Gate!=null && Gate.IsOversize(swords);
        FreezeView();
        SetStage("BellWait");
        yield return LookAtWindow();
        yield return new WaitForSeconds(Random.Range(.95f,1.25f));
        yield return ApproachWindow();
        hand=claw.GetComponent<ForgeDragonHand>();
        if(hand)hand.Rest();
        // Local target where the claw meets the swords at the window.
        Vector3 contact=new Vector3(-.025f,-.004f,-.37f);
        if(snag){
            // Releasing an over-wide blade at the 1.2 m threshold can seat its mid-span edge
            // against the hinge-side frame. Predict that aperture height and bias the hand down
            // so the recorded hit plane, bend and hesitation occur before the aperture binds.
            float catchTopY=1.2f;float catchCenterX=0;
            // Among blades wider than the opening, the one with the highest top sets the catch.
            // The contact rises by that excess over 1.2, capped at 0.30, and shifts by half the
            // blade's centre x, within ±0.18. For example, a top of 1.35 and a centre x of 0.5
            // give +0.15 up and +0.18 sideways, clamped from 0.25.
            foreach(GPT6Sword blade in swords)if(blade){
                Bounds limb=ForgeTributeGate.InWindow(blade,transform,true);
                if(ForgeTributeGate.ExceedsOpening(limb)&&limb.max.y>catchTopY){catchTopY=limb.max.y;catchCenterX=limb.center.x;}
            }
            contact.y+=Mathf.Clamp(catchTopY-1.2f,0,.30f);contact.x+=Mathf.Clamp(catchCenterX*.5f,-.18f,.18f);
        }
        // Enters along an ease-out cubic, with a sideways arc peaking at 6.5 cm and a vertical arc
        // of 1.2 cm at mid-travel.
        claw.localPosition=new Vector3(.12f,-.006f,1.65f); claw.gameObject.SetActive(true);
        SetStage("ClawEnter");
        yield return SnatchTween(.18f,u=>{float shoulder=1-Mathf.Pow(1-u,3);claw.localPosition=Vector3.Lerp(new Vector3(.12f,-.006f,1.65f),contact,shoulder)+new Vector3(.065f*Mathf.Sin(shoulder*Mathf.PI),.012f*Mathf.Sin(shoulder*Mathf.PI),0);
            if(hand)hand.Pose(shoulder,0,0,Time.time);});
        SetStage("ClawGrip");
        // The clean path plays the snatch sound here, while the snagged path plays it later at
        // GateHeave.
        if(!snag&&snatch!=null)snatch.Play();
        yield return SnatchTween(.085f,u=>{ if(hand)hand.Pose(1,u,0,Time.time);});
        // Indexed like swords, and null entries are skipped. Reparenting keeps the world pose, so
        // the local offsets added later move the swords with the claw.
        Vector3[] starts=new Vector3[swords.Count];Quaternion[] rotations=new Quaternion[swords.Count];
        for(int i=0;i<swords.Count;i++) if(swords[i]){starts[i]=transform.InverseTransformPoint(swords[i].transform.position);
            rotations[i]=Quaternion.Inverse(transform.rotation)*swords[i].transform.rotation;swords[i].transform.SetParent(transform,true);}
        if(snag){
            yield return SnaggedCollection(swords,starts,rotations,contact);
        } else {
            SetStage("Collecting");
            // pull = u² accelerates the claw 2.05 units back along z with a small arc. The shock
            // term gives each blade a little vertical and yaw jitter that varies with i%3 and i%2,
            // so stacked blades do not move as one.
            yield return SnatchTween(.24f,u=>{float pull=u*u;Vector3 shear=new Vector3(.055f*Mathf.Sin(pull*Mathf.PI),.012f*Mathf.Sin(pull*Mathf.PI),pull*2.05f);
                claw.localPosition=contact+shear;
                 if(hand)hand.Pose(1,1,pull,Time.time);
                 for(int i=0;i<swords.Count;i++) if(swords[i]){float shock=Mathf.Sin(u*Mathf.PI)*Mathf.Exp(-u*5);
                 swords[i].transform.localPosition=starts[i]+shear+Vector3.up*(i%3)*.003f*shock;
                 swords[i].transform.localRotation=rotations[i]*Quaternion.Euler(0,(i%2==0?1:-1)*2*shock,0);}});
        }
        // Blades are deactivated, not destroyed.
        foreach(GPT6Sword blade in swords)if(blade)blade.gameObject.SetActive(false);
        claw.gameObject.SetActive(false);if(hand)hand.Rest();
        SetStage("Inspecting");yield return new WaitForSeconds(.65f);
    }
    /// <summary>
    /// Picks the unbroken oversize blade with the largest width plus height. The hit distance is
    /// the gate plane minus that blade's far z, clamped between 0.055 and 0.30. If no blade
    /// qualifies, largest stays a zero Bounds at the origin.
    /// </summary>
    IEnumerator SnaggedCollection(IReadOnlyList<GPT6Sword> swords,Vector3[] starts,Quaternion[] rotations,Vector3 contact)
    {
        Bounds largest=new Bounds();float widest=-1f;float hitDistance=.22f;
        foreach(GPT6Sword blade in swords)if(blade&&!blade.broken){
            Bounds limb=ForgeTributeGate.InWindow(blade,transform,true);
            if(ForgeTributeGate.ExceedsOpening(limb)&&limb.size.x+limb.size.y>widest){largest=limb;widest=limb.size.x+limb.size.y;}
        }
        // Stop when the wide dimension contacts the short stile/gap, not at the apex of a slit's arc.
        hitDistance=Mathf.Clamp(ForgeTributeGate.Plane-largest.max.z,.055f,.30f);
        Vector3 viewPos=room.view.transform.localPosition;Quaternion viewRot=room.view.transform.localRotation;
        // Moves the claw and every sword by the same forward offset. Tilt rolls each blade and
        // yaws it by 35% of the tilt, and the distance over 2 drives the hand's pull.
        System.Action<float,float,float> pose=(distance,tilt,grip)=>{
            Vector3 forward=new Vector3(0,Mathf.Max(0,tilt)*.0025f,distance);
            claw.localPosition=contact+forward;
            if(hand)hand.Pose(1,grip,Mathf.Clamp01(distance/2f),Time.time);
            for(int i=0;i<swords.Count;i++)if(swords[i]){swords[i].transform.localPosition=starts[i]+forward;
                swords[i].transform.localRotation=Quaternion.Euler(0,tilt*.35f,-tilt)*rotations[i];}};
        SetStage("GateCatchApproach");
        // Ease-out travel up to the hit distance.
        yield return SnatchTween(.16f,u=>pose(hitDistance*(1-Mathf.Pow(1-u,2)),0,1));
        SetStage("GateContact");
        Gate.Hit(largest.center.x);
        // Recoils 6.5 cm and tilts by -2.5° at the peak, loosening the grip to 0.55 while the
        // camera pitches briefly.
        yield return SnatchTween(.18f,u=>{float hesitation=Mathf.Sin(u*Mathf.PI)*.065f;pose(hitDistance-hesitation,Mathf.Sin(u*Mathf.PI)*-2.5f,1-u*.45f);
            room.view.transform.localRotation=viewRot*Quaternion.Euler(-.65f*Mathf.Sin(u*Mathf.PI),0,0);});
        room.view.transform.localRotation=viewRot;
        SetStage("GateHesitate");
        yield return new WaitForSeconds(1.0f);
        // The grip holds at 0.55 until u=0.38, then smoothsteps back to 1.
        yield return SnatchTween(.82f,u=>{
            float smoothGrip=Mathf.SmoothStep(.55f,1,Mathf.InverseLerp(.38f,1,u));
            pose(hitDistance-.025f*Mathf.Sin(u*Mathf.PI),-1.2f*Mathf.Sin(u*Mathf.PI),smoothGrip);
        });
        SetStage("GateHeave");
        if(snatch)snatch.Play();
        yield return SnatchTween(.085f,u=>pose(hitDistance-.025f*u,0,1));
        while(!Gate.Ready)yield return null;
        Gate.Yield(); SetStage("GateYield"); if(room.sound)room.sound.DuckAmbience(.85f,.35f);
        // The gate's opening reaches 1 at u=0.58, while the claw accelerates by u² out to 2.05
        // with up to 12° of tilt. The pin term kicks the camera and then decays.
        yield return SnatchTween(.34f,u=>{float reversal=u*u;float opening=Mathf.SmoothStep(0,1,Mathf.Clamp01(u/.58f));Gate.Bend(opening);
            pose(Mathf.Lerp(hitDistance-.025f,2.05f,reversal),Mathf.Sin(u*Mathf.PI)*12f,1);
            float pin=Mathf.Sin(Mathf.Clamp01(u*2.5f)*Mathf.PI)*Mathf.Exp(-u*2f);
            room.view.transform.localPosition=viewPos+viewRot*new Vector3(Mathf.Sin(u*30)*.007f*pin,.014f*pin,-.028f*pin);
            room.view.transform.localRotation=viewRot*Quaternion.Euler(-1.7f*pin,0,.65f*pin);
        });
        foreach(GPT6Sword blade in swords)if(blade)blade.gameObject.SetActive(false);claw.gameObject.SetActive(false);
        SetStage("GateSettle");
        // Wobbles through three half-cycles of at most 4.5%, fading out, then sets exactly 1
        // before committing the collision.
        yield return SnatchTween(.32f,u=>Gate.Bend(1+Mathf.Sin(u*Mathf.PI*3)*.045f*(1-u)));
        Gate.Bend(1);Gate.CommitCollision();
        room.view.transform.localPosition=viewPos;room.view.transform.localRotation=viewRot;
    }
    /// <summary>
    /// Resets the gate's run state and then the presentation.
    /// </summary>
    public void ResetRunPresentation()
    {
        if(Gate)Gate.ResetRun();
        ResetPresentation();
    }
    /// <summary>
    /// Warning 1 runs the eye stare, warning 2 the wall slam, and 3 or more the tail death with a
    /// fade to black. Any other value goes straight to Resolved. After the fade, darkness stays at
    /// 1 until Reveal or ResetPresentation.
    /// </summary>
    public IEnumerator Punish(int warning)
    {
        if (warning == 1)
        {
            yield return new WaitForSeconds(.75f);
            Sound(growlClip, .5f);
            // Resets the stare pose and starts hidden with a reveal of 0, so activating the eye
            // does not pop it into view.
            eye.localPosition = ForgeDragonEye.StareLocalPosition;
            eye.localScale = ForgeDragonEye.StareScale;
            if (eyeSurface) eyeSurface.localScale = Vector3.one;
            LivingEye.SetReveal(0);
            // Moves the voice to the eye, so the growl already playing from it is heard from
            // there. Sound moves it back on its next use.
            eye.gameObject.SetActive(true); voice.transform.position = eye.position; eyeLight.intensity = 0;
            SetStage("EyeOpen");
            yield return Animate(.12f, ease => LivingEye.SetReveal(ease));
            SetStage("EyeStare");
            LivingEye.Express(ForgeDragonMurmur.Mood.Threat);
            yield return new WaitForSeconds(3);
            SetStage("EyeClose");
            yield return Animate(.22f, ease => LivingEye.SetReveal(1 - ease));
            // After hiding, the reveal is restored to 1.
            eye.gameObject.SetActive(false); LivingEye.SetReveal(1);
        }
        else if (warning == 2)
        {
            // A ponderous windup precedes the heavy hit, so retreat always beats stiffness.
            SetStage("WallWindup");
            yield return new WaitForSeconds(1.9f);
            // Keep the dragon's slam on the fixed geometry and let the panel/shake carry the reveal.
            wallImpact.clip=slamClip;
            wallImpact.Play();
            if (room.sound!=null) room.sound.DuckAmbience(.9f,.2f);
            SetStage("WallImpact");
            debris.Play();
            if (TailDeath) TailDeath.WallImpactFlicker();
            // Offsets are in camera space around the captured world pose. The sharp term,
            // exp(-15t), gives the 0.095 kick back and the -7° pitch, while shake, exp(-6t), fades
            // the sinusoidal jitter more slowly.
            Vector3 baseViewPos = room.view.transform.position; Quaternion baseRotation = room.view.transform.rotation;
            for (float elapsed = 0; elapsed < 1.35f; elapsed += Time.deltaTime)
            {
                float sharp = Mathf.Exp(-elapsed * 15), shake = Mathf.Exp(-elapsed * 6);
                Vector3 offset = new Vector3(Mathf.Sin(elapsed * 47) * .016f * shake,
                    .035f * sharp + Mathf.Sin(elapsed * 61) * .012f * shake, -.095f * sharp);
                room.view.transform.position = baseViewPos + baseRotation * offset;
                room.view.transform.rotation = baseRotation * Quaternion.Euler(-7 * sharp + Mathf.Sin(elapsed * 39) * 1.2f * shake,
                    Mathf.Sin(elapsed * 43) * .8f * shake, 1.7f * sharp + Mathf.Sin(elapsed * 57) * .6f * shake);
                yield return null;
            }
            room.view.transform.SetPositionAndRotation(baseViewPos, baseRotation);
            // Waits out the slam clip beyond the 1.35 s shake plus 0.08 s, never less than 0.9 s.
            // For example, a 3 s clip waits 1.73 s.
            yield return new WaitForSeconds(Mathf.Max(.9f,(slamClip!=null?slamClip.length:0)-1.35f+.08f));
        }
        else if (warning >= 3)
        {
            SetStage("FinalJudgement");
            yield return TailDeath.Play();
            SetStage("DeathFade");
            yield return Animate(.85f, ease => darkness = ease);
        }
        SetStage("Resolved");
    }
    /// <summary>
    /// Grants the achievement for the outcome, and a win also records the clear and discards the
    /// saved run. The player is disabled and the cursor released so the screen can be clicked.
    /// </summary>
    public void ShowResult()
    {
        ForgeAchievements.Earn(room.won ? "FORGE_CLEAR" : "FORGE_FIRSTDEATH", true);
        if (room.won) { room.RecordContractClear(); room.DiscardSavedRun(); }
        ResultVisible = true; resultAt = Time.time; returningToTitle = false; room.player.enabled = false; room.player.ReleaseCursor();
        SetStage(room.won ? "Victory" : "Dead");
    }
    /// <summary>
    /// A pending freeze is released non-terminally. The claw and eye are hidden, the lights zeroed,
    /// the particles stopped and cleared, and all four audio sources stopped.
    /// </summary>
    public void ResetPresentation()
    {
        if (frozen) ReleaseView(false);
        if (TailDeath) TailDeath.ResetPresentation();
        ResultVisible = false; returningToTitle = false; darkness = 0; SetStage("Idle");
        if (claw != null) claw.gameObject.SetActive(false);
        if (eye != null) eye.gameObject.SetActive(false);
        if (hand) hand.Rest();
        if (eyeLight != null) eyeLight.intensity = 0;
        if (fireLight != null) fireLight.intensity = 0;
        foreach (ParticleSystem system in new[] { breath, roomFlames, debris })
            if (system != null) system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        if (voice != null) voice.Stop();
        if (wallImpact != null) wallImpact.Stop();
        if (approach != null) approach.Stop();
        if (snatch != null) snatch.Stop();
    }
    /// <summary>
    /// Only a loss is clicked through here. A win reaches Restart elsewhere.
    /// </summary>
    void Update()
    {
        if (ForgeLanguageMenu.IsOpen || !ResultVisible) return;
        // The eye and colorful result prompt imply an interaction, so make it literal only after
        // the completed run has been rendered; a victory requires its codex choice first.
        if (!room.won && CanContinue && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame) Restart();
    }
    /// <summary>
    /// Ignored until a result is shown and while the room is busy. A loss returns to the title only
    /// once CanContinue allows it, and a win finishes the contract.
    /// </summary>
    public void Restart()
    {
        if (!ResultVisible || room.Busy) return;
        if (!room.won)
        {
            // Surviving a blade drop or bell-sound harm is a normal encounter, not a terminal result.
            // Death first opens the record; the next click returns to the opening menu for a full
            // reset rather than silently refilling HP in the long-running dungeon.
            if (CanContinue) StartCoroutine(ReturnToTitle());
            return;
        }
        room.FinishContract();
    }
    /// <summary>
    /// Jumps to full black, then fades out over 0.7 s.
    /// </summary>
    IEnumerator Reveal() { darkness = 1; yield return Animate(.7f, ease => darkness = 1 - ease); }
    bool IsEndingSword(ForgeCodexEntry entry) => entry.id == endingSwordId;
    /// <summary>
    /// Draws in order: the wound overlay before any result, then the black fade, then either the
    /// death record, which paints its own opaque background, or the contract ending.
    /// </summary>
    public void DrawOverlay()
    {
        if (TailDeath && !ResultVisible) TailDeath.DrawWoundOverlay();
        if (darkness > 0)
        {
            GUI.color = new Color(0, 0, 0, darkness);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }
        if (!ResultVisible) return;
        // Death may be mechanically reversible in unrestricted play, but Contract IV is one
        // continuous attempt. A ruined climb therefore has no continue/retry path.
        if (!room.won) { DrawDeathRecord(); return; }
        DrawContractEnding();
    }
}
