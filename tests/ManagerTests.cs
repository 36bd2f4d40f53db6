// Job 17: the manager's public calls and their refusal branches.
using System.IO;
using System.Linq;
using HotbarMod;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;
using static ModStart;

public class ManagerTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this initializer starts a fresh game and
    /// colonist before every test in the class.
    /// </summary>
    private readonly Pawn pawn = NewGame();
    /// <summary>
    /// The bag type is set first, so the bag returned already has that type's slot count and
    /// capacity.
    /// </summary>
    private PawnBag BagOf(string type) { Manager.SetBagType(pawn, type); return Manager.GetBag(pawn); }

    /// <summary>
    /// The spawned steel is stored as the same object in slot 0 and put into the inventory. A
    /// carried steel stack of 5 is already there and stays separate.
    /// </summary>
    [Fact]
    public void StoreItem_TakesAMapItemIntoTheFirstFreeSlotAndTheInventory()
    {
        PawnBag bag = BagOf("Fool");
        Thing steel = SpawnAt(Steel, 20, 12, 12), carried = Make(Steel, 5);
        pawn.inventory.innerContainer.TryAdd(carried, false);

        Assert.True(Manager.StoreItem(pawn, steel));
        Assert.Equal((20, 5), (steel.stackCount, carried.stackCount));   // not merged into the carried stack

        Assert.Same(steel, bag.slots[0]);
        Assert.False(steel.Spawned);
        Assert.True(pawn.inventory.innerContainer.Contains(steel));
        // Only the bag's item counts: 20 steel × 0.5 = 10. The carried 5 steel (2.5) is left out.
        Assert.Equal(10f, bag.CurrentMass);
        Assert.Equal(1, bag.UsedSlots);
    }

    /// <summary>
    /// GetBag makes a ten-slot bag the first time it is asked for a pawn with no type set. After
    /// that it returns that same instance, and it returns null for a null pawn.
    /// </summary>
    [Fact]
    public void GetBag_MakesOneTenSlotBagPerPawn()
    {
        PawnBag bag = Manager.GetBag(pawn);
        Assert.Equal(10, bag.slots.Length);
        Assert.Same(bag, Manager.GetBag(pawn));
        Assert.Null(Manager.GetBag(null));
    }

    /// <summary>
    /// Stored items keep their order and move to the lowest indices when the type changes. Items at
    /// 3 and 7 end up at 0 and 1 under "Chariot", which has 12 slots and a capacity of 100.
    /// </summary>
    [Fact]
    public void SetBagType_SetsSlotsAndCapacityAndPacksItemsToTheFront()
    {
        PawnBag bag = BagOf("Fool");
        Thing a = Make(Steel, 1), b = Make(Knife);
        Manager.StoreItemAt(pawn, a, 3);
        Manager.StoreItemAt(pawn, b, 7);

        Manager.SetBagType(pawn, "Chariot");
        Assert.Equal(new object[] { 12, 100f, a, b }, new object[] { bag.maxSlots, bag.maxCapacity, bag.slots[0], bag.slots[1] });
        Assert.Equal(12, bag.slots.Length);

        Manager.SetBagType(pawn, "Scripture");
        // "Scripture" leaves one slot, holding a. The item that no longer fits leaves the bag but
        // stays in the inventory.
        Assert.Equal(new Thing[] { a }, bag.slots);
        Assert.True(pawn.inventory.innerContainer.Contains(b));

        Manager.SetBagType(pawn, "Unknown");
        // An unrecognised type falls back to 9 slots and a capacity of 50.
        Assert.Equal((9, 50f), (bag.maxSlots, bag.maxCapacity));
    }

    /// <summary>
    /// Each case returns false: a destroyed thing, index -1, index equal to maxSlots, the slot
    /// already taken by the knife at 2, and apparel the pawn is wearing. The spawned steel must
    /// still be on the map afterwards.
    /// </summary>
    [Fact]
    public void StoreItemAt_Refusals()
    {
        PawnBag bag = BagOf("Fool");
        Thing destroyed = Make(Steel, 1);
        destroyed.Destroy();
        Thing steel = SpawnAt(Steel, 10, 12, 12);
        Apparel worn = Bag("Fool");
        pawn.apparel.Wear(worn);
        Manager.StoreItemAt(pawn, Make(Knife), 2);

        Assert.False(Manager.StoreItemAt(pawn, destroyed, 0));
        Assert.False(Manager.StoreItemAt(pawn, steel, -1));
        Assert.False(Manager.StoreItemAt(pawn, steel, bag.maxSlots));
        Assert.False(Manager.StoreItemAt(pawn, steel, 2));
        Assert.False(Manager.StoreItemAt(pawn, worn, 0));
        Assert.True(steel.Spawned);

        // Over capacity counts the whole stack: 45 stored, ten more of mass 1 would make 55.
        Manager.StoreItemAt(pawn, Make(Knife, 44), 0);
        // The knife has mass 1, so the earlier single knife plus the 44 make 45.
        Assert.Equal(45f, bag.CurrentMass);
        // The knife is spawned as one and only then raised to ten, past Knife's stack limit of 1.
        Thing heavy = SpawnAt(Knife, 1, 13, 13);
        heavy.stackCount = 10;
        Assert.False(Manager.StoreItem(pawn, heavy));
        Assert.True(heavy.Spawned);
    }

    /// <summary>
    /// A count below the stack size splits that many into a slot and leaves the rest spawned. A
    /// count equal to the stack stores the original thing itself. A count of 0, or 21 out of 20, is
    /// refused.
    /// </summary>
    [Fact]
    public void StoreItemPartial_StoresTheSplitPartOrTheWholeStack()
    {
        PawnBag bag = BagOf("Fool");
        Thing steel = SpawnAt(Steel, 30, 12, 12);

        Assert.True(Manager.StoreItemPartial(pawn, steel, 10));
        Assert.Equal(20, steel.stackCount);
        Assert.True(steel.Spawned);
        Assert.Equal(10, bag.slots[0].stackCount);

        Assert.False(Manager.StoreItemPartial(pawn, steel, 21));
        Assert.False(Manager.StoreItemPartial(pawn, steel, 0));

        Assert.True(Manager.StoreItemPartial(pawn, steel, 20));
        // The whole-stack path stores the map thing itself rather than a split copy.
        Assert.Same(steel, bag.slots[1]);
        Assert.False(steel.Spawned);

        // With no slot free, the refused part is placed back: the map keeps all 20.
        for (int i = 2; i < bag.maxSlots; i++) bag.slots[i] = Make(Knife);
        // Slots 0 and 1 already hold the two stored steel stacks, so the loop above leaves no slot
        // free.
        Thing pile = SpawnAt(Steel, 20, 14, 14);
        Assert.False(Manager.StoreItemPartial(pawn, pile, 10));
        // Every steel thing on the map is summed. This holds whether the refused 10 were merged
        // back into the pile or placed as a separate thing.
        Assert.Equal(20, Find.CurrentMap.listerThings.AllThings.Where(t => t.def == Steel).Sum(t => t.stackCount));
    }

    /// <summary>
    /// Without useOrEquip, the item goes to the inventory as its own stack. With it: a weapon
    /// becomes primary and moves the old weapon to the inventory, apparel is worn, and food starts
    /// an Ingest job. Retrieving an item the bag no longer holds returns false.
    /// </summary>
    [Fact]
    public void RetrieveItem_ToInventoryOrUsedOrEquipped()
    {
        PawnBag bag = BagOf("Chariot");
        Thing steel = Make(Steel, 5), rifle = Make(Rifle), shirt = Make(Shirt), meal = Make(Meal), otherSteel = Make(Steel, 7);
        // The knife is equipped first so that equipping the rifle has to displace it.
        var oldWeapon = (ThingWithComps)Make(Knife);
        pawn.equipment.AddEquipment(oldWeapon);
        foreach (Thing t in new[] { steel, rifle, shirt, meal, otherSteel }) Manager.StoreItem(pawn, t);

        Assert.True(Manager.RetrieveItem(pawn, steel));
        Assert.Null(bag.slots[0]);
        Assert.True(pawn.inventory.innerContainer.Contains(steel));
        Assert.Equal((5, 7), (steel.stackCount, otherSteel.stackCount));   // not merged into the bag's other stack
        Assert.False(Manager.RetrieveItem(pawn, steel));

        Assert.True(Manager.RetrieveItem(pawn, rifle, useOrEquip: true));
        Assert.Same(rifle, pawn.equipment.Primary);
        Assert.True(pawn.inventory.innerContainer.Contains(oldWeapon));

        Assert.True(Manager.RetrieveItem(pawn, shirt, useOrEquip: true));
        Assert.Contains((Apparel)shirt, pawn.apparel.WornApparel);
        Assert.False(pawn.inventory.innerContainer.Contains(shirt));

        Assert.True(Manager.RetrieveItem(pawn, meal, useOrEquip: true));
        Assert.Same(JobDefOf.Ingest, pawn.jobs.curJob.def);
        Assert.Same(meal, pawn.jobs.curJob.targetA.Thing);
        Assert.True(pawn.inventory.innerContainer.Contains(meal));   // the Ingest job eats it from there
        // Only otherSteel is still in the bag.
        Assert.Equal(1, bag.UsedSlots);
    }

    /// <summary>
    /// The stack limit is 75. Slot order decides the sources: the target at 60 takes all 10 from
    /// slot 1 to reach 70, then 5 from slot 2, leaving 25 there. The return value 2 counts the
    /// stacks drawn from, and a full target returns 0.
    /// </summary>
    [Fact]
    public void MergeItems_FillsTheTargetUpToTheStackLimitAndKeepsQualitiesApart()
    {
        PawnBag bag = BagOf("Hunter");
        Thing target = Make(Steel, 60), emptied = Make(Steel, 10), other = Make(Steel, 30);
        Manager.StoreItemAt(pawn, target, 0);
        Manager.StoreItemAt(pawn, emptied, 1);
        Manager.StoreItemAt(pawn, other, 2);

        Assert.Equal(2, Manager.MergeItems(pawn, target));
        Assert.Equal(new[] { 75, 25 }, new[] { bag.slots[0].stackCount, bag.slots[2].stackCount });
        Assert.Null(bag.slots[1]);
        Assert.False(pawn.inventory.innerContainer.Contains(emptied));   // no 0-count stack left behind
        Assert.Equal(0, Manager.MergeItems(pawn, target));

        Thing good = Make(Rifle), normal = Make(Rifle), alsoGood = Make(Rifle);
        // The chained assignment gives good and alsoGood the Good quality; normal keeps its
        // default.
        good.TryGetComp<CompQuality>().Quality = alsoGood.TryGetComp<CompQuality>().Quality = QualityCategory.Good;
        foreach (Thing t in new[] { good, normal, alsoGood }) Manager.StoreItem(pawn, t);
        // Rifles stack to 1, so even a match of the same quality finds no room.
        Assert.Equal(0, Manager.MergeItems(pawn, good));
        // A thing that is not in the bag merges nothing.
        Assert.Equal(0, Manager.MergeItems(pawn, Make(Steel, 1)));
    }

    /// <summary>
    /// Splitting refuses 0 and the whole stack (10 of 10). Splitting 3 leaves 7, and the new stack
    /// copies the hit points of 40. It lands in slot 1, the first empty one, because slot 0 holds
    /// the knife.
    /// </summary>
    [Fact]
    public void SplitItem_PutsTheSplitPartInTheFirstEmptySlot()
    {
        PawnBag bag = BagOf("Fool");
        Thing steel = Make(Steel, 10);
        Manager.StoreItemAt(pawn, Make(Knife), 0);
        Manager.StoreItemAt(pawn, steel, 2);
        steel.HitPoints = 40;

        Assert.False(Manager.SplitItem(pawn, steel, 10));
        Assert.False(Manager.SplitItem(pawn, steel, 0));
        Assert.True(Manager.SplitItem(pawn, steel, 3));
        Assert.Equal(7, steel.stackCount);
        Assert.Equal((Steel, 3, 40), (bag.slots[1].def, bag.slots[1].stackCount, bag.slots[1].HitPoints));
        Assert.True(pawn.inventory.innerContainer.Contains(bag.slots[1]));

        // With every slot filled, splitting fails, and so does splitting steel that was never
        // stored.
        for (int i = 3; i < bag.maxSlots; i++) bag.slots[i] = Make(Knife);
        Assert.False(Manager.SplitItem(pawn, steel, 2));
        Assert.False(Manager.SplitItem(pawn, Make(Steel, 10), 2));
    }

    [Fact]
    public void ArtStyle_IsKeptInThePreferencesFile()
    {
        Assert.Equal(BagArtStyle.Simple, Manager.GetArtStyle());
        Manager.SetArtStyle(BagArtStyle.Realistic);
        Assert.Equal(BagArtStyle.Realistic, Manager.GetArtStyle());
        // The preferences file gets a tab-separated line holding the key, "s" and the value.
        Assert.Contains("PortableStorage_ArtStyle\ts\tRealistic", File.ReadAllLines(UnityEngine.PlayerPrefs.path));
    }
}
