/*
 * Records which sword forms have been discovered, and the best grade seen for each, under the
 * "codex" save key, beside a catalogue loaded from Resources. Id maps a sword to a codex id.
 * Discover adds new ids or raises best grades, raises Discovered for new ones, and schedules a
 * deferred save. Seen and Flush save synchronously. A revision counter lets a deferred save clear
 * dirty only when nothing changed after it started.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
[Serializable]public sealed class ForgeCodexEntry{public int id,grade,family;public string name,image;public Texture2D picture;}
[Serializable]public sealed class ForgeCodexCatalogue{public ForgeCodexEntry[] entries;}
[Serializable]public sealed class ForgeDiscovery{public int id,best;public bool seen;}
public static class ForgeCodex{
 static ForgeDiscoveries discoveries;static ForgeCodexCatalogueAsset catalogue;static readonly Dictionary<int,Texture2D>textures=new Dictionary<int,Texture2D>();static bool dirty;static int revision;
 public static event Action<ForgeCodexEntry>Discovered;
 public static ForgeDiscoveries Discoveries=>discoveries??(discoveries=ForgeSaveStore.Read<ForgeDiscoveries>("codex")??new ForgeDiscoveries());
 public static ForgeCodexEntry[]Entries{get{if(!catalogue){catalogue=Resources.Load<ForgeCodexCatalogueAsset>("Forge/Codex/Catalogue");if(!catalogue)return Array.Empty<ForgeCodexEntry>();}return catalogue.entries;}}
 public static ForgeDiscovery Find(int id)=>Discoveries.entries.Find(e=>e.id==id);
 public static Texture2D Picture(ForgeCodexEntry e)=>e.picture;
 /// <summary>
 /// Special families get base plus half the higher grade, clamped to 0..10; e.g. a funerary sword
 /// with visual grade 7 and grade 5 maps to 3000+7/2 = 3003.
 /// </summary>
 public static int Id(GPT6Sword s){return s.funerary
   ?3000+Mathf.Clamp(Mathf.Max(s.highestVisualGrade,s.grade)/2,0,10)
   :s.seafood
    ?200+Mathf.Clamp(Mathf.Max(s.highestVisualGrade,s.grade)/2,0,10)
    :s.worldTree
    ?100+Mathf.Clamp(Mathf.Max(s.highestVisualGrade,s.grade)/2,0,10)
    :ForgeSwordEvolution.ResolveId(Mathf.Max(s.highestVisualGrade,s.grade),s.visualParent,s.visualBranch);}
 /// <summary>
 /// Broken or debug swords are ignored, and id 1 is never announced. If a deferred save is already
 /// busy no new one is queued, dirty stays set and a later call or Flush saves it.
 /// </summary>
 public static void Discover(GPT6Sword sword,bool notify=true){if(!sword||sword.broken||sword.debugSpawned)return;int id=Id(sword);ForgeAchievements.Observe(sword,notify);var d=Find(id);if(d==null){Discoveries.entries.Add(new ForgeDiscovery{id=id,best=sword.grade});dirty=true;revision++;if(notify&&id!=1){var e=Array.Find(Entries,x=>x.id==id);if(e!=null)Discovered?.Invoke(e);}}else if(d.best<sword.grade){d.best=sword.grade;dirty=true;revision++;}if(dirty&&!ForgeSaveStore.DeferredBusy){int captured=revision;ForgeSaveStore.WriteDeferred("codex",Discoveries,ok=>{if(ok&&revision==captured)dirty=false;});}}
 public static void Seen(int id){var d=Find(id);if(d!=null&&!d.seen){d.seen=true;dirty=true;revision++;Flush();}}
 public static bool Flush(){if(!dirty)return true;bool ok=ForgeSaveStore.Write("codex",Discoveries);if(ok)dirty=false;return ok;}
 /// <summary>
 /// Waits for deferred saves, then drops the cache so the next access rereads disk; bumping
 /// revision stops older callbacks clearing dirty.
 /// </summary>
 public static void Reload(){ForgeSaveStore.FlushDeferred();discoveries=null;dirty=false;revision++;}
 /// <summary>
 /// Runs at subsystem registration so static state starts empty each play session.
 /// </summary>
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]static void Reset(){discoveries=null;catalogue=null;dirty=false;textures.Clear();Discovered=null;}}
public sealed class ForgeCodexCatalogueAsset:ScriptableObject{public ForgeCodexEntry[]entries;}
