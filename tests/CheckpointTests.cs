/*
 * Checks the checkpoint tools through World, which runs a host in its own load context and returns
 * what typed commands print. A save writes a pipe-separated record to the survivor's slot and to a
 * global slot in the config file, and moves the previous record to the matching backups. A load on
 * the saved stage puts back items, rates and stats, and a load from the lobby starts the saved
 * stage.
 */
using System.Linq;
using Xunit;

public class CheckpointTests
{
    const string Key = "Save_COMMANDO_BODY_NAME";

    [Fact]
    public void SaveWritesBothPrimariesAndMovesTheOldOnesToBackup()
    {
        var w = new World();
        w.Do("launch", "press Next Item", "press Give Selected");
        Assert.Equal("Checkpoint saved: golemplains, Stage 1", w.Status("press Save Checkpoint"));
        // Takes the value after " = " on the Commando primary line. A record has 15 pipe-separated
        // fields, and the item field is percent-encoded, so one Syringe shows as "Syringe%3A1",
        // that is "Syringe:1".
        string first = w.File.Split('\n').First(l => l.StartsWith(Key + "_Primary = ")).Split(" = ")[1].Trim();
        Assert.Equal(15, first.Split('|').Length);
        Assert.StartsWith("COMMANDO_BODY_NAME|golemplains||Syringe%3A1|100|", first);
        Assert.Contains("Global_Primary = " + first, w.File);
        // A second save moves the first record into both backups, and the new primary counts two
        // Syringes.
        w.Do("press Give Selected", "press Save Checkpoint");
        Assert.Contains(Key + "_Backup = " + first, w.File);
        Assert.Contains("Global_Backup = " + first, w.File);
        Assert.Contains("Syringe%3A2", w.File.Split('\n').First(l => l.StartsWith(Key + "_Primary")));
    }

    [Fact]
    public void LoadReplacesItemsAndPutsBackRatesStatsAndStageCount()
    {
        var w = new World();
        // Saves with three Syringes, difficulty rate 3, jump height 2 and two extra jumps, then
        // changes all of them and clears three stages before loading.
        w.Do("launch", "press Next Item", "set Quantity 3", "press Give Selected", "set Difficulty rate 3", "press Apply Difficulty Rate", "set Jump height 2", "set Extra jumps 2", "press Save Checkpoint");
        w.Do("press Give Selected", "set Jump height 1", "set Extra jumps 0", "set Difficulty rate 1", "press Apply Difficulty Rate", "next", "next", "next");
        Assert.Contains("stage clear count 3", w.Do("state"));
        Assert.Equal("Checkpoint restored at Stage 1", w.Status("press Load Checkpoint", "wait 0.1"));
        string state = w.Do("state");
        Assert.Contains("Scene golemplains, stage clear count 0", state);
        Assert.Contains("items [Syringe x3], equipment none, jump power 30.00", state);
        Assert.Contains("jumps 3", state);
        // The restored difficulty rate of 3 makes one second of waiting add about 3 to the
        // stopwatch, even though the rate was set back to 1 before loading.
        float before = w.Number(@"stopwatch ([\d.]+)");
        w.Do("wait 1");
        Assert.InRange(w.Number(@"stopwatch ([\d.]+)") - before, 2.8f, 3.2f);
    }

    [Fact]
    public void LoadOnAnotherStageRefusesAndChangesNothing()
    {
        var w = new World();
        // The checkpoint is taken on golemplains and the run then moves on to goolake, so the load
        // is refused and the Syringe given afterwards stays.
        w.Do("launch", "press Save Checkpoint", "next", "press Next Item", "press Give Selected");
        Assert.Equal("Checkpoint stage does not match the active stage", w.Status("press Load Checkpoint"));
        Assert.Contains("Scene goolake, stage clear count 1", w.Do("state"));
        Assert.Contains("items [Syringe x1]", w.Do("state"));
    }

