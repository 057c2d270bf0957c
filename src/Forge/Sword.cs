/*
 * Holds one sword's run state (serial, grade, strikes, value, element, effects, streak) together
 * with its physical presence in the workshop. Initialize resets that state, picks an appearance
 * parent and branch, and adds the evolution, visual and scrap components if absent. SetPlace moves
 * the sword between places by switching Rigidbody and collider modes and reparenting while keeping
 * its world pose; only Floor leaves the body dynamic. SetGlow forwards heat to the evolution
 * component and drives the steel material's emission and base colour. Collisions on the floor play
 * a throttled clatter or a single armed angry impact cue. A rack slot shows its sword's grade and
 * value.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;
using UnityEngine.Audio;

/// <summary>
/// 작업대에 놓이는 대신 실제로 집어 드는 명검.
/// 매 시도마다 새로 사용하고, 결과에 따라 성장·제단·깨짐으로 갈라진다.
/// </summary>
public sealed class GPT6Sword : MonoBehaviour
{
    public enum Place { Floor, Held, Heating, Anvil, Rack, Tribute, Destroyed }
    public Place place;
    public int serial;
    public ForgeSwordEvolution Evolution { get; private set; }
    public string DisplayName
    {
        get
        {
            // Without an evolution or its display name, the generic iron sword label is used;
            // otherwise a key built from the appearance id is looked up with the display name
            // passed as second argument.
            if (!Evolution || string.IsNullOrEmpty(Evolution.DisplayName)) return ForgeLocalization.T("ui.iron_sword");
            return ForgeLocalization.T(
                "sword." + Evolution.AppearanceId + ".name",
                Evolution.DisplayName);
        }
    }
    public int strikes;
    [Range(0, 50)] public int grade;
    [HideInInspector] public int highestVisualGrade;
    public string DisplayLabel { get { return DisplayName + "  +" + grade; } }
    public bool worldTree, seafood, funerary, debugSpawned;
    /// <summary>
    /// Stay at -1 until Initialize assigns them.
    /// </summary>
    [HideInInspector] public int visualParent = -1, visualBranch = -1;
    public double value = 320;
    public ForgeSwordEffects effects = new ForgeSwordEffects();
    public ForgeOutcome lastOutcome;
    public ForgeElement element;
    public int resultStreak;
    public bool heated, broken;
    /// <summary>
    /// Heat falls a third per strike while heated and unbroken: 0.55 at 0 strikes, about 0.37 at 1,
    /// 0.18 at 2, and 0 from 3 on.
    /// </summary>
    public float ForgeHeat { get { return heated && !broken ? 0.55f * Mathf.Clamp01(1f - strikes / 3f) : 0f; } }
    public Renderer steel;
    public Rigidbody body;
    Material instance;
    /// <summary>
    /// Negative infinity lets the first qualifying impact pass the cooldown.
    /// </summary>
    float lastClatter = float.NegativeInfinity;
    /// <summary>
    /// One-shot flag: consumed by the next impact that passes the filters, and cleared whenever the
    /// sword leaves the floor.
    /// </summary>
    bool angryDeliveryImpact;
    GPT6ForgeAudio audioRig;
    public void ArmAngryDeliveryImpact() => angryDeliveryImpact = true;
    Collider[] pickupColliders;
    /// <summary>
    /// Cached on first use; RefreshPickupColliders drops the cache so the next read collects
    /// colliders again.
    /// </summary>
    public Collider[] PickupColliders => pickupColliders ?? (pickupColliders = GetComponentsInChildren<Collider>());
    /// <summary>A separately imported evolution may expose additional collision shapes.</summary>
    public void RefreshPickupColliders() => pickupColliders = null;
    void Awake()
    {
        // Reading Renderer.material yields a per-renderer copy, which OnDestroy destroys; steel
        // must be assigned before Awake.
        instance = steel.material;
        instance.EnableKeyword("_EMISSION");
    }
    public void Initialize(
        int number,
        GPT6ForgeAudio audio,
        ForgeEnhancementBalance balance = null,
        int appearanceParent = -1,
        int appearanceBranch = 0,
        bool tree = false,
        bool sea = false,
        bool funeral = false)
    {
        serial = number; audioRig = audio; grade = 0; strikes = 0; resultStreak = 0; broken = false; heated = false;
        value = balance != null ? balance.ValueAt(0, 0f) : 320;
        effects = new ForgeSwordEffects { peak = value };
        element = ForgeElement.Iron;
        worldTree = tree; seafood = sea; funerary = funeral;
        // Default parent cycles with the serial: 1 gives 0, 2 gives 1, 3 gives 2, 4 gives 0, and 0
        // gives 1 through Abs; explicit values are clamped to 0..2.
        visualParent = appearanceParent < 0 ? Mathf.Abs(number - 1) % 3 : Mathf.Clamp(appearanceParent, 0, 2);
        visualBranch = Mathf.Clamp(appearanceBranch, 0, 1);
        highestVisualGrade = 0;
        Evolution = GetComponent<ForgeSwordEvolution>();
        if (!Evolution) Evolution = gameObject.AddComponent<ForgeSwordEvolution>();
        Evolution.Initialize(this);
        if (GetComponent<ForgeSwordVisual>() == null) gameObject.AddComponent<ForgeSwordVisual>();
        ForgeScrapVisual scrap = GetComponent<ForgeScrapVisual>();
        if (!scrap) scrap = gameObject.AddComponent<ForgeScrapVisual>();
        scrap.Prepare();
        SetGlow(0);
    }
    public void SetGlow(float amount)
    {
        if (Evolution) Evolution.SetHeat(amount);
        if (instance == null) return;
        // Emission is the element tint times amount times 1.3; a broken sword also gets a
        // near-black base colour.
        instance.SetColor("_EmissionColor", ForgeReworkRules.Tint(element) * amount * 1.3f);
        instance.SetColor("_BaseColor", broken ? new Color(.12f, .1f, .09f) : new Color(.48f, .52f, .53f));
    }
    public void SetPlace(Place state, Transform parent = null)
    {
        // Returning to the floor from elsewhere resets the cooldown so the first landing can sound
        // immediately.
        if (state == Place.Floor && place != Place.Floor) lastClatter = float.NegativeInfinity;
        Vector3 pos = transform.position; Quaternion rot = transform.rotation;
        place = state;
        if (state != Place.Floor) angryDeliveryImpact = false;
        // Motion is zeroed while the body is still dynamic, so a sword picked up does not carry
        // old velocity if dropped again.
        if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
        // Interpolation is off during the reparent so the pose snaps, and is turned back on only
        // for Floor.
        body.interpolation = RigidbodyInterpolation.None;
        body.isKinematic = state != Place.Floor;
        // Floor and Tribute keep colliders on; Tribute makes them triggers, every other place
        // disables them.
        body.detectCollisions = state == Place.Floor || state == Place.Tribute;
        foreach (Collider collider in GetComponentsInChildren<Collider>())
        { collider.enabled = state == Place.Floor || state == Place.Tribute; collider.isTrigger = state == Place.Tribute; }
        transform.SetParent(parent, true);
        body.position = pos; body.rotation = rot;
        if (state == Place.Floor) body.interpolation = RigidbodyInterpolation.Interpolate;
        SetGlow(ForgeHeat);
    }

    void OnCollisionEnter(Collision hit)
    {
        // Impacts count only on the floor, after the audio rig's drop cooldown (1.25 seconds
        // without a rig), and at relative speed of at least 0.5.
        if (place != Place.Floor || Time.time < lastClatter + (audioRig != null ? audioRig.DropCooldown : 1.25f) ||
            (hit.relativeVelocity.magnitude < .5f)) return;
        lastClatter = Time.time;
        if (audioRig != null)
        {
            if (angryDeliveryImpact)
                audioRig.PlayCue(GPT6ForgeAudio.Cue.AngrySwordImpact, transform.position);
            else
                audioRig.Clatter(transform.position, Mathf.Clamp01(hit.relativeVelocity.magnitude / 5f));
        }
        angryDeliveryImpact = false;
    }
    void OnDestroy() { if (instance != null) Destroy(instance); }
}

/// <summary>무기고의 명예 슬롯.</summary>
public sealed class GPT6WeaponRackSlot : MonoBehaviour
{
    public int index;
    public Transform socket;
    public GPT6Sword sword;
    public TextMesh caption;
    public void Refresh()
    {
        if (caption != null)
            caption.text = sword == null ? "" : "+" + sword.grade + " · " + ForgeEnhancementBalance.Money(sword.value) + " G";
    }
}
