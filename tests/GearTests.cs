// Job 14: with the mod's Harmony patches, bag contents stay out of the game's gear handling, and
// food in a bag rots at the worn bag's rate.
using System.Linq;
using HotbarMod;
using RimWorld;
using Verse;
using Xunit;
using static ModStart;

public class GearTests
{
    private readonly Pawn pawn = NewGame();

    [Fact]
    public void BagItems_LeaveTheGearTabMassAndDropsAndRotAtTheBagsRate()
    {
        pawn.apparel.Wear(Bag("Surgical"));
        Thing knife = Make(Knife), bagMeal = Make(Meal), steel = Make(Steel, 10), looseMeal = Make(Meal);
        Manager.StoreItem(pawn, knife);
        Manager.StoreItem(pawn, bagMeal);
        pawn.inventory.innerContainer.TryAdd(steel);
        pawn.inventory.innerContainer.TryAdd(looseMeal, false);

        var tab = new ITab_Pawn_Gear { SelPawn = pawn };
        tab.FillTab();
        Assert.DoesNotContain(knife, tab.drawnRows);
        Assert.DoesNotContain(bagMeal, tab.drawnRows);
        Assert.Contains(steel, tab.drawnRows);

        Assert.Equal(1f + 5f + 0.4f, MassUtility.GearMass(pawn), 3);   // the bag, the steel and the loose meal

        new JobGiver_DropUnusedInventory().TryGiveJob(pawn);
        Assert.True(steel.Spawned);
        Assert.True(pawn.inventory.innerContainer.Contains(knife));

        bagMeal.TryGetComp<CompRottable>().CompTickRare();
        looseMeal.TryGetComp<CompRottable>().CompTickRare();
        Assert.Equal(125f, bagMeal.TryGetComp<CompRottable>().RotProgress);
        Assert.Equal(250f, looseMeal.TryGetComp<CompRottable>().RotProgress);
    }

    [Fact]
    public void Rot_FrozenInTheMagicBagAndNormalWhenTheOwnerIsNotOnAMap()
    {
        pawn.apparel.Wear(Bag("Magic"));
        Thing meal = Make(Meal);
        Manager.StoreItem(pawn, meal);
        var rot = meal.TryGetComp<CompRottable>();
        rot.CompTickRare();
        Assert.Equal(0f, rot.RotProgress);

        pawn.DeSpawn(DestroyMode.Vanish);   // off every map, the bag's owner is not found: the plain rate
        rot.CompTickRare();
        Assert.Equal(250f, rot.RotProgress);
    }
}
