/*
 * Picks a centre on a fixed surface region for a box of the given size. It tries columns and rows
 * taken from the region edges and the occupied boxes, and returns the first padded candidate that
 * overlaps none of them.
 */
using System.Collections.Generic;
using UnityEngine;

public static class ForgeTributeLayout
{
 const float Left=-.44f,Right=.88f,Back=-.20f,Front=-.765f,Surface=1.115f,Gap=.025f;

 public static Vector3 Place(Vector3 size,IReadOnlyList<Bounds> occupied)
 {
  const float crossingHeight=.008f;
  Vector3 half=size*.5f;
  float minX=Left+half.x,maxX=Right-half.x;
  if(maxX<minX)maxX=minX;
  float minZ=Back-half.z,maxZ=Mathf.Min(minZ,Front+half.z);
  List<float> xs=new List<float>{Mathf.Clamp(.18f,minX,maxX),minX,maxX};
  List<float> zs=new List<float>{minZ};
  foreach(Bounds o in occupied)
  {
   xs.Add(Mathf.Clamp(o.max.x+Gap+half.x,minX,maxX));
   zs.Add(o.min.z-Gap-half.z);
  }
  zs.Add(maxZ);
  foreach(float z in zs)foreach(float x in xs)
  {
   if(z<maxZ-.001f)continue;
   Vector3 c=new Vector3(x,Surface+half.y,z);
   Bounds candidate=new Bounds(c,size+new Vector3(Gap,0,Gap));
   bool clear=true;
   foreach(Bounds o in occupied)if(candidate.Intersects(o)){clear=false;break;}
   if(clear)return candidate.center;
  }
  // If nothing fits, the box is raised above the tallest occupied box and placed in one of three
  // lanes by count: with 4 occupied, x is .18 and z is halfway between minZ and maxZ.
  float h=Surface;foreach(Bounds o in occupied)h=Mathf.Max(h,o.max.y+crossingHeight);
  float lane=(occupied.Count%3-1)*.09f;
  return new Vector3(Mathf.Clamp(.18f+lane,minX,maxX),h+half.y,Mathf.Lerp(minZ,maxZ,(occupied.Count%3)*.5f));
 }
}
