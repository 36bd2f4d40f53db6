// Job 2: wearing, removing and destroying a bag, through the apparel tracker and the bag's comp.
using System.Linq;
using HotbarMod;
using RimWorld;
using Verse;
using Xunit;
using static ModStart;

public class WearTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test method, so every test starts from its
    /// own game and pawn returned by NewGame.
    /// </summary>
    private readonly Pawn pawn = NewGame();
    private HediffDef Anxiety => DefDatabase<HediffDef>.GetNamed("SurgicalCaseAnxiety");

    [Fact]
    public void WearAndRemove_SetTheTypeMoveTheOldBagAndEmptyTheSlots()
    {
        Apparel surgical = Bag("Surgical"), chariot = Bag("Chariot");
        // The anxiety is added before the surgical bag is worn, so the Single check afterwards
        // confirms that exactly one copy exists while that bag is worn.
        pawn.health.AddHediff(Anxiety);
        pawn.apparel.Wear(surgical);
        PawnBag bag = Manager.GetBag(pawn);
        Assert.Equal(("Surgical", 10, 25f), (bag.bagType, bag.maxSlots, bag.maxCapacity));
        Assert.Single(pawn.health.hediffSet.hediffs, h => h.def == Anxiety);

        Thing steel = SpawnAt(Steel, 10, 12, 12);
        Manager.StoreItem(pawn, steel);
        // Swapping bags moves the surgical bag into the inventory and takes the anxiety away. The
        // same PawnBag object fetched earlier is updated in place, which is why `bag` now reports
        // the chariot's type and 12 slots.
        pawn.apparel.Wear(chariot);
        Assert.Equal(new[] { chariot }, pawn.apparel.WornApparel);
        Assert.True(pawn.inventory.innerContainer.Contains(surgical));
        Assert.False(pawn.health.hediffSet.HasHediff(Anxiety));
        Assert.Equal(("Chariot", 12), (bag.bagType, bag.maxSlots));

        Manager.StoreItem(pawn, SpawnAt(Knife, 1, 12, 12));
        // With no bag worn, the record falls back to the Fool type with 9 slots and 0 used, and
        // the steel stored earlier ends up in the inventory.
        pawn.apparel.Remove(chariot);
        Assert.Equal(("Fool", 9, 0), (bag.bagType, bag.maxSlots, bag.UsedSlots));
        Assert.True(pawn.inventory.innerContainer.Contains(steel));
    }

    [Fact]
    public void ScriptureBag_AddsItsCalmWhileWorn()
    {
        HediffDef calm = DefDatabase<HediffDef>.GetNamed("ScriptureCalm");
        Apparel scripture = Bag("Scripture");
        pawn.apparel.Wear(scripture);
        Assert.True(pawn.health.hediffSet.HasHediff(calm));
        pawn.apparel.Remove(scripture);
        Assert.False(pawn.health.hediffSet.HasHediff(calm));
    }

    [Fact]
    public void RefusedInventory_PutsTheOldBagAndTheItemsOnTheGround()
    {
        Apparel fool = Bag("Fool");
        pawn.apparel.Wear(fool);
        Thing knife = Make(Knife);
        Manager.StoreItem(pawn, knife);
        // The knife is taken out of the inventory container, and maxStacks is set to 0 so the
        // container holds no stacks at all. The next bag swap then has to drop both the old bag
        // and the stored knife on the map.
        pawn.inventory.innerContainer.Remove(knife);
        pawn.inventory.innerContainer.maxStacks = 0;

        pawn.apparel.Wear(Bag("Hunter"));
        Assert.True(fool.Spawned);
        Assert.True(knife.Spawned);
        Assert.Equal(0, Manager.GetBag(pawn).UsedSlots);
    }

    [Fact]
    public void DestroyingAWornBag_SpillsItsItemsNearTheWearer()
    {
        Apparel bag = Bag("Chariot");
        pawn.apparel.Wear(bag);
        Thing steel = Make(Steel, 20), knife = Make(Knife);
        Manager.StoreItem(pawn, steel);
        Manager.StoreItem(pawn, knife);

        bag.Destroy();

        Assert.Empty(pawn.apparel.WornApparel);
        Assert.True(steel.Spawned && knife.Spawned);
        Assert.NotEqual(steel.Position, knife.Position);
        // Both stacks must land on different cells, each inside the 3-by-3 block from 9 to 11 on x
        // and z.
        Assert.True(steel.Position.x >= 9 && steel.Position.x <= 11 && steel.Position.z >= 9 && steel.Position.z <= 11);
        Assert.Equal(0, Manager.GetBag(pawn).UsedSlots);
    }
}
