/*
 * Checks that the menu draws a control from each section, that F7 hides and restores it, and that
 * a menu press reaches its action.
 */
using Xunit;

public class StartTests
{
    [Fact]
    public void MenuDrawsEverySectionAndF7HidesAndShowsIt()
    {
        var w = new World();
        string menu = w.Do("menu");
        foreach (var control in new[] { "== Lorbetix v4.5.19 ==", "[Save Checkpoint]", "[Apply Difficulty Rate]", "Jump height: 1.00x", "[Default OP Loadout]",
            "No pending request", "[ ] Freeze Enemies", "[Gather Stage Drops]", "[x] Containers", "[Give Selected]", "[Spawn Enemy]" })
            Assert.Contains(control, menu);
        // The first F7 press leaves "(no menu)" and the second brings every control back.
        w.Do("key F7");
        Assert.Equal("(no menu)", w.Do("menu").Trim());
        w.Do("key F7");
        Assert.Contains("[Spawn Enemy]", w.Do("menu"));
    }

    [Fact]
    public void PressReachesItsJob()
    {
        var w = new World();
        Assert.Contains("Scene: golemplains", w.Do("launch"));
        Assert.Equal("Gave 1 x Soldier's Syringe", w.Status("press Next Item", "press Give Selected"));
        Assert.Contains("items [Syringe x1]", w.Do("state"));
    }
}
