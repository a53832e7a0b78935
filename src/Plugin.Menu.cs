using BepInEx;
using RoR2;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace WelmeDor
{
    [BepInPlugin("com.welmedor.lorbetix","Lorbetix",NetworkVersion)]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        bool showMenu=true;Rect menuRect=new Rect(20f,20f,420f,900f);
        void Awake()
        {
            lootRunExcludedNames=Config.Bind("Loot Run","Excluded names","");
            Stage.onStageStartGlobal+=OnLorbetixStageStarted;
        }
        void Update()
        {
            if(Input.GetKeyDown(KeyCode.F7))showMenu=!showMenu;
            InitRequestNetwork();UpdateRunControls();UpdateEnemyLimit();UpdateGuaranteedShrines();UpdatePracticeState();EnsureCharacterLoadout();
            // The stat multipliers act on the local body's base values every frame.
            var b=GetBody();
            if(b!=null){b.jumpPower=b.baseJumpPower*jumpHeightMultiplier;b.moveSpeed=b.baseMoveSpeed*moveMultiplier;b.attackSpeed=b.baseAttackSpeed*attackMultiplier;b.damage=b.baseDamage*damageMultiplier;b.maxJumpCount=b.baseJumpCount+extraJumps;}
        }
        void OnGUI(){if(showMenu)menuRect=GUILayout.Window(28550,menuRect,DrawMenu,"Lorbetix v"+NetworkVersion);}
        float Slider(string label,float value,float min,float max){GUILayout.Label(label);return GUILayout.HorizontalSlider(value,min,max);}
        void DrawMenu(int id)
        {
            GUILayout.Label(status);
            if(!string.IsNullOrEmpty(lastSubsystemError))GUILayout.Label(lastSubsystemError);
            GUILayout.Label(CurrentCharacterName()+"  |  Real time "+FormatClock(realSessionTime));
            if(GUILayout.Button("Save Checkpoint"))CreateCheckpoint();
            if(GUILayout.Button("Load Checkpoint"))LoadCheckpoint();
            if(GUILayout.Button("Delete Checkpoints"))DeleteCheckpoint();
            if(GUILayout.Button("Save and Quit"))SaveAndQuit();
            GUILayout.Label(SavedRunPreview());
            if(GUILayout.Button("Load Saved Run"))LoadSavedRun();
            difficultyRate=Slider("Difficulty rate: "+difficultyRate.ToString("0.00")+"x",difficultyRate,0f,50f);
            if(GUILayout.Button("Apply Difficulty Rate"))RequestOrApply(1,difficultyRate);
            teleporterRate=Slider("Teleporter rate: "+teleporterRate.ToString("0.00")+"x",teleporterRate,.25f,10f);
            if(GUILayout.Button("Apply Teleporter Rate"))RequestOrApply(2,teleporterRate);
            if(GUILayout.Button("Instant Teleporter Charge"))RequestOrApply(3,1f);
            if(GUILayout.Button("Shrine of Chance: "+(guaranteedShrineChance?"GUARANTEED":"NORMAL")))ToggleOrRequestShrineChance();
            if(GUILayout.Button("Spawn Pressure: "+SpawnPressureMultiplier()+"x"))spawnPressureMode=(spawnPressureMode+1)%4;
            jumpHeightMultiplier=Slider("Jump height: "+jumpHeightMultiplier.ToString("0.00")+"x",jumpHeightMultiplier,.1f,10f);
            moveMultiplier=Slider("Move speed: "+moveMultiplier.ToString("0.00")+"x",moveMultiplier,.1f,10f);
            attackMultiplier=Slider("Attack speed: "+attackMultiplier.ToString("0.00")+"x",attackMultiplier,.1f,10f);
            damageMultiplier=Slider("Damage: "+damageMultiplier.ToString("0.00")+"x",damageMultiplier,.1f,10f);
            extraJumps=Mathf.RoundToInt(Slider("Extra jumps: "+extraJumps,extraJumps,0f,10f));
            // A host applies a loadout itself; a client asks the host.
            bool host=NetworkServer.active;
            if(GUILayout.Button("Default OP Loadout")){if(host)status=ApplyRequestedLoadout(null)?"Default OP loadout applied":"No body or loadout to apply";else RequestOrApply(4,1f);}
            if(GUILayout.Button("Empowered Summons")){if(host)status=ApplyRequestedSummons(null)?"Summons empowered":"No living summons to empower";else RequestOrApply(5,1f);}
            if(host)
            {
                autoApproveRequests=GUILayout.Toggle(autoApproveRequests,"Auto-approve requests");
                GUILayout.Label(pendingRequest!=null?"Pending: "+pendingRequest.requester+" - "+ActionName(pendingRequest.action,pendingRequest.value)+" ("+requestQueue.Count+" queued)":"No pending request");
                if(GUILayout.Button("Approve"))ResolvePending(true);
                if(GUILayout.Button("Reject"))ResolvePending(false);
                if(GUILayout.Button("Approve All"))ResolveAllRequests(true);
                if(GUILayout.Button("Reject All"))ResolveAllRequests(false);
                if(GUILayout.Button("Clear History"))ClearRequestHistory();
                foreach(var entry in requestHistory)GUILayout.Label(entry);
            }
            practiceFreeze=GUILayout.Toggle(practiceFreeze,"Freeze Enemies");
            practiceDisableAI=GUILayout.Toggle(practiceDisableAI,"Disable Enemy AI");
            practiceFullPause=GUILayout.Toggle(practiceFullPause,"Full Pause");
            if(GUILayout.Button("Resume Enemies"))ResumeEnemies();
            if(GUILayout.Button("Heal All Enemies"))HealAllEnemies();
            if(GUILayout.Button("Clear All Enemies"))ClearAllEnemies();
            if(GUILayout.Button("Clear Hostile Projectiles"))ClearHostileProjectiles();
            if(GUILayout.Button("Gather Stage Drops"))GatherStageDrops();
            if(GUILayout.Button("Emergency Cleanup"))EmergencyCleanup();
            if(GUILayout.Button("Loot Run"))BeginLootRun();
            var player=SelectedRecoveryPlayer();
            if(GUILayout.Button("Loot Run Player: "+(player!=null&&player.networkUser!=null?player.networkUser.userName:"none")))selectedRecoveryPlayer=(selectedRecoveryPlayer+1)%Mathf.Max(1,PlayerCharacterMasterController.instances.Count);
            lootContainers=GUILayout.Toggle(lootContainers,"Containers");
            lootShops=GUILayout.Toggle(lootShops,"Shops");
            lootDrones=GUILayout.Toggle(lootDrones,"Drones");
            lootEquipmentBarrels=GUILayout.Toggle(lootEquipmentBarrels,"Equipment Barrels");
            if(GUILayout.Button("Previous Item"))SelectPickup(-1);
            if(GUILayout.Button("Next Item"))SelectPickup(1);
            var def=PickupCatalog.GetPickupDef(selectedPickup);
            GUILayout.Label("Item: "+(def!=null?PickupName(def):"none"));
            spawnQuantity=Mathf.RoundToInt(Slider("Quantity: "+spawnQuantity,spawnQuantity,1f,100f));
            if(GUILayout.Button("Give Selected"))GiveSelectedPickup();
            if(GUILayout.Button("Remove Selected"))RemoveSelectedPickup();
            if(GUILayout.Button("Undo Last Give"))UndoLastGive();
            if(GUILayout.Button("Refresh Enemy List"))RefreshEnemyMasterPrefabs();
            if(GUILayout.Button("Previous Enemy"))SelectEnemy(-1);
            if(GUILayout.Button("Next Enemy"))SelectEnemy(1);
            var enemy=enemyMasterPrefabs.Count>0?enemyMasterPrefabs[selectedEnemyMaster]:null;
            GUILayout.Label("Enemy: "+EnemyDisplayName(enemy)+(IsBossMaster(enemy)?" (Boss)":""));
            enemyQuantity=Mathf.RoundToInt(Slider("Enemy count: "+enemyQuantity,enemyQuantity,1f,25f));
            enemySpawnDistance=Slider("Spawn distance: "+enemySpawnDistance.ToString("0.0"),enemySpawnDistance,2f,50f);
            if(GUILayout.Button("Spawn Enemy"))SpawnSelectedEnemy();
            if(GUILayout.Button("Heal Tracked Enemies"))HealTrackedEnemies();
            if(GUILayout.Button("Despawn Tracked Enemies"))DespawnTrackedEnemies();
        }
        void SelectPickup(int step)
        {
            var all=PickupCatalog.allPickups.Where(IsSpawnablePickup).ToList();
            if(all.Count==0)return;
            int i=all.FindIndex(d=>d.pickupIndex==selectedPickup);
            selectedPickup=all[i<0?(step>0?0:all.Count-1):(i+step+all.Count)%all.Count].pickupIndex;
        }
        void SelectEnemy(int step)
        {
            if(enemyMasterPrefabs.Count==0)RefreshEnemyMasterPrefabs();
            if(enemyMasterPrefabs.Count>0)selectedEnemyMaster=(selectedEnemyMaster+step+enemyMasterPrefabs.Count)%enemyMasterPrefabs.Count;
        }
    }
}
