// Job 4: right-click a map item, choose "store" or "store part", and the pawn's job puts it in the bag.
using System.Collections.Generic;
using System.Linq;
using HotbarMod;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;
using static ModStart;

public class StoreFromMapTests
{
    /// <summary>
    /// The colonist is made per test. The constructor puts a Fool bag on it and selects it, which
    /// the map options require.
    /// </summary>
    private readonly Pawn pawn = NewGame();
    private readonly PawnBag bag;

    public StoreFromMapTests()
    {
        pawn.apparel.Wear(Bag("Fool"));
        Find.Selector.Select(pawn);
        bag = Manager.GetBag(pawn);
    }

    /// <summary>
    /// These are the options the map's right-click menu builds for this pawn at the item's cell.
    /// </summary>
    private List<FloatMenuOption> RightClick(Thing thing) => FloatMenuMakerMap.GetOptions(pawn, thing.Position);
    /// <summary>
    /// Single throws if the translated label is missing or appears twice.
    /// </summary>
    private void Choose(Thing thing, string key) => RightClick(thing).Single(o => o.Label == key.Translate()).Chosen();

    /// <summary>
    /// With slot 0 taken, the steel at x 15 ends up in slot 1. The pawn stops at x 14, next to the
    /// item, and the job ends Succeeded.
    /// </summary>
    [Fact]
    public void Store_WalksToTheItemAndPutsItInTheFirstFreeSlot()
    {
        Manager.StoreItemAt(pawn, Make(Knife), 0);
        Thing steel = SpawnAt(Steel, 20, 15, 10);

        Choose(steel, "PS_StoreToBag");
        Assert.IsType<JobDriver_StoreToPortableBag>(pawn.jobs.curDriver);
        Ticks(pawn, 10);

        Assert.Equal(14, pawn.Position.x);
        Assert.Same(steel, bag.slots[1]);
        Assert.False(steel.Spawned);
        Assert.Equal(JobCondition.Succeeded, pawn.jobs.lastEndCondition);
    }

    [Fact]
    public void StorePart_AsksACountWithTheSliderAndStoresThatMany()
    {
        Thing steel = SpawnAt(Steel, 30, 11, 10);
        Choose(steel, "PS_StorePartial");
        var slider = Find.WindowStack.WindowOfType<Dialog_Slider>();
        // The slider starts at half the stack: 30 / 2 = 15.
        Assert.Equal(15, slider.curValue);

        ClickIn(slider, 100f, 50f);   // the bar runs 1..30 over 300 px: 100 px is 10.67, rounded 11
        ClickIn(slider, 250f, 110f);  // OK
        Assert.False(slider.IsOpen);
        Ticks(pawn, 3);

        // The 11 chosen are split into slot 0, and 19 stay spawned on the map.
        Assert.Equal(11, bag.slots[0].stackCount);
        Assert.Equal(19, steel.stackCount);
        Assert.True(steel.Spawned);
    }

    /// <summary>
    /// A single knife gets only "store", not "store part". Right-clicking a pawn gives nothing. A
    /// selected colonist without a bag, or one whose bag was taken off, gets no options.
    /// </summary>
    [Fact]
    public void Options_OnlyForAStorableItemAndASelectedColonistWearingABag()
    {
        Thing single = SpawnAt(Knife, 1, 12, 10);
        Assert.Equal(new[] { "PS_StoreToBag".Translate().ToString() }, RightClick(single).Select(o => o.Label));
        Pawn other = PawnGenerator.GeneratePawn(true);
        GenSpawn.Spawn(other, new IntVec3(13, 0, 10), pawn.Map);
        Assert.Empty(RightClick(other));

        Find.Selector.Select(other);
        Assert.Empty(RightClick(single));
        Find.Selector.ClearSelection();
        Find.Selector.Select(pawn);
        pawn.apparel.Remove(pawn.apparel.WornApparel[0]);
        Assert.Empty(RightClick(single));
    }

    [Fact]
    public void Refusals_GiveTheirMessages()
    {
        Thing steel = SpawnAt(Steel, 20, 11, 10);
        // The options are built once and reused: index 0 stores the whole item, index 1 stores
        // part.
        List<FloatMenuOption> options = RightClick(steel);

        Manager.StoreItem(pawn, Make(Knife, 45));                 // 45 + 10 > 50
        options[0].Chosen();
        // The full bag refuses before any job is started. The retrieve below then empties the bag
        // again.
        Assert.Null(pawn.jobs.curJob);
        Manager.RetrieveItem(pawn, bag.slots[0]);

        Pawn rival = PawnGenerator.GeneratePawn(true);
        GenSpawn.Spawn(rival, new IntVec3(20, 0, 20), pawn.Map);
        // While the rival's job targets the steel, the colonist's choice is refused.
        rival.jobs.TryTakeOrderedJob(JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("StoreToPortableBag"), steel));
        options[0].Chosen();
        Assert.Null(pawn.jobs.curJob);
        rival.jobs.EndCurrentJob(JobCondition.InterruptForced);

        // The job starts when the bag has room, but the bag becomes too heavy between ticks. The
        // job ends Incompletable and the steel stays spawned.
        options[0].Chosen();
        Ticks(pawn, 1);                                             // already next to it
        Manager.StoreItem(pawn, Make(Knife, 45));                   // too heavy by the time it is stored
        Ticks(pawn, 1);
        Assert.Equal(JobCondition.Incompletable, pawn.jobs.lastEndCondition);
        Assert.True(steel.Spawned);

        // The 45 knives are still in the bag, so storing 15 fails. The split 15 lands as a second
        // steel thing on the map.
        options[1].Chosen();
        Find.WindowStack.WindowOfType<Dialog_Slider>().confirmAction(15);
        Ticks(pawn, 2);                                             // the split part goes back to the ground
        Assert.Equal(2, pawn.Map.listerThings.AllThings.Count(t => t.def == Steel));

        // Once the item is destroyed, both options give the no-item message.
        steel.Destroy();
        options[0].Chosen();
        options[1].Chosen();
        // Six refusals are expected in order. Two of them are compared against a fixed literal
        // text instead of a key.
        Assert.Equal(new[] { "PS_BagFullMsg", "PS_CannotDoJob", "存放失败：超重或行囊已满", "存放失败：超重或行囊已满", "PS_NoItem", "PS_NoItem" }.Select(k => "RejectInput: " + k.Translate()), Messages.history);
    }
}
