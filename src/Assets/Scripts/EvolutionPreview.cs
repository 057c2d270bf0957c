/*
 * Previews a catalogue of weapon prefabs on a turntable, animates the rig that each model carries,
 * and fits one such model into a forge sword. EvolutionPreview spawns the selected entry under the
 * turntable and pushes its animation and effects toggles to whichever rig components the prefab
 * has. It also fits the camera to the model's renderer bounds and draws an IMGUI panel whose
 * buttons, along with the arrow, Space and R keys, call Select, Awaken and Configure. EvolutionRig
 * caches rest poses once in Ready, then on every Update derives all part motion, emission and aura
 * lines from accumulated time and the age of the last awakening. RunebladeGameMount hides the
 * sword's own renderers, blends the model between held and anvil poses, overrides the room's work
 * camera while on the anvil, and restores everything when disabled.
 */
using ForgeTax.Funerary;
using UnityEngine;
using UnityEngine.InputSystem;
using System.Linq;
namespace ForgeTax.Standalone {
public sealed class EvolutionPreview:MonoBehaviour {
 public EvolutionCatalogue catalogue; public Transform turntable; public Camera previewCamera; public Font font;
 public int selected; public bool showUI=true, autoRotate=true, effects=true, animationEnabled=true, autoSequence; float sequence;
 int lastWidth, lastHeight;
 public GameObject Current {get;private set;}
 void Start(){Select(selected);}
 /// <summary>
 /// The old instance is deactivated before Destroy because Destroy only takes effect at the end of
 /// the frame, and it would keep rendering and updating until then. The index is clamped, so for
 /// example -1 becomes entry 0; the catalogue is expected to hold at least one entry.
 /// </summary>
 public void Select(int index){if(Current){Current.SetActive(false);Destroy(Current);} selected=Mathf.Clamp(index,0,catalogue.entries.Length-1);
  Current=Instantiate(catalogue.entries[selected].prefab,turntable); Current.transform.localPosition=Vector3.zero;Current.transform.localRotation=Quaternion.identity;Configure();FrameCurrent();sequence=0;
 }
 /// <summary>
 /// A prefab may carry any mix of the four rig types, so each one is checked on its own.
 /// RunebladeRig takes animation through SetAnimation rather than through a field.
 /// </summary>
 public void Configure(){var f=Current.GetComponent<FuneraryRig>();if(f){f.animationEnabled=animationEnabled;f.SetEffects(effects);}var w=Current.GetComponent<WorldTree.WorldTreeRig>();if(w){w.animationEnabled=animationEnabled;w.SetEffects(effects);}var e=Current.GetComponent<EvolutionRig>();if(e){e.animationEnabled=animationEnabled;e.SetEffects(effects);}var r=Current.GetComponent<RunebladeRig>();if(r){r.SetAnimation(animationEnabled);r.SetEffects(effects);}}
 public void Awaken(){var f=Current.GetComponent<FuneraryRig>();if(f)f.Awaken();var w=Current.GetComponent<WorldTree.WorldTreeRig>();if(w)w.Awaken();var e=Current.GetComponent<EvolutionRig>();if(e)e.Awaken();var r=Current.GetComponent<RunebladeRig>();if(r)r.Awaken();}
 /// <summary>
 /// The default burstAge of 99 is far past EvolutionRig's 1.4 s flare window, so the sampled pose
 /// shows no awakening flare. FuneraryRig receives only the time.
 /// </summary>
 public void Sample(float t,float burstAge=99){var f=Current.GetComponent<FuneraryRig>();if(f)f.Sample(t);var w=Current.GetComponent<WorldTree.WorldTreeRig>();if(w)w.Sample(t,burstAge);var e=Current.GetComponent<EvolutionRig>();if(e)e.Sample(t,burstAge);var r=Current.GetComponent<RunebladeRig>();if(r)r.Sample(t,burstAge);}
 /// <summary>
 /// The screen size is recorded here so that Update reframes only after a resize.
 /// </summary>
 public void FrameCurrent(){if(!Current||!previewCamera)return; lastWidth=Screen.width;lastHeight=Screen.height;
  // The viewport leaves 150 px free at the bottom and 95 px at the top, matching the black GUI
  // bars. At a height of 1080: y=150/1080≈0.139 and height=835/1080≈0.773. The Max(300) and
  // Max(.2) floors keep very small windows from producing a degenerate rect.
  previewCamera.rect=new Rect(0,150f/Mathf.Max(300,Screen.height),1,Mathf.Max(.2f,(Screen.height-245f)/Mathf.Max(300,Screen.height)));
  // The world-space bounds of every child renderer are merged. If there are no renderers, the
  // viewport is still set but the camera is not moved.
  var parts=Current.GetComponentsInChildren<Renderer>();if(parts.Length==0)return;var b=parts[0].bounds;foreach(var p in parts)b.Encapsulate(p.bounds);
  // The horizontal extent is divided by aspect to turn it into an equivalent vertical size. The
  // larger size over tan(half FOV) gives the distance to fit the model, ×1.32 adds margin, and
  // +extents.z measures from the front face. Example: extents (0.5,1,0.3), aspect 1.5, FOV 60 →
  // max(1,0.333)/0.577×1.32+0.3≈2.59.
  float distance=Mathf.Max(b.extents.y,Mathf.Max(b.extents.x,b.extents.z)/previewCamera.aspect)/Mathf.Tan(previewCamera.fieldOfView*.5f*Mathf.Deg2Rad)*1.32f+b.extents.z;
  // The camera keeps its orientation and backs away along its own forward axis, never closer than
  // 1 unit.
  previewCamera.transform.position=b.center-previewCamera.transform.forward*Mathf.Max(1,distance);
 }
 /// <summary>
 /// The turntable spins at 10°/s. In auto sequence, the next entry appears after 4 s, and Select
 /// resets the timer. The left arrow adds Length-1 before the modulo so the index never goes
 /// negative: with 10 entries, 0 becomes 9. Without a keyboard, the key checks are skipped.
 /// </summary>
 void Update(){if(lastWidth!=Screen.width||lastHeight!=Screen.height)FrameCurrent();if(autoRotate)turntable.Rotate(0,Time.deltaTime*10,0,Space.Self);if(autoSequence){sequence+=Time.deltaTime;if(sequence>4)Select((selected+1)%catalogue.entries.Length);} var k=Keyboard.current;if(k==null)return;if(k.rightArrowKey.wasPressedThisFrame)Select((selected+1)%catalogue.entries.Length);if(k.leftArrowKey.wasPressedThisFrame)Select((selected+catalogue.entries.Length-1)%catalogue.entries.Length);if(k.spaceKey.wasPressedThisFrame)Awaken();if(k.rKey.wasPressedThisFrame)autoRotate=!autoRotate;}
 /// <summary>
 /// Labels are indexed directly by entry.family, so every family value must lie in 0..9. The styles
 /// are built lazily in OnGUI, where GUI.skin is available.
 /// </summary>
 public readonly string[] Families={"시작 / 첫 분화","성채검","성검","톱니검","용아검","룬검","분열검","세계수 몽둥이","해물검","장송검"}; GUIStyle heading,body,button;
 void OnGUI(){if(!showUI||!Current)return;GUI.DrawTexture(new Rect(0,0,Screen.width,95),Texture2D.blackTexture,ScaleMode.StretchToFill,false);GUI.DrawTexture(new Rect(0,Screen.height-150,Screen.width,150),Texture2D.blackTexture,ScaleMode.StretchToFill,false);
  if(heading==null){heading=new GUIStyle(GUI.skin.label){font=font,fontSize=28,fontStyle=FontStyle.Bold};body=new GUIStyle(GUI.skin.label){font=font,fontSize=16};button=new GUIStyle(GUI.skin.button){font=font,fontSize=16};}
  var entry=catalogue.entries[selected];GUI.Label(new Rect(24,16,900,40),$"+{entry.grade}  {entry.displayName}",heading);GUI.Label(new Rect(26,60,900,30),$"계열: {Families[entry.family]}  ·  {catalogue.entries.Length}종 무기 미리보기 · ← → 이동 · Space 각성 · R 회전",body);
  // Family buttons share the width minus a 60 px margin (integer division), capped at 140 px. A
  // click selects the first catalogue entry in that family, in catalogue order.
  float width=Mathf.Min(140,(Screen.width-60)/Families.Length),y=Screen.height-148;for(int i=0;i<Families.Length;i++){GUI.backgroundColor=i==entry.family?new Color(.35f,.65f,1):Color.gray;if(GUI.Button(new Rect(24+i*width,y,width-5,32),Families[i],button)){for(int j=0;j<catalogue.entries.Length;j++)if(catalogue.entries[j].family==i){Select(j);break;}}}
  var sameFamilyEntries=System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0,catalogue.entries.Length),i=>catalogue.entries[i].family==entry.family);
  // Float division here, unlike the family row, so the buttons in one family row fill the width
  // evenly, capped at 126 px.
  float sameWidth=Mathf.Min(126, (Screen.width-48)/(float)System.Linq.Enumerable.Count(catalogue.entries, e=>e.family==entry.family));
  // Entries in the current family are listed by grade; OrderBy is stable, so equal grades keep
  // catalogue order. Only family 0 buttons show names, the others show the grade alone.
  int column=0;foreach(int index in System.Linq.Enumerable.OrderBy(sameFamilyEntries, i=>catalogue.entries[i].grade)){var other=catalogue.entries[index];GUI.backgroundColor=index==selected?new Color(.35f,.65f,1):Color.gray;if(GUI.Button(new Rect(24+column*sameWidth,y+39,sameWidth-5,32),$"+{other.grade} {(entry.family==0?other.displayName:"")}",button))Select(index);column++;}
  // The effects and animation toggles call Configure to reach the rig at once. Rotation and auto
  // sequence are only read by Update.
  GUI.backgroundColor=Color.white;if(GUI.Button(new Rect(24,y+79,125,33),"각성 재생",button))Awaken();if(GUI.Button(new Rect(157,y+79,125,33),effects?"FX 켜짐":"FX 꺼짐",button)){effects=!effects;Configure();}if(GUI.Button(new Rect(290,y+79,125,33),autoRotate?"회전 켜짐":"회전 꺼짐",button))autoRotate=!autoRotate;if(GUI.Button(new Rect(423,y+79,125,33),autoSequence?"자동 비교 켜짐":"자동 비교 꺼짐",button))autoSequence=!autoSequence;if(GUI.Button(new Rect(556,y+79,125,33),animationEnabled?"동작 켜짐":"동작 꺼짐",button)){animationEnabled=!animationEnabled;Configure();}}
}
public sealed class EvolutionRig:MonoBehaviour {
 public int id,grade,family;public string displayName;public Color energyColor=Color.white;
 /// <summary>
 /// These arrays are parallel to the rest caches. rotorSpeeds is indexed by rotor, so it needs at
 /// least as many entries as rotors. chainBottom and chainTop bound the band that the chains cycle
 /// through.
 /// </summary>
 public Transform[] rotors=System.Array.Empty<Transform>();public Transform[] pistons=System.Array.Empty<Transform>(),blades=System.Array.Empty<Transform>(),chains=System.Array.Empty<Transform>(),pressJaws=System.Array.Empty<Transform>();public float[] rotorSpeeds=System.Array.Empty<float>();public float chainBottom=.65f,chainTop=2;
 public Renderer[] emissive=System.Array.Empty<Renderer>();public LineRenderer[] auraLines=System.Array.Empty<LineRenderer>();public ParticleSystem ambient,burst;public float bladeTop=2.8f,bladeWidth=.3f;public bool animationEnabled=true,fxEnabled=true;
 Quaternion[] rotorRest;Vector3[] pistonRest,bladeRest,chainRest,jawRest;Color[] glow;MaterialPropertyBlock block;bool ready;
 public float TimeValue{get;private set;}public float BurstAge{get;private set;}=99;public int AwakeningCount{get;private set;}
 /// <summary>
 /// Both hooks call Ready, which the ready flag keeps to a single run. OnEnable also resets, so a
 /// re-enabled rig starts at time 0 with no flare.
 /// </summary>
 void Awake(){Ready();}void OnEnable(){Ready();ResetPresentation();}
 [System.NonSerialized] public Transform contactSurface;
 [System.NonSerialized] public bool workbenchMode;
 /// <summary>
 /// Parts that contain the contact surface (IsChildOf also matches the part itself) hold their rest
 /// pose on the workbench, so the strike point does not move.
 /// </summary>
 bool ContactPart(Transform part)=>workbenchMode&&contactSurface&&contactSurface.IsChildOf(part);
 Quaternion[] bladeRotations;
 /// <summary>
 /// Rest transforms and emission colours are captured once; Pose always offsets from these, never
 /// from the current pose, so motion cannot drift. Every entry point that poses the rig calls Ready
 /// first.
 /// </summary>
 void Ready(){if(ready)return;rotorRest=new Quaternion[rotors.Length];for(int i=0;i<rotors.Length;i++)rotorRest[i]=rotors[i].localRotation;pistonRest=new Vector3[pistons.Length];for(int i=0;i<pistons.Length;i++)pistonRest[i]=pistons[i].localPosition;bladeRest=new Vector3[blades.Length];bladeRotations=new Quaternion[blades.Length];for(int i=0;i<blades.Length;i++){bladeRest[i]=blades[i].localPosition;bladeRotations[i]=blades[i].localRotation;}chainRest=new Vector3[chains.Length];for(int i=0;i<chains.Length;i++)chainRest[i]=chains[i].localPosition;jawRest=new Vector3[pressJaws.Length];for(int i=0;i<pressJaws.Length;i++)jawRest[i]=pressJaws[i].localPosition;glow=new Color[emissive.Length];for(int i=0;i<glow.Length;i++)glow[i]=emissive[i].sharedMaterial.GetColor("_EmissionColor");block=new MaterialPropertyBlock();ready=true;}
 /// <summary>
 /// With animation off, time is frozen but Pose still runs, so effect toggles and workbench mode
 /// still take effect.
 /// </summary>
 void Update(){if(animationEnabled){TimeValue+=Time.deltaTime;BurstAge+=Time.deltaTime;}Pose(TimeValue,BurstAge);}
 /// <summary>
 /// The burst is cleared before Play so a repeated awakening restarts it. BurstAge resets even with
 /// effects off, so the flare motion still plays.
 /// </summary>
 public void Awaken(){Ready();AwakeningCount++;BurstAge=0;if(fxEnabled&&burst){burst.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);burst.Play();}}
 public void ResetPresentation(){TimeValue=0;BurstAge=99;if(burst)burst.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);Pose(0,99);}
 public void SetEffects(bool enabled){fxEnabled=enabled;if(ambient){if(enabled)ambient.Play();else ambient.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);}if(!enabled&&burst)burst.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);Pose(TimeValue,BurstAge);}
 /// <summary>
 /// This poses at the given time without touching TimeValue, so the next Update overwrites it with
 /// the rig's own clock.
 /// </summary>
 public void Sample(float time,float age=99){Ready();Pose(time,age);}
 /// <summary>
 /// The flare rises as a quarter sine to 1 at 0.12 s, then decays by exp(-4·(age-0.12)) and is cut
 /// to 0 from 1.4 s. Example: age 0.06→0.707, 0.12→1, 0.62→0.135.
 /// </summary>
 void Pose(float t,float age){float flare=age<1.4f?Mathf.Sin(Mathf.Clamp01(age/.12f)*Mathf.PI*.5f)*Mathf.Exp(-Mathf.Max(0,age-.12f)*4):0;
  // Rotors turn about local Z at rotorSpeeds degrees per second, plus up to 25° of flare kick in
  // alternating directions.
  for(int i=0;i<rotors.Length;i++)rotors[i].localRotation=ContactPart(rotors[i])?rotorRest[i]:rotorRest[i]*Quaternion.AngleAxis(t*rotorSpeeds[i]+flare*25f*(i%2==0?1:-1),Vector3.forward);
  // The ternary covers the whole offset, so contact pistons get no bob and no flare. Family 3 bobs
  // at 25 rad/s; family 1 sinks 0.055 at peak flare while the others rise 0.018.
  for(int i=0;i<pistons.Length;i++){float activation=family==1?-.055f:.018f;pistons[i].localPosition=pistonRest[i]+Vector3.up*(ContactPart(pistons[i])?0:Mathf.Sin(t*(family==3?25:2.5f)+i)*.008f+flare*activation);}
  // Jaws close toward x=0 by 0.11×flare, with the direction taken from the sign of their rest x;
  // for example, rest x=0.2 reaches 0.09 at peak.
  for(int i=0;i<pressJaws.Length;i++)pressJaws[i].localPosition=jawRest[i]-Vector3.right*(ContactPart(pressJaws[i])?0:Mathf.Sign(jawRest[i].x)*flare*.11f);
  // Flare pushes blades back along -Z, in depth steps that repeat every four blades, and turns up
  // to 80% of their rest rotation toward identity.
  for(int i=0;i<blades.Length;i++)if(ContactPart(blades[i])){blades[i].localPosition=bladeRest[i];blades[i].localRotation=bladeRotations[i];}else{blades[i].localPosition=bladeRest[i]+new Vector3(0,Mathf.Sin(t*1.8f+i)*.015f,-flare*(.14f+i%4*.035f));blades[i].localRotation=Quaternion.Slerp(bladeRotations[i],Quaternion.identity,flare*.8f);}
  float span=chainTop-chainBottom;
  // Each chain's height comes from its rest y plus time, wrapped by Repeat into [chainBottom,
  // chainTop). Chains with x>0 rise and the others fall; grade 10 gives 0.9 units/s.
  for(int i=0;i<chains.Length;i++){var p=chainRest[i];float speed=(p.x>0?1:-1)*(.45f+grade*.045f);p.y=chainBottom+Mathf.Repeat(p.y-chainBottom+t*speed,span);chains[i].localPosition=p;}
  // The multiplier combines a ±10% shimmer with a flare boost of up to ×4.5 at grade 16 and above,
  // or ×2.8 below, and is 0 with effects off, which blacks out the emission.
  float glowMultiplier=fxEnabled?(1+.1f*Mathf.Sin(t*3))*(1+flare*(grade>=16?3.5f:1.8f)):0;
  // A property block tints each renderer without editing the shared material whose colour was
  // cached.
  for(int i=0;i<emissive.Length;i++){block.SetColor("_EmissionColor",glow[i]*glowMultiplier);emissive[i].SetPropertyBlock(block);}
  // Each line samples 25 points with u from 0 to 1, with even and odd lines mirrored. Family 2
  // traces the blade edges and tapers over the last 18%; families 4 and 3 wobble along the edges;
  // family 1 weaves down the centre; the rest sweep rotating spokes from (0,1.4,·).
  for(int i=0;i<auraLines.Length;i++){var line=auraLines[i];line.enabled=fxEnabled;if(!fxEnabled)continue;line.widthMultiplier=(grade==20?.015f:.009f)*(1+flare*4);for(int p=0;p<25;p++){float u=p/24f,side=i%2==0?-1:1;Vector3 point;if(family==2)point=new Vector3(side*bladeWidth*(u<.82f?1:Mathf.Lerp(1,0,(u-.82f)/.18f)),Mathf.Lerp(.65f,bladeTop+.08f+flare*.32f,u),-.13f);else if(family==4)point=new Vector3(side*(bladeWidth+.035f+Mathf.Sin(u*26+t*7+i)*.035f),Mathf.Lerp(.64f,bladeTop+.22f,u),-.17f+Mathf.Cos(u*13+t*5+i)*.045f);else if(family==3)point=new Vector3(side*(bladeWidth+.015f)+Mathf.Sin(u*42+t*18+i)*.016f,Mathf.Lerp(.72f,bladeTop-.16f,u),-.19f);else if(family==1)point=new Vector3(Mathf.Sin(u*21+i*2+t*3)*(.09f+flare*.1f),Mathf.Lerp(.78f,bladeTop-.4f,u),-.39f);else{float angle=t*.5f+i*Mathf.PI*.5f;point=new Vector3(Mathf.Cos(angle)*u*(1.05f+flare*.25f),1.4f+Mathf.Sin(angle)*u*(1.05f+flare*.25f),.2f-u*.2f+Mathf.Sin(u*24+t*6)*.028f);}auraPoints[p]=point;}line.SetPositions(auraPoints);}
 }
 /// <summary>
 /// One buffer is filled and passed to SetPositions for each aura line in turn.
 /// </summary>
 readonly Vector3[] auraPoints=new Vector3[25];
 void OnDisable(){if(ambient)ambient.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);if(burst)burst.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);}
}
/// <summary>
/// Execution order 100 runs this mount's Update and LateUpdate after default-order scripts in the
/// same frame.
/// </summary>
[DefaultExecutionOrder(100)]
public sealed class RunebladeGameMount:MonoBehaviour{
 public float modelScale=.5f;
 public Vector3 anvilOffset=new Vector3(-.14f,-.08f,.035f);public Vector3 anvilEuler=new Vector3(0,145,0);
 public Vector3 contactInModel=new Vector3(.135f,1.94f,-.227f);public Vector3 workEyeOffset=new Vector3(0,0,.08f);public float workPitch=19,workFov=65;
 GPT6ForgeRoom room;ForgeSwordVisual oldVisual;Renderer[] originalRenderers;bool[] originalEnabled;Vector3 originalContact;Vector3 originalWorkOffset;float originalPitch,originalFov;bool oldVisualEnabled,working,initialized;Animation clips;Transform visual;
 public GPT6Sword Sword{get;private set;}public RunebladeRig Rig{get;private set;}
 public Vector3 ContactWorld=>transform.TransformPoint(contactInModel);
 /// <summary>
 /// If the sword, rig or room is missing, the component disables itself before initialized is set,
 /// so OnEnable and OnDisable then do nothing.
 /// </summary>
 void Start(){Sword=GetComponentInParent<GPT6Sword>();Rig=GetComponent<RunebladeRig>();if(!Sword||!Rig){enabled=false;return;}room=FindFirstObjectByType<GPT6ForgeRoom>();if(!room){enabled=false;return;}
  oldVisual=Sword.GetComponent<ForgeSwordVisual>();if(oldVisual){oldVisualEnabled=oldVisual.enabled;oldVisual.enabled=false;}
  // The sword's own renderers, except those under this mount, are hidden, and their enabled states
  // are kept for OnDisable to restore.
  var renderers=new System.Collections.Generic.List<Renderer>();foreach(var renderer in Sword.GetComponentsInChildren<Renderer>(true))if(!renderer.transform.IsChildOf(transform))renderers.Add(renderer);originalRenderers=renderers.ToArray();originalEnabled=new bool[renderers.Count];for(int i=0;i<renderers.Count;i++){originalEnabled[i]=renderers[i].enabled;renderers[i].enabled=false;}
  // Room and camera values are saved before any override, and the pose is snapped immediately.
  originalContact=room.strikeContact.localPosition;originalPitch=room.player.workLookPitch;originalFov=room.player.workFieldOfView;originalWorkOffset=room.player.workEyeOffset;clips=GetComponent<Animation>();visual=transform.Find("Visual");initialized=true;room.StrikeResolved+=OnStrike;transform.localScale=Vector3.one*modelScale;ApplyPose(true);
 }
 void Update(){if(initialized)ApplyPose(false);}
 /// <summary>
 /// The first OnEnable runs before Start and is skipped. Later enables resubscribe, because
 /// OnDisable unsubscribes, and hide the sword's visuals again.
 /// </summary>
 void OnEnable(){if(!initialized)return;room.StrikeResolved+=OnStrike;if(oldVisual)oldVisual.enabled=false;foreach(var renderer in originalRenderers)if(renderer)renderer.enabled=false;}
 /// <summary>
 /// While on the anvil, this runs after animation to pin the Visual child at the origin and to move
 /// the strike contact onto the model's scaled contact point.
 /// </summary>
 void LateUpdate(){if(!initialized||!working)return;if(visual)visual.localPosition=Vector3.zero;room.strikeContact.position=ContactWorld;}
 /// <summary>
 /// Each state counts only when the sword's place and the room's reference agree.
 /// </summary>
 void ApplyPose(bool immediate){bool held=Sword.place==GPT6Sword.Place.Held&&room.Held==Sword;bool anvil=Sword.place==GPT6Sword.Place.Anvil&&room.OnAnvil==Sword;
  // The camera overrides are rewritten every frame on the anvil. The working flag from the
  // previous call detects leaving the anvil, which restores the saved values and resumes the Idle
  // clip.
  if(anvil){room.player.workLookPitch=workPitch;room.player.workFieldOfView=workFov;room.player.workEyeOffset=workEyeOffset;if(clips){clips.Stop();clips.enabled=false;}}else if(working){room.strikeContact.localPosition=originalContact;room.player.workLookPitch=originalPitch;room.player.workFieldOfView=originalFov;room.player.workEyeOffset=originalWorkOffset;if(clips){clips.enabled=true;clips.Play("Idle");}}
  working=anvil;Rig.workbenchMode=anvil;Rig.workbenchHeight=room.anvilSocket.position.y+.04f;
  // Held or immediate poses snap; otherwise the blend moves 1-exp(-16·dt) of the way each frame,
  // about 23% at 60 fps, independent of frame rate.
  float amount=immediate||held?1:1-Mathf.Exp(-16*Time.deltaTime);transform.localPosition=Vector3.Lerp(transform.localPosition,anvil?anvilOffset:Vector3.zero,amount);transform.localRotation=Quaternion.Slerp(transform.localRotation,anvil?Quaternion.Euler(anvilEuler):Quaternion.identity,amount);
 }
 /// <summary>
 /// Only strikes that land while this sword is on the anvil and unbroken trigger the rig's
 /// awakening.
 /// </summary>
 void OnStrike(ForgeStrikeResult result){if(room.OnAnvil==Sword&&!Sword.broken)Rig.Awaken();}
 /// <summary>
 /// The mount unsubscribes and restores whatever it changed: the camera only if it was overridden,
 /// the visuals to their saved states, and workbench mode off.
 /// </summary>
 void OnDisable(){if(!initialized)return;room.StrikeResolved-=OnStrike;if(working){room.strikeContact.localPosition=originalContact;room.player.workLookPitch=originalPitch;room.player.workFieldOfView=originalFov;room.player.workEyeOffset=originalWorkOffset;}if(oldVisual)oldVisual.enabled=oldVisualEnabled;for(int i=0;i<originalRenderers.Length;i++)if(originalRenderers[i])originalRenderers[i].enabled=originalEnabled[i];Rig.workbenchMode=false;if(clips){clips.enabled=true;if(Rig.animationEnabled)clips.Play("Idle");}}
}
}
