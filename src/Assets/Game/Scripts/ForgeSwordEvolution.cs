/*
 * Replaces the sword's own look with one instantiated child model chosen from the sword's highest
 * visual grade and variant flags. The sword's renderers stay hidden for the component's lifetime,
 * and OnDestroy gives them back their enabled state. Initialize loads the shared asset set,
 * subscribes to strike results and runs the first sync. Each LateUpdate then eases heat, resyncs
 * the model, poses it for the anvil or elsewhere, wakes its rigs after an impact and pushes
 * per-renderer colours. Material copies and the per-prefab height cache are owned here and rebuilt
 * whenever the model changes.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Keeps exactly one iterated child model synchronized to the shared sword.</summary>
[DefaultExecutionOrder(150)]
public sealed class ForgeSwordEvolution : MonoBehaviour
{
    private GPT6Sword sword; private GPT6ForgeRoom room; private ForgeTax.Standalone.EvolutionCatalogue catalogue;
    private GameObject[] treePrefabs;
    private GameObject[] seafoodPrefabs;
    private GameObject[] funeraryPrefabs;
    private ForgeTax.Funerary.FuneraryRig funerary; private ForgeTax.Seafood.SeafoodPresentation seafood;
    private ForgeTax.WorldTree.WorldTreeRig tree;
    /// <summary>
    /// authoredContacts is indexed by id-1 and is used only when the model has no tree rig and no
    /// evolution mount.
    /// </summary>
    private ForgeTax.Standalone.CitadelPresentation citadel; private Vector3[] authoredContacts;
    private ForgeTax.Standalone.EvolutionRig evolution; private ForgeTax.Standalone.RunebladeRig rune;
    private Animation clips; private Transform visual; private Transform contactAnchor;
    private Vector3 contactInModel;
    /// <summary>
    /// Player work-camera values and the strike contact, saved when the sword first becomes active
    /// on the anvil; RestoreWork writes them back.
    /// </summary>
    private Vector3 originalContact; private Vector3 originalEye; private float originalPitch; private float originalFov;
    /// <summary>
    /// top is the measured blade height used by BladePoint and defaults to 1.4 until a model is
    /// measured. pendingImpact is set by the strike event and consumed in LateUpdate.
    /// </summary>
    private float heat, heatTarget, top = 1.4f; private bool working; private bool pendingImpact; private bool initialized;
    private Renderer[] originalRenderers; private bool[] originallyEnabled; private GameObject ward;
    /// <summary>
    /// metals, materials and surfaces are parallel lists, so index i in each describes the same
    /// renderer.
    /// </summary>
    private readonly List<MeshRenderer> metals=new List<MeshRenderer>();
    private readonly List<Material> materials=new List<Material>();
    private readonly List<Surface> surfaces=new List<Surface>();
    /// <summary>
    /// Holds one copy per source material, so renderers that share a material also share its copy.
    /// </summary>
    private readonly Dictionary<Material,Material> litCopies=new Dictionary<Material,Material>();
    /// <summary>
    /// Base and emission colours captured at build time; hot marks surfaces whose _Metallic is at
    /// least 0.45, and only those receive the heat tint.
    /// </summary>
    private struct Surface { public Color color, emission; public bool hot; }
    /// <summary>
    /// materialBindingKnown and lastRainbow let ApplyMaterials reassign sharedMaterial only when
    /// the rainbow state flips.
    /// </summary>
    private Material rainbow; private bool materialBindingKnown, lastRainbow; private MaterialPropertyBlock properties;
    private static readonly int BaseColor=Shader.PropertyToID("_BaseColor"),EmissionColor=Shader.PropertyToID("_EmissionColor"),ForgeHeat=Shader.PropertyToID("_ForgeHeat");
    private static readonly List<Vector3> heightVertices=new List<Vector3>();
    /// <summary>
    /// Static height cache keyed by prefab, so each prefab's mesh vertices are scanned once per
    /// play session.
    /// </summary>
    private static readonly Dictionary<GameObject,float> modelHeights=new Dictionary<GameObject,float>();
    public GameObject Current { get; private set; }
    public int AppearanceId { get; private set; }
    public int EvolutionCount { get; private set; }
    public string DisplayName { get; private set; }
    /// <summary>
    /// Uses Unity object truthiness, so this is false after Current has been destroyed.
    /// </summary>
    public bool Active { get { return Current; } }
    public bool RainbowVisible { get; private set; }
    /// <summary>
    /// Damaged means the current grade has dropped below the highest grade already shown.
    /// </summary>
    public bool Damaged { get { return sword && sword.grade<sword.highestVisualGrade; } }
    public Vector3 ContactWorld { get { return contactAnchor ? contactAnchor.position : Current.transform.TransformPoint(contactInModel); } }

    /// <summary>
    /// Statics can outlive a play session when domain reload is skipped, so both caches are cleared
    /// at subsystem registration.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetHeightCache() {
        modelHeights.Clear();
        heightVertices.Clear();
    }

    /// <summary>
    /// If the room, asset set or catalogue is missing, the component disables itself and
    /// initialized stays false, which turns every later hook into a no-op.
    /// </summary>
    public void Initialize(GPT6Sword owner)
    {
        sword = owner; room = FindFirstObjectByType<GPT6ForgeRoom>();
        properties=new MaterialPropertyBlock();
        ForgeSwordEvolutionSet set = Resources.Load<ForgeSwordEvolutionSet>("Forge/SwordEvolution");
        if (!room || !set || !set.catalogue) { enabled = false; return; }
        catalogue = set.catalogue; treePrefabs = set.worldTreePrefabs; authoredContacts = set.contacts;
        originalRenderers = sword.GetComponentsInChildren<Renderer>(true);
        originallyEnabled = new bool[originalRenderers.Length];
        seafoodPrefabs=set.seafoodPrefabs;
        funeraryPrefabs=set.funeraryPrefabs;
        // Records each renderer's enabled state before hiding it, so OnDestroy can restore exactly
        // that state.
        for (int i=0;i<originalRenderers.Length;i++) { originallyEnabled[i]=originalRenderers[i].enabled; originalRenderers[i].enabled=false; }
        Shader shader=Resources.Load<Shader>("Forge/FeverRainbow");
        if (shader) rainbow=new Material(shader);
        room.StrikeResolved += OnStrike; initialized = true;
        SyncAppearance();
    }

    /// <summary>
    /// Grades 0–1 give 1, 2–3 give 38 and 4–5 give 39. Grades 6–9 give 2+parent*2, plus 1 from
    /// grade 8. Grades 12–13 give 40+parent*2+branch. Grades 10–11 and 14+ use
    /// 8+(parent*2+branch)*5+stage. For example, parent 2, branch 1 and grade 20 give 8+25+4=37.
    /// </summary>
    public static int ResolveId(int highestGrade,int parent,int branch)
    {
        if (highestGrade < 2) return 1;
        if (highestGrade < 4) return 38;
        if (highestGrade < 6) return 39;
        parent=Mathf.Clamp(parent,0,2); branch=Mathf.Clamp(branch,0,1);
        if (highestGrade<10) return 2+parent*2+(highestGrade>=8?1:0);
        if (highestGrade>=12 && highestGrade<14) return 40+parent*2+branch;
        int stage = highestGrade>=20?4:highestGrade>=18?3:highestGrade>=16?2:highestGrade>=14?1:0;
        return 8+(parent*2+branch)*5+stage;
    }

    /// <summary>
    /// Only records the impact; the rigs are woken in LateUpdate after the pose is applied.
    /// </summary>
    private void OnStrike(ForgeStrikeResult result) { if (room.OnAnvil == sword && !sword.broken) pendingImpact = true; }
    public void SetHeat(float value) { heatTarget = Mathf.Max(0, value); }

    private void LateUpdate()
    {
        if (!initialized || sword.broken) return;
        // Heat moves at 2.8 per second, so going from 0 to 1 takes about 0.36 s.
        heat=Mathf.MoveTowards(heat,heatTarget,Time.deltaTime*2.8f);
        SyncAppearance(); if (!Current) return;
        ApplyPose(false);
        if (pendingImpact) { pendingImpact=false; Awaken(); }
        // On the anvil, the room's strike contact follows the model's contact point every frame.
        if (working) { if (visual) visual.localPosition=Vector3.zero; room.strikeContact.position=ContactWorld; }
        ApplyMaterials();
        if (ward) ward.SetActive(sword.effects.wardArmed);
    }

    public void SyncAppearance()
    {
        if (!initialized || sword.broken) return;
        // The highest grade never decreases here, so a damaged sword keeps the model of its peak
        // grade.
        sword.highestVisualGrade=Mathf.Max(sword.highestVisualGrade,sword.grade);
        // The band is half the grade, capped at 10; grade 7 gives 3, and grade 25 gives 10.
        int band=Mathf.Clamp(sword.highestVisualGrade/2,0,10);
        // Variant priority is funerary, then seafood, then world tree, then catalogue; the 3000,
        // 200 and 100 offsets keep their ids apart from the catalogue ids.
        int id=sword.funerary?3000+band:
            sword.seafood?200+band:sword.worldTree?100+band:ResolveId(sword.highestVisualGrade,sword.visualParent,sword.visualBranch);
        if (Current && id==AppearanceId) return;
        // A variant prefab is used only when its band slot exists; otherwise the variant id is
        // looked up in the catalogue entries.
        var entry=sword.funerary&&funeraryPrefabs!=null&&band<funeraryPrefabs.Length&&funeraryPrefabs[band]?new ForgeTax.Standalone.EvolutionCatalogue.Entry{id=id,prefab=funeraryPrefabs[band],displayName=funeraryPrefabs[band].GetComponent<ForgeTax.Funerary.FuneraryRig>().displayName}:
            sword.seafood&&seafoodPrefabs!=null&&band<seafoodPrefabs.Length&&seafoodPrefabs[band]?new ForgeTax.Standalone.EvolutionCatalogue.Entry{id=id,prefab=seafoodPrefabs[band],displayName=ForgeTax.Seafood.SeafoodPresentation.Names[band]}:
            sword.worldTree&&treePrefabs!=null&&band<treePrefabs.Length&&treePrefabs[band]?new ForgeTax.Standalone.EvolutionCatalogue.Entry{id=id,prefab=treePrefabs[band],displayName=treePrefabs[band].GetComponent<ForgeTax.WorldTree.WorldTreeRig>().displayName}:
            System.Array.Find(catalogue.entries,e=>e.id==id);
        // Without an entry or prefab, the existing model is kept unchanged.
        if (entry==null||!entry.prefab)return;
        bool hadVisual=Current!=null;
        var transition=GetComponent<ForgeSwordMetamorphosis>();
        // The old model is captured for the metamorphosis transition only when fever is not
        // visible.
        if(hadVisual&&!ForgeReworkRules.FeverVisible(sword.effects,Time.time)){
            if(!transition)transition=gameObject.AddComponent<ForgeSwordMetamorphosis>();
            transition.CaptureOld(Current);
        }
        // Destroy is deferred to the end of the frame, so the old model is deactivated first to
        // avoid a frame with two models.
        if (Current) { Current.SetActive(false); Destroy(Current); }
        // Copies made for the old model are freed before new ones are created.
        foreach(Material old in litCopies.Values)Destroy(old);litCopies.Clear();
        Current=Instantiate(entry.prefab,transform); Current.name="Evolution / "+entry.displayName;
        var mount=Current.GetComponent<ForgeTax.Standalone.EvolutionGameMount>();
        var runeMount=Current.GetComponent<ForgeTax.Standalone.RunebladeGameMount>();
        tree=Current.GetComponent<ForgeTax.WorldTree.WorldTreeRig>();
        citadel=Current.GetComponent<ForgeTax.Standalone.CitadelPresentation>();
        seafood=Current.GetComponent<ForgeTax.Seafood.SeafoodPresentation>();
        funerary=Current.GetComponent<ForgeTax.Funerary.FuneraryRig>();
        // The contact point comes from the tree's contact transform, the evolution mount, the rune
        // mount's point, or authoredContacts[id-1]; id 38, for example, reads contacts[37].
        if (tree) {
            contactAnchor=tree.contact;
            contactInModel=Current.transform.InverseTransformPoint(tree.contact.position);
        } else if (mount) {
            // The mounts are disabled so that ApplyPose alone drives the model's placement.
            mount.enabled=false;
            contactInModel=mount.contactInModel;
            contactAnchor=mount.contactAnchor;
        } else {
            contactAnchor=null;
            contactInModel=runeMount?runeMount.contactInModel:authoredContacts[id-1];
        }
        if (runeMount) runeMount.enabled=false;
        evolution=Current.GetComponent<ForgeTax.Standalone.EvolutionRig>();
        rune=Current.GetComponent<ForgeTax.Standalone.RunebladeRig>();
        clips=Current.GetComponent<Animation>(); visual=Current.transform.Find("Visual");
        Current.transform.localScale=Vector3.one*.5f;
        foreach (Transform t in Current.GetComponentsInChildren<Transform>(true)) t.gameObject.layer=gameObject.layer;
        metals.Clear();materials.Clear();surfaces.Clear();materialBindingKnown=false;
        // Only renderers using one of these four shaders are copied and recoloured; all other
        // renderers keep their shared materials.
        foreach (MeshRenderer r in Current.GetComponentsInChildren<MeshRenderer>(true))
            if (r.sharedMaterial.shader.name=="Universal Render Pipeline/Lit"||r.sharedMaterial.shader.name=="ForgeTax/WorldTree/LivingSurface"||r.sharedMaterial.shader.name=="ForgeTax/CitadelSurface"||r.sharedMaterial.shader.name=="ForgeTax/SeafoodSurface") {
                Material source=r.sharedMaterial; Material m;
                if (!litCopies.TryGetValue(source,out m)) {
                    m=new Material(source);
                    bool specializedSurface=m.shader.name=="ForgeTax/CitadelSurface"||m.shader.name=="ForgeTax/SeafoodSurface";
                    // Plain materials without emission get black emission, so enabling the keyword
                    // below adds no glow.
                    if(!tree&&!specializedSurface&&!source.IsKeywordEnabled("_EMISSION"))m.SetColor(EmissionColor,Color.black);
                    if(!tree&&!specializedSurface)ForgeMetalFinish.Configure(m);
                    m.EnableKeyword("_EMISSION");
                    litCopies.Add(source,m);
                }
                r.sharedMaterial=m;
                metals.Add(r);materials.Add(m);surfaces.Add(new Surface{color=m.GetColor(BaseColor),emission=m.GetColor(EmissionColor),hot=m.GetFloat("_Metallic")>=.45f});
            }
        // On a cache miss, top is reset to 0 and computed as the highest model-space vertex of the
        // solid meshes under Visual/Body.
        if (!modelHeights.TryGetValue(entry.prefab,out top))
        {
            top=0; Matrix4x4 toMine=Current.transform.worldToLocalMatrix;
            foreach (MeshFilter f in Current.transform.Find("Visual/Body").GetComponentsInChildren<MeshFilter>()) {
                if (!ForgeWeaponGeometry.IsSolid(f.GetComponent<Renderer>(),Current.transform)) continue;
                Matrix4x4 m=toMine*f.transform.localToWorldMatrix; f.sharedMesh.GetVertices(heightVertices);
                foreach (Vector3 v in heightVertices)top=Mathf.Max(top,m.MultiplyPoint3x4(v).y);
            }
            modelHeights[entry.prefab]=top;heightVertices.Clear();
        }
        // A fresh ward is parented under Visual on every rebuild, and its colliders are removed so
        // it never blocks interaction.
        GameObject wardPrefab=Resources.Load<GameObject>("Forge/Relics/ward");
        if (wardPrefab) {
            ward=Instantiate(wardPrefab,visual); ward.name="Armed ward";
            ward.transform.localPosition=new Vector3(.13f,.35f,-.13f); ward.transform.localScale=Vector3.one*.2f;
            foreach (Collider c in ward.GetComponentsInChildren<Collider>()) { c.enabled=false; Destroy(c); }
            ward.SetActive(sword.effects.wardArmed);
        }
        AppearanceId=id; DisplayName=entry.displayName;
        // The count grows only when an existing model is replaced, not on the first build.
        if (hadVisual) EvolutionCount++;
        // The pending impact makes the new model's rigs awaken on the next LateUpdate.
        ApplyPose(true); if (hadVisual) pendingImpact=true;
        ForgeSwordCollision.Fit(sword,Current);
        // Materials are applied before Reveal so the transition shows the new model with its
        // current colours.
        if(hadVisual&&transition&&!ForgeReworkRules.FeverVisible(sword.effects,Time.time)){ApplyMaterials();transition.Reveal(Current);}
        room.GetComponent<ForgeInteractionOutline>()?.RefreshSword(transform);
    }

    /// <summary>The undone stroke may have changed the sword to a lower branch.</summary>
    public void RebuildAfterUndo()
    {
        // Clearing Current forces SyncAppearance past its unchanged-id early return. Because
        // hadVisual is then false, there is no transition and no count increment.
        if (Current) { Current.SetActive(false); Destroy(Current); Current = null; }
        SyncAppearance();
    }

    private void ApplyPose(bool immediate)
    {
        bool onAnvil = room.OnAnvil == sword && sword.place == GPT6Sword.Place.Anvil;
        // Values are captured only on the frame working starts, so the saved values are the
        // pre-anvil ones.
        if (onAnvil && !working)
        {
            originalContact = room.strikeContact.localPosition; originalEye = room.player.workEyeOffset;
            originalPitch = room.player.workLookPitch; originalFov = room.player.workFieldOfView;
        }
        if (onAnvil) {
            room.player.workEyeOffset = new Vector3(0,0,.08f); room.player.workLookPitch=19; room.player.workFieldOfView=65;
            if (clips) { clips.Stop(); clips.enabled=false; }
        } else if (working) {
            RestoreWork(); if (clips) { clips.enabled=true; clips.Play("Idle"); }
        }
        working=onAnvil;
        if (evolution) {
            evolution.workbenchMode=onAnvil;evolution.contactSurface=contactAnchor;
        }
        if (rune) { rune.workbenchMode=onAnvil;rune.workbenchHeight=room.anvilSocket.position.y+.04f; }
        if(tree)tree.workbenchMode=onAnvil;
        // Snaps when the pose is forced or the sword is held. Otherwise it blends independently of
        // frame rate: at 60 fps each frame moves about 23% of the way.
        float blend=immediate||room.Held==sword?1f:1f-Mathf.Exp(-16*Time.deltaTime);
        Current.transform.localPosition=Vector3.Lerp(Current.transform.localPosition,onAnvil?new Vector3(-.14f,-.08f,.035f):Vector3.zero,blend);
        Current.transform.localRotation=Quaternion.Slerp(Current.transform.localRotation,onAnvil?Quaternion.Euler(0,145,0):Quaternion.identity,blend);
    }

    private void Awaken() {
        if (evolution) evolution.Awaken();
        if (rune) rune.Awaken();
        if (tree) tree.Awaken();
        if (funerary) funerary.Awaken();
    }

    /// <summary>
    /// While fever is visible, every tracked renderer shows the rainbow material. Otherwise
    /// per-renderer property blocks apply dimming, heat tint and the awaken burst.
    /// </summary>
    private void ApplyMaterials()
    {
        float age=ForgeReworkRules.FeverAge(sword.effects,Time.time);
        float fever=ForgeReworkRules.FeverVisible(sword.effects,Time.time)?ForgeReworkRules.FeverEnvelope(age):0;
        RainbowVisible=fever>0&&rainbow;
        if(RainbowVisible){rainbow.SetFloat("_FeverTime",age);rainbow.SetFloat("_Power",.85f+fever*.5f);}
        // With neither rig, the age is 99, so there is no burst.
        float burstAge=evolution?evolution.BurstAge:rune?rune.LastAwakenAge:99;
        // The burst is 2.6 at age 0, about 0.35 at age 0.5, and 0 from age 1.4 on.
        float burst=burstAge<1.4f?Mathf.Exp(-burstAge*4)*2.6f:0;
        bool bindingChanged=!materialBindingKnown||lastRainbow!=RainbowVisible;
        materialBindingKnown=true;lastRainbow=RainbowVisible;
        if(RainbowVisible){ if(bindingChanged)foreach(MeshRenderer r in metals)r.sharedMaterial=rainbow;return; }
        bool dim=Damaged;
        for(int i=0;i<metals.Count;i++)
        {
            MeshRenderer r=metals[i]; Surface surface=surfaces[i]; if(bindingChanged)r.sharedMaterial=RainbowVisible?rainbow:materials[i];
            r.GetPropertyBlock(properties);
            // At heat 1 on a hot surface, the base colour moves 32% toward orange and the emission
            // gains the hot colour times 2.6.
            float red=surface.hot?Mathf.Clamp01(heat):0;
            if(tree)properties.SetFloat(ForgeHeat,Mathf.Clamp01(heat)*.5f);
            Color hot=Color.Lerp(new Color(1f,.045f,.006f),new Color(1f,.32f,.045f),red);
            // Damage dims the base colour to 66% and the emission to 20%.
            Color shown=surface.color*(dim?.66f:1);
            properties.SetColor(BaseColor,Color.Lerp(shown,hot,red*.32f));
            Color glow=surface.emission*(1+burst)*(dim?.2f:1);
            properties.SetColor(EmissionColor,glow+hot*(red*2.6f));
            r.SetPropertyBlock(properties);
        }
    }

    /// <summary>
    /// Maps fraction 0–1 to heights 0.35–top and places the point on a circle of the given radius
    /// at angle radians, in world space. Without a model it falls back to the steel's position.
    /// </summary>
    public Vector3 BladePoint(float fraction,float angle,float radius)
    {
        if (!Current) return sword.steel.transform.position;
        return Current.transform.TransformPoint(new Vector3(Mathf.Cos(angle)*radius,Mathf.Lerp(.35f,top,fraction),Mathf.Sin(angle)*radius));
    }

    /// <summary>
    /// Same point in model-local space, using the last measured top even when there is no model.
    /// </summary>
    public Vector3 BladeLocalPoint(float fraction,float angle,float radius)
    {
        return new Vector3(Mathf.Cos(angle)*radius,Mathf.Lerp(.35f,top,fraction),Mathf.Sin(angle)*radius);
    }

    private void RestoreWork() { room.strikeContact.localPosition=originalContact; room.player.workEyeOffset=originalEye; room.player.workLookPitch=originalPitch; room.player.workFieldOfView=originalFov; }
    private void OnDisable() {
        if (!initialized) return;
        // Unsubscribing here pairs with OnEnable, and any borrowed camera settings are handed back
        // while the component is off.
        room.StrikeResolved -= OnStrike; if (working) { RestoreWork(); working=false; } RainbowVisible=false;
    }
    /// <summary>
    /// Before initialization, Initialize makes the subscription itself, so subscribing here too
    /// would double it.
    /// </summary>
    private void OnEnable() { if (initialized) room.StrikeResolved += OnStrike; }
    /// <summary>
    /// Frees the rainbow material and the copies, then restores the sword renderers that still
    /// exist.
    /// </summary>
    private void OnDestroy() {
        if (rainbow) Destroy(rainbow);
        foreach(Material m in litCopies.Values)Destroy(m);
        if (originalRenderers != null) for (int i=0;i<originalRenderers.Length;i++) if (originalRenderers[i]) originalRenderers[i].enabled=originallyEnabled[i];
    }
}

/// <summary>
/// Loaded from Resources at Forge/SwordEvolution. The variant prefab arrays are indexed by band
/// 0–10, and contacts are indexed by id-1.
/// </summary>
public sealed class ForgeSwordEvolutionSet : ScriptableObject
{
    public ForgeTax.Standalone.EvolutionCatalogue catalogue;
    public Vector3[] contacts;
    public GameObject[] worldTreePrefabs;
    public GameObject[] seafoodPrefabs;
    public GameObject[] funeraryPrefabs;
}
