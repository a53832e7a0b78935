/*
 * Drives each host tool in the menu on a launched run and checks its effect in the state dump, the
 * status line or the menu text. Run builds a fresh host, optionally with a prepared config folder,
 * and launches, so each test starts on golemplains with the same three monsters, projectiles,
 * drops and interactables. World.Number reads values from the state dump with a regular
 * expression, and timed checks accept a range around the expected change.
 */
using System.Linq;
using Xunit;

public class HostToolTests
{
    static World Run(string config = null)
    {
        var w = new World(config);
        w.Do("launch");
        return w;
    }

    [Fact]
    public void DifficultyRateScalesTheStopwatchAndZeroHoldsIt()
    {
        var w = Run();
        // At rate 3, one second of waiting should add about 3 to the stopwatch, accepted between
        // 2.8 and 3.2; the difficulty value must also have risen above 1.004.
        Assert.Equal("Difficulty rate set to 3.00x", w.Status("set Difficulty rate 3", "press Apply Difficulty Rate"));
        float start = w.Number(@"stopwatch ([\d.]+)");
        w.Do("wait 1");
        Assert.InRange(w.Number(@"stopwatch ([\d.]+)") - start, 2.8f, 3.2f);
        Assert.True(w.Number(@"difficulty ([\d.]+)") > 1.004f);
        // A rate of 0 must hold the stopwatch still, allowing at most 0.15 of drift over one
        // second.
        w.Do("set Difficulty rate 0", "press Apply Difficulty Rate");
        start = w.Number(@"stopwatch ([\d.]+)");
        w.Do("wait 1");
        Assert.InRange(w.Number(@"stopwatch ([\d.]+)") - start, 0f, 0.15f);
    }

    [Fact]
    public void TeleporterRateAndInstantCharge()
    {
        var w = Run();
        // At rate 10, 0.9 seconds should charge the teleporter to between 10 and 12.5 percent.
        w.Do("set Teleporter rate 10", "press Apply Teleporter Rate", "wait 0.9");
        Assert.InRange(w.Number(@"Teleporter charge ([\d.]+)%"), 10f, 12.5f);
        Assert.Equal("Teleporter fully charged", w.Status("press Instant Teleporter Charge"));
        Assert.Contains("Teleporter charge 100.0%", w.Do("state"));
        Assert.Equal("No active teleporter found", w.Status("next", "next", "press Instant Teleporter Charge"));
    }

    [Fact]
    public void ShrineGuaranteedAndSpawnPressure()
    {
        var w = Run();
        Assert.Equal("Shrine of Chance guaranteed", w.Status("press Shrine of Chance"));
        // The guarantee shows as a failure chance and weight of 0.00; after another press and the
        // next stage, the chance reads 0.45 again.
        Assert.Contains("failure chance 0.00, weight 0.00", w.Do("wait 0.1", "state"));
        Assert.Contains("failure chance 0.45", w.Do("press Shrine of Chance", "next", "state"));
        // Without pressure the credit grows by about 2 over two seconds, compared to one decimal
        // place.
        float start = w.Number(@"credit ([\d.]+)");
        w.Do("wait 2");
        Assert.Equal(2f, w.Number(@"credit ([\d.]+)") - start, 1);
        // Three presses show 8x, so each press doubles the pressure; at about 1 credit per second
        // that predicts 16 over two seconds, checked between 12 and 20.
        w.Do("press Spawn Pressure", "press Spawn Pressure", "press Spawn Pressure");
        Assert.Contains("[Spawn Pressure: 8x]", w.Do("menu"));
        start = w.Number(@"credit ([\d.]+)");
        w.Do("wait 2");
        Assert.InRange(w.Number(@"credit ([\d.]+)") - start, 12f, 20f);
    }

    [Fact]
    public void StatSlidersDriveTheLocalBody()
    {
        var w = Run();
        w.Do("set Jump height 2", "set Move speed 3", "set Attack speed 1.5", "set Damage 0.5", "set Extra jumps 2", "wait 0.1");
        // Jump height 2 is expected to give jump power 30.00, move speed 3 to give 21.00, damage
        // 0.5 to give 6.00, and two extra jumps to give 3 jumps in all.
        Assert.Contains("jump power 30.00, move speed 21.00, attack speed 1.50, damage 6.00, jumps 3", w.Do("state"));
    }