    [Fact]
    public void HandWrittenCheckpointsTakeTheirPaths()
    {
        // A primary with too few fields is refused and the backup, another survivor's, is restored with a warning.
        var w = new World(World.ConfigWith($"[Run Saves]\n{Key}_Primary = COMMANDO_BODY_NAME|golemplains|Fruit\n"
            + $"{Key}_Backup = MAGE_BODY_NAME|golemplains|Fruit|Syringe%3A2%2CBogus%3A1%2CHoof%3Ax|777|5|1|1|1|1|1|1|2|4|0\nGlobal_Primary = COMMANDO_BODY_NAME|moon9|||0|0|1|1|1|1|1|1|0|1|0\n"));
        Assert.Contains("No usable saved run", w.Do("menu"));
        w.Do("launch");
        string output = w.Do("press Load Checkpoint");
        Assert.Contains("Status: Primary failed; backup restored", output);
        // The backup belongs to MAGE_BODY_NAME while the slot is the Commando's, hence the warning
        // that the saved survivor differs.
        Assert.Contains("[Warning:Lorbetix] Lorbetix saved survivor differs", output);
        Assert.Contains("Checkpoint validation: incomplete data", w.Do("menu"));
        string state = w.Do("wait 0.1", "state");
        Assert.Contains("team level 4", state);
        // Of the backup's items only Syringe x2 comes back, because Bogus names no item and Hoof
        // has "x" for a count; 777 returns as money and Fruit as equipment.
        Assert.Contains("money 777, items [Syringe x2], equipment Fruit", state);
    }

    [Fact]
    public void DeleteEmptiesThisSurvivorsAndTheGlobalSlots()
    {
        var w = new World();
        // Two saves fill the backups too, so all four slots hold a record before the delete.
        w.Do("launch", "press Save Checkpoint", "press Save Checkpoint");
        Assert.Equal("Saved checkpoints deleted", w.Status("press Delete Checkpoints"));
        foreach (var slot in new[] { Key + "_Primary", Key + "_Backup", "Global_Primary", "Global_Backup" })
            Assert.Contains(slot + " = \n", w.File.Replace("\r", ""));
    }

    [Fact]
    public void SaveAndQuitAsksThenSavesAndEndsTheRun()
    {
        var w = new World();
        w.Do("launch");
        Assert.Equal("Press Save and Quit again within 5 seconds", w.Status("press Save and Quit"));
        // Six seconds outlast the five-second window, so this press asks again instead of
        // confirming.
        Assert.Equal("Press Save and Quit again within 5 seconds", w.Status("wait 6", "press Save and Quit"));
        Assert.Equal("Saved; returning to main menu", w.Status("press Save and Quit"));
        Assert.Contains("Scene lobby, no run", w.Do("state"));
        Assert.Contains("Global_Primary = COMMANDO_BODY_NAME|golemplains|", w.File);
    }

    [Fact]
    public void LoadSavedRunStartsTheSavedStageFromTheLobby()
    {
        var w = new World();
        // The save is made on goolake after one second, hence Stage 2 and 00:01 in the lobby
        // summary.
        w.Do("launch", "next", "press Next Item", "press Give Selected", "wait 1", "press Save Checkpoint");
        Assert.Equal("Finish or leave the current run before loading a saved run", w.Status("press Load Saved Run"));
        w.Do("lobby");
        Assert.Contains("Abandoned Aqueduct  |  Stage 2  |  00:01", w.Do("menu"));
        Assert.Equal("Loading saved map: goolake", w.Status("press Load Saved Run"));
        Assert.Equal("Saved run restored on goolake", w.Status("wait 0.1"));
        string state = w.Do("state");
        Assert.Contains("Scene goolake, stage clear count 1", state);
        Assert.Contains("items [Syringe x1]", state);
        // A fresh World has an empty config folder, so there is nothing to load.
        Assert.Equal("No usable saved run found", new World().Status("press Load Saved Run"));
    }
}
