// Jobs 5 and 6: storing what the colonist carries through the pick dialog, and acting on a stored item.
using System.Linq;
using HotbarMod;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;
using static ModStart;

public class SlotTests
{
    /// <summary>
    /// Float menu rows are 30 px apart, with the first row's click point 15 px into the window.
    /// </summary>
    private static void ChooseRow(int row) => ClickIn(Find.WindowStack.WindowOfType<FloatMenu>(), 10f, 15f + 30f * row);
    /// <summary>
    /// Pick dialog checkboxes sit 50 px apart in screen coordinates; the two buttons are fixed
    /// screen points.
    /// </summary>
    private static Vector2 PickCheckbox(int row) => new Vector2(762f, 332f + 50f * row);
    private static readonly Vector2 AddSelected = new Vector2(815f, 785f), CancelPick = new Vector2(945f, 785f);

    /// <summary>
    /// Pressing an empty cell with button 1 offers only the store-from-inventory option.
    /// </summary>
    [Fact]
    public void PickDialog_StoresTheTickedThingsInTheFreeSlotsInOrder()
    {
        Pawn pawn = WithOpenBag("Fool");
        var rifle = (ThingWithComps)Make(Rifle);
        pawn.equipment.AddEquipment(rifle);
        Thing steel = Make(Steel, 10), meal = Make(Meal);
        pawn.inventory.innerContainer.TryAdd(steel);
        pawn.inventory.innerContainer.TryAdd(meal);
        Manager.StoreItem(pawn, Make(Knife));

        Press(Cell(1), 1);
        Assert.Equal("PS_StoreFromInventory".Translate().ToString(), Find.WindowStack.WindowOfType<FloatMenu>().options.Single().Label);
        ChooseRow(0);
        Root.Frame();
        // Listed: the rifle, the steel and the meal; not the worn bag nor the knife already in it.
        Assert.Equal(3, GUI.drawn.Count(d => d.StartsWith("Checkbox")));
        // Rows 0 and 2 are ticked, the rifle and the meal, leaving the steel behind.
        Click(PickCheckbox(0));
        Click(PickCheckbox(2));
        Click(AddSelected);

        PawnBag bag = Manager.GetBag(pawn);
        // The ticked things fill free slots 1 and 2 in list order, after the knife in slot 0, and
        // the rifle is unequipped.
        Assert.Equal(new[] { rifle, meal }, bag.slots.Skip(1).Take(2));
        Assert.Null(pawn.equipment.Primary);
        Assert.Null(Find.WindowStack.WindowOfType<Dialog_PickItemForBag>());
        // Messages are recorded with their type in front, and the count "2" is passed as a string.
        Assert.Equal("TaskCompletion: " + "PS_StoreSucceeded".Translate("2"), Messages.history.Single());
    }

    /// <summary>
    /// Storing that is refused shows the no-space message, and cancelling closes the dialog without
    /// storing anything.
    /// </summary>
    [Fact]
    public void PickDialog_NoSpaceAndCancel()
    {
        Pawn pawn = WithOpenBag("Scripture");
        pawn.inventory.innerContainer.TryAdd(Make(Knife, 6));    // 6 kg, over the 5 kg limit
        // The dialog is opened directly for slot 0, without the cell menu.
        Find.WindowStack.Add(new Dialog_PickItemForBag(pawn, 0));
        Click(PickCheckbox(0));
        Click(AddSelected);
        Assert.Equal("RejectInput: " + "PS_StoreFailedNoSpace".Translate(), Messages.history.Single());

        Find.WindowStack.Add(new Dialog_PickItemForBag(pawn, 0));
        Click(CancelPick);
        Assert.Null(Find.WindowStack.WindowOfType<Dialog_PickItemForBag>());
        Assert.Equal(0, Manager.GetBag(pawn).UsedSlots);
    }

    /// <summary>
    /// Each cell is clicked twice in turn. Slots do not shift as items leave, so cells 0, 1 and 2
    /// still hold the rifle, the shirt and the meal.
    /// </summary>
    [Fact]
    public void DoubleClick_EquipsWearsOrEats()
    {
        Pawn pawn = WithOpenBag("Fool");
        Thing rifle = Make(Rifle), shirt = Make(Shirt), meal = Make(Meal);
        foreach (Thing t in new[] { rifle, shirt, meal }) Manager.StoreItem(pawn, t);

        for (int i = 0; i < 3; i++) { Click(Cell(i)); Click(Cell(i)); }

        Assert.Same(rifle, pawn.equipment.Primary);
        Assert.Contains(shirt, pawn.apparel.WornApparel);
        Assert.Same(meal, pawn.jobs.curJob.targetA.Thing);
        Assert.Equal(0, Manager.GetBag(pawn).UsedSlots);
    }

    /// <summary>
    /// A steel stack's menu lists retrieve, discard, split and merge. Merging a (40) takes 35 from
    /// b to reach 75, leaving 5.
    /// </summary>
    [Fact]
    public void ItemMenu_MergeSplitRetrieveAndDiscard()
    {
        Pawn pawn = WithOpenBag("Fool");
        PawnBag bag = Manager.GetBag(pawn);
        Thing a = Make(Steel, 40), b = Make(Steel, 40);
        Manager.StoreItem(pawn, a);
        Manager.StoreItem(pawn, b);
        Thing knife = Make(Knife);
        Manager.StoreItem(pawn, knife);

        Press(Cell(0), 1);
        Assert.Equal(new[] { "PS_RetrieveToInventory", "PS_Discard", "PS_SplitStack", "PS_MergeItems" }.Select(k => k.Translate().ToString()),
                     Find.WindowStack.WindowOfType<FloatMenu>().options.Select(o => o.Label));
        ChooseRow(3);
        Assert.Equal((75, 5), (a.stackCount, b.stackCount));
        Assert.Equal("TaskCompletion: " + "PS_MergeCompleted".Translate("1"), Messages.history.Last());

        // Retrieving b frees slot 1, which the split below then fills.
        Press(Cell(1), 1);
        ChooseRow(0);
        Assert.Null(bag.slots[1]);
        Assert.True(pawn.inventory.innerContainer.Contains(b));

        Press(Cell(0), 1);
        ChooseRow(2);
        var slider = Find.WindowStack.WindowOfType<Dialog_Slider>();
        Root.Frame();
        Assert.Equal(74, slider.curValue);   // starts past the end and stops at stack - 1
        ClickIn(slider, 250f, 110f);
        // The 74 split off go into the now-empty slot 1, and a keeps 1.
        Assert.Equal((1, 74), (a.stackCount, bag.slots[1].stackCount));

        Press(Cell(2), 1);
        ChooseRow(2);   // a single knife has no split: row 2 is merge, with nothing to merge
        Assert.Equal("RejectInput: " + "PS_NoMergeTarget".Translate(), Messages.history.Last());
        // Discard drops the knife on the map within one cell of the colonist at (10, 10).
        Press(Cell(2), 1);
        ChooseRow(1);
        Assert.Null(bag.slots[2]);
        Assert.True(knife.Spawned);
        Assert.True(System.Math.Abs(knife.Position.x - 10) <= 1 && System.Math.Abs(knife.Position.z - 10) <= 1);
    }
}
