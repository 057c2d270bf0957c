/*
 * Keeps the tutorial flags under the save key "tutorial", and skipping is allowed once either flag
 * is set. Complete and Restart load the existing profile or a new one and set their own flag,
 * leaving the other as it was.
 */
using System;
using UnityEngine;

[Serializable]public sealed class ForgeTutorialProfile
{
 public bool completed,restarted;
}

public static class ForgeTutorialProgress
{
 public static bool CanSkip
 {get{var p=ForgeSaveStore.Read<ForgeTutorialProfile>("tutorial");return p!=null&&(p.completed||p.restarted);}}

 public static void Complete()
 {
  ForgeTutorialProfile p=ForgeSaveStore.Read<ForgeTutorialProfile>("tutorial")??new ForgeTutorialProfile();
  p.completed=true;ForgeSaveStore.Write("tutorial",p);
 }

 public static void Restart()
 {
  ForgeTutorialProfile p=ForgeSaveStore.Read<ForgeTutorialProfile>("tutorial")??new ForgeTutorialProfile();
  p.restarted=true;ForgeSaveStore.Write("tutorial",p);
 }
}