    [Fact]
    public void PracticeModesStopEnemiesAndResumeRestoresThem()
    {
        var w = Run();
        // Each mode is a toggle: a second press of Freeze or Disable AI turns it off before the
        // next mode is tried, and Full Pause both freezes and stops the AI.
        w.Do("press Freeze Enemies", "wait 0.2");
        Assert.All(w.Do("state").Split('\n').Where(l => l.StartsWith("Monster")), l => Assert.Contains("frozen True, AI on", l));
        w.Do("press Freeze Enemies", "press Disable Enemy AI", "wait 0.2");
        Assert.All(w.Do("state").Split('\n').Where(l => l.StartsWith("Monster")), l => Assert.Contains("frozen False, AI off, firing False", l));
        w.Do("press Disable Enemy AI", "press Full Pause", "wait 0.2");
        Assert.All(w.Do("state").Split('\n').Where(l => l.StartsWith("Monster")), l => Assert.Contains("frozen True, AI off, firing False", l));
        Assert.Equal("Enemies resumed", w.Status("press Resume Enemies"));
        Assert.All(w.Do("wait 0.2", "state").Split('\n').Where(l => l.StartsWith("Monster")), l => Assert.Contains("frozen False, AI on, firing True", l));
        Assert.Contains("[ ] Full Pause", w.Do("menu"));
    }

    [Fact]
    public void HealClearEnemiesAndClearOnlyHostileProjectiles()
    {
        var w = Run();
        Assert.Equal("Restored 3 enemies", w.Status("press Heal All Enemies"));
        Assert.Equal(3, w.Do("state").Split('\n').Count(l => l.Contains("health 80/80")));
        // Only the Monster team's projectile is cleared; the Neutral projectile with no owner
        // stays.
        Assert.Equal("Cleared 1 hostile projectiles", w.Status("press Clear Hostile Projectiles"));
        Assert.DoesNotContain("Projectile team Monster", w.Do("state"));
        Assert.Contains("Projectile team Neutral, owner none", w.Do("state"));
        Assert.Equal("Cleared 3 enemies", w.Status("press Clear All Enemies"));
        Assert.DoesNotContain("Monster ", w.Do("state"));
    }

    [Fact]
    public void GatherMovesCollectableDropsAndCleanupDestroysThem()
    {
        var w = Run();
        // Gathered drops end up next to the player at a distance of 0.x, while the three skipped
        // ones (artifact key, pearl and lunar coin) stay 22 to 24 metres away.
        Assert.Equal("Gathered 1 droplet(s), 1 ground pickup(s), and 1 money pack(s); skipped 3", w.Status("press Gather Stage Drops"));
        string state = w.Do("wait 0.1", "state");
        foreach (var near in new[] { "Pickup Behemoth 0.", "Pickup Fruit 0.", "Money pack 0." }) Assert.Contains(near, state);
        foreach (var far in new[] { "Droplet ArtifactKey 22.0", "Droplet Pearl 24.0", "Pickup LunarCoin.Coin0 22.0" }) Assert.Contains(far, state);
        // Cleanup deletes the ownerless Neutral projectile but keeps the Monster one, and spares
        // the same three protected pickups.
        Assert.Equal("Emergency Cleanup deleted 0 droplet(s), 2 ground pickup(s), 1 money pack(s), and 1 ownerless projectile(s); skipped 3 protected pickup(s)",
            w.Status("press Emergency Cleanup"));
        state = w.Do("state");
        Assert.DoesNotContain("Pickup Fruit", state);
        Assert.Contains("Projectile team Monster", state);
    }

    [Fact]
    public void LootRunOpensAllowedInteractablesFreeForTheSelectedPlayer()
    {
        // The excluded list has an empty entry and padding around the name, yet EquipmentBarrel
        // must still be excluded.
        var w = Run(World.ConfigWith("[Loot Run]\nExcluded names = , EquipmentBarrel \n"));
        Assert.Equal("Loot Run Player: Host", w.Do("menu").Split('\n').First(l => l.StartsWith("[Loot Run Player")).Trim('[', ']'));
        // This press leaves drones out of the run, so it reports 0 drones and Drone1Broken stays
        // available.
        w.Do("press Drones");
        Assert.Equal("Press Loot Run again within 5 seconds to confirm", w.Status("press Loot Run"));
        Assert.StartsWith("Loot Run complete: 2 containers, 1 shops, 0 drones", w.Status("press Loot Run", "wait 7"));
        string state = w.Do("state");
        // Money stays at 100 although three used interactables list a cost of 25 Money each, so
        // the selected player opened them for free.
        Assert.Contains("money 100,", state);
        Assert.Equal(3, state.Split('\n').Count(l => l.Contains(": used, cost 25 Money")));
        foreach (var left in new[] { "EquipmentBarrel: available", "Drone1Broken: available", "ShrineChance: available" }) Assert.Contains(left, state);
        foreach (var drop in new[] { "Pickup Syringe 0.", "Pickup Crowbar 0.", "Pickup Hoof 0." }) Assert.Contains(drop, state);
    }

