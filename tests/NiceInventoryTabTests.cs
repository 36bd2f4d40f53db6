// Job 15: with the optional NiceInventoryTab mod loaded, bag items leave its worn lists and its mass.
// The mod's start runs once per process, so this runs in a second application domain in which
// that mod is installed.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using System.Collections.Generic;
using RimWorld;
using Verse;
using Xunit;
using static ModStart;

public class NiceInventoryTabTests
{
    [Fact]
    public void WithTheModLoaded_BagItemsLeaveItsListsAndMass()
    {
        AppDomain domain = AppDomain.CreateDomain("WithNiceInventoryTab", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            domain.SetData("otherMod", Path.Combine(ModFolder, "stubs", "NiceInventoryTab"));
            domain.DoCallBack(InspectGear);
            // The meal in the bag is neither listed nor weighed (7.4 kg without the patch).
            Assert.Equal("True|steel x10|Knife, PortableBag_Fool|7", domain.GetData("result"));
        }
        finally { AppDomain.Unload(domain); }
    }

    private static void InspectGear()
    {
        Pawn pawn = NewGame();
        pawn.apparel.Wear(Bag("Fool"));
        pawn.equipment.AddEquipment((ThingWithComps)Make(Knife));
        Manager.StoreItem(pawn, Make(Meal));
        pawn.inventory.innerContainer.TryAdd(Make(Steel, 10));
        // What that mod's gear tab calls when it draws; the test assembly does not reference it.
        object Call(string method, params object[] args) => AccessTools.Method("NiceInventoryTab." + method).Invoke(null, args);
        string Worn(string list, Func<Thing, string> name) =>
            string.Join(", ", ((List<Thing>)AccessTools.Field(AccessTools.TypeByName("NiceInventoryTab.ITab_Pawn_Gear_Patch"), list).GetValue(null)).Select(name));
        Call("ITab_Pawn_Gear_Patch:InspectWornInventory", pawn);
        Call("ITab_Pawn_Gear_Patch:InspectWornEquipment", pawn);
        object mass = Call("MassStatUtility:AllMass", pawn, null);
        AppDomain.CurrentDomain.SetData("result", string.Join("|", Harmony.HasAnyPatches("HotbarMod.NiceInventoryTab"),
            Worn("wornInventory", t => t.Label), Worn("wornEquipment", t => t.def.defName), mass));
    }
}
