/*
 * Adds host-side practice and loot tools to the plugin: freezing monster-team bodies and switching
 * off their AI, healing, killing or despawning enemies, removing hostile projectiles, pulling or
 * deleting loose pickups and money packs, opening eligible purchasables in a loot run, spawning
 * enemy masters in a ring, and giving, removing or undoing item grants. Most actions first check
 * NetworkServer.active and report their outcome through status. Practice mode keeps cached lists
 * of monster bodies and AI components. UpdatePracticeState rebuilds these lists every two seconds
 * of real time or when an entry has been destroyed, and reapplies the state at most every tenth of
 * a second while a toggle is on. The loot run is a coroutine that zeroes each purchase's cost,
 * triggers the interaction and restores the cost, then repeatedly calls the same gathering routine
 * that GatherStageDrops uses.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace WelmeDor
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The three practice toggles; ApplyPracticeState treats full pause as freeze and AI
        /// disable together.
        /// </summary>
        private bool practiceFreeze;
        private bool practiceDisableAI;
        private bool practiceFullPause;
        /// <summary>
        /// Unscaled time until which a second BeginLootRun call counts as confirmation; 0 means no
        /// confirmation is pending.
        /// </summary>
        private float lootRunConfirmUntil;
        /// <summary>
        /// Set for the lifetime of LootRunRoutine, so BeginLootRun refuses to start a second run
        /// while one is going.
        /// </summary>
        private bool lootRunActive;
        private Coroutine lootRunCoroutine;

        /// <summary>
        /// Index into enemyMasterPrefabs; it is clamped before use because the list can be rebuilt
        /// with a different length.
        /// </summary>
        private int selectedEnemyMaster;
        /// <summary>
        /// Monster bodies and their AI components captured by RefreshPracticeCache; they can hold
        /// destroyed entries until the next rebuild.
        /// </summary>
        private readonly List<CharacterBody> practiceBodies = new List<CharacterBody>();
        private readonly List<RoR2.CharacterAI.BaseAI> practiceAIs = new List<RoR2.CharacterAI.BaseAI>();
        /// <summary>
        /// Unscaled-time deadlines: the cache is rebuilt at most every 2 seconds unless an entry
        /// was destroyed, and state is reapplied at most every 0.1 seconds.
        /// </summary>
        private float nextPracticeCache;
        private float nextPracticeUpdate;
        /// <summary>
        /// Toggle values that were last applied, compared with the live toggles to detect a change
        /// that needs a forced apply.
        /// </summary>
        private bool lastPracticeFreeze;
        private bool lastPracticeDisableAI;
        private bool lastPracticeFullPause;
        /// <summary>
        /// Category filters checked by IsSafeLootRunInteraction; all of them start enabled.
        /// </summary>
        private bool lootContainers = true;
        private bool lootShops = true;
        private bool lootDrones = true;
        private bool lootEquipmentBarrels = true;
        /// <summary>
        /// Comma-separated names that exclude a purchasable from the loot run, read through
        /// LootRunNameExcluded.
        /// </summary>
        private ConfigEntry<string> lootRunExcludedNames;
        /// <summary>
        /// Index into PlayerCharacterMasterController.instances; an out-of-range value selects
        /// nobody.
        /// </summary>
        private int selectedRecoveryPlayer;
        /// <summary>
        /// Pickup and stack count used by GiveSelectedPickup and RemoveSelectedPickup.
        /// </summary>
        private PickupIndex selectedPickup = PickupIndex.none;
        private int spawnQuantity = 1;
        /// <summary>
        /// Record of the last item grant for UndoLastGive; equipment grants do not set it.
        /// </summary>
        private PickupIndex lastGivenPickup = PickupIndex.none;
        private int lastGivenCount;
        /// <summary>
        /// Enemy master prefabs collected by RefreshEnemyMasterPrefabs and sorted by display name.
        /// </summary>
        private readonly List<GameObject> enemyMasterPrefabs = new List<GameObject>();
        /// <summary>
        /// Enemies per spawn, clamped to 1–25 at use; enemySpawnDistance is the radius of the spawn
        /// ring.
        /// </summary>
        private int enemyQuantity = 1;
        private float enemySpawnDistance = 10f;
        /// <summary>
        /// Masters created by SpawnSelectedEnemy, so the tracked heal and despawn act only on these
        /// and not on stage monsters.
        /// </summary>
        private readonly List<CharacterMaster> lorbetixSpawnedMasters = new List<CharacterMaster>();

        /// <summary>
        /// A body qualifies only if it has a living health component and a team component set to
        /// TeamIndex.Monster; a null or dead body gives false.
        /// </summary>
        private bool IsMonsterBody(CharacterBody body)
        {
            return body != null && body.healthComponent != null && body.healthComponent.alive &&
                body.teamComponent != null && body.teamComponent.teamIndex == TeamIndex.Monster;
        }

        /// <summary>
        /// Rebuilds both caches from the global instance lists. AIs are taken only from masters
        /// whose current body passes IsMonsterBody, so a master with no body, or with a dead one,
        /// adds nothing.
        /// </summary>
        private void RefreshPracticeCache()
        {
            practiceBodies.Clear();
            practiceAIs.Clear();
            // Bodies come from the global body list, separately from masters, so a monster body
            // whose master has no AI is still frozen.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (IsMonsterBody(body))
                {
                    practiceBodies.Add(body);
                }
            }
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
            {
                if (master == null)
                {
                    continue;
                }
                CharacterBody body = master.GetBody();
                if (!IsMonsterBody(body))
                {
                    continue;
                }
                // A master can carry several BaseAI components; the Contains check keeps each one
                // from being listed twice.
                foreach (RoR2.CharacterAI.BaseAI ai in master.GetComponents<RoR2.CharacterAI.BaseAI>())
                {
                    if (ai != null && !practiceAIs.Contains(ai))
                    {
                        practiceAIs.Add(ai);
                    }
                }
            }
            // The next rebuild is scheduled two seconds of real time ahead, so a changed timeScale
            // does not delay it.
            nextPracticeCache = Time.unscaledTime + 2f;
        }

        /// <summary>
        /// Pushes the current toggles onto every cached body and AI. With force false a flag is
        /// written only when it differs, which keeps the 0.1 s reapply cheap. Force true writes
        /// every value and is used when a toggle changes or enemies resume. The counters include
        /// entries whose value was already correct.
        /// </summary>
        private void ApplyPracticeState(bool force = false)
        {
            // Full pause is the union of the other two toggles, e.g. full pause alone gives freeze
            // true and disableAi true.
            bool freeze = practiceFreeze || practiceFullPause;
            bool disableAi = practiceDisableAI || practiceFullPause;
            int frozen = 0;
            int inputsStopped = 0;
            int aiControllers = 0;
            foreach (CharacterBody body in practiceBodies)
            {
                if (body == null)
                {
                    continue;
                }
                HealthComponent health = body.healthComponent;
                if (health != null)
                {
                    // Example: on a periodic apply with freeze true, a body that is already frozen
                    // is not written again but is still counted.
                    if (force || health.isInFrozenState != freeze)
                    {
                        health.isInFrozenState = freeze;
                    }

                    frozen++;
                }

                // Also true when only the AI is disabled, because a disabled AI leaves its last
                // inputs set.
                if (freeze || disableAi)
                {
                    // Inputs are cleared on every apply whatever force is, and the periodic calls
                    // from UpdatePracticeState repeat this while a toggle is on.
                    InputBankTest input = body.inputBank;
                    if (input != null)
                    {
                        input.moveVector = Vector3.zero;
                        input.skill1.down = false;
                        input.skill2.down = false;
                        input.skill3.down = false;
                        input.skill4.down = false;
                        input.sprint.down = false;
                        inputsStopped++;
                    }
                }
            }
            foreach (RoR2.CharacterAI.BaseAI ai in practiceAIs)
            {
                if (ai == null)
                {
                    continue;
                }
                // The enabled flag is the inverse of disableAi, so a forced apply with all toggles
                // off turns every cached AI back on.
                bool wanted = !disableAi;
                if (force || ai.enabled != wanted)
                {
                    ai.enabled = wanted;
                }
                aiControllers++;
            }
            status = "Practice: " + inputsStopped + " movement inputs stopped, " +
                frozen + " frozen, " + aiControllers + " AI controllers";
        }

        /// <summary>
        /// Per-call driver that runs only on the server. It returns early when everything is off
        /// and unchanged, so idle practice touches no caches. A toggle change forces one full apply
        /// and records the new toggles. While any toggle is on, a non-forced apply follows at most
        /// every 0.1 s of unscaled time.
        /// </summary>
        private void UpdatePracticeState()
        {
            if (!NetworkServer.active)
            {
                return;
            }
            bool enabled = practiceFreeze || practiceDisableAI || practiceFullPause;
            bool changed = practiceFreeze != lastPracticeFreeze ||
                practiceDisableAI != lastPracticeDisableAI ||
                practiceFullPause != lastPracticeFullPause;
            if (!enabled && !changed)
            {
                return;
            }
            // Because || short-circuits, RemoveAll runs only when the time check fails. A non-zero
            // removal count means a cached entry was destroyed, so the whole cache is rebuilt to
            // pick up newcomers.
            if (Time.unscaledTime >= nextPracticeCache ||
                practiceBodies.RemoveAll(x => x == null) > 0 || practiceAIs.RemoveAll(x => x == null) > 0)
            {
                RefreshPracticeCache();
            }
            // Switching every toggle off still reaches this block once (changed true, enabled
            // false), which writes freeze false and re-enables the AIs.
            if (changed)
            {
                ApplyPracticeState(true);
                lastPracticeFreeze = practiceFreeze;
                lastPracticeDisableAI = practiceDisableAI;
                lastPracticeFullPause = practiceFullPause;
            }
            if (enabled && Time.unscaledTime >= nextPracticeUpdate)
            {
                nextPracticeUpdate = Time.unscaledTime + 0.10f;
                ApplyPracticeState();
            }
        }

        /// <summary>
        /// Clears all toggles and force-applies them on a freshly built cache, then syncs the last*
        /// fields so UpdatePracticeState sees no further change.
        /// </summary>
        private void ResumeEnemies()
        {
            if (!NetworkServer.active)
            {
                status = "Host or single-player required";
                return;
            }
            practiceFreeze = false;
            practiceDisableAI = false;
            practiceFullPause = false;
            RefreshPracticeCache();
            ApplyPracticeState(true);
            lastPracticeFreeze = false;
            lastPracticeDisableAI = false;
            lastPracticeFullPause = false;
            status = "Enemies resumed";
        }

        /// <summary>
        /// Scans every CharacterBody in the scene rather than the practice cache, and sets health
        /// and shield to their full values through the Network-prefixed properties.
        /// </summary>
        private void HealAllEnemies()
        {
            if (!NetworkServer.active)
            {
                status = "Host required";
                return;
            }
            int healed = 0;
            foreach (CharacterBody body in FindObjectsOfType<CharacterBody>())
            {
                if (!IsMonsterBody(body) || body.healthComponent == null)
                {
                    continue;
                }
                body.healthComponent.Networkhealth = body.healthComponent.fullHealth;
                body.healthComponent.Networkshield = body.healthComponent.fullShield;
                healed++;
            }
            status = "Restored " + healed + " enemies";
        }

        /// <summary>
        /// Kills each living monster-team body through Suicide with no attacker; the count is of
        /// calls made.
        /// </summary>
        private void ClearAllEnemies()
        {
            if (!NetworkServer.active)
            {
                status = "Host required";
                return;
            }
            int cleared = 0;
            foreach (CharacterBody body in FindObjectsOfType<CharacterBody>())
            {
                if (!IsMonsterBody(body) || body.healthComponent == null)
                {
                    continue;
                }
                body.healthComponent.Suicide(null, null, DamageType.Generic);
                cleared++;
            }
            status = "Cleared " + cleared + " enemies";
        }

        /// <summary>
        /// Destroys projectiles whose team filter is Monster; projectiles without a TeamFilter are
        /// left alone.
        /// </summary>
        private void ClearHostileProjectiles()
        {
            if (!NetworkServer.active)
            {
                status = "Host required";
                return;
            }
            int cleared = 0;
            foreach (ProjectileController projectile in FindObjectsOfType<ProjectileController>())
            {
                if (projectile != null && projectile.teamFilter != null &&
                    projectile.teamFilter.teamIndex == TeamIndex.Monster)
                {
                    NetworkServer.Destroy(projectile.gameObject);
                    cleared++;
                }
            }
            status = "Cleared " + cleared + " hostile projectiles";
        }

        /// <summary>
        /// Decides whether the gather and cleanup routines may move or delete a pickup. It rejects
        /// invalid indices, internal names containing artifactkey, quest, voidcoin or lunarcoin,
        /// anything with a coin value, and items carrying either of two item tags. Anything left
        /// passes only if it is an item or equipment.
        /// </summary>
        private bool CanCollectPickup(UniquePickup pickup, out PickupDef def)
        {
            def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (def == null || !pickup.pickupIndex.isValid)
            {
                return false;
            }
            // A null internal name becomes empty so lowering it cannot throw; an empty name passes
            // these keyword checks.
            string internalName = (def.internalName ?? "").ToLowerInvariant();
            if (internalName.Contains("artifactkey") || internalName.Contains("quest") ||
                internalName.Contains("voidcoin") || internalName.Contains("lunarcoin"))
            {
                return false;
            }
            if (def.coinValue > 0)
            {
                return false;
            }
            ItemDef item = def.itemIndex != ItemIndex.None ? ItemCatalog.GetItemDef(def.itemIndex) : null;
            if (item != null && (item.ContainsTag((ItemTag)33) || item.ContainsTag((ItemTag)26)))
            {
                return false;
            }
            // A def that is neither an item nor equipment is refused here.
            return def.itemIndex != ItemIndex.None || def.equipmentIndex != EquipmentIndex.None;
        }

        /// <summary>
        /// Moves three kinds of loose loot to just above the body's feet and returns how many
        /// objects were moved: droplets in flight, GenericPickupControllers and money-pack objects.
        /// Pickups refused by CanCollectPickup stay where they are and count as skipped. Money
        /// packs are not checked this way. Each call overwrites status.
        /// </summary>
        private int GatherStageDropsToBody(CharacterBody body)
        {
            if (body == null)
            {
                return 0;
            }
            // Target point is 0.35 units above the feet; the random spheres of radius 0.35 and
            // 0.55 scatter the objects so they do not all land on one spot.
            Vector3 p = body.footPosition + Vector3.up * 0.35f;
            int droplets = 0, ground = 0, money = 0, skipped = 0;
            foreach (PickupDropletController drop in FindObjectsOfType<PickupDropletController>())
            {
                if (drop == null || drop.gameObject == null)
                {
                    continue;
                }
                PickupDef def;
                if (!CanCollectPickup(drop.pickupState, out def))
                {
                    skipped++;
                    continue;
                }
                drop.transform.position = p + UnityEngine.Random.insideUnitSphere * 0.35f;
                drop.ForcePickupInitialization();
                droplets++;
            }
            // ToArray copies the tracker list first, so pickups that leave the list during the
            // loop do not disturb the enumeration.
            foreach (GenericPickupController pickup in InstanceTracker.GetInstancesList<GenericPickupController>().ToArray())
            {
                if (pickup == null || pickup.gameObject == null)
                {
                    continue;
                }
                PickupDef def;
                if (!CanCollectPickup(pickup.pickup, out def))
                {
                    skipped++;
                    continue;
                }
                pickup.transform.position = p + UnityEngine.Random.insideUnitSphere * 0.55f;
                pickup.StartWaitTime();
                ground++;
            }
            // Money packs: several components can share one GameObject; only move each object once.
            HashSet<GameObject> moved = new HashSet<GameObject>();
            // Type names are matched by lower-cased substring, so any component class whose name
            // contains moneypack, goldpack or treasurepack qualifies, whatever assembly defines
            // it.
            foreach (Component c in FindObjectsOfType<Component>())
            {
                if (c == null || c.gameObject == null || moved.Contains(c.gameObject))
                {
                    continue;
                }
                string t = c.GetType().Name.ToLowerInvariant();
                if (!t.Contains("moneypack") && !t.Contains("goldpack") && !t.Contains("treasurepack"))
                {
                    continue;
                }
                moved.Add(c.gameObject);
                c.transform.position = p + UnityEngine.Random.insideUnitSphere * 0.55f;
                money++;
            }
            status = "Gathered " + droplets + " droplet(s), " + ground + " ground pickup(s), and " + money +
                " money pack(s); skipped " + skipped;
            // The sum feeds the gathered total in LootRunRoutine.
            return droplets + ground + money;
        }

        /// <summary>
        /// Menu entry point: it gathers to GetBody() and discards the returned count, leaving the
        /// status written by GatherStageDropsToBody.
        /// </summary>
        private void GatherStageDrops()
        {
            if (!NetworkServer.active)
            {
                status = "Host or single-player required";
                return;
            }
            CharacterBody body = GetBody();
            if (body == null)
            {
                status = "Start a run first";
                return;
            }
            GatherStageDropsToBody(body);
        }

        /// <summary>
        /// Uses the same selection as GatherStageDropsToBody but destroys objects on the network
        /// instead of moving them. It also destroys every projectile whose owner is null, whatever
        /// its team. Pickups refused by CanCollectPickup survive and are reported as protected.
        /// </summary>
        private void EmergencyCleanup()
        {
            if (!NetworkServer.active)
            {
                status = "Host required";
                return;
            }
            int droplets = 0, ground = 0, money = 0, projectiles = 0, skipped = 0;
            foreach (PickupDropletController drop in FindObjectsOfType<PickupDropletController>())
            {
                if (drop == null || drop.gameObject == null)
                {
                    continue;
                }
                PickupDef def;
                if (!CanCollectPickup(drop.pickupState, out def))
                {
                    skipped++;
                    continue;
                }
                NetworkServer.Destroy(drop.gameObject);
                droplets++;
            }
            foreach (GenericPickupController pickup in InstanceTracker.GetInstancesList<GenericPickupController>().ToArray())
            {
                if (pickup == null || pickup.gameObject == null)
                {
                    continue;
                }
                PickupDef def;
                if (!CanCollectPickup(pickup.pickup, out def))
                {
                    skipped++;
                    continue;
                }
                NetworkServer.Destroy(pickup.gameObject);
                ground++;
            }
            // The set keeps a GameObject from being destroyed and counted twice when several
            // matching components sit on it.
            HashSet<GameObject> moneyPacks = new HashSet<GameObject>();
            foreach (Component c in FindObjectsOfType<Component>())
            {
                if (c == null || c.gameObject == null || moneyPacks.Contains(c.gameObject))
                {
                    continue;
                }
                string t = c.GetType().Name.ToLowerInvariant();
                if (!t.Contains("moneypack") && !t.Contains("goldpack") && !t.Contains("treasurepack"))
                {
                    continue;
                }
                moneyPacks.Add(c.gameObject);
                NetworkServer.Destroy(c.gameObject);
                money++;
            }
            foreach (ProjectileController proj in FindObjectsOfType<ProjectileController>())
            {
                if (proj != null && proj.gameObject != null && proj.owner == null)
                {
                    NetworkServer.Destroy(proj.gameObject);
                    projectiles++;
                }
            }
            status = "Emergency Cleanup deleted " + droplets + " droplet(s), " + ground +
                " ground pickup(s), " + money + " money pack(s), and " + projectiles +
                " ownerless projectile(s); skipped " + skipped + " protected pickup(s)";
        }

        /// <summary>
        /// Filters purchasables for the loot run. It needs an available, unlocked interaction, then
        /// rejects it by cost type, by the user exclusion list, by a fixed keyword list and by the
        /// shrine flags. What remains goes into the first matching category in the order drone,
        /// shop, equipment barrel, container, and that category's loot toggle decides.
        /// </summary>
        private bool IsSafeLootRunInteraction(PurchaseInteraction p)
        {
            if (p == null || !p.available || p.lockGameObject != null)
            {
                return false;
            }
            // Only money or free costs pass; any other cost type is refused.
            if (p.costType != CostTypeIndex.Money && p.costType != CostTypeIndex.None)
            {
                return false;
            }
            // Object name and both tokens are joined and lower-cased, so a keyword in any of them
            // matches; e.g. a name containing "Chest" with a token containing "LUNAR" is rejected
            // by the lunar keyword.
            string all = (p.gameObject.name + " " + p.displayNameToken + " " + p.contextToken).ToLowerInvariant();
            if (LootRunNameExcluded(all))
            {
                return false;
            }
            if (all.Contains("teleporter") || all.Contains("portal") || all.Contains("exit") ||
                all.Contains("artifact") || all.Contains("quest") || all.Contains("obelisk") ||
                all.Contains("frog") || all.Contains("newt") || all.Contains("altar") ||
                all.Contains("shrine") || all.Contains("printer") || all.Contains("duplicator") ||
                all.Contains("scrapper") || all.Contains("cauldron") || all.Contains("cleanse") ||
                all.Contains("void") || all.Contains("lunar"))
            {
                return false;
            }
            if (p.isShrine || p.isGoldShrine)
            {
                return false;
            }
            bool isDrone = p.isDrone ||
                p.GetComponent<RoR2.SummonMasterBehavior>() != null ||
                all.Contains("drone") || all.Contains("turret");
            bool isShop = p.GetComponent<RoR2.ShopTerminalBehavior>() != null ||
                all.Contains("shop") || all.Contains("terminal") || all.Contains("multishop");
            bool isEquipmentBarrel = all.Contains("equipment") && (all.Contains("barrel") || all.Contains("chest") || all.Contains("terminal"));
            bool isContainer = p.GetComponent<RoR2.ChestBehavior>() != null ||
                all.Contains("chest") || all.Contains("barrel") || all.Contains("cache") ||
                all.Contains("lockbox") || all.Contains("pod") || all.Contains("cradle");
            // Order matters: a text containing both "equipment" and "terminal" also sets isShop,
            // so lootShops decides for it rather than lootEquipmentBarrels.
            if (isDrone)
            {
                return lootDrones;
            }
            if (isShop)
            {
                return lootShops;
            }
            if (isEquipmentBarrel)
            {
                return lootEquipmentBarrels;
            }
            // An object that matches no category is refused even with every toggle on.
            return isContainer && lootContainers;
        }

        private bool LootRunNameExcluded(string text)
        {
            // Entries are comma-separated, trimmed and lower-cased. Blank entries are ignored.
            foreach (string entry in lootRunExcludedNames.Value.Split(','))
            {
                string name = entry.Trim().ToLowerInvariant();
                // Matching is by substring, so an entry "bar" excludes any text containing
                // "barrel".
                if (name.Length > 0 && text.Contains(name))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when the stored index is negative or not below the current player count,
        /// e.g. index 2 with two players.
        /// </summary>
        private PlayerCharacterMasterController SelectedRecoveryPlayer()
        {
            IReadOnlyList<PlayerCharacterMasterController> players = PlayerCharacterMasterController.instances;
            return selectedRecoveryPlayer >= 0 && selectedRecoveryPlayer < players.Count ? players[selectedRecoveryPlayer] : null;
        }

        /// <summary>
        /// Null when no player is selected or the player has no master; otherwise whatever that
        /// master's GetBody returns.
        /// </summary>
        private CharacterBody SelectedLootRunBody()
        {
            PlayerCharacterMasterController selected = SelectedRecoveryPlayer();
            if (selected != null && selected.master != null)
            {
                return selected.master.GetBody();
            }
            return null;
        }

        /// <summary>
        /// Two-step start: the first valid call arms a five-second window and returns, and a second
        /// call inside that window clears it and starts LootRunRoutine. Every guard runs before the
        /// confirmation check, so a refused call never arms the window.
        /// </summary>
        private void BeginLootRun()
        {
            if (!NetworkServer.active)
            {
                status = "Host or single-player required";
                return;
            }
            if (lootRunActive)
            {
                status = "Loot Run is already active";
                return;
            }
            // Falls back to GetBody() when no player is selected or the selected player has no
            // body.
            CharacterBody target = SelectedLootRunBody() ?? GetBody();
            if (target == null || target.GetComponent<Interactor>() == null)
            {
                status = "Selected player is not alive or has no interactor";
                return;
            }
            // Example: a first press at t=100 sets the deadline to 105; a press at 103 starts the
            // run, while a press at 106 re-arms it until 111.
            if (Time.unscaledTime > lootRunConfirmUntil)
            {
                lootRunConfirmUntil = Time.unscaledTime + 5f;
                status = "Press Loot Run again within 5 seconds to confirm";
                return;
            }
            lootRunConfirmUntil = 0f;
            lootRunCoroutine = StartCoroutine(LootRunRoutine(target));
        }

        /// <summary>Opens safe chests/barrels/shops/drones/terminals for the selected player, then gathers dropped items.</summary>
        private System.Collections.IEnumerator LootRunRoutine(CharacterBody target)
        {
            lootRunActive = true;
            int opened = 0, drones = 0, shopsOpened = 0, skipped = 0, failed = 0, gathered = 0;
            Interactor activator = target != null ? target.GetComponent<Interactor>() : null;
            // Eligibility is decided once, up front: interactables that appear later are not
            // included, and ones that change before their turn are checked again through available
            // and GetInteractability.
            PurchaseInteraction[] targets = InstanceTracker.GetInstancesList<PurchaseInteraction>()
                .Where(IsSafeLootRunInteraction).ToArray();
            foreach (PurchaseInteraction purchase in targets)
            {
                // A destroyed target or a missing activator ends the whole opening pass, not just
                // this entry, and the routine moves on to gathering.
                if (purchase == null || activator == null)
                {
                    break;
                }
                if (!purchase.available)
                {
                    skipped++;
                    continue;
                }
                // The cost is cleared through the networked setters and restored in finally, so it
                // reverts on a skip, an exception or the continue inside try.
                int originalCost = purchase.cost;
                CostTypeIndex originalType = purchase.costType;
                try
                {
                    purchase.NetworkcostType = CostTypeIndex.None;
                    purchase.Networkcost = 0;
                    // Checked after the cost is cleared, so the result reflects the zero-cost
                    // state.
                    if (purchase.GetInteractability(activator) != Interactability.Available)
                    {
                        skipped++;
                        continue;
                    }
                    // This classification uses only components and the drone flag, unlike the
                    // keyword filter, so a drone matched only by its name is counted as opened.
                    bool isDrone = purchase.isDrone || purchase.GetComponent<RoR2.SummonMasterBehavior>() != null;
                    bool isShop = purchase.GetComponent<RoR2.ShopTerminalBehavior>() != null;
                    purchase.OnInteractionBegin(activator);
                    if (isDrone)
                    {
                        drones++;
                    }
                    else if (isShop)
                    {
                        shopsOpened++;
                    }
                    else
                    {
                        opened++;
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    Logger.LogWarning("Lorbetix Loot Run skipped " + purchase.gameObject.name + ": " + ex.Message);
                }
                finally
                {
                    // Unity null check: if the interaction destroyed its object, the restore is
                    // skipped.
                    if (purchase != null)
                    {
                        purchase.NetworkcostType = originalType;
                        purchase.Networkcost = originalCost;
                    }
                }
                status = "Loot Run: " + (opened + drones + shopsOpened) + "/" + targets.Length + " interactables processed";
                // One interaction per frame, so the status count advances visibly and the work is
                // spread over several frames.
                yield return null;
            }

            // Delayed chest drops keep appearing briefly; collect them for the selected player after opening.
            float gatherUntil = Time.unscaledTime + 6f;
            // Six real seconds polled every 0.5 s gives at most 12 gather passes; a destroyed
            // target body ends it early.
            while (Time.unscaledTime < gatherUntil && target != null)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                gathered += GatherStageDropsToBody(target);
                status = "Loot Run gathering delayed drops...";
            }
            // Clearing these flags lets BeginLootRun start a new run.
            lootRunActive = false;
            lootRunCoroutine = null;
            status = "Loot Run complete: " + opened + " containers, " + shopsOpened + " shops, " + drones + " drones, " +
                gathered + " gathered, " + skipped + " skipped, " + failed + " failed";
        }

        /// <summary>
        /// Removes spawnQuantity stacks of the selected item from GetBody()'s inventory. Equipment
        /// selections get the same message as no selection. The undo record is left unchanged.
        /// </summary>
        private void RemoveSelectedPickup()
        {
            if (!NetworkServer.active)
            {
                status = "Host required";
                return;
            }
            CharacterBody body = GetBody();
            PickupDef def = PickupCatalog.GetPickupDef(selectedPickup);
            if (body == null || body.inventory == null || def == null || def.itemIndex == ItemIndex.None)
            {
                status = "Select an item";
                return;
            }
            body.inventory.RemoveItemPermanent(def.itemIndex, spawnQuantity);
            status = "Removed item stacks";
        }

        /// <summary>
        /// Reverses only the most recent item grant, and only once: the record is cleared even when
        /// there is no body to remove from, so a second call reports nothing to undo.
        /// </summary>
        private void UndoLastGive()
        {
            if (!NetworkServer.active || lastGivenPickup == PickupIndex.none)
            {
                status = "Nothing to undo";
                return;
            }
            CharacterBody body = GetBody();
            PickupDef def = PickupCatalog.GetPickupDef(lastGivenPickup);
            if (body != null && body.inventory != null && def != null && def.itemIndex != ItemIndex.None)
            {
                body.inventory.RemoveItemPermanent(def.itemIndex, lastGivenCount);
            }
            lastGivenPickup = PickupIndex.none;
            lastGivenCount = 0;
            status = "Undid item grant";
        }

        /// <summary>
        /// Finds master prefabs by reflecting over every static field of MasterCatalog and walking
        /// any value that is enumerable, accepting GameObjects or CharacterMasters. A prefab must
        /// carry a CharacterMaster and is dropped if its lower-cased name contains player,
        /// survivor, engimaster, drone or turret. The list is then sorted by display name and the
        /// selection clamped into range.
        /// </summary>
        private void RefreshEnemyMasterPrefabs()
        {
            enemyMasterPrefabs.Clear();
            HashSet<GameObject> seen = new HashSet<GameObject>();
            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            foreach (System.Reflection.FieldInfo field in typeof(MasterCatalog).GetFields(flags))
            {
                object value = null;
                try
                {
                    // A field that throws when read is ignored and leaves value null, which the
                    // enumerable check then skips.
                    value = field.GetValue(null);
                }
                catch
                {
                }
                System.Collections.IEnumerable items = value as System.Collections.IEnumerable;
                if (items == null)
                {
                    continue;
                }
                foreach (object item in items)
                {
                    GameObject prefab = item as GameObject;
                    CharacterMaster masterItem = item as CharacterMaster;
                    if (prefab == null && masterItem != null)
                    {
                        prefab = masterItem.gameObject;
                    }
                    // seen is filled only for accepted prefabs, so a rejected prefab met again is
                    // tested again and gives the same answer.
                    if (prefab == null || seen.Contains(prefab) || prefab.GetComponent<CharacterMaster>() == null)
                    {
                        continue;
                    }
                    string prefabName = prefab.name.ToLowerInvariant();
                    if (!prefabName.Contains("player") && !prefabName.Contains("survivor") &&
                        !prefabName.Contains("engimaster") && !prefabName.Contains("drone") &&
                        !prefabName.Contains("turret"))
                    {
                        seen.Add(prefab);
                        enemyMasterPrefabs.Add(prefab);
                    }
                }
            }
            enemyMasterPrefabs.Sort((a, b) => string.Compare(EnemyDisplayName(a), EnemyDisplayName(b), StringComparison.OrdinalIgnoreCase));
            // With an empty list the upper bound is Max(0, -1) = 0, so the index becomes 0 rather
            // than -1.
            selectedEnemyMaster = Mathf.Clamp(selectedEnemyMaster, 0, Mathf.Max(0, enemyMasterPrefabs.Count - 1));
            status = "Found " + enemyMasterPrefabs.Count + " enemy master prefabs";
        }

        /// <summary>
        /// Prefers the localized body name. When the lookup is blank or returns the token
        /// unchanged, it uses the prefab name with "Master" and "Clone" removed, e.g.
        /// "BeetleMaster" becomes "Beetle".
        /// </summary>
        private string EnemyDisplayName(GameObject prefab)
        {
            if (prefab == null)
            {
                return "Unknown";
            }
            string fallback = prefab.name.Replace("Master", "").Replace("Clone", "").Trim();
            CharacterMaster master = prefab.GetComponent<CharacterMaster>();
            if (master != null && master.bodyPrefab != null)
            {
                CharacterBody body = master.bodyPrefab.GetComponent<CharacterBody>();
                if (body != null)
                {
                    string token = Language.GetString(body.baseNameToken);
                    if (!string.IsNullOrWhiteSpace(token) && token != body.baseNameToken)
                    {
                        return token;
                    }
                    return fallback;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Keyword test on the lower-cased prefab name; a null prefab gives an empty name and
        /// therefore false.
        /// </summary>
        private bool IsBossMaster(GameObject prefab)
        {
            string n = (prefab != null ? prefab.name : "").ToLowerInvariant();
            return n.Contains("boss") || n.Contains("titan") || n.Contains("vagrant") || n.Contains("worm") ||
                n.Contains("queen") || n.Contains("scav") || n.Contains("brother") || n.Contains("voidraid") ||
                n.Contains("grandparent");
        }

        /// <summary>
        /// Spawns copies of the selected prefab spread evenly on a horizontal circle of radius
        /// enemySpawnDistance around the player's feet, loading the prefab list if it is empty.
        /// Each master is set to the Monster team, network-spawned, given a body through Respawn
        /// and recorded for the tracked heal and despawn actions.
        /// </summary>
        private void SpawnSelectedEnemy()
        {
            if (!NetworkServer.active)
            {
                status = "Host or single-player required";
                return;
            }
            CharacterBody player = GetBody();
            if (player == null)
            {
                status = "Start a run first";
                return;
            }
            if (enemyMasterPrefabs.Count == 0)
            {
                RefreshEnemyMasterPrefabs();
            }
            if (enemyMasterPrefabs.Count == 0)
            {
                status = "No enemy master prefabs found";
                return;
            }
            selectedEnemyMaster = Mathf.Clamp(selectedEnemyMaster, 0, enemyMasterPrefabs.Count - 1);
            GameObject prefab = enemyMasterPrefabs[selectedEnemyMaster];
            int spawned = 0;
            for (int i = 0; i < Mathf.Clamp(enemyQuantity, 1, 25); i++)
            {
                // The angle step is 2π divided by the clamped count; e.g. 4 enemies at distance 10
                // land at +x, +z, -x and -z, each 10 units from the feet.
                float angle = i * Mathf.PI * 2f / Mathf.Clamp(enemyQuantity, 1, 25);
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * enemySpawnDistance;
                Vector3 position = player.footPosition + offset;
                GameObject gameObject = Instantiate(prefab, position, Quaternion.identity);
                CharacterMaster master = gameObject.GetComponent<CharacterMaster>();
                if (master == null)
                {
                    Destroy(gameObject);
                    continue;
                }
                // The team is assigned first, then the master is network-spawned and respawned at
                // its ring position; it is tracked only after these calls.
                master.teamIndex = TeamIndex.Monster;
                NetworkServer.Spawn(gameObject);
                master.Respawn(position, Quaternion.identity, false);
                lorbetixSpawnedMasters.Add(master);
                spawned++;
            }
            status = "Spawned " + spawned + " x " + EnemyDisplayName(prefab);
        }

        /// <summary>
        /// Like HealAllEnemies but limited to masters spawned by SpawnSelectedEnemy; destroyed
        /// masters are pruned first, and masters without a body are skipped.
        /// </summary>
        private void HealTrackedEnemies()
        {
            if (!NetworkServer.active)
            {
                status = "Host required";
                return;
            }
            int healed = 0;
            lorbetixSpawnedMasters.RemoveAll(x => x == null);
            foreach (CharacterMaster master in lorbetixSpawnedMasters)
            {
                CharacterBody body = master.GetBody();
                if (body == null || body.healthComponent == null)
                {
                    continue;
                }
                body.healthComponent.Networkhealth = body.healthComponent.fullHealth;
                body.healthComponent.Networkshield = body.healthComponent.fullShield;
                healed++;
            }
            status = "Healed " + healed + " tracked enemies";
        }

        /// <summary>
        /// Destroys each tracked master's body and then the master object, and finally empties the
        /// tracking list.
        /// </summary>
        private void DespawnTrackedEnemies()
        {
            if (!NetworkServer.active)
            {
                status = "Host required";
                return;
            }
            int despawned = 0;
            foreach (CharacterMaster master in lorbetixSpawnedMasters.ToArray())
            {
                if (master == null)
                {
                    continue;
                }
                CharacterBody body = master.GetBody();
                if (body != null)
                {
                    NetworkServer.Destroy(body.gameObject);
                }
                NetworkServer.Destroy(master.gameObject);
                despawned++;
            }
            lorbetixSpawnedMasters.Clear();
            status = "Despawned " + despawned + " tracked enemies";
        }

        /// <summary>
        /// Null-safe: true only for defs that map to an item or an equipment.
        /// </summary>
        private bool IsSpawnablePickup(PickupDef def)
        {
            return def != null && (def.itemIndex != ItemIndex.None || def.equipmentIndex != EquipmentIndex.None);
        }

        private string PickupName(PickupDef def)
        {
            // def is used without a null check, so callers pass one already accepted by
            // IsSpawnablePickup.
            string name = Language.GetString(def.nameToken);
            // As in EnemyDisplayName, an unchanged or blank token falls back to the internal name.
            return string.IsNullOrWhiteSpace(name) || name == def.nameToken ? def.internalName : name;
        }

        /// <summary>
        /// Items are added as spawnQuantity permanent stacks and recorded for UndoLastGive.
        /// Equipment replaces the current slot through SetEquipmentIndex, ignores spawnQuantity and
        /// is not recorded, so undo cannot reverse it.
        /// </summary>
        private void GiveSelectedPickup()
        {
            if (!NetworkServer.active)
            {
                status = "Host or single-player required";
                return;
            }
            CharacterBody body = GetBody();
            PickupDef def = PickupCatalog.GetPickupDef(selectedPickup);
            if (body == null || body.inventory == null || !IsSpawnablePickup(def))
            {
                status = "Select an item or equipment first";
                return;
            }
            if (def.itemIndex != ItemIndex.None)
            {
                body.inventory.GiveItemPermanent(def.itemIndex, spawnQuantity);
                // A new grant overwrites the previous record, so only the latest grant can be
                // undone.
                lastGivenPickup = selectedPickup;
                lastGivenCount = spawnQuantity;
                status = "Gave " + spawnQuantity + " x " + PickupName(def);
                return;
            }
            body.inventory.SetEquipmentIndex(def.equipmentIndex);
            status = "Equipped " + PickupName(def);
        }
    }
}
