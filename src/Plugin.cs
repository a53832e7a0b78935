/*
 * Adds host-side run controls: checkpoints of a run kept in the plugin config, difficulty-time and
 * teleporter-charge scaling, extra monster spawn pressure, guaranteed Shrine of Chance outcomes,
 * and a request protocol that lets clients ask the host to apply actions. A checkpoint is one
 * pipe-joined record written to per-character and global primary/backup slots. Loading a saved run
 * sets a private scene-override convar and launches from the lobby; OnLorbetixStageStarted then
 * starts a coroutine that polls until a body exists and calls RestoreCheckpoint. The Update
 * methods change live run state only while this process is the server. Client requests travel as
 * message 28550 and the host answers with 28551, applying at once under auto-approve or else
 * holding one pending request plus a FIFO queue.
 */
using BepInEx;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace WelmeDor
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// OnServerRequest compares this string for exact equality with the version in each
        /// incoming request, so host and client must carry the same value or every request is
        /// refused.
        /// </summary>
        const string NetworkVersion="4.5.19";
        string status="Ready",lastSubsystemError="";
        /// <summary>
        /// These live multipliers are written into every checkpoint. difficultyRate is clamped to
        /// 0–50 where it is used, and teleporterRate is clamped to 0.25–10 when action 2 sets it.
        /// </summary>
        float difficultyRate=1f,teleporterRate=1f,jumpHeightMultiplier=1f,moveMultiplier=1f,attackMultiplier=1f,damageMultiplier=1f;int extraJumps;
        /// <summary>
        /// trackedRun detects a change of Run instance, lastRunTime is the stopwatch value after
        /// the last scaling step, and trackedStageClearCount of -1 means no run is being tracked.
        /// </summary>
        Run trackedRun;float lastRunTime,realSessionTime,nextDifficultyRecalc;int trackedStageClearCount=-1;
        /// <summary>
        /// The pending fields carry a saved run across the scene launch to OnLorbetixStageStarted.
        /// saveQuitConfirmUntil is the unscaled-time deadline for the second Save and Quit press.
        /// </summary>
        string pendingCheckpointRaw="";bool pendingCheckpointRestore;Coroutine pendingRestoreCoroutine;float saveQuitConfirmUntil;
        /// <summary>
        /// spawnPressureMode 0, 1, 2 and 3+ select 1x, 2x, 4x and 8x. hookedZones makes sure
        /// ScaleChargeRate is attached to each holdout zone only once.
        /// </summary>
        int spawnPressureMode;float nextSpawnPressureApply;bool guaranteedShrineChance;readonly HashSet<HoldoutZoneController> hookedZones=new HashSet<HoldoutZoneController>();
        /// <summary>
        /// Each entry holds a shrine's original {failureChance, failureWeight}, and exists only
        /// while the guarantee is applied to that shrine.
        /// </summary>
        readonly Dictionary<ShrineChanceBehavior,float[]> shrineDefaults=new Dictionary<ShrineChanceBehavior,float[]>();
        /// <summary>
        /// requestCooldowns maps a connection id to the unscaled time of its last accepted request.
        /// requestHistory is newest first.
        /// </summary>
        readonly Queue<PendingHostRequest> requestQueue=new Queue<PendingHostRequest>();readonly List<string> requestHistory=new List<string>();readonly Dictionary<int,float> requestCooldowns=new Dictionary<int,float>();
        /// <summary>
        /// pendingRequest and pendingConnection are the one request awaiting the host's decision.
        /// registeredClient records which client object already has the response handler, so a new
        /// client object gets registered again.
        /// </summary>
        RunControlRequest pendingRequest;NetworkConnection pendingConnection;bool autoApproveRequests,serverHandlerRegistered;NetworkClient registeredClient;
        /// <summary>
        /// opLoadouts caches parsed loadouts by body name token. loadedLoadoutCharacter is the last
        /// character EnsureCharacterLoadout handled.
        /// </summary>
        readonly Dictionary<string,List<LoadoutEntry>> opLoadouts=new Dictionary<string,List<LoadoutEntry>>();string loadedLoadoutCharacter="";
        // Text fields are percent-encoded, so they hold no '|', ',' or ':'.
        static string EncodeText(string text){return Uri.EscapeDataString(text??"");}
        static string DecodeText(string text){return Uri.UnescapeDataString(text??"");}
        /// <summary>
        /// For example, a token "A.B C" gives "Save_A_B_C". It is the prefix of the _Primary and
        /// _Backup slot names.
        /// </summary>
        string SaveKey(){return "Save_"+CurrentCharacterKey().Replace(".","_").Replace(" ","_");}
        /// <summary>
        /// Nothing is written unless this is the server with a run and a body that has an
        /// inventory. The record has 15 fields: survivor, map, equipment, items, money, stopwatch,
        /// six multipliers, extra jumps, team level and stage clear count.
        /// </summary>
        void CreateCheckpoint()
        {
            var b=GetBody();var run=Run.instance;
            if(!NetworkServer.active||run==null||b==null||b.inventory==null){status="Start a run as host first";return;}
            // The fields are the ones RestoreCheckpoint reads, in its order.
            var inv=b.inventory;var c=CultureInfo.InvariantCulture;var equipment=EquipmentCatalog.GetEquipmentDef(inv.currentEquipmentIndex);
            // Each held item becomes internalName:count, joined by commas, as in
            // "Syringe:3,Hoof:1". The whole list is then encoded as one field.
            string items=string.Join(",",PickupCatalog.allPickups.Where(p=>p!=null&&p.itemIndex!=ItemIndex.None&&inv.GetItemCount(p.itemIndex)>0).Select(p=>p.internalName+":"+inv.GetItemCount(p.itemIndex)));
            string map=SceneManager.GetActiveScene().name;
            // Floats use the "R" round-trip format with the invariant culture, so the invariant
            // parse in RestoreCheckpoint gives back the same value. The team level is written as 1
            // when there is no TeamManager.
            string raw=string.Join("|",new[]{EncodeText(CurrentCharacterKey()),EncodeText(map),EncodeText(equipment!=null?equipment.name:""),EncodeText(items),(b.master!=null?b.master.money:0).ToString(c),
                run.GetRunStopwatch().ToString("R",c),difficultyRate.ToString("R",c),teleporterRate.ToString("R",c),jumpHeightMultiplier.ToString("R",c),moveMultiplier.ToString("R",c),attackMultiplier.ToString("R",c),damageMultiplier.ToString("R",c),
                extraJumps.ToString(c),(TeamManager.instance!=null?TeamManager.instance.GetTeamLevel(TeamIndex.Player):1).ToString(c),run.stageClearCount.ToString(c)});
            // The old primaries move to the backup slots.
            string key=SaveKey();var primary=Config.Bind("Run Saves",key+"_Primary","");var global=Config.Bind("Run Saves","Global_Primary","");
            // Only a non-empty primary is copied, so a blank slot never wipes an existing backup.
            if(!string.IsNullOrEmpty(primary.Value))Config.Bind("Run Saves",key+"_Backup","").Value=primary.Value;
            if(!string.IsNullOrEmpty(global.Value))Config.Bind("Run Saves","Global_Backup","").Value=global.Value;
            // The same record goes to the character slot and to the shared global slot.
            // GetSavedCheckpoint falls back to the global slot when the current character key has
            // no valid save.
            primary.Value=raw;global.Value=raw;Config.Save();
            // SaveAndQuit checks for the "Checkpoint saved" prefix. The stage number is shown
            // 1-based.
            status="Checkpoint saved: "+map+", Stage "+(run.stageClearCount+1);
        }
        /// <summary>
        /// A negative count is refused. RestoreCheckpoint then reports failure even though the
        /// other fields are already applied.
        /// </summary>
        bool SetSavedStageClearCount(Run run,int count){if(run==null||count<0)return false;run.stageClearCount=count;return true;}
        /// <summary>
        /// Returns false, with status or lastSubsystemError set, when the record is blank, short or
        /// missing a name, when the active scene differs from the saved map (compared
        /// case-insensitively), or when there is no body, inventory or run.
        /// </summary>
        bool RestoreCheckpoint(string raw)
        {
            if(string.IsNullOrEmpty(raw))return false;
            var a=raw.Split('|');
            // Fourteen fields is the minimum. The stage field at index 14 is optional, so a
            // 14-field record restores without touching stage progression.
            if(a.Length<14)
            {
                lastSubsystemError="Checkpoint validation: incomplete data";
                return false;
            }
            var survivor=DecodeText(a[0]);
            var map=DecodeText(a[1]);
            if(string.IsNullOrWhiteSpace(survivor)||string.IsNullOrWhiteSpace(map))
            {
                lastSubsystemError="Checkpoint validation: missing survivor or stage";
                return false;
            }
            var active=SceneManager.GetActiveScene();
            if(!string.Equals(map,active.name,StringComparison.OrdinalIgnoreCase))
            {
                status="Checkpoint stage does not match the active stage";
                return false;
            }
            var b=GetBody();
            // A survivor mismatch only logs a warning. The record is still applied to whichever
            // body is current.
            if(b!=null&&!string.Equals(survivor,CurrentCharacterKey(),StringComparison.OrdinalIgnoreCase))Logger.LogWarning("Lorbetix saved survivor differs from selected survivor; restoring checkpoint to the selected survivor.");
            if(b==null||b.inventory==null||Run.instance==null)return false;
            // The inventory is emptied first, so restored counts are exact and not added on top.
            foreach(var p in PickupCatalog.allPickups)
                if(p!=null&&p.itemIndex!=ItemIndex.None)
                {
                    int c=b.inventory.GetItemCount(p.itemIndex);
                    if(c>0)b.inventory.RemoveItemPermanent(p.itemIndex,c);
                }
            // Entries that are malformed or name an unknown pickup are skipped silently. Repeated
            // names add up because GiveItemPermanent adds to the count.
            foreach(var line in DecodeText(a[3]).Split(new[]{','},StringSplitOptions.RemoveEmptyEntries))
            {
                var bits=line.Split(':');
                int count;
                if(bits.Length==2&&int.TryParse(bits[1],out count))
                {
                    var p=PickupCatalog.allPickups.FirstOrDefault(x=>x!=null&&x.internalName==bits[0]);
                    if(p!=null&&p.itemIndex!=ItemIndex.None)b.inventory.GiveItemPermanent(p.itemIndex,count);
                }
            }
            string equipName=DecodeText(a[2]);
            EquipmentDef equipment=null;
            // Linear search by def name. If no def matches, the current equipment is kept.
            for(int i=0;i<EquipmentCatalog.equipmentCount;i++)
            {
                var def=EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i);
                if(def!=null&&def.name==equipName){equipment=def;break;}
            }
            if(equipment!=null)b.inventory.SetEquipmentIndex(equipment.equipmentIndex);
            uint money;
            // Each numeric field is applied only when it parses. A bad field keeps the current
            // value and does not fail the restore.
            if(uint.TryParse(a[4],out money)&&b.master!=null)b.master.money=money;
            float value;
            if(float.TryParse(a[5],NumberStyles.Float,CultureInfo.InvariantCulture,out value))Run.instance.SetRunStopwatch(value);
            if(float.TryParse(a[6],NumberStyles.Float,CultureInfo.InvariantCulture,out value))difficultyRate=value;
            if(float.TryParse(a[7],NumberStyles.Float,CultureInfo.InvariantCulture,out value))teleporterRate=value;
            if(float.TryParse(a[8],NumberStyles.Float,CultureInfo.InvariantCulture,out value))jumpHeightMultiplier=value;
            if(float.TryParse(a[9],NumberStyles.Float,CultureInfo.InvariantCulture,out value))moveMultiplier=value;
            if(float.TryParse(a[10],NumberStyles.Float,CultureInfo.InvariantCulture,out value))attackMultiplier=value;
            if(float.TryParse(a[11],NumberStyles.Float,CultureInfo.InvariantCulture,out value))damageMultiplier=value;
            int parsed;
            if(int.TryParse(a[12],out parsed))extraJumps=parsed;
            // The level is clamped to at least 1 before the unsigned cast, so 0 or a negative
            // value becomes 1.
            if(int.TryParse(a[13],out parsed)&&TeamManager.instance!=null)TeamManager.instance.SetTeamLevel(TeamIndex.Player,(uint)Mathf.Max(1,parsed));
            int savedStage=0;
            // trackedStageClearCount is updated so UpdateRunControls does not treat the restored
            // count as a stage clear. Difficulty is then recomputed from the restored stopwatch
            // and stage count.
            if(a.Length>=15&&int.TryParse(a[14],out savedStage))
            {
                if(!SetSavedStageClearCount(Run.instance,savedStage))
                {
                    status="Checkpoint restored, but stage progression could not be restored";
                    return false;
                }
                trackedStageClearCount=savedStage;
                Run.instance.RecalculateDifficultyCoefficent();
            }
            status="Checkpoint restored at Stage "+(Run.instance.stageClearCount+1);
            return true;
        }
        /// <summary>
        /// Lookup order is character primary, character backup (if allowed), global primary, global
        /// backup. The first record that passes the header check wins, and usedBackup is set only
        /// for the backup slots. Returns "" when none is found.
        /// </summary>
        string GetSavedCheckpoint(bool allowBackup,out bool usedBackup)
        {
            usedBackup=false;
            string key=SaveKey();
            string raw=Config.Bind("Run Saves",key+"_Primary","").Value;
            if(IsCheckpointHeaderValid(raw))return raw;
            if(allowBackup)
            {
                raw=Config.Bind("Run Saves",key+"_Backup","").Value;
                if(IsCheckpointHeaderValid(raw)){usedBackup=true;return raw;}
            }
            raw=Config.Bind("Run Saves","Global_Primary","").Value;
            if(IsCheckpointHeaderValid(raw))return raw;
            if(allowBackup)
            {
                raw=Config.Bind("Run Saves","Global_Backup","").Value;
                if(IsCheckpointHeaderValid(raw)){usedBackup=true;return raw;}
            }
            return "";
        }
        /// <summary>
        /// Checks only the header: at least 14 fields, a non-blank survivor and map, and a map that
        /// SceneCatalog knows. Numeric fields are not parsed here.
        /// </summary>
        bool IsCheckpointHeaderValid(string raw)
        {
            if(string.IsNullOrWhiteSpace(raw))return false;
            var a=raw.Split('|');
            if(a.Length<14)return false;
            string survivor=DecodeText(a[0]);
            string map=DecodeText(a[1]);
            return !string.IsNullOrWhiteSpace(survivor)&&!string.IsNullOrWhiteSpace(map)&&SceneCatalog.FindSceneDef(map)!=null;
        }
        /// <summary>
        /// The map name comes from the scene's language token, with the raw scene name used when
        /// the lookup is blank or returns the token itself. For example, time 125.7 and stage field
        /// 2 give "… | Stage 3 | 02:05".
        /// </summary>
        string SavedRunPreview()
        {
            bool usedBackup;
            string raw=GetSavedCheckpoint(true,out usedBackup);
            if(string.IsNullOrEmpty(raw))return "No usable saved run";
            string[] p=raw.Split('|');
            // An unparsable time leaves 0, which shows as "00:00".
            float time=0f; float.TryParse(p[5],NumberStyles.Float,CultureInfo.InvariantCulture,out time);
            SceneDef scene=SceneCatalog.FindSceneDef(DecodeText(p[1]));
            string map=scene!=null?Language.GetString(scene.nameToken) : DecodeText(p[1]);
            if(string.IsNullOrWhiteSpace(map)||map==scene.nameToken)map=DecodeText(p[1]); int stage=0; if(p.Length>=15) int.TryParse(p[14],out stage);
            return (usedBackup?"Backup  |  ":"")+map+"  |  Stage "+(stage+1)+"  |  "+FormatClock(time);
        }
        /// <summary>
        /// Works only from the lobby: no run may exist, and this process must be the server with a
        /// PreGameController.
        /// </summary>
        void LoadSavedRun()
        {
            if(Run.instance!=null){status="Finish or leave the current run before loading a saved run";return;}
            if(!NetworkServer.active||PreGameController.instance==null){status="Open a solo or hosted character-select lobby first";return;}
            bool usedBackup;
            string raw=GetSavedCheckpoint(true,out usedBackup);
            if(string.IsNullOrEmpty(raw)){status="No usable saved run found";return;}
            string[] parts=raw.Split('|');
            string map=DecodeText(parts[1]);
            SceneDef scene=SceneCatalog.FindSceneDef(map);
            if(scene==null){status="Saved map is unavailable: "+map;return;}
            // The pending state is set before the override and cleared on every failure path
            // below, so OnLorbetixStageStarted never restores after an aborted launch.
            pendingCheckpointRaw=raw;
            pendingCheckpointRestore=true;
            // Reflection reads the private static scene-override convar, which sets the scene the
            // launched run starts on.
            FieldInfo field=typeof(Run).GetField("cvRunSceneOverride",BindingFlags.NonPublic|BindingFlags.Static);
            var cvar=field!=null?field.GetValue(null) as RoR2.ConVar.StringConVar:null;
            if(cvar==null){pendingCheckpointRaw="";pendingCheckpointRestore=false;status="Saved-map override is unavailable";lastSubsystemError=status;return;}
            cvar.SetString(scene.cachedName);
            // Reading the value back confirms the convar took the name before the launch is
            // committed.
            string actual=cvar.GetString();
            if(!string.Equals(actual,scene.cachedName,StringComparison.OrdinalIgnoreCase))
            {
                pendingCheckpointRaw="";pendingCheckpointRestore=false;status="Saved-map override verification failed";
                lastSubsystemError=status+": expected "+scene.cachedName+", got "+actual;
                return;
            }
            // StartLaunch returns before the scene loads. The restore happens later, once
            // OnLorbetixStageStarted sees the pending record.
            PreGameController.instance.StartLaunch();
            status="Loading saved map: "+scene.cachedName+(usedBackup?" (backup)":"");
        }
        void ClearSceneOverride()
        {
            // Any exception is turned into a warning so callers keep going.
            try{FieldInfo field=typeof(Run).GetField("cvRunSceneOverride",BindingFlags.NonPublic|BindingFlags.Static);RoR2.ConVar.StringConVar cvar=field!=null?field.GetValue(null) as RoR2.ConVar.StringConVar:null;if(cvar!=null)cvar.SetString("");}catch(Exception exception){Logger.LogWarning("Lorbetix could not clear saved-map override: "+exception.Message);}
        }
        /// <summary>
        /// Does nothing unless LoadSavedRun left a pending record. The override is cleared first so
        /// it is not reused, and any running restore coroutine is stopped so only one polls.
        /// </summary>
        void OnLorbetixStageStarted(Stage stage)
        {
            if(!pendingCheckpointRestore||string.IsNullOrEmpty(pendingCheckpointRaw))return;
            ClearSceneOverride();
            if(pendingRestoreCoroutine!=null)StopCoroutine(pendingRestoreCoroutine);
            pendingRestoreCoroutine=StartCoroutine(RestoreSavedRunWhenReady());
        }
        /// <summary>
        /// Polls every 0.5 s of real time for up to 25 s (about 50 tries), calling
        /// RestoreCheckpoint once server, run, stage and body are ready, and retrying on failure.
        /// Real time keeps pausing or time scaling from stretching the wait. The record is captured
        /// at the start, so later changes to pendingCheckpointRaw do not affect this attempt.
        /// </summary>
        IEnumerator RestoreSavedRunWhenReady()
        {
            float timeout=Time.unscaledTime+25f;
            string raw=pendingCheckpointRaw;
            while(Time.unscaledTime<timeout)
            {
                bool serverReady=NetworkServer.active;
                bool runReady=Run.instance!=null;
                bool stageReady=Stage.instance!=null;
                if(serverReady&&runReady&&stageReady)
                {
                    var body=GetBody();
                    if(body!=null&&body.inventory!=null)
                    {
                        if(RestoreCheckpoint(raw))
                        {
                            pendingCheckpointRaw="";pendingCheckpointRestore=false;pendingRestoreCoroutine=null;
                            status="Saved run restored on "+SceneManager.GetActiveScene().name;
                            yield break;
                        }
                    }
                }
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // On timeout the pending state is cleared, and the saved and active map names are
            // logged because a stage mismatch makes every attempt fail.
            string savedMap="";
            try{string[] h=raw.Split("|".ToCharArray(),StringSplitOptions.None);if(h.Length>1)savedMap=DecodeText(h[1]);}catch{}
            string activeMap=SceneManager.GetActiveScene().name;
            pendingCheckpointRaw="";pendingCheckpointRestore=false;pendingRestoreCoroutine=null;
            lastSubsystemError="Saved-run restore timed out. Saved map: "+savedMap+"; active map: "+activeMap+"; body: "+(GetBody()!=null);
            status=lastSubsystemError;Logger.LogError("Lorbetix "+lastSubsystemError);
        }
        /// <summary>
        /// Restores during a live run from this character's primary slot, then its backup. The
        /// global slots are not used here.
        /// </summary>
        void LoadCheckpoint()
        {
            if(!NetworkServer.active||Run.instance==null){status="Start the matching survivor and stage first";return;}
            string raw=Config.Bind("Run Saves",SaveKey()+"_Primary","").Value;
            // A failed restore that gives a reason, such as a stage mismatch, replaces this status.
            status="No usable checkpoint found";
            if(!RestoreCheckpoint(raw))
            {
                raw=Config.Bind("Run Saves",SaveKey()+"_Backup","").Value;
                if(!RestoreCheckpoint(raw))return;
                status="Primary failed; backup restored";
            }
        }
        void DeleteCheckpoint()
        {
            // Clearing the pending state and the override stops an in-progress launch from
            // restoring. The global slots are blanked too, although other characters share them.
            pendingCheckpointRaw="";pendingCheckpointRestore=false;ClearSceneOverride();
            string key=SaveKey();
            Config.Bind("Run Saves",key+"_Primary","").Value="";
            Config.Bind("Run Saves",key+"_Backup","").Value="";
            Config.Bind("Run Saves","Global_Primary","").Value="";
            Config.Bind("Run Saves","Global_Backup","").Value="";
            Config.Save();
            status="Saved checkpoints deleted";
        }
        /// <summary>
        /// The first press arms a 5-second window and the second press inside it saves. If the save
        /// fails, the window stays armed and another press retries. On success, "disconnect" goes
        /// to the console's SubmitCmd, found by reflection, with every string parameter set to the
        /// command and every other parameter set to null.
        /// </summary>
        void SaveAndQuit()
        {
            if(Time.unscaledTime>saveQuitConfirmUntil)
            {
                saveQuitConfirmUntil=Time.unscaledTime+5f;
                status="Press Save and Quit again within 5 seconds";
                return;
            }
            CreateCheckpoint();
            // Success is read from the status prefix that CreateCheckpoint sets.
            if(!status.StartsWith("Checkpoint saved"))return;
            saveQuitConfirmUntil=0f;
            status="Saved; returning to main menu";
            var console=RoR2.Console.instance;
            if(console!=null)
            {
                var submit=console.GetType().GetMethods().FirstOrDefault(x=>x.Name=="SubmitCmd"&&x.GetParameters().Length>=2);
                if(submit!=null)
                {
                    var ps=submit.GetParameters();
                    object[] args=new object[ps.Length];
                    for(int i=0;i<args.Length;i++)args[i]=ps[i].ParameterType==typeof(string)?"disconnect":null;
                    submit.Invoke(console,args);
                }
            }
        }
        private float SpawnPressureMultiplier()
        {
            if(spawnPressureMode==0)return 1f;
            if(spawnPressureMode==1)return 2f;
            if(spawnPressureMode==2)return 4f;
            // Any mode of 3 or more gives 8.
            return 8f;
        }
        /// <summary>
        /// Runs at most every 0.5 s of unscaled time, and only on enabled directors of the monster
        /// team.
        /// </summary>
        private void UpdateEnemyLimit()
        {
            if(!NetworkServer.active||Time.unscaledTime<nextSpawnPressureApply)return;
            nextSpawnPressureApply=Time.unscaledTime+.5f;
            if(spawnPressureMode==0)return;
            float multiplier=SpawnPressureMultiplier();
            foreach(CombatDirector d in RoR2.CombatDirector.instancesList)
            {
                if(d==null||!d.enabled||d.teamIndex!=TeamIndex.Monster)continue;
                // Extra credit is the 0.5 s interval in game time × creditMultiplier × (multiplier − 1).
                // For example, 0.5 × 1 × (2 − 1) adds 0.5.
                d.monsterCredit+=.5f*Time.timeScale*d.creditMultiplier*(multiplier-1f);
                // The spawn timer is capped at max(0.1, 1/multiplier): 0.5 s at mode 1 and 0.125 s
                // at mode 3. A timer that is already lower is never raised.
                d.monsterSpawnTimer=Mathf.Min(d.monsterSpawnTimer,Mathf.Max(.1f,1f/multiplier));
            }
        }
        /// <summary>
        /// The server handler is registered once, because the flag is never reset. The client
        /// handler is registered again whenever NetworkManager holds a different connected client
        /// object. Ids 28550 and 28551 must match on both sides.
        /// </summary>
        private void InitRequestNetwork()
        {
            if(NetworkServer.active&&!serverHandlerRegistered){NetworkServer.RegisterHandler(28550,OnServerRequest);serverHandlerRegistered=true;}
            var client=NetworkManager.singleton!=null?NetworkManager.singleton.client:null;
            if(client!=null&&client.isConnected&&client!=registeredClient){client.RegisterHandler(28551,OnClientResponse);registeredClient=client;}
        }
        /// <summary>
        /// For example, 125.7 gives "02:05" and a negative value gives "00:00". Minutes do not wrap
        /// into hours, so 3725 gives "62:05".
        /// </summary>
        private string FormatClock(float seconds)
        {
            seconds=Mathf.Max(0f,seconds);
            int whole=Mathf.FloorToInt(seconds);
            return (whole/60).ToString("00")+":"+(whole%60).ToString("00");
        }
        /// <summary>
        /// Scales difficulty time by adding elapsed × (rate − 1) to the stopwatch on each call. For
        /// example, at rate 3 an advance of 0.1 s adds 0.2 s, so the clock runs three times as
        /// fast. Rate 0 subtracts the advance, which freezes the clock, and the result never drops
        /// below 0.
        /// </summary>
        private void UpdateRunControls()
        {
            if(!NetworkServer.active)return;
            var run=Run.instance;
            if(run!=trackedRun)
            {
                trackedRun=run;
                lastRunTime=run!=null?run.GetRunStopwatch():0f;
                realSessionTime=lastRunTime;
                trackedStageClearCount=run!=null?run.stageClearCount:-1;
                nextDifficultyRecalc=0f;
            }
            if(run!=null)
            {
                float now=run.GetRunStopwatch();
                // The 0.25 s cap keeps a large jump, such as a restore or a long frame, from being
                // multiplied. A stopwatch that moved backwards gives 0.
                float elapsed=Mathf.Clamp(now-lastRunTime,0f,.25f);
                // On a stage change the baseline is reset and this call does no scaling.
                if(run.stageClearCount!=trackedStageClearCount)
                {
                    trackedStageClearCount=run.stageClearCount;
                    lastRunTime=now;
                    elapsed=0f;
                    nextDifficultyRecalc=0f;
                }
                if(elapsed>0f)
                {
                    realSessionTime+=elapsed;
                    float multiplier=Mathf.Clamp(difficultyRate,0f,50f);
                    float value=now+elapsed*(multiplier-1f);
                    run.SetRunStopwatch(Mathf.Max(0f,value));
                }
                // The baseline is read again after the write, so the added time is not counted
                // again on the next call.
                lastRunTime=run.GetRunStopwatch();
                // The recompute is throttled to every 0.25 s of unscaled time. Setting
                // nextDifficultyRecalc to 0 elsewhere forces it on the next call.
                if(Time.unscaledTime>=nextDifficultyRecalc)
                {
                    nextDifficultyRecalc=Time.unscaledTime+.25f;
                    run.RecalculateDifficultyCoefficent();
                }
            }else{realSessionTime=0f;trackedStageClearCount=-1;}
            // HashSet.Add returns false for a zone that is already hooked, so each zone gets the
            // handler only once. Destroyed zones compare equal to null and are pruned.
            foreach(var z in InstanceTracker.GetInstancesList<HoldoutZoneController>())
                if(z!=null&&hookedZones.Add(z))z.calcChargeRate+=ScaleChargeRate;
            hookedZones.RemoveWhere(z=>z==null);
        }
        private void SyncCombatDirectors(Run run,float extraDelta)
        {
        }
        /// <summary>
        /// Scans the whole scene on each call. While the guarantee is on, each shrine's failure
        /// values are set to 0. When it is off, any saved values are put back and the entry is
        /// dropped.
        /// </summary>
        private void UpdateGuaranteedShrines()
        {
            if(!NetworkServer.active)return;
            var all=UnityEngine.Object.FindObjectsOfType<ShrineChanceBehavior>();
            for(int i=0;i<all.Length;i++)
            {
                var shrine=all[i];
                if(shrine==null)continue;
                if(guaranteedShrineChance)
                {
                    // The shrine's own values are kept so that turning the mode off gives them back.
                    if(!shrineDefaults.ContainsKey(shrine))shrineDefaults[shrine]=new[]{shrine.failureChance,shrine.failureWeight};
                    shrine.failureChance=0f;
                    shrine.failureWeight=0f;
                }
                else if(shrineDefaults.TryGetValue(shrine,out var saved)){shrine.failureChance=saved[0];shrine.failureWeight=saved[1];shrineDefaults.Remove(shrine);}
            }
        }
        private void ToggleOrRequestShrineChance()
        {
            // Host and client both toggle their own flag. The host applies it and a client asks for it, where a
            // value of 0.5 or more means guaranteed.
            guaranteedShrineChance=!guaranteedShrineChance;
            if(NetworkServer.active){ApplyRunAction(6,guaranteedShrineChance?1f:0f);return;}
            RequestOrApply(6,guaranteedShrineChance?1f:0f);
        }
        /// <summary>
        /// Only positive rates are scaled. For example, 0.02 becomes 0.04 at teleporterRate 2. Zero
        /// and negative rates are left as they are.
        /// </summary>
        private void ScaleChargeRate(ref float rate)
        {
            if(rate>0f)rate*=teleporterRate;
        }
        /// <summary>
        /// Action codes are 1 difficulty, 2 teleporter, 3 instant charge, 4 loadout and 5 summons.
        /// Any other code is labelled as the shrine action.
        /// </summary>
        private string ActionName(int action,float value)
        {
            if(action==1)return "Difficulty time scaling "+value.ToString("0.00")+"x";
            if(action==2)return "Teleporter rate "+value.ToString("0.00")+"x";
            if(action==3)return "Instant teleporter charge";
            if(action==4)return "Default OP loadout";
            if(action==5)return "Empowered Summons";
            return "Shrine of Chance "+(value>=.5f?"GUARANTEED":"NORMAL");
        }
        /// <summary>
        /// The host applies the action directly. A client sends it with its network user name, or
        /// "Client" when there is none.
        /// </summary>
        private void RequestOrApply(int action,float value)
        {
            if(NetworkServer.active){ApplyRunAction(action,value);return;}
            var client=NetworkManager.singleton!=null?NetworkManager.singleton.client:null;
            if(client==null||!client.isConnected){status="Not connected to a compatible host";return;}
            var user=LocalUserManager.GetFirstLocalUser();
            string name=user!=null&&user.currentNetworkUser!=null?user.currentNetworkUser.userName:"Client";
            client.Send(28550,new RunControlRequest{action=action,value=value,requester=name,version=NetworkVersion});
            status="Request sent to host: "+ActionName(action,value);
        }
        /// <summary>
        /// Handles actions 1, 2, 3 and 6. Actions 4 and 5 and unknown codes return false, since
        /// OnServerRequest and ResolvePending route 4 and 5 elsewhere. Action 1 resets the
        /// stopwatch baseline so the new rate does not apply to time before the change.
        /// </summary>
        private bool ApplyRunAction(int action,float value)
        {
            if(!NetworkServer.active){status="Host or single-player required";return false;}
            if(action==1)
            {
                difficultyRate=Mathf.Clamp(value,0f,50f);
                if(Run.instance!=null)lastRunTime=Run.instance.GetRunStopwatch();
                nextDifficultyRecalc=0f;
                status="Difficulty rate set to "+difficultyRate.ToString("0.00")+"x";
            }
            else if(action==2){teleporterRate=Mathf.Clamp(value,.25f,10f);status="Teleporter rate set to "+teleporterRate.ToString("0.00")+"x";}
            else if(action==6)
            {
                guaranteedShrineChance=value>=.5f;
                UpdateGuaranteedShrines();
                status="Shrine of Chance "+(guaranteedShrineChance?"guaranteed":"normal");
            }
            else if(action==3)
            {
                var tp=TeleporterInteraction.instance;
                if(tp==null||tp.holdoutZoneController==null){status="No active teleporter found";return false;}
                tp.holdoutZoneController.FullyChargeHoldoutZone();
                status="Teleporter fully charged";
            }
            else return false;
            return true;
        }
        /// <summary>
        /// Checks run in order: version, then a 1.5 s cooldown per connection, then auto-approve or
        /// queue. A refused attempt does not refresh the cooldown. For example, requests at 10.0
        /// and 11.0 mean the second is refused, while 11.6 is accepted.
        /// </summary>
        private void OnServerRequest(NetworkMessage netMsg)
        {
            RunControlRequest r=netMsg.ReadMessage<RunControlRequest>();
            if(r.version!=NetworkVersion){netMsg.conn.Send(28551,new RunControlResponse{approved=false,message="Lorbetix version mismatch. Both players need v"+NetworkVersion});return;}
            int who=netMsg.conn!=null?netMsg.conn.connectionId:-1;float previous;
            if(requestCooldowns.TryGetValue(who,out previous)&&Time.unscaledTime-previous<1.5f){netMsg.conn.Send(28551,new RunControlResponse{approved=false,message="Please wait before sending another request"});return;}
            requestCooldowns[who]=Time.unscaledTime;
            if(autoApproveRequests)
            {
                // Actions 4 and 5 act on the requester's own master, found through the connection.
                // The other actions change shared run state.
                bool applied=r.action==4?ApplyRequestedLoadout(netMsg.conn):r.action==5?ApplyRequestedSummons(netMsg.conn):ApplyApprovedRunAction(r.action,r.value);
                string text=applied?"Host auto-approved: "+ActionName(r.action,r.value):"Request could not be applied";
                netMsg.conn.Send(28551,new RunControlResponse{approved=applied,message=text});
                AddRequestHistory(r.requester+" - "+text);
                return;
            }
            // Only one request is pending at a time, and later ones wait in FIFO order.
            if(pendingRequest==null)
            {
                pendingConnection=netMsg.conn;pendingRequest=r;
                status=r.requester+" requested "+ActionName(r.action,r.value);
            }
            else{requestQueue.Enqueue(new PendingHostRequest{connection=netMsg.conn,request=r});status="Queued request from "+r.requester+" ("+requestQueue.Count+" waiting)";}
        }
        private bool ApplyApprovedRunAction(int action,float value){return ApplyRunAction(action,value);}
        private void AddRequestHistory(string text)
        {
            // Entries are stamped with local time and the newest comes first. The 21st entry
            // pushes out the oldest.
            requestHistory.Insert(0,DateTime.Now.ToString("HH:mm:ss")+"  "+text);
            if(requestHistory.Count>20)requestHistory.RemoveAt(requestHistory.Count-1);
        }
        /// <summary>
        /// Queue items missing a connection or request are discarded until a complete one is found
        /// or the queue is empty.
        /// </summary>
        private void LoadNextRequest()
        {
            pendingConnection=null;pendingRequest=null;
            while(requestQueue.Count>0&&pendingRequest==null)
            {
                var item=requestQueue.Dequeue();
                if(item!=null&&item.connection!=null&&item.request!=null)
                {
                    pendingConnection=item.connection;pendingRequest=item.request;
                }
            }
        }
        /// <summary>
        /// Answers the requester, records the result in the history, advances the queue, and shows
        /// either the next request or this result in status.
        /// </summary>
        private void ResolvePending(bool approve)
        {
            if(pendingRequest==null)return;
            string requester=pendingRequest.requester;
            string actionName=ActionName(pendingRequest.action,pendingRequest.value);
            bool applied=false;
            if(approve)
            {
                applied=pendingRequest.action==4?ApplyRequestedLoadout(pendingConnection):pendingRequest.action==5?ApplyRequestedSummons(pendingConnection):ApplyApprovedRunAction(pendingRequest.action,pendingRequest.value);
            }
            string result=approve&&applied?"Host approved: "+actionName:approve?"Request could not be applied":"Host rejected: "+actionName;
            if(pendingConnection!=null)pendingConnection.Send(28551,new RunControlResponse{approved=approve&&applied,message=result});
            AddRequestHistory(requester+" - "+result);
            LoadNextRequest();
            status=pendingRequest!=null?pendingRequest.requester+" requested "+ActionName(pendingRequest.action,pendingRequest.value):result;
        }
        private void ResolveAllRequests(bool approve)
        {
            int count=0;
            // Each ResolvePending call advances the queue, so the count covers the pending request
            // plus every complete queued one.
            while(pendingRequest!=null){ResolvePending(approve);count++;}
            status=(approve?"Approved ":"Rejected ")+count+" request(s)";
        }
        private void ClearRequestHistory(){requestHistory.Clear();status="Request history cleared";}
        private void OnClientResponse(NetworkMessage netMsg)
        {
            RunControlResponse response=netMsg.ReadMessage<RunControlResponse>();
            status=response.message;
        }
        /// <summary>
        /// Returns null when there is no local user or no cached body.
        /// </summary>
        private CharacterBody GetBody(){var user=LocalUserManager.GetFirstLocalUser();return user!=null?user.cachedBody:null;}
        private string CurrentCharacterKey()
        {
            var body=GetBody();
            // Checkpoint and loadout keys share this token. "NO_CHARACTER" is the key when no body
            // exists.
            return body!=null?body.baseNameToken:"NO_CHARACTER";
        }
        private string CurrentCharacterName()
        {
            var body=GetBody();
            if(body==null)return "No active character";
            string name=body.GetDisplayName();
            return !string.IsNullOrEmpty(name)?name:body.gameObject.name;
        }
        /// <summary>
        /// Runs only when the character changes. A loadout already cached for a key is not read
        /// again from the config.
        /// </summary>
        private void EnsureCharacterLoadout()
        {
            string key=CurrentCharacterKey();
            if(key=="NO_CHARACTER"||key==loadedLoadoutCharacter)return;
            loadedLoadoutCharacter=key;
            if(!opLoadouts.ContainsKey(key))LoadCharacterLoadout(key);
        }
        string LoadoutConfigKey(string key)
        {
            return "Loadout_"+key.Replace(".","_").Replace(" ","_");
        }
        void LoadCharacterLoadout(string key)
        {
            // Entries look like "Syringe:10" and bad ones are skipped. Only an empty entry gives the default OP loadout.
            var list=new List<LoadoutEntry>();
            string raw=Config.Bind("Loadouts",LoadoutConfigKey(key),"").Value;
            foreach(var line in raw.Split(new[]{','},StringSplitOptions.RemoveEmptyEntries))
            {
                var bits=line.Trim().Split(':');int count;
                if(bits.Length!=2||!int.TryParse(bits[1],out count)||count<=0)continue;
                var p=PickupCatalog.allPickups.FirstOrDefault(x=>x!=null&&x.internalName==bits[0]);
                if(IsSpawnablePickup(p))list.Add(new LoadoutEntry{pickup=p.pickupIndex,count=count});
            }
            // Default items are found by substring search in AddDefaultItem, and names that match
            // nothing are skipped. A non-blank entry whose parts are all invalid gives an empty
            // list.
            if(string.IsNullOrWhiteSpace(raw)){AddDefaultItem(list,10,"Syringe","Soldier");AddDefaultItem(list,5,"Hoof","Goat");AddDefaultItem(list,5,"Crowbar","Crow");AddDefaultItem(list,3,"Behemoth","Brilliant");}
            opLoadouts[key]=list;
        }
        /// <summary>
        /// Tries each name in turn and takes the first item pickup, in catalog order, whose
        /// internal or display name contains it, ignoring case. A match already in the list has its
        /// count raised, so 10 plus 5 gives 15.
        /// </summary>
        void AddDefaultItem(List<LoadoutEntry> list,int count,params string[] names)
        {
            PickupDef def=null;
            foreach(string name in names)
            {
                string n=name.ToLowerInvariant();
                def=PickupCatalog.allPickups.FirstOrDefault(x=>
                    x!=null&&x.itemIndex!=ItemIndex.None&&
                    ((x.internalName??"").ToLowerInvariant().Contains(n)||
                     PickupName(x).ToLowerInvariant().Contains(n)));
                if(def!=null)break;
            }
            if(def==null)return;
            var existing=list.Find(e=>e.pickup==def.pickupIndex);
            if(existing!=null)existing.count+=count;
            else list.Add(new LoadoutEntry{pickup=def.pickupIndex,count=count});
        }
        CharacterMaster RequesterMaster(NetworkConnection conn)
        {
            // No connection means the host's own player.
            if(conn==null){var b=GetBody();return b!=null?b.master:null;}
            var p=PlayerCharacterMasterController.instances.FirstOrDefault(x=>x!=null&&x.networkUser!=null&&x.networkUser.connectionToClient==conn);
            return p!=null?p.master:null;
        }
        /// <summary>
        /// The loadout is keyed by the requester's own body token. Items are added on top of the
        /// current counts and equipment entries replace the current equipment. Returns true only if
        /// at least one entry was applied.
        /// </summary>
        bool ApplyRequestedLoadout(NetworkConnection conn)
        {
            var m=RequesterMaster(conn);var b=m!=null?m.GetBody():null;
            if(b==null||b.inventory==null)return false;
            if(!opLoadouts.ContainsKey(b.baseNameToken))LoadCharacterLoadout(b.baseNameToken);
            int given=0;
            foreach(var e in opLoadouts[b.baseNameToken])
            {
                var def=PickupCatalog.GetPickupDef(e.pickup);
                if(def==null)continue;
                if(def.itemIndex!=ItemIndex.None)b.inventory.GiveItemPermanent(def.itemIndex,e.count);else b.inventory.SetEquipmentIndex(def.equipmentIndex);
                given++;
            }
            return given>0;
        }
        /// <summary>
        /// Every living minion owned by the requester gets 10 of each boost item found by
        /// substring. Repeated approvals stack. Success requires at least one minion.
        /// </summary>
        bool ApplyRequestedSummons(NetworkConnection conn)
        {
            var owner=RequesterMaster(conn);if(owner==null)return false;
            var boosts=new List<LoadoutEntry>();AddDefaultItem(boosts,10,"BoostHp");AddDefaultItem(boosts,10,"BoostDamage");
            int empowered=0;
            foreach(var m in CharacterMaster.readOnlyInstancesList)
            {
                var b=m!=null&&m.minionOwnership!=null&&m.minionOwnership.ownerMaster==owner?m.GetBody():null;
                if(b==null||b.healthComponent==null||!b.healthComponent.alive||m.inventory==null)continue;
                foreach(var e in boosts)m.inventory.GiveItemPermanent(PickupCatalog.GetPickupDef(e.pickup).itemIndex,e.count);
                empowered++;
            }
            return empowered>0;
        }
        /// <summary>
        /// Serialize and Deserialize must use the same field order, and both sides must share it,
        /// which the version string checks.
        /// </summary>
        class RunControlRequest:MessageBase
        {
            public int action;public float value;public string requester,version;
            public override void Serialize(NetworkWriter w){w.Write(action);w.Write(value);w.Write(requester);w.Write(version);}
            public override void Deserialize(NetworkReader r){action=r.ReadInt32();value=r.ReadSingle();requester=r.ReadString();version=r.ReadString();}
        }
        class RunControlResponse:MessageBase
        {
            public bool approved;public string message;
            public override void Serialize(NetworkWriter w){w.Write(approved);w.Write(message);}
            public override void Deserialize(NetworkReader r){approved=r.ReadBoolean();message=r.ReadString();}
        }
        class PendingHostRequest{public NetworkConnection connection;public RunControlRequest request;}
        class LoadoutEntry{public PickupIndex pickup;public int count;}
    }
}
