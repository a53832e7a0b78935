// Stand-in for the game (RoR2, RoR2.ConVar, RoR2.CharacterAI, RoR2.Projectile): catalogs with a small content
// set, the character-select lobby, a run and its stages with the objects that the plug-in works on.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum ItemTag { }
    public enum TeamIndex { Neutral, Player, Monster }
    public enum CostTypeIndex { None, Money }
    public enum Interactability { Disabled, ConditionsNotMet, Available }
    public enum DamageType { Generic }

    public struct PickupIndex
    {
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
        public static readonly PickupIndex none = new PickupIndex(-1);
        public bool isValid => value >= 0 && value < PickupCatalog.defs.Count;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override bool Equals(object o) => o is PickupIndex p && p.value == value;
        public override int GetHashCode() => value;
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; }
    }

    public class ItemDef
    {
        public string name, nameToken;
        public ItemIndex itemIndex;
        public ItemTag[] tags;
        public bool ContainsTag(ItemTag tag) => Array.IndexOf(tags, tag) >= 0;
    }

    public class EquipmentDef
    {
        public string name, nameToken;
        public EquipmentIndex equipmentIndex;
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public string internalName, nameToken;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public uint coinValue;
    }

    public class SceneDef { public string cachedName, nameToken; }

    public static class ItemCatalog
    {
        internal static readonly List<ItemDef> defs = new List<ItemDef>();
        public static ItemDef GetItemDef(ItemIndex i) => i >= 0 && (int)i < defs.Count ? defs[(int)i] : null;
    }

    public static class EquipmentCatalog
    {
        internal static readonly List<EquipmentDef> defs = new List<EquipmentDef>();
        public static int equipmentCount => defs.Count;
        public static EquipmentDef GetEquipmentDef(EquipmentIndex i) => i >= 0 && (int)i < defs.Count ? defs[(int)i] : null;
    }

    public static class PickupCatalog
    {
        internal static readonly List<PickupDef> defs = new List<PickupDef>();
        public static IEnumerable<PickupDef> allPickups => defs;
        public static PickupDef GetPickupDef(PickupIndex p) => p.isValid ? defs[p.value] : null;
        internal static PickupIndex Find(string internalName) => defs.First(d => d.internalName == internalName).pickupIndex;
    }

    public static class SceneCatalog
    {
        internal static readonly List<SceneDef> defs = new List<SceneDef>();
        public static SceneDef FindSceneDef(string name) => defs.FirstOrDefault(d => d.cachedName == name);
    }

    public static class MasterCatalog
    {
        internal static readonly List<GameObject> masterPrefabs = new List<GameObject>();
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> english = new Dictionary<string, string>();
        /// <summary>The English text of a known token, else the token.</summary>
        public static string GetString(string token) => token != null && english.TryGetValue(token, out var text) ? text : token;
    }

    public static class InstanceTracker
    {
        public static List<T> GetInstancesList<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>().ToList();
    }

    public class Inventory : MonoBehaviour
    {
        Dictionary<ItemIndex, int> items;
        public EquipmentIndex currentEquipmentIndex = EquipmentIndex.None;
        void Awake() => items = new Dictionary<ItemIndex, int>();
        public int GetItemCount(ItemIndex i) => items.TryGetValue(i, out var n) ? n : 0;
        public void GiveItemPermanent(ItemIndex i, int count) { if (count > 0) items[i] = GetItemCount(i) + count; }
        public void RemoveItemPermanent(ItemIndex i, int count) { if (count > 0) items[i] = Math.Max(0, GetItemCount(i) - count); }
        public void SetEquipmentIndex(EquipmentIndex e) => currentEquipmentIndex = e;
    }

    public class TeamComponent : MonoBehaviour { public TeamIndex teamIndex; }
    public class TeamFilter : MonoBehaviour { public TeamIndex teamIndex; }
    public class Interactor : MonoBehaviour { }
    public class MinionOwnership : MonoBehaviour { public CharacterMaster ownerMaster; }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState { public bool down; }
        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4, sprint;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health, shield, fullHealth, fullShield;
        public bool isInFrozenState;
        public bool alive => health > 0f;
        public float Networkhealth { set => health = value; }
        public float Networkshield { set => shield = value; }
        void Awake() => health = fullHealth;
        public void Suicide(GameObject killerOverride, GameObject inflictorOverride, DamageType damageType)
        {
            health = 0f;
            Destroy(gameObject);
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public string baseNameToken;
        public float baseMoveSpeed = 7f, moveSpeed, baseJumpPower = 15f, jumpPower, baseAttackSpeed = 1f, attackSpeed, baseDamage = 12f, damage;
        public int baseJumpCount = 1, maxJumpCount;
        internal CharacterMaster owner;
        void Awake() { moveSpeed = baseMoveSpeed; jumpPower = baseJumpPower; attackSpeed = baseAttackSpeed; damage = baseDamage; maxJumpCount = baseJumpCount; }
        public CharacterMaster master => owner;
        public Inventory inventory => owner ? owner.inventory : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public Vector3 footPosition => transform.position;
        public string GetDisplayName() => Language.GetString(baseNameToken);
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => FindObjectsOfType<CharacterBody>();
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex;
        public uint money;
        CharacterBody body;
        public Inventory inventory => GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public CharacterBody GetBody() => body ? body : null;
        public static IReadOnlyList<CharacterMaster> readOnlyInstancesList => FindObjectsOfType<CharacterMaster>();
        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            if (body) Destroy(body.gameObject);
            body = Instantiate(bodyPrefab, footPosition, rotation).GetComponent<CharacterBody>();
            body.owner = this;
            body.teamComponent.teamIndex = teamIndex;
            return body;
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public static IReadOnlyList<PlayerCharacterMasterController> instances => FindObjectsOfType<PlayerCharacterMasterController>();
    }

    public class NetworkUser : MonoBehaviour
    {
        public string userName;
        public NetworkConnection connectionToClient;
        public CharacterMaster master;
    }

    public class LocalUser
    {
        public NetworkUser currentNetworkUser;
        public CharacterBody cachedBody => currentNetworkUser.master ? currentNetworkUser.master.GetBody() : null;
    }

    public static class LocalUserManager
    {
        internal static LocalUser first;
        public static LocalUser GetFirstLocalUser() => first;
    }

    public class Run : MonoBehaviour
    {
        static readonly ConVar.StringConVar cvRunSceneOverride = new ConVar.StringConVar();
        public static Run instance => FindObjectsOfType<Run>().FirstOrDefault();
        public int stageClearCount;
        public float difficultyCoefficient = 1f;
        float stopwatch;
        void Update() => stopwatch += Time.deltaTime;
        public float GetRunStopwatch() => stopwatch;
        public void SetRunStopwatch(float seconds) => stopwatch = seconds;
        public void RecalculateDifficultyCoefficent() => difficultyCoefficient = (1f + stopwatch / 60f * 0.1f) * (float)Math.Pow(1.15, stageClearCount);
        /// <summary>The next stage in the catalog's order: one more stage cleared.</summary>
        public void AdvanceStage()
        {
            stageClearCount++;
            var i = SceneCatalog.defs.FindIndex(d => d.cachedName == Stage.instance.sceneDef.cachedName);
            Game.LoadStage(SceneCatalog.defs[(i + 1) % SceneCatalog.defs.Count]);
        }
        internal static SceneDef LaunchScene() => SceneCatalog.FindSceneDef(cvRunSceneOverride.GetString()) ?? SceneCatalog.defs[0];
    }

    public class TeamManager : MonoBehaviour
    {
        readonly uint[] levels = { 1, 1, 1 };
        public static TeamManager instance => FindObjectsOfType<TeamManager>().FirstOrDefault();
        public void SetTeamLevel(TeamIndex team, uint level) => levels[(int)team] = level;
        public uint GetTeamLevel(TeamIndex team) => levels[(int)team];
    }

    public class Stage : MonoBehaviour
    {
        public SceneDef sceneDef;
        public static Stage instance => FindObjectsOfType<Stage>().FirstOrDefault();
        public static event Action<Stage> onStageStartGlobal;
        internal void Begin() => onStageStartGlobal?.Invoke(this);
    }

    public class PreGameController : MonoBehaviour
    {
        bool launching;
        public static PreGameController instance => FindObjectsOfType<PreGameController>().FirstOrDefault();
        /// <summary>The run starts with the next frame, as the scene loads.</summary>
        public void StartLaunch() => launching = true;
        void Update() { if (launching) Game.StartRun(); }
    }

    public class Console
    {
        public static Console instance = new Console();
        public void SubmitCmd(NetworkUser sender, string cmd)
        {
            if (cmd == "disconnect") Game.ToLobby();
            else System.Console.WriteLine("Unknown command: " + cmd);
        }
    }

    public class CombatDirector : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Monster;
        public float monsterCredit, creditMultiplier = 1f, monsterSpawnTimer = 10f;
        public static List<CombatDirector> instancesList => FindObjectsOfType<CombatDirector>().ToList();
        void Update()
        {
            monsterCredit += Time.deltaTime * creditMultiplier;
            monsterSpawnTimer -= Time.deltaTime;
            if (monsterSpawnTimer <= 0f) monsterSpawnTimer = 10f;
        }
    }

    public class HoldoutZoneController : MonoBehaviour
    {
        public delegate void CalcChargeRateDelegate(ref float rate);
        public event CalcChargeRateDelegate calcChargeRate;
        public float baseChargeDuration = 90f, charge;
        public void FullyChargeHoldoutZone() => charge = 1f;
        void Update()
        {
            float rate = 1f / baseChargeDuration;
            calcChargeRate?.Invoke(ref rate);
            charge = Mathf.Clamp(charge + rate * Time.deltaTime, 0f, 1f);
        }
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance => FindObjectsOfType<TeleporterInteraction>().FirstOrDefault();
        public HoldoutZoneController holdoutZoneController => GetComponent<HoldoutZoneController>();
    }

    public class ShrineChanceBehavior : MonoBehaviour { public float failureChance = 0.45f, failureWeight = 10.1f; }
    public class ChestBehavior : MonoBehaviour { public PickupIndex dropPickup; }
    public class ShopTerminalBehavior : MonoBehaviour { public PickupIndex dropPickup; }
    public class SummonMasterBehavior : MonoBehaviour { public GameObject masterPrefab; }
    public class MoneyPack : MonoBehaviour { }

    public class PurchaseInteraction : MonoBehaviour
    {
        public bool available = true, isShrine, isGoldShrine, isDrone;
        public GameObject lockGameObject;
        public CostTypeIndex costType = CostTypeIndex.Money;
        public int cost;
        public string displayNameToken, contextToken;
        public CostTypeIndex NetworkcostType { set => costType = value; }
        public int Networkcost { set => cost = value; }

        public Interactability GetInteractability(Interactor activator)
        {
            if (!available) return Interactability.Disabled;
            var master = activator.GetComponent<CharacterBody>().master;
            return costType == CostTypeIndex.None || costType == CostTypeIndex.Money && master.money >= cost ? Interactability.Available : Interactability.ConditionsNotMet;
        }

        /// <summary>Charges the cost in force, and drops the pickup of a chest or shop or summons a drone.</summary>
        public void OnInteractionBegin(Interactor activator)
        {
            var master = activator.GetComponent<CharacterBody>().master;
            if (costType == CostTypeIndex.Money) master.money -= (uint)cost;
            available = false;
            var at = transform.position + Vector3.up * 2f;
            var chest = GetComponent<ChestBehavior>();
            var shop = GetComponent<ShopTerminalBehavior>();
            var summon = GetComponent<SummonMasterBehavior>();
            if (chest) PickupDropletController.Create(chest.dropPickup, at);
            if (shop) PickupDropletController.Create(shop.dropPickup, at);
            if (!summon) return;
            var minion = Instantiate(summon.masterPrefab, at, Quaternion.identity).GetComponent<CharacterMaster>();
            minion.teamIndex = master.teamIndex;
            minion.minionOwnership.ownerMaster = master;
            minion.Respawn(at, Quaternion.identity);
        }
    }

    public class PickupDropletController : MonoBehaviour
    {
        public UniquePickup pickupState;
        bool forced;
        /// <summary>The droplet lands as a ground pickup in the next frame.</summary>
        public void ForcePickupInitialization() => forced = true;
        void Update()
        {
            if (!forced) return;
            GenericPickupController.Create(pickupState.pickupIndex, transform.position);
            Destroy(gameObject);
        }
        internal static void Create(PickupIndex pickup, Vector3 at) => Game.Put<PickupDropletController>("PickupDroplet", at).pickupState = new UniquePickup(pickup);
    }

    public class GenericPickupController : MonoBehaviour
    {
        public UniquePickup pickup;
        public float waitStartTime;
        public void StartWaitTime() => waitStartTime = Time.unscaledTime;
        internal static void Create(PickupIndex pickup, Vector3 at) => Game.Put<GenericPickupController>("GenericPickup", at).pickup = new UniquePickup(pickup);
    }

    /// <summary>The stand-in game's own driver: content, lobby, run and stages, and the players.</summary>
    public static class Game
    {
        static GameObject playerMaster;

        internal static T Put<T>(string name, Vector3 at) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = at;
            return go.AddComponent<T>();
        }

        static PickupDef Pickup(string name, string english, string token)
        {
            var def = new PickupDef { pickupIndex = new PickupIndex(PickupCatalog.defs.Count), internalName = name, nameToken = token };
            PickupCatalog.defs.Add(def);
            if (english != null) Language.english[token] = english;
            return def;
        }

        static void Item(string name, string english, params ItemTag[] tags)
        {
            var item = new ItemDef { name = name, nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME", itemIndex = (ItemIndex)ItemCatalog.defs.Count, tags = tags };
            ItemCatalog.defs.Add(item);
            Pickup(name, english, item.nameToken).itemIndex = item.itemIndex;
        }

        static void Equipment(string name, string english)
        {
            var equipment = new EquipmentDef { name = name, nameToken = "EQUIPMENT_" + name.ToUpperInvariant() + "_NAME", equipmentIndex = (EquipmentIndex)EquipmentCatalog.defs.Count };
            EquipmentCatalog.defs.Add(equipment);
            Pickup(name, english, equipment.nameToken).equipmentIndex = equipment.equipmentIndex;
        }

        static GameObject Master(string name, string body, string english, float health, bool ai = true)
        {
            var bodyPrefab = GameObject.Prefab(body);
            var b = bodyPrefab.AddComponent<CharacterBody>();
            b.baseNameToken = body.Replace("Body", "").ToUpperInvariant() + "_BODY_NAME";
            Language.english[b.baseNameToken] = english;
            bodyPrefab.AddComponent<HealthComponent>().fullHealth = health;
            bodyPrefab.AddComponent<InputBankTest>();
            bodyPrefab.AddComponent<TeamComponent>();
            bodyPrefab.AddComponent<Interactor>();
            var prefab = GameObject.Prefab(name);
            prefab.AddComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            prefab.AddComponent<Inventory>();
            prefab.AddComponent<MinionOwnership>();
            if (ai) prefab.AddComponent<CharacterAI.BaseAI>();
            MasterCatalog.masterPrefabs.Add(prefab);
            return prefab;
        }

        /// <summary>Loads the content, makes the local user, and on a host the lobby; a client waits for nothing.</summary>
        public static void Boot(string userName)
        {
            foreach (var n in new[] { "Syringe:Soldier's Syringe", "Hoof:Paul's Goat Hoof", "Crowbar:Crowbar", "Behemoth:Brilliant Behemoth", "ArtifactKey:Artifact Key" })
                Item(n.Split(':')[0], n.Split(':')[1]);
            Item("Pearl", "Pearl", (ItemTag)33);
            Item("BoostHp", null);
            Item("BoostDamage", null);
            Equipment("Fruit", "Foreign Fruit");
            Equipment("Meteor", "Glowing Meteorite");
            Pickup("LunarCoin.Coin0", "Lunar Coin", "PICKUP_LUNAR_COIN").coinValue = 1;
            foreach (var n in new[] { "golemplains:Titanic Plains", "goolake:Abandoned Aqueduct", "bazaar:Bazaar Between Time" })
            {
                var scene = new SceneDef { cachedName = n.Split(':')[0], nameToken = "MAP_" + n.Split(':')[0].ToUpperInvariant() + "_TITLE" };
                SceneCatalog.defs.Add(scene);
                Language.english[scene.nameToken] = n.Split(':')[1];
            }
            playerMaster = Master("PlayerMaster", "CommandoBody", "Commando", 110f, false);
            Master("BeetleMaster", "BeetleBody", "Beetle", 80f);
            Master("LemurianMaster", "LemurianBody", "Lemurian", 80f);
            Master("TitanMaster", "TitanBody", "Stone Titan", 2100f);
            Master("Drone1Master", "Drone1Body", "Gunner Drone", 150f);
            Master("Turret1Master", "Turret1Body", "Gunner Turret", 300f);
            Language.english["CHEST1_NAME"] = "Chest";
            LocalUserManager.first = new LocalUser { currentNetworkUser = AddPlayer(userName, null) };
            if (!NetworkServer.active) return;
            NetworkServer.connected = conn => AddPlayer("Player " + conn.connectionId, conn);
            ToLobby();
        }

        static NetworkUser AddPlayer(string name, NetworkConnection conn)
        {
            var go = new GameObject("NetworkUser");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var user = go.AddComponent<NetworkUser>();
            user.userName = name;
            user.connectionToClient = conn;
            if (Run.instance) SpawnPlayer(user, PlayerCharacterMasterController.instances.Count);
            return user;
        }

        static void SpawnPlayer(NetworkUser user, int slot)
        {
            if (!user.master)
            {
                var go = UnityEngine.Object.Instantiate(playerMaster, Vector3.zero, Quaternion.identity);
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<PlayerCharacterMasterController>().networkUser = user;
                user.master = go.GetComponent<CharacterMaster>();
                user.master.teamIndex = TeamIndex.Player;
                user.master.money = 100;
            }
            user.master.Respawn(new Vector3(slot * 3f, 0f, 0f), Quaternion.identity);
        }

        /// <summary>Ends the run, if one is on, and opens the character-select lobby.</summary>
        public static void ToLobby()
        {
            foreach (var m in UnityEngine.Object.FindObjectsOfType<CharacterMaster>()) UnityEngine.Object.Destroy(m.gameObject);
            if (Run.instance) UnityEngine.Object.Destroy(Run.instance.gameObject);
            Engine.LoadScene("lobby");
            new GameObject("PreGameController").AddComponent<PreGameController>();
        }

        internal static void StartRun()
        {
            var go = new GameObject("Run");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Run>();
            go.AddComponent<TeamManager>();
            LoadStage(Run.LaunchScene());
        }

        static PurchaseInteraction Buy(string name, int cost, float x, float z)
        {
            var p = Put<PurchaseInteraction>(name, new Vector3(x, 0f, z));
            p.cost = cost;
            p.displayNameToken = name.ToUpperInvariant() + "_NAME";
            p.contextToken = name.ToUpperInvariant() + "_CONTEXT";
            return p;
        }

        /// <summary>Loads a stage: the players' bodies and the stage's content, then the stage-start event.</summary>
        internal static void LoadStage(SceneDef scene)
        {
            Engine.LoadScene(scene.cachedName);
            var stage = Put<Stage>("Stage", Vector3.zero);
            stage.sceneDef = scene;
            var users = UnityEngine.Object.FindObjectsOfType<NetworkUser>();
            for (int i = 0; i < users.Length; i++) SpawnPlayer(users[i], i);
            GameObject firstMonster = null;
            foreach (var (name, x, z) in new[] { ("BeetleMaster", 12f, 0f), ("BeetleMaster", -12f, 6f), ("LemurianMaster", 0f, 18f) })
            {
                var m = UnityEngine.Object.Instantiate(MasterCatalog.masterPrefabs.First(p => p.name == name), Vector3.zero, Quaternion.identity).GetComponent<CharacterMaster>();
                m.teamIndex = TeamIndex.Monster;
                var body = m.Respawn(new Vector3(x, 0f, z), Quaternion.identity);
                body.healthComponent.health = body.healthComponent.fullHealth / 2f;
                firstMonster = firstMonster ?? body.gameObject;
            }
            Buy("Chest1", 25, 5f, 5f).gameObject.AddComponent<ChestBehavior>().dropPickup = PickupCatalog.Find("Syringe");
            Buy("Chest1", 25, -5f, 5f).gameObject.AddComponent<ChestBehavior>().dropPickup = PickupCatalog.Find("Crowbar");
            Buy("MultiShopTerminal", 25, 8f, -4f).gameObject.AddComponent<ShopTerminalBehavior>().dropPickup = PickupCatalog.Find("Hoof");
            Buy("EquipmentBarrel", 25, -8f, -4f).gameObject.AddComponent<ChestBehavior>().dropPickup = PickupCatalog.Find("Meteor");
            var drone = Buy("Drone1Broken", 40, 0f, -9f);
            drone.isDrone = true;
            drone.gameObject.AddComponent<SummonMasterBehavior>().masterPrefab = MasterCatalog.masterPrefabs.First(p => p.name == "Drone1Master");
            var shrine = Buy("ShrineChance", 17, 14f, 14f);
            shrine.isShrine = true;
            shrine.gameObject.AddComponent<ShrineChanceBehavior>();
            if (scene.cachedName != "bazaar") Put<TeleporterInteraction>("Teleporter1", new Vector3(30f, 0f, 30f)).gameObject.AddComponent<HoldoutZoneController>();
            Put<CombatDirector>("Director", Vector3.zero);
            PickupDropletController.Create(PickupCatalog.Find("Behemoth"), new Vector3(20f, 0f, 0f));
            PickupDropletController.Create(PickupCatalog.Find("ArtifactKey"), new Vector3(22f, 0f, 0f));
            PickupDropletController.Create(PickupCatalog.Find("Pearl"), new Vector3(24f, 0f, 0f));
            GenericPickupController.Create(PickupCatalog.Find("Fruit"), new Vector3(-20f, 0f, 0f));
            GenericPickupController.Create(PickupCatalog.Find("LunarCoin.Coin0"), new Vector3(-22f, 0f, 0f));
            Put<MoneyPack>("MoneyPack", new Vector3(0f, 0f, 25f));
            var hostile = Put<Projectile.ProjectileController>("Projectile", new Vector3(12f, 1f, 0f));
            hostile.owner = firstMonster;
            hostile.gameObject.AddComponent<TeamFilter>().teamIndex = TeamIndex.Monster;
            Put<Projectile.ProjectileController>("Projectile", new Vector3(0f, 1f, 12f)).gameObject.AddComponent<TeamFilter>().teamIndex = TeamIndex.Neutral;
            Run.instance.RecalculateDifficultyCoefficent();
            stage.Begin();
        }
    }
}

namespace RoR2.ConVar
{
    public class StringConVar
    {
        string value = "";
        public void SetString(string newValue) => value = newValue;
        public string GetString() => value;
    }
}

namespace RoR2.CharacterAI
{
    /// <summary>Steers its master's body at the nearest body of another team and holds the primary skill.</summary>
    public class BaseAI : MonoBehaviour
    {
        void Update()
        {
            var body = GetComponent<CharacterMaster>().GetBody();
            if (!body) return;
            var target = CharacterBody.readOnlyInstancesList.Where(b => b.teamComponent.teamIndex != body.teamComponent.teamIndex)
                .OrderBy(b => Vector3.Distance(b.footPosition, body.footPosition)).FirstOrDefault();
            body.inputBank.moveVector = target ? target.footPosition - body.footPosition : Vector3.zero;
            body.inputBank.skill1.down = target;
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public TeamFilter teamFilter => GetComponent<TeamFilter>();
    }
}
