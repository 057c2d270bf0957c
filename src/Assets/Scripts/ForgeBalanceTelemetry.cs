/*
 * Builds per-round gameplay and frame-timing counters once the player has opted in. Snapshot
 * copies of those counters are queued in a JSON file, and the queue is posted one entry at a time.
 * Initialize loads the capped queue and subscribes to strike results. Update watches consent,
 * samples frame times, opens a fresh entry whenever the campaign or round changes, takes periodic
 * checkpoints and starts Send. Persist chains its file writes on one shared static task, and
 * OnApplicationQuit waits for that task.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
public sealed class ForgeBalanceTelemetry:MonoBehaviour{
 public const string Endpoint="https://stats.example/v1/round";
 /// <summary>
 /// Shared write chain, so queue writes land in order and the quit handler can block until they
 /// finish.
 /// </summary>
 static Task io=Task.CompletedTask;
 [Serializable]public sealed class Entry{
  public int schema=1;public string revision="contract21-perf2";public int round;public string eventId;public string runId;public string kind;
  public string[] relics;
  /// <summary>
  /// Counters accumulate on the live entry; Enqueue overwrites the campaign-wide fields (quota,
  /// tribute, wallet, relics and the like) on each copy it queues.
  /// </summary>
  public double quota,tribute,wallet,seconds,strikes,breaks,damage,hold,success,great,fevers,rerolls,swords,peakGrade,misses,merchantPurchases,relicPurchases,uses,slowFrames,worstFrameMs,activeFrames,activeFrameMs,framesOver33,feverFrames,feverSlowFrames,feverWorstMs,breakFrames,breakSlowFrames,breakWorstMs;
 }
 [Serializable]sealed class Pending{public List<Entry> entries=new List<Entry>();}
 /// <summary>
 /// consent starts at -1 so the first Update always runs the consent-change branch;
 /// breakSampleFrames counts remaining frames to attribute to a recent break.
 /// </summary>
 GPT6ForgeRoom room;ForgeCampaign campaign;Pending pending=new Pending();Entry current;string path;float nextSend,nextSnapshot,startSeconds;bool sending,prompted,settled;UnityWebRequest request;int consent=-1;bool frameWasActive;int breakSampleFrames;
 public int PendingCount=>pending.entries.Count;public long LastResponse{get;private set;}public bool Enabled=>ForgeUserSettings.Data.anonymousLogs==1;
 /// <summary>
 /// Files of 256 KiB or more and unreadable JSON fall back to an empty queue, and the oldest
 /// entries are trimmed to 64; this must run before Update, which reads room.
 /// </summary>
 public void Initialize(GPT6ForgeRoom owner){room=owner;path=Path.Combine(ForgeSaveStore.Root,"anonymous_queue.json");try{if(File.Exists(path)&&new FileInfo(path).Length<256*1024)pending=JsonUtility.FromJson<Pending>(File.ReadAllText(path))??new Pending();}catch{pending=new Pending();}pending.entries??=new List<Entry>();while(pending.entries.Count>64)pending.entries.RemoveAt(0);room.StrikeResolved+=OnStrike;}
 /// <summary>
 /// Turning logging off aborts any request, drops all queued entries and persists the empty queue;
 /// the privacy page opens at most once, only while anonymousLogs is 0 on an idle start screen.
 /// </summary>
 void Update(){int consentNow=ForgeUserSettings.Data.anonymousLogs;if(consentNow!=consent){consent=consentNow;if(!Enabled){request?.Abort();pending.entries.Clear();current=null;campaign=null;Persist();}}if(!prompted&&consentNow==0&&room.StartScreenActive&&!room.Busy&&Time.timeSinceLevelLoad>2f&&!ForgeLanguageMenu.IsOpen){prompted=true;var menu=room.GetComponent<ForgeLanguageMenu>();menu.Open();menu.ShowPage(ForgeLanguageMenu.Page.Privacy);}if(!Enabled){frameWasActive=false;return;}
 bool frameActive=Application.isFocused&&!ForgeLanguageMenu.IsOpen&&!room.StartScreenActive&&!room.TutorialActive&&!room.Campaign.finished;
 // A frame is timed only if the previous frame was also active, so the long delta spanning a menu
 // or pause is skipped; e.g. 40 ms counts toward framesOver33 but not slowFrames (over 50 ms);
 // checkpoints repeat every 120 unscaled seconds until settled.
 if(!room.StartScreenActive&&!room.TutorialActive){if(campaign!=room.Campaign||current==null||current.round!=room.Campaign.round)BeginRound();if(frameActive&&frameWasActive){double ms=Time.unscaledDeltaTime*1000f;current.activeFrames++;current.activeFrameMs+=ms;if(ms>33.333)current.framesOver33++;if(ms>50.0)current.slowFrames++;current.worstFrameMs=Math.Max(current.worstFrameMs,ms);if(room.InFever){current.feverFrames++;if(ms>50.0)current.feverSlowFrames++;current.feverWorstMs=Math.Max(current.feverWorstMs,ms);}if(breakSampleFrames>0){breakSampleFrames--;current.breakFrames++;if(ms>50.0)current.breakSlowFrames++;current.breakWorstMs=Math.Max(current.breakWorstMs,ms);}}if(!settled&&Time.unscaledTime>=nextSnapshot){Enqueue("checkpoint");nextSnapshot=Time.unscaledTime+120f;}}frameWasActive=frameActive;if(!sending&&pending.entries.Count>0&&Time.unscaledTime>=nextSend)StartCoroutine(Send());}
 /// <summary>
 /// Losing focus or pausing resets sampling so the gap is never measured as a frame.
 /// </summary>
 void OnApplicationFocus(bool focused){frameWasActive=false;breakSampleFrames=0;}void OnApplicationPause(bool paused){frameWasActive=false;breakSampleFrames=0;}
 /// <summary>
 /// The run id is generated once and stored on the campaign, so all rounds of one campaign share
 /// it; seconds are measured from this round's start.
 /// </summary>
 void BeginRound(){campaign=room.Campaign;if(string.IsNullOrEmpty(campaign.anonymousRunId))campaign.anonymousRunId=Guid.NewGuid().ToString("N");current=new Entry{runId=campaign.anonymousRunId,round=campaign.round};startSeconds=campaign.Record.seconds;settled=false;breakSampleFrames=0;nextSnapshot=Time.unscaledTime+120f;Enqueue("start");}
 /// <summary>
 /// A destroyed sword marks the next three active frames for break timing.
 /// </summary>
 void OnStrike(ForgeStrikeResult result){if(!Enabled||room.StartScreenActive||room.TutorialActive)return;if(campaign!=room.Campaign||current==null||current.round!=room.Campaign.round)BeginRound();current.strikes++;if(result.destroyed){current.breaks++;breakSampleFrames=3;}switch(result.outcome){case ForgeOutcome.Damage:current.damage++;break;case ForgeOutcome.Hold:current.hold++;break;case ForgeOutcome.Success:current.success++;break;case ForgeOutcome.GreatSuccess:current.great++;break;}}
 public void RecordSettlement(){if(!Enabled)return;if(current==null||campaign!=room.Campaign||current.round!=room.Campaign.round)BeginRound();Enqueue("settle");settled=true;}
 public void Purchase(bool merchant){if(!Enabled||current==null)return;if(merchant)current.merchantPurchases++;else current.relicPurchases++;}
 public void Used(){if(Enabled&&current!=null)current.uses++;}
 /// <summary>
 /// The JSON round-trip deep-copies the entry so later counting doesn't change queued snapshots; a
 /// new checkpoint replaces any queued checkpoint of the same run and round, and at 64 entries the
 /// oldest is dropped.
 /// </summary>
 void Enqueue(string kind){if(current==null||!Enabled)return;Entry e=JsonUtility.FromJson<Entry>(JsonUtility.ToJson(current));e.eventId=Guid.NewGuid().ToString("N");e.kind=kind;e.quota=room.quota;e.tribute=room.delivered;e.wallet=campaign.wallet;e.seconds=Math.Max(0f,campaign.Record.seconds-startSeconds);e.fevers=campaign.feverEvents;e.rerolls=campaign.rerolls;e.swords=room.Swords.Count(s=>s&&!s.broken);e.peakGrade=Math.Max(0,campaign.Record.highestGrade);e.misses=campaign.missedTributes;e.relics=campaign.relics.Where(r=>r!=null&&!string.IsNullOrEmpty(r.id)).Select(r=>r.id).ToArray();if(kind=="checkpoint")pending.entries.RemoveAll(x=>x.runId==e.runId&&x.round==e.round&&x.kind=="checkpoint");if(pending.entries.Count>=64)pending.entries.RemoveAt(0);pending.entries.Add(e);Persist();}
 /// <summary>
 /// The JSON is built on the main thread; the background write goes to a temp file that then
 /// replaces the target, and errors are swallowed.
 /// </summary>
 void Persist(){string json=JsonUtility.ToJson(pending);string target=path;if(string.IsNullOrEmpty(target))return;io=io.ContinueWith(_=>{try{Directory.CreateDirectory(Path.GetDirectoryName(target));File.WriteAllText(target+".tmp",json);if(File.Exists(target))File.Replace(target+".tmp",target,null);else File.Move(target+".tmp",target);}catch{}});}
 /// <summary>
 /// Only the oldest entry is posted; 204 or a 400/413/415 rejection removes it and the next follows
 /// after 3 s, any other result keeps it queued and retries after 60 s.
 /// </summary>
 IEnumerator Send(){sending=true;Entry entry=pending.entries[0];using(var web=new UnityWebRequest(Endpoint,"POST")){request=web;web.uploadHandler=new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(entry)));web.downloadHandler=new DownloadHandlerBuffer();web.timeout=8;web.SetRequestHeader("Content-Type","application/json");yield return web.SendWebRequest();LastResponse=web.responseCode;request=null;if(web.responseCode==204||web.responseCode==400||web.responseCode==413||web.responseCode==415){pending.entries.Remove(entry);Persist();nextSend=Time.unscaledTime+3f;}else nextSend=Time.unscaledTime+60f;}sending=false;}
 /// <summary>
 /// An unsettled round gets a final "quit" snapshot, then quitting blocks until queued writes
 /// finish.
 /// </summary>
 void OnApplicationQuit(){if(Enabled&&!settled&&current!=null)Enqueue("quit");io.Wait();}
 void OnDestroy(){if(room)room.StrikeResolved-=OnStrike;request?.Abort();}
}