    [Fact]
    public void ItemsGiveRemoveAndUndoOnlyOnce()
    {
        var w = Run();
        // Gives 5 Syringes and then removes 2, leaving 3. Undo then takes away everything that
        // grant left, and a second undo has nothing to act on.
        w.Do("press Next Item", "set Quantity 5", "press Give Selected", "set Quantity 2");
        Assert.Equal("Removed item stacks", w.Status("press Remove Selected"));
        Assert.Contains("items [Syringe x3]", w.Do("state"));
        Assert.Equal("Undid item grant", w.Status("press Undo Last Give"));
        Assert.Contains("items []", w.Do("state"));
        Assert.Equal("Nothing to undo", w.Status("press Undo Last Give"));
        Assert.Equal("Equipped Glowing Meteorite", w.Status("press Previous Item", "press Give Selected"));
        Assert.Contains("equipment Meteor", w.Do("state"));
        Assert.Equal("Nothing to undo", w.Status("press Undo Last Give"));
    }

    [Fact]
    public void EnemiesListSpawnHealAndDespawn()
    {
        var w = Run();
        Assert.Equal("Found 3 enemy master prefabs", w.Status("press Refresh Enemy List"));
        Assert.Contains("Enemy: Beetle", w.Do("menu"));
        Assert.Contains("Enemy: Stone Titan (Boss)", w.Do("press Previous Enemy", "menu"));
        Assert.Equal("Spawned 4 x Stone Titan", w.Status("set Enemy count 4", "set Spawn distance 20", "press Spawn Enemy"));
        // All four titans must spawn at full 2100 health and exactly 20 m from the player.
        Assert.Equal(4, w.Do("state").Split('\n').Count(l => l.StartsWith("Monster Stone Titan: health 2100/2100") && l.Contains("20.0 m from the player")));
        Assert.Equal("Healed 4 tracked enemies", w.Status("press Heal Tracked Enemies"));
        Assert.Equal("Despawned 4 tracked enemies", w.Status("press Despawn Tracked Enemies"));
        Assert.DoesNotContain("Stone Titan", w.Do("state"));
    }

    [Fact]
    public void LoadoutComesFromTheConfigOrTheDefaults()
    {
        var w = Run();
        Assert.Equal("Default OP loadout applied", w.Status("press Default OP Loadout"));
        Assert.Contains("items [Syringe x10, Hoof x5, Crowbar x5, Behemoth x3]", w.Do("state"));
        // From this loadout only Crowbar x2 and the Fruit equipment apply, because Bogus names no
        // item and Hoof has no count.
        w = Run(World.ConfigWith("[Loadouts]\nLoadout_COMMANDO_BODY_NAME = Crowbar:2, Bogus:1, Hoof, Fruit:1\n"));
        w.Do("press Default OP Loadout");
        Assert.Contains("items [Crowbar x2], equipment Fruit", w.Do("state"));
    }

    [Fact]
    public void SummonsAreEmpoweredOnlyWhenThePlayerHasOne()
    {
        var w = Run();
        Assert.Equal("No living summons to empower", w.Status("press Empowered Summons"));
        // With containers, shops and equipment barrels switched off, the Loot Run opens only
        // drones, which gives the host a Gunner Drone summon to empower.
        w.Do("press Containers", "press Shops", "press Equipment Barrels", "press Loot Run", "press Loot Run", "wait 7");
        Assert.Equal("Summons empowered", w.Status("press Empowered Summons"));
        Assert.Contains("Minion Gunner Drone: items [BoostHp x10, BoostDamage x10]", w.Do("state"));
    }
}
