// Each feature through the plug-in as the example loads it, then the rules the features rest on.
using System;
using System.IO;
using System.Linq;
using AzuAntiArthriticCrafting.Patches;
using HarmonyLib;
using SimpleFoodSorting.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimpleFoodSorting.Tests;

/// <summary>
/// Every Host replaces the statics the others use, such as the local player, the plug-in table and
/// the AAA page. The tests therefore run one at a time, as the assembly attribute sets.
/// </summary>
public class FoodSortingTests
{
    /// <summary>
    /// Unsorted is the list order the shipped world's recipe lines give with no sort active.
    /// ByHealth is the order the H key is expected to give.
    /// </summary>
    private static readonly string[] Unsorted  = { "QueensJam", "CarrotSoup", "BreadDough", "MeadBaseTasty", "TurnipStew", "BloodPudding", "SerpentStew", "SeekerAspic", "Club" };
    private static readonly string[] ByHealth  = { "SerpentStew", "SeekerAspic", "BloodPudding", "BreadDough", "TurnipStew", "CarrotSoup", "QueensJam", "MeadBaseTasty", "Club" };

    private static Host Shipped(bool aaa = false) => new("world.txt", aaa);

    /// <summary>
    /// The constructor reads the whole file before it returns, so the temporary file can be deleted
    /// as soon as the Host exists.
    /// </summary>
    private static Host World(params string[] lines)
    {
        string path = Path.GetTempFileName();
        File.WriteAllLines(path, lines);
        try { return new Host(path, false); }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// Only shown rows are named, so with AAA loaded this lists the current page alone.
    /// </summary>
    private static string[] Names(Host host) => host.Rows().Where(r => r.Shown).Select(r => r.Name).ToArray();

    [Fact]
    public void StartPlacesThePatchesAndLogsNoError()
    {
        // The stub log writes to the console, so the plug-in's start-up log is caught by swapping
        // Console.Out. Restoring it in finally keeps the output of later tests intact.
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { Shipped(); }
        finally { Console.SetOut(console); }

        Assert.DoesNotContain("[Error", log.ToString());
        foreach (string method in new[] { "Awake", "Show", "UpdateCraftingPanel", "UpdateRecipeList" })
            Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(InventoryGui), method)).Owners);
    }

    [Fact]
    public void ButtonsShowBelowRepairOnlyInTheCraftTabAtAFoodStation()
    {
        Host host = Shipped();
        Assert.Contains("sort column at (-300, 114), 48x191: H S E chart", host.Panel());

        host.Act("upgrade");
        Assert.Contains("sort column hidden", host.Panel());
        Assert.Equal("refused: that button is hidden", host.Act("H"));

        host.Act("craft");
        host.Act("at", "Workbench");
        Assert.Contains("sort column hidden", host.Panel());
    }

    [Fact]
    public void EitrButtonShowsOnlyWithEitrFoodAndTheColumnPacks()
    {
        // Jam has no eitr, so the E button stays hidden. The column shrinks by one button's share,
        // from 191 to 137, a difference of 54.
        Host host = World("item Jam 14 40 0", "recipe Jam Cauldron", "at Cauldron");
        Assert.Contains("48x137: H S chart", host.Panel());
    }

    [Fact]
    public void SortOrdersFoodByTheActiveStatsAndMovesTheRows()
    {
        Host host = Shipped();
        // The scroll is set to 0 first, to show that sorting moves it back to the top (1).
        host.Gui.m_recipeListScroll.value = 0f;

        host.Act("H");

        Assert.Equal(ByHealth, Names(host));
        // After sorting, the rows are placed again from the top at 0, -32, -64 and so on, one
        // m_recipeListSpace of 32 per slot.
        Assert.Equal(Enumerable.Range(0, 9).Select(i => i * -32f), host.Rows().Select(r => r.Y));
        Assert.Equal("SerpentStew", host.Gui.m_recipeName.text);
        Assert.Equal(1f, host.Gui.m_recipeListScroll.value);

        host.Act("H");
        Assert.Equal(Unsorted, Names(host));
    }

    [Fact]
    public void TiesFallToTheOtherStatsThenTheNameAndNonFoodKeepsItsOrder()
    {
        // Mid leads on stamina, 9 over 5. Alpha and Zeta tie on all three stats, so the name puts
        // Alpha first. Rope and Nail are expected last, in their recipe order.
        Host host = World("item Zeta 10 5 0", "item Alpha 10 5 0", "item Mid 10 9 0", "item Must 0 0 0", "item Wine 0 8 0",
                          "item Rope 0 0 0", "item Nail 0 0 0", "item Rust 0 0 0", "ferment Must Wine", "cook Nail Rust",
                          "recipe Rope Cauldron", "recipe Zeta Cauldron", "recipe Nail Cauldron", "recipe Alpha Cauldron",
                          "recipe Mid Cauldron", "recipe Must Cauldron", "at Cauldron");
        host.Act("H");
        Assert.Equal(new[] { "Mid", "Alpha", "Zeta", "Must", "Rope", "Nail" }, Names(host));
    }

    [Fact]
    public void OpeningClearsTheKeysAndLeavingEitrFoodTurnsEOff()
    {
        Host host = Shipped();
        host.Act("H");
        host.Act("open");
        Assert.Contains(": H S E chart", host.Panel());
        Assert.Equal(Unsorted, Names(host));

        host.Act("E");
        host.Act("at", "Workbench");
        host.Act("at", "Cauldron");
        Assert.Contains(": H S E chart", host.Panel());
        Assert.Equal(Unsorted, Names(host));
    }

    [Fact]
    public void StatBarsScaleToTheLargestFoodAndFollowTheColumn()
    {
        Host host = Shipped();
        host.Act("bars");

        Assert.Single(Player.m_localPlayer.m_customData);
        var bars = host.Rows().ToDictionary(r => r.Name, r => r.Bar);
        // The largest food fills the full width of 54. BreadDough's stats of 23, 70 and 0 are
        // scaled by 54/133, so its health segment is about 9.34.
        Assert.Equal(54f, bars["SeekerAspic"].Sum(), 3);
        Assert.Equal(new[] { 23f, 70f, 0f }.Select(v => v * 54f / 133f), bars["BreadDough"]);
        Assert.Null(bars["Club"]);

        host.Act("at", "Workbench");
        Assert.All(host.Rows(), r => Assert.Null(r.Bar));
        host.Act("at", "Cauldron");
        host.Act("bars");
        Assert.All(host.Rows(), r => Assert.Null(r.Bar));
    }

    [Fact]
    public void BarsScaleOverEveryRecipePassedInNotOnlyTheStations()
    {
        Host host = World("item Jam 20 10 0", "item Feast 60 30 0", "recipe Jam Cauldron", "recipe Feast Oven", "at Cauldron");
        host.Act("bars");
        // Jam totals 30 and Feast 90, so Jam's bar is 54 × 30 / 90 = 18. Feast is only an Oven
        // recipe, which shows that the scale covers every known recipe, not just the current
        // station's.
        Assert.Equal(18f, host.Rows().Single(r => r.Name == "Jam").Bar.Sum(), 3);
    }

    [Fact]
    public void WithAaaTheSortCoversEveryPageAndReturnsToPageOne()
    {
        Host host = Shipped(aaa: true);
        // Starting on page 2 shows that sorting returns AAA to page 1, and that page 1 then holds
        // the top PageSize rows of the full sorted list.
        host.Act("page");
        Assert.Equal(2, PaginatorPatches.CraftingWindowPage);

        host.Act("H");

        Assert.Equal(1, PaginatorPatches.CraftingWindowPage);
        Assert.Equal(ByHealth.Take(PaginatorPatches.PageSize), Names(host));
    }
}
