/*
 * Stages a spectral merchant's visit to a forge room. Build creates the merchant model, floating
 * offer cards, drifting motes, a glow light and an arrival sound as children of this object.
 * Arrive then moves the room camera to face the wall, fades the glow in, slides the body through
 * the wall, reveals the unsold goods one after another and returns the camera. RestoreTrading
 * skips the animation and jumps straight to the finished trading state. Sold hides bought cards
 * and starts Depart once no offer remains, which fades everything out and tears it down through
 * ResetVisit.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed class ForgeGhostMerchant : MonoBehaviour
{
    public GPT6ForgeRoom room;
    public GameObject merchantPrefab;
    public Material spectralInk, moteMaterial;
    /// <summary>
    /// Build creates these and ResetVisit destroys and nulls them, so a null body means no visit is
    /// built.
    /// </summary>
    Transform body, stock; ParticleSystem mist; Light glow; AudioSource arrival;
    readonly List<ForgeMerchantItem> items=new List<ForgeMerchantItem>();
    bool departing;
    /// <summary>
    /// Campaign round of the last built visit. Arrive exits early when it equals the current round,
    /// and ResetVisit sets it to 0.
    /// </summary>
    int visibleRound;
    public string Stage { get; private set; } = "Absent";
    public float Presence { get; private set; }
    public bool Ready { get; private set; }
    [Range(0.3f,1.5f)] public float merchantScale=0.7f;
    [Min(0.2f)] public float wallPassSeconds = 2.4f;
    [Min(0.2f)] public float goodsRevealSeconds = 1.2f;
    public Vector3 Focus => transform.TransformPoint(new Vector3(0, 1.35f, 0.65f));
    public IReadOnlyList<ForgeMerchantItem> Items => items;
    public Transform Body => body;

    /// <summary>
    /// Stops coroutines started on this component, such as the Depart launched from Sold, before
    /// destroying the objects they animate.
    /// </summary>
    public void ResetVisit()
    {
        StopAllCoroutines();
        Ready=false;
        visibleRound=0;
        Stage="Absent";
        Presence=0;
        departing=false;
        if(arrival){arrival.Stop();Destroy(arrival.gameObject);arrival=null;}
        // Destroy only takes effect at the end of the frame, so SetActive(false) hides the object
        // at once.
        if(body){body.gameObject.SetActive(false);Destroy(body.gameObject);body=null;}
        if(stock){stock.gameObject.SetActive(false);Destroy(stock.gameObject);stock=null;}
        items.Clear();
        if(mist){Destroy(mist.gameObject);mist=null;}
        if(glow){Destroy(glow.gameObject);glow=null;}
    }

    /// <summary>
    /// Cards start inactive; Arrive and RestoreTrading later switch on only the unsold ones.
    /// </summary>
    void Build()
    {
        GameObject passage=new GameObject("Merchant wall passage");
        body=passage.transform; body.SetParent(transform,false);
        GameObject m=Instantiate(merchantPrefab,body); m.name="Spectral merchant";
        m.transform.localPosition=Vector3.zero; m.transform.localRotation=Quaternion.identity;
        m.transform.localScale *= merchantScale;
        ForgeTax.Merchant.GhostMerchantAppearance appearance=m.GetComponent<ForgeTax.Merchant.GhostMerchantAppearance>();
        if(appearance){appearance.haunt=0.88f;appearance.ghostStrength=.72f;}
        // Colliders on the merchant model are removed, so the cards' trigger boxes built below are
        // what gets hit.
        foreach(Collider c in m.GetComponentsInChildren<Collider>())Destroy(c);

        stock=new GameObject("Floating merchandise").transform;stock.SetParent(transform,false);
        ForgeSwordEvolutionSet evo=Resources.Load<ForgeSwordEvolutionSet>("Forge/SwordEvolution");
        for(int i=0;i<room.Campaign.merchantOffers.Length;i++)
        {
            ForgeMerchantOffer offer=room.Campaign.merchantOffers[i];if(offer==null)continue;
            GameObject card=new GameObject("Offer "+i+" / "+offer.Name);card.transform.SetParent(stock,false);
            // More than 6 offers gives 4 columns, 5 or 6 give 3, fewer give 2. Example with 5
            // offers: 3 columns at .58 spacing, so indices 0–2 sit at x −.58, 0, .58 at height
            // 1.8, and 3 and 4 sit at x −.58 and 0 at height 1.34. A null offer still takes its
            // slot, because positions use i.
            int columns = room.Campaign.merchantOffers.Length > 6 ? 4 : room.Campaign.merchantOffers.Length > 4 ? 3 : 2;
            card.transform.localPosition=new Vector3((i%columns-(columns-1)*.5f)*(columns>=3?.58f:.86f),i<columns?1.8f:1.34f,1.22f);
            ForgeMerchantItem item=card.AddComponent<ForgeMerchantItem>();
            item.index=i;item.merchant=this;items.Add(item);
            Transform model=new GameObject("Floating item").transform;model.SetParent(card.transform,false);item.model=model;
            // "sword" takes the catalogue entry whose id matches ResolveId(grade,0,0). worldtree,
            // seafood and funerary index their arrays at grade/2, so grade 3 picks element 1. Any
            // other id loads a relic from Resources by that id.
            GameObject real=Instantiate(offer.id=="sword"?System.Array.Find(evo.catalogue.entries,e=>e.id==ForgeSwordEvolution.ResolveId(offer.grade,0,0)).prefab:offer.id=="worldtree"?evo.worldTreePrefabs[offer.grade/2]:offer.id=="seafood"?evo.seafoodPrefabs[offer.grade/2]:offer.id=="funerary"?evo.funeraryPrefabs[offer.grade/2]:Resources.Load<GameObject>("Forge/Relics/"+offer.id),model);
            real.transform.localPosition=Vector3.zero;
            real.transform.localRotation = offer.IsSword ? Quaternion.identity : Quaternion.Euler(0,180,0);
            foreach(Collider c in real.GetComponentsInChildren<Collider>())Destroy(c);
            var mount=real.GetComponent<ForgeTax.Standalone.EvolutionGameMount>();if(mount)mount.enabled=false;
            var rune=real.GetComponent<ForgeTax.Standalone.RunebladeGameMount>();if(rune)rune.enabled=false;
            // Swords are measured and scaled through ForgeWeaponGeometry. Other items are scaled
            // so their largest side becomes .24, with that side floored at .1; a largest side of
            // .8 gives scale .3.
            Bounds b = offer.IsSword ? ForgeWeaponGeometry.BoundsIn(real.transform) : BoundsIn(real.transform);
            float scale = offer.IsSword ? ForgeWeaponGeometry.MerchantScale(b,.48f) : .24f/Mathf.Max(.1f,Mathf.Max(b.size.x,Mathf.Max(b.size.y,b.size.z)));
            real.transform.localScale=Vector3.one*scale;
            // Shifts the copy by its rotated, scaled bounds center, so the item is centered on the
            // model pivot.
            real.transform.localPosition=-(real.transform.localRotation*(b.center*scale));
            if(offer.IsSword)model.localRotation=Quaternion.Euler(0,0,-58);
            // The box is narrower at 3 or more columns (.53 instead of .62) to match the tighter
            // spacing.
            BoxCollider trigger=card.AddComponent<BoxCollider>();
            trigger.size = new Vector3(columns>=3?.53f:.62f,.4f,.23f); trigger.isTrigger=true;
            GameObject seal=new GameObject("Suspended ghost seal");seal.transform.SetParent(card.transform,false);
            // Swords get a full-size seal .2 below the card; other items get a half-size seal .1
            // below.
            seal.transform.localPosition=new Vector3(0,offer.IsSword?-.2f:-.1f,0);seal.transform.localScale=Vector3.one*(offer.IsSword?1f:.5f);
            LineRenderer line=seal.AddComponent<LineRenderer>();line.useWorldSpace=false;line.loop=true;line.positionCount=48;line.widthMultiplier=.006f;line.sharedMaterial=spectralInk;line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            // 48 looped points trace an ellipse with radius .26 on x and .14 on z in the seal's
            // flat local plane.
            for(int j=0;j<48;j++){float a=j*Mathf.PI*2/48;line.SetPosition(j,new Vector3(Mathf.Cos(a)*.26f,0,Mathf.Sin(a)*.14f));}
            card.SetActive(false);
        }

        GameObject embers=new GameObject("Merchant drifting embers"); embers.transform.SetParent(transform,false);
        embers.transform.localPosition=new Vector3(0,.5f,.4f);mist=embers.AddComponent<ParticleSystem>();
        // World simulation space leaves already emitted motes in place when the merchant moves.
        var main=mist.main;main.playOnAwake=false;main.loop=true;main.startLifetime=2.4f;main.startSpeed=.09f;main.startSize=new ParticleSystem.MinMaxCurve(.018f,.055f);main.startColor=new Color(.15f,.62f,.66f,.22f);main.maxParticles=90;main.simulationSpace=ParticleSystemSimulationSpace.World;
        var shape=mist.shape;shape.shapeType=ParticleSystemShapeType.Box;shape.scale=new Vector3(.85f,.85f,.35f);
        var em=mist.emission;em.rateOverTime=22;
        var col=mist.colorOverLifetime;col.enabled=true;
        // Alpha rises from 0 to .6 over the first fifth of a mote's life, then falls back to 0.
        Gradient g=new Gradient();g.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(0,0),new GradientAlphaKey(.6f,.2f),new GradientAlphaKey(0,1)});col.color=g;
        var noise=mist.noise;noise.enabled=true;noise.strength=.06f;noise.frequency=.6f;noise.scrollSpeed=.2f;
        var pr=mist.GetComponent<ParticleSystemRenderer>();pr.sharedMaterial=moteMaterial;pr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
        GameObject gl=new GameObject("Cold wall arrival glow");gl.transform.SetParent(transform,false);gl.transform.localPosition=new Vector3(0,1.2f,.72f);
        // Intensity starts at 0. Arrive, RestoreTrading and Depart treat 2.8 as full presence.
        glow=gl.AddComponent<Light>();glow.color=new Color(.12f,.56f,.68f);glow.range=2.4f;glow.intensity=0;glow.shadows=LightShadows.None;
        GameObject sound=new GameObject("Merchant arrival — Ghostly Tone");sound.transform.SetParent(transform,false);sound.transform.localPosition=new Vector3(0,1.35f,.5f);arrival=sound.AddComponent<AudioSource>();arrival.playOnAwake=false;arrival.loop=false;arrival.dopplerLevel=0;arrival.spatialBlend=.55f;arrival.minDistance=2;arrival.maxDistance=8;arrival.volume=.8f;
        arrival.clip=Resources.Load<AudioClip>("Forge/Audio/MerchantArrival");
    }

    /// <summary>
    /// Returns bounds in t's local space built from the eight corners of every MeshRenderer's local
    /// bounds. Bits 0, 1 and 2 of i choose −/+ extents on x, y and z, so i=5 is (+x, −y, +z). With
    /// no MeshRenderer it returns empty bounds at the origin.
    /// </summary>
    static Bounds BoundsIn(Transform t)
    {
        bool first=true;Bounds b=new Bounds();
        foreach(MeshRenderer mr in t.GetComponentsInChildren<MeshRenderer>())
        {
            Bounds lb=mr.localBounds;
            for(int i=0;i<8;i++)
            {
                Vector3 local=lb.center+Vector3.Scale(lb.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));
                Vector3 point=t.InverseTransformPoint(mr.transform.TransformPoint(local));
                if(first){b=new Bounds(point,Vector3.zero);first=false;}else b.Encapsulate(point);
            }
        }
        return b;
    }

    /// <summary>
    /// Each frame, calls tick with smoothstep-eased progress, then finishes with tick(1) so the end
    /// state is always reached. A duration of 0 runs only tick(1).
    /// </summary>
    static IEnumerator Tween(float duration,System.Action<float> tick)
    {
        for(float t=0;t<duration;t+=Time.deltaTime)
        {
            tick(Mathf.SmoothStep(0,1,t/duration));
            yield return null;
        }
        tick(1);
    }

    /// <summary>
    /// Rebuilds the visit directly in the trading state. It returns with nothing built when the
    /// merchant is closed or every offer is null or sold. Setting visibleRound makes a later Arrive
    /// for the same round exit.
    /// </summary>
    public void RestoreTrading()
    {
        ResetVisit();
        if(!room.Campaign.MerchantOpen||System.Array.TrueForAll(room.Campaign.merchantOffers,o=>o==null||o.sold))return;
        visibleRound=room.Campaign.round; Build();
        // These match the end pose of Arrive's wall pass: body at z .59 and glow at 2.8.
        body.localPosition=new Vector3(0,.36f,.59f);Presence=1;glow.intensity=2.8f;mist.Play();
        foreach(var i in items){i.gameObject.SetActive(!i.Offer.sold);i.transform.localScale=Vector3.one;}
        Ready=true;Stage="Trading";
    }

    public IEnumerator Arrive(Vector3 returnEye)
    {
        // These checks run before ResetVisit, so an Arrive that exits leaves any current visit
        // untouched.
        if(!room.Campaign.MerchantOpen||visibleRound==room.Campaign.round||System.Array.TrueForAll(room.Campaign.merchantOffers,o=>o==null||o.sold))yield break;
        ResetVisit(); visibleRound=room.Campaign.round; Build();
        body.localPosition=new Vector3(0,.36f,-.95f);
        Stage="CameraToWall";
        Transform eye=room.view.transform; Vector3 from=eye.position;Quaternion rotation=eye.rotation;
        // The camera stops 1.64 up and 2.62 in front of the merchant origin, looking at Focus.
        Vector3 destination=transform.TransformPoint(new Vector3(0,1.64f,2.62f));
        Quaternion facing=Quaternion.LookRotation(Focus-destination);
        yield return Tween(1.05f,u=>{eye.SetPositionAndRotation(Vector3.Lerp(from,destination,u),Quaternion.Slerp(rotation,facing,u));});
        Stage="WallPresence";
        mist.Play();
        yield return Tween(.65f,u=>{Presence=u;glow.intensity=u*2.8f;});
        bool arrivalPlayed=false;
        Stage="PassingThroughWall";
        yield return Tween(wallPassSeconds,u=>{
            // z runs from −.95 to .59 with a sine bob of at most .04 at mid-pass. The glow peaks
            // at 3.35 mid-pass and ends at 2.8.
            body.localPosition=new Vector3(0,.36f+Mathf.Sin(u*Mathf.PI)*.04f,Mathf.Lerp(-.95f,.59f,u));
            glow.intensity=2.8f+Mathf.Sin(u*Mathf.PI)*.55f;
            // Plays once when z crosses −.3, which is at eased progress (−.3+.95)/1.54 ≈ .42.
            if(!arrivalPlayed&&body.localPosition.z>=-.3f)
            {
                arrivalPlayed=true;
                if(arrival&&arrival.clip)arrival.Play();
            }
        });
        Stage="PresentingGoods";
        foreach(var i in items){i.gameObject.SetActive(!i.Offer.sold);i.transform.localScale=Vector3.zero;}
        yield return Tween(goodsRevealSeconds,u=>{
            // Item i starts growing at u = i·.35/(count−1) and takes .65 of the tween. With 3
            // items they start at 0, .175 and .35, and the last reaches full size at u=1. Max(1,
            // …) keeps a single item from dividing by zero.
            for(int i=0;i<items.Count;i++)items[i].transform.localScale=Vector3.one*Mathf.SmoothStep(0,1,Mathf.Clamp01((u-i*.35f/Mathf.Max(1,items.Count-1))/.65f));
        });
        // Sets every card to full size in case easing left one short.
        foreach(var i in items)i.transform.localScale=Vector3.one;
        yield return new WaitForSeconds(.6f);
        Stage="ReturningToPlayer";
        // The camera ends at returnEye, turned toward Focus.
        Quaternion finalRotation=Quaternion.LookRotation(Focus-returnEye);
        yield return Tween(.95f,u=>{eye.SetPositionAndRotation(Vector3.Lerp(destination,returnEye,u),Quaternion.Slerp(facing,finalRotation,u));});
        Ready=true;Stage="Trading";
    }

    /// <summary>
    /// Only Presence is cleared; Stage and Ready keep their values.
    /// </summary>
    void OnDisable()
    {
        Presence = 0f;
    }

    public IEnumerator Depart()
    {
        // Exits when nothing is built or a departure is already running; ResetVisit clears
        // departing at the end.
        if(!body||departing)yield break;
        departing=true;Ready=false;Stage="FadingOut";
        // Disabling card colliders stops trigger contacts while the goods fade.
        foreach(var i in items)if(i)foreach(var c in i.GetComponentsInChildren<Collider>())c.enabled=false;
        if(arrival)arrival.Stop();if(mist)mist.Stop(true,ParticleSystemStopBehavior.StopEmitting);
        // Each faded object gets its own fade component, and Prepare runs before the first
        // SetVisibility call.
        var fade=body.gameObject.AddComponent<ForgeMerchantFade>();fade.Prepare();
        var stockFade = stock ? stock.gameObject.AddComponent<ForgeMerchantFade>() : null;
        if(stockFade)stockFade.Prepare();
        var mistFade = mist ? mist.gameObject.AddComponent<ForgeMerchantFade>() : null;
        if(mistFade)mistFade.Prepare();
        var lantern=body.GetComponentInChildren<ForgeTax.Merchant.GhostLanternFlame>();
        if(lantern)lantern.enabled=false;
        var appearance=body.GetComponentInChildren<ForgeTax.Merchant.GhostMerchantAppearance>();
        if(appearance)appearance.enabled=false;
        // Over 1.15 s, v falls from 1 to 0 and drives Presence, every fade and the glow (2.8 down
        // to 0).
        yield return Tween(1.15f,u=>{
            float v=1-u;Presence=v;fade.SetVisibility(v);
            if(stockFade)stockFade.SetVisibility(v);
            if(mistFade)mistFade.SetVisibility(v);
            if(glow)glow.intensity=v*2.8f;
        });
        ResetVisit();
    }

    public void Sold(int index)
    {
        // Cards are matched by offer index rather than list position, because null offers have no
        // card.
        var item=items.Find(x=>x.index==index);
        if(item)item.gameObject.SetActive(!item.Offer.sold);
        // Requiring Ready means a sale made while Arrive is still running does not start Depart.
        if(Ready && System.Array.TrueForAll(room.Campaign.merchantOffers,o=>o==null||o.sold))
            StartCoroutine(Depart());
    }

    /// <summary>
    /// Bursts 12 motes from the mist system at the card, each rising at .16 plus a random offset up
    /// to .12. Nothing is emitted if mist or the card is missing.
    /// </summary>
    public void InstantPurchaseFX(int index)
    {
        var item=items.Find(x=>x.index==index);
        if(!mist || !item)return;
        var emit = new ParticleSystem.EmitParams{position=item.transform.position,startColor=new Color(.38f,.86f,.82f,.65f),startLifetime=.75f,startSize=.035f};
        for(int i=0;i<12;i++){emit.velocity=Random.insideUnitSphere*.12f+Vector3.up*.16f;mist.Emit(emit,1);}
    }
}
