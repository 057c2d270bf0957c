/*
 * Turns the gate's nearby bar meshes into subdivided skinned copies that carry three precomputed
 * bend shapes, then blends those shapes by where a sword struck and how far the gate has given
 * way. Initialize creates two audio sources and starts PrepareMeshes, which fills the parts list
 * one bar per frame before setting Ready. Hit stores the strike position, Bend swaps in the
 * skinned copies and weights their shapes, and CommitCollision bakes the same blend into mesh
 * colliders. ResetRun restores saved renderer and collider states, and static helpers measure a
 * sword's solid bounds in the gate's frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed class ForgeTributeGate:MonoBehaviour
{
 public const float Plane=-.16f; // Just inside the visible stone opening.
 /// <summary>
 /// A sword whose bounds along the frame's y are larger than this counts as oversize in
 /// ExceedsOpening.
 /// </summary>
 public const float MinimumCatchingThickness=.4f;
 readonly List<Part> parts=new List<Part>();
 AudioSource contact,tear;
 /// <summary>
 /// center is the clamped strike x in [-.25,.25]; active records that Bend has already swapped
 /// renderers this run.
 /// </summary>
 float center;bool active;
 public bool Broken {get;private set;}
 public float SavedCenter{get{return center;}}
 public void RestoreDamage(float savedCenter)
 {center=savedCenter;Broken=true;SnagCount=1;Bend(1);CommitCollision();}
 public float Deformation {get;private set;}
 public int SnagCount {get;private set;}
 public bool Ready {get;private set;}
 public int PreparedVertexCount {get;private set;}
 public void Initialize()
 {
  // contact doubles as the initialized flag, so the calls from Hit and Yield do nothing after the
  // first.
  if(contact) return;
  contact=Source("Gate blade contact","GateContact",.7f);
  tear=Source("Gate iron yielding","GateYield",.9f);
  StartCoroutine(PrepareMeshes());
 }
 AudioSource Source(string label,string clip,float gain)
 {
  GameObject g=new GameObject(label);
  g.transform.SetParent(transform,false);g.transform.localPosition=new Vector3(0,1.4f,Plane);
  AudioSource s=g.AddComponent<AudioSource>();
  s.playOnAwake=false;s.spatialBlend=.35f;s.minDistance=3;s.maxDistance=12;s.dopplerLevel=0;s.volume=gain;
  s.clip=Resources.Load<AudioClip>("Forge/Audio/"+clip);return s;
 }
 /// <summary>
 /// Takes the eight corners of each solid mesh's local bounds, moves them into the sword's local
 /// space, scales them by lossyScale, applies rotation and expresses them as directions in frame,
 /// so the box is relative to the sword's pivot; with no qualifying mesh, empty bounds at the
 /// origin are returned.
 /// </summary>
 public static Bounds BoundsAt(GPT6Sword sword,Transform frame,Quaternion rotation,bool bodyForPlacement=false)
 {
  bool found=false;Bounds b=new Bounds();
  Transform root=!sword.broken&&sword.Evolution&&sword.Evolution.Current?sword.Evolution.Current.transform:sword.transform;
  // For placement of an intact sword, measurement narrows to the Visual/Body child when it exists.
  Transform evolutionBody=root.Find("Visual/Body");if(bodyForPlacement&&!sword.broken&&evolutionBody) root=evolutionBody;
  Transform body=!sword.broken&&sword.Evolution&&sword.Evolution.Current?sword.Evolution.Current.transform:sword.transform;
  foreach(MeshFilter f in root.GetComponentsInChildren<MeshFilter>())
   if(ForgeWeaponGeometry.IsSolid(f.GetComponent<Renderer>(),body)){
    Renderer rn=f.GetComponent<Renderer>();if(!f.sharedMesh||!rn||!rn.enabled&&!(bodyForPlacement&&!sword.broken))continue;
    Bounds m=f.sharedMesh.bounds;
  for(int i=0;i<8;i++) {
   // The bits of i pick the corner signs: i=5 (binary 101) gives (+x,-y,+z).
   Vector3 p=m.center+Vector3.Scale(m.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));
   p=sword.transform.InverseTransformPoint(f.transform.TransformPoint(p));
   p=frame.InverseTransformVector(rotation*Vector3.Scale(p,sword.transform.lossyScale));
   if(!found) {b=new Bounds(p,Vector3.zero);found=true;} else b.Encapsulate(p);
  }
 }
 return b;
 }
 public static Bounds InWindow(GPT6Sword sword,Transform frame,bool bodyForPlacement=false)
 {Bounds b=BoundsAt(sword,frame,sword.transform.rotation,bodyForPlacement);b.center+=frame.InverseTransformPoint(sword.transform.position);return b;}
 public bool IsOversize(IReadOnlyList<GPT6Sword> swords)
 {if(Broken)return false;
  // Null and broken swords are skipped, and one oversize sword is enough; a broken gate catches
  // nothing.
  foreach(GPT6Sword s in swords)if(s&&!s.broken&&ExceedsOpening(InWindow(s,transform,true)))return true;return false;}
 /// <summary>
 /// Only height counts: a size of .45 exceeds .4, while exactly .4 does not.
 /// </summary>
 public static bool ExceedsOpening(Bounds bounds){return bounds.size.y>MinimumCatchingThickness;}
 public void Hit(float x)
 {
  // A strike at x=.4 is clamped to .25, which later puts the full weight on the left shape.
  Initialize();center=Mathf.Clamp(x,-.25f,.25f);contact.transform.localPosition=new Vector3(center,1.38f,Plane);contact.Play();
 }
 public void Yield()
 {Initialize();Broken=true;SnagCount++;tear.Play();}
 public void Bend(float amount)
 {
  // l and r split the strike between the shapes: center .25 gives l=1, r=0, so only shape 2 gets
  // amount*100; center -.125 gives r=.5, so shapes 0 and 1 each get 50*amount. The three weights
  // always sum to amount*100.
  Deformation=amount;float l=Mathf.Clamp01(center/.25f),r=Mathf.Clamp01(-center/.25f);
  foreach(Part p in parts)
  {
   // Only the first Bend of a run hides the source renderer, shows the skinned copy if the source
   // was visible, and disables the original colliders.
   if(!active){
    p.originalRenderer.enabled=false;p.animated.enabled=p.rendererEnabled;
    foreach(Collider c in p.colliders)c.enabled=false;
   }
   p.animated.SetBlendShapeWeight(0,r*amount*100);
   p.animated.SetBlendShapeWeight(1,(1-r-l)*amount*100);
   p.animated.SetBlendShapeWeight(2,l*amount*100);
  }
  active=true;
 }
 IEnumerator PrepareMeshes()
 {
  yield return null;
  // Searches everything under the gate's parent, inactive objects included, keeping only the named
  // bars within 3 units.
  foreach(MeshFilter f in transform.parent.GetComponentsInChildren<MeshFilter>(true))
  {
   if(f.name!="Square-section iron bar"&&f.name!="Security crossbar"&&f.name!="Bar collar"&&f.name!="Pass-through lip")continue;
   if(Vector3.Distance(f.transform.position,transform.position)>3f)continue;
   Mesh original=f.sharedMesh;
   MeshRenderer originalRenderer=f.GetComponent<MeshRenderer>();
   if(!original||!originalRenderer)continue;
   // Subdivision keeps the silhouette but gives the bend enough vertices.
   List<Vector3> v=new List<Vector3>();
   List<Vector2> uv=new List<Vector2>();
   List<int> ids=new List<int>();
   Vector3[] points=original.vertices;
   int[] id=original.triangles;
   Vector2[] uvs=original.uv;
   // Each triangle is subdivided separately, so no vertices are shared; UVs are copied only when
   // the source has one per vertex, otherwise zeros are used.
   for(int i=0;i<id.Length;i+=3)
    Split(points[id[i]],points[id[i+1]],points[id[i+2]],
     uvs.Length==points.Length?uvs[id[i]]:Vector2.zero,
     uvs.Length==points.Length?uvs[id[i+1]]:Vector2.zero,
     uvs.Length==points.Length?uvs[id[i+2]]:Vector2.zero,0,v,uv,ids);
   Mesh m=new Mesh{name="Prepared gate deformation"};
   // 32-bit indices are needed because one source triangle can become 256 triangles.
   m.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
   m.SetVertices(v);m.SetUVs(0,uv);m.SetTriangles(ids,0);
   m.RecalculateNormals();m.RecalculateBounds();
   Vector3[] positions=v.ToArray();
   Vector3[] baseNormals=m.normals;
   Vector3[][] frames=new Vector3[3][];
   // Same shape, displaced around a pivot in the gate's frame.
   Matrix4x4 toGate=transform.worldToLocalMatrix*f.transform.localToWorldMatrix;
   Matrix4x4 fromGate=toGate.inverse;
   Mesh normalScratch=Object.Instantiate(m);
   for(int state=0;state<3;state++)
   {
     // States 0, 1 and 2 use pivots -.25, 0 and +.25, matching the right, middle and left weights
     // in Bend.
     float pivot=(state-1)*.25f;
     Vector3[] displaced=new Vector3[positions.Length];
     Vector3[] vertices=new Vector3[positions.Length];
     for(int i=0;i<positions.Length;i++)
     {
      Vector3 g=toGate.MultiplyPoint3x4(positions[i]);
      // A vertex at x=pivot+.52 and y=1.0 gets side .5 and forward 1, so proximal is .5 and it
      // moves by (.062,.155,.21) in gate space.
      float side=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.25f,.79f,Mathf.Abs(g.x-pivot)));
      float forward=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(1.36f,2.05f,g.y));
      float proximal=side*forward;
      g+=new Vector3((g.x-pivot)*.24f*proximal,.31f*proximal,.42f*proximal);
      vertices[i]=fromGate.MultiplyPoint3x4(g);
      displaced[i]=vertices[i]-positions[i];
     }
     normalScratch.vertices=vertices;normalScratch.RecalculateNormals();
     Vector3[] displacedNormals=normalScratch.normals;
     // Blend shape normals are deltas, so the base normals are subtracted from the displaced ones.
     for(int i=0;i<displacedNormals.Length;i++)displacedNormals[i]-=baseNormals[i];
     m.AddBlendShapeFrame("Gate bend "+state,100,displaced,displacedNormals,null);
     frames[state]=displaced;
   }
   Object.Destroy(normalScratch);
   GameObject animatedObject=new GameObject("Prepared bent iron visual");
   animatedObject.transform.SetParent(f.transform,false);
   animatedObject.layer=f.gameObject.layer;
   SkinnedMeshRenderer animated=animatedObject.AddComponent<SkinnedMeshRenderer>();
   animated.sharedMesh=m;animated.sharedMaterials=originalRenderer.sharedMaterials;
   animated.shadowCastingMode=originalRenderer.shadowCastingMode;
   animated.receiveShadows=originalRenderer.receiveShadows;
   // Swapping complete LOD/visual assets is not atomic. Updating only
   // while visible leaves a mixed baked mesh stationary for an
   // arbitrary number of invisible frames if the asset swap stops the
   // hidden animation, then makes it jump visibly on reveal.
   animated.updateWhenOffscreen=true;
   animated.enabled=false;
   // Expand adds .6 on each side so the local bounds leave room for the displaced shapes.
   Bounds animatedBounds=m.bounds;animatedBounds.Expand(1.2f);
   animated.localBounds=animatedBounds;
   Collider[] cs=f.GetComponents<Collider>();bool[] old=new bool[cs.Length];
   // The enabled state of each collider is saved so ResetRun can restore it.
   for(int i=0;i<cs.Length;i++)old[i]=cs[i].enabled;
   parts.Add(new Part{filter=f,original=original,mesh=m,points=positions,output=new Vector3[positions.Length],colliders=cs,colliderEnabled=old,originalRenderer=originalRenderer,
    rendererEnabled=originalRenderer.enabled,animated=animated,deltas=frames});
   PreparedVertexCount+=positions.Length;
   yield return null;
  }
  Ready=true;
 }
 class Part
 {
  public MeshFilter filter;public Mesh original,mesh;public Vector3[] points;public Vector3[] output;public Collider[] colliders;public bool[] colliderEnabled;
  public MeshCollider bentCollider;public Mesh collisionMesh;
  public MeshRenderer originalRenderer;public bool rendererEnabled;
  public SkinnedMeshRenderer animated;public Vector3[][] deltas;
 }
 static void Split(Vector3 a,Vector3 b,Vector3 c,Vector2 ua,Vector2 ub,Vector2 uc,int depth,List<Vector3> v,List<Vector2> uv,List<int> ids)
 {
  // Splits at edge midpoints into four triangles until depth 4 or until the longest squared edge
  // is at most 4e-3 (about .063 long).
  if(depth<4&&Mathf.Max((a-b).sqrMagnitude,Mathf.Max((b-c).sqrMagnitude,(c-a).sqrMagnitude))>4e-3f)
  {
   Vector3 ab=(a+b)*.5f,bc=(b+c)*.5f,ca=(c+a)*.5f;
   Vector2 uab=(ua+ub)*.5f,ubc=(ub+uc)*.5f,uca=(uc+ua)*.5f;
   Split(a,ab,ca,ua,uab,uca,depth+1,v,uv,ids);
   Split(ab,b,bc,uab,ub,ubc,depth+1,v,uv,ids);
   Split(ca,bc,c,uca,ubc,uc,depth+1,v,uv,ids);
   Split(ab,bc,ca,uab,ubc,uca,depth+1,v,uv,ids);
   return;
  }
  ids.Add(v.Count);ids.Add(v.Count+1);ids.Add(v.Count+2);
  v.Add(a);v.Add(b);v.Add(c);uv.Add(ua);uv.Add(ub);uv.Add(uc);
 }
 public void CommitCollision()
 {
  float l=Mathf.Clamp01(center/.25f),r=Mathf.Clamp01(-center/.25f);
  foreach(Part p in parts)
  {
   if(p.colliders.Length==0)continue;
   if(!p.bentCollider){
    p.bentCollider=p.filter.gameObject.AddComponent<MeshCollider>();
    p.bentCollider.enabled=false;
   }
   if(!p.collisionMesh) p.collisionMesh=Object.Instantiate(p.mesh);
   for(int i=0;i<p.points.Length;i++)
    p.output[i]=p.points[i]+(p.deltas[0][i]*r+p.deltas[1][i]*(1-r-l)+p.deltas[2][i]*l)*Deformation;
   p.collisionMesh.vertices=p.output;p.collisionMesh.RecalculateBounds();
   p.bentCollider.sharedMesh=p.collisionMesh;p.bentCollider.enabled=true;
  }
 }
 public void ResetRun()
 {
  foreach(Part p in parts)
  {
   if(p.originalRenderer)p.originalRenderer.enabled=p.rendererEnabled;
   if(p.animated)p.animated.enabled=false;
   if(p.bentCollider)p.bentCollider.enabled=false;
   for(int i=0;i<p.colliders.Length;i++)
    if(p.colliders[i])p.colliders[i].enabled=p.colliderEnabled[i];
  }
  // Clearing active makes the next Bend redo the renderer and collider swap.
  active=false;Broken=false;Deformation=0;SnagCount=0;
  if(contact)contact.Stop();if(tear)tear.Stop();
 }
 void OnDestroy()
 {
  // The originals are restored first, then only the objects created here are destroyed; source
  // meshes stay.
  ResetRun();
  foreach(Part p in parts)
  {
   if(p.animated)Destroy(p.animated.gameObject);
   if(p.bentCollider)Destroy(p.bentCollider);if(p.collisionMesh)Destroy(p.collisionMesh);
   if(p.mesh)Destroy(p.mesh);
  }
  parts.Clear();
 }
}
