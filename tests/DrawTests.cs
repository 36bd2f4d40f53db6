// Jobs 9, 10 and 11: what the grid, the weight watch and the item tooltip show.
using System.Linq;
using HotbarMod;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;
using static ModStart;

public class DrawTests
{
    /// <summary>
    /// Colours in the RGBA text that GUI.drawn records carry: pale blue for frozen food, yellow for
    /// an item at half its hit points, green for fresh food and for a slow rot rate.
    /// </summary>
    private const string PaleBlue = "RGBA(0.5, 0.75, 0.95, 1)", Yellow = "RGBA(0.9, 0.8, 0.2, 1)", Green = "RGBA(0.4, 0.7, 0.3, 1)";

    [Fact]
    public void Grid_DrawsDurabilityAndFreshnessAndClearsDestroyedItems()
    {
        Pawn pawn = WithOpenBag("Fool");
        Thing rifle = Make(Rifle), meal = Make(Meal), steel = Make(Steel, 10);
        rifle.HitPoints = 50;
        foreach (Thing t in new[] { rifle, meal, steel }) Manager.StoreItem(pawn, t);
        // The steel is destroyed while still in slot 2; the next frame draws the grid and empties
        // that slot.
        steel.Destroy();
        Root.Frame();

        Assert.True(Drew("BoxSolid", Yellow));   // half the hit points
        Assert.True(Drew("BoxSolid", Green));    // fresh food
        Assert.Null(Manager.GetBag(pawn).slots[2]);

        // At -5 degrees the meal's bar is drawn pale blue.
        pawn.Map.temperature = -5f;
        Root.Frame();
        Assert.True(Drew("BoxSolid", PaleBlue));
    }

    /// <summary>
    /// Finds the single ThingIcon record for this thing and reads the y of its rect; for "ThingIcon
    /// id (10, 52, 32, 32) RGBA(...)" the text after the first '(' split on commas gives " 52" at
    /// index 1, and Single throws unless exactly one such record was drawn.
    /// </summary>
    private static float IconY(Thing t)
    {
        string line = GUI.drawn.Single(d => d.StartsWith("ThingIcon " + t.ThingID + " "));
        return float.Parse(line.Split('(')[1].Split(',')[1], System.Globalization.CultureInfo.InvariantCulture);
    }

    [Fact]
    public void MagicBag_ScrollsByRowsAndShowsAFadingScrollbar()
    {
        Pawn pawn = WithOpenBag("Magic");
        Thing knife = Make(Knife);
        Manager.StoreItemAt(pawn, knife, 3);   // row 1 of the 3 x 3 grid
        Root.Frame();
        float before = IconY(knife);
        // The scrollbar track, black at 0.4 alpha.
        const string Track = "RGBA(0, 0, 0, 0.4)";

        // Scrolling up while at the top leaves the grid where it is; the positive delta on the
        // next frame moves it down a row.
        Root.Frame(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, -1f), mousePosition = Cell(4) });
        Assert.Equal(before, IconY(knife));     // already at the top
        Root.Frame(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, 1f), mousePosition = Cell(4) });
        Assert.True(IconY(knife) < before);     // one row up: slot 3 now sits in the first cell
        Assert.True(Drew("BoxSolid", Track));
        // After thirty idle frames the bar has faded out and is no longer drawn.
        for (int i = 0; i < 30; i++) Root.Frame();
        Assert.False(Drew("BoxSolid", Track));
    }

    [Fact]
    public void Watch_AnalogHandOrDigitalText()
    {
        Pawn pawn = WithOpenBag("Fool");
        Manager.StoreItem(pawn, Make(Knife, 30));
        Root.Frame();
        // With 30 of 50 kg the load is 0.6 of the scale, and 0.6 times 360 gives the 216 degrees
        // the hand is rotated.
        Assert.True(Drew("Texture UI/PocketWatch_Hand") && GUI.drawn.Single(d => d.StartsWith("Texture UI/PocketWatch_Hand")).Contains(" rot 216 "));

        BagLayout layout = BagLayoutDef.GetLayout("Fool", BagArtStyle.Simple);
        layout.WatchDigital = true;
        BagLayoutDef.SaveToPlayerPrefs("Fool", layout, BagArtStyle.Simple);
        // Deselecting and reselecting the pawn, with a frame each, comes before the check for the
        // digital text that the saved layout asks for.
        Find.Selector.ClearSelection();
        Root.Frame();
        Find.Selector.Select(pawn);
        Root.Frame();
        Assert.True(Label("30/50 kg"));
        Assert.False(Drew("Texture UI/PocketWatch_Hand"));
    }

    [Fact]
    public void Tooltip_NameRotAndHints()
    {
        Pawn pawn = WithOpenBag("Surgical");
        Thing meal = Make(Meal);
        // 30000 of 240000 ticks to rot; (240000 - 30000) / 60000 ticks a day gives the 3.5 days
        // shown, while the bag's rate is shown apart as x0.5.
        meal.TryGetComp<CompRottable>().RotProgress = 30000f;
        Manager.StoreItem(pawn, meal);
        MoveMouse(Cell(0));
        Root.Frame();

        Assert.True(Label("Meal"));
        Assert.True(Label("PS_RotRemaining".Translate() + ": 3.5 " + "PS_Days".Translate()));
        Assert.True(Label("PS_RotProgress".Translate() + ": 30000 / 240000"));
        Assert.True(Drew("Label \"" + "PS_RotRateSlow".Translate() + " (x0.5)\"", Green));
        Assert.True(Label("PS_TooltipDrag".Translate()) && Label("PS_TooltipUse".Translate()) && Label("PS_TooltipRightClick".Translate()));
    }

    [Fact]
    public void Tooltip_RateWordsAndActionsByBagAndItem()
    {
        // Each row gives the bag type, the item, the expected rate word (null where the item does
        // not rot) and the action hint: Magic freezes, HiveCyst speeds up and Fool keeps the
        // normal rate.
        foreach (var (type, item, rate, action) in new[]
        {
            ("Magic", Meal, "PS_RotRateFrozen", "PS_TooltipUse"), ("HiveCyst", Meal, "PS_RotRateFast", "PS_TooltipUse"),
            ("Fool", Meal, "PS_RotRateNormal", "PS_TooltipUse"), ("Fool", Rifle, null, "PS_TooltipEquip"), ("Fool", Steel, null, "PS_TooltipRetrieve"),
        })
        {
            Pawn pawn = WithOpenBag(type);
            Manager.StoreItem(pawn, Make(item));
            MoveMouse(Cell(0));
            Root.Frame();
            Assert.True(Label("PS_TooltipDrag".Translate()));
            Assert.True(Label(action.Translate()));
            // The rot progress line appears only for items that rot, and a new item reads 0 of
            // 240000.
            Assert.Equal(rate != null, Label("PS_RotProgress".Translate() + ": 0 / 240000"));
            if (rate != null) Assert.Contains(GUI.drawn, d => d.StartsWith("Label \"" + rate.Translate()));
        }
    }
}
