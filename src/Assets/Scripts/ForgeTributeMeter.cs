/*
 * Eases the displayed current amount toward its target over .38 s and writes both amounts as text.
 * It lights the lamp and bell once current reaches a positive required amount.
 */
using System;
using UnityEngine;

public sealed class ForgeTributeMeter:MonoBehaviour
{
 public GPT6ForgeRoom room;
 public TextMesh requiredText,currentText;
 public Renderer lamp;
 public Light bellLight;
 double shown,target=-1,from;
 float elapsed;
 double previousRequired=double.NaN,previousCurrent=double.NaN;
 MaterialPropertyBlock block;
 public bool Ready{get;private set;}

 void Update(){Present(room.quota,room.delivered,Time.deltaTime);}

 public void Present(double required,double current,float delta)
 {
  // Work is skipped only when both inputs are unchanged and the easing has finished.
  if(required==previousRequired&&current==previousCurrent&&elapsed>=.38f)return;
  previousRequired=required;previousCurrent=current;
  if(block==null)block=new MaterialPropertyBlock();
  if(target!=current)
  {
   from=shown;target=current;elapsed=0;
   // A drop to zero snaps straight to zero.
   if(current==0){from=shown=0;}
  }
  elapsed=Mathf.Min(.38f,elapsed+delta);
  float t=elapsed/.38f;
  // Cubic ease-out: halfway through, t=.5 becomes .875.
  t=1-Mathf.Pow(1-t,3);
  shown=from+(target-from)*t;
  requiredText.text=ForgeEnhancementBalance.Money(required);
  currentText.text=ForgeEnhancementBalance.Money(Math.Round(shown));
  // Text longer than 12 characters shrinks in proportion, so 24 characters render at half size.
  requiredText.characterSize=.0085f*Mathf.Min(1,12f/requiredText.text.Length);
  currentText.characterSize=.012f*Mathf.Min(1,12f/currentText.text.Length);
  Ready=current>=required&&required>0;
  // The lamp answers the player's question: may tonight's work be
  // sworn to the house? It is not an awards indicator.
  Color c=Ready?new Color(.19f,1.2f,.30f):new Color(.07f,.12f,.075f);
  block.SetColor("_BaseColor",c);block.SetColor("_EmissionColor",c);
  lamp.SetPropertyBlock(block);
  if(bellLight!=null)bellLight.intensity=Ready?.32f:0;
 }
}
