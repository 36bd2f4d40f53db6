// Job 1: the mod folder loads as the game loads it, and its start applies the Harmony patches.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using HotbarMod;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Xunit;

public class ModLoadTests
{
    /// <summary>
    /// These are the seven bag types whose defs, comps and textures are checked.
    /// </summary>
    private static readonly string[] BagTypes = { "Fool", "Chariot", "Hunter", "Magic", "Surgical", "Scripture", "HiveCyst" };

    /// <summary>
    /// Each type's def must make Apparel whose comp names that type, with both a plain and a
    /// "_Simple" texture.
    /// </summary>
    [Fact]
    public void LoadingTheModFolder_GivesDefsStringsTexturesAndPatches()
    {
        string root = ModStart.ModFolder;
        foreach (string type in BagTypes)
        {
            Thing bag = ModStart.Bag(type);
            Assert.IsType<Apparel>(bag);
            Assert.Equal(type, bag.TryGetComp<Comp_PortableStorageBag>().Props.bagType);
            Assert.NotNull(ContentFinder<Texture2D>.Get("UI/Bags/Bag_" + type, false));
            Assert.NotNull(ContentFinder<Texture2D>.Get("UI/Bags/Bag_" + type + "_Simple", false));
        }
        // The Magic bag's rot multiplier is 0.
        Assert.Equal(0f, ModStart.Bag("Magic").TryGetComp<Comp_PortableStorageBag>().Props.rotRateMultiplier);
        Assert.Equal(typeof(JobDriver_StoreToPortableBag), DefDatabase<JobDef>.GetNamed("StoreToPortableBag").driverClass);
        Assert.NotNull(DefDatabase<HediffDef>.GetNamedSilentFail("SurgicalCaseAnxiety"));
        Assert.NotNull(DefDatabase<HediffDef>.GetNamedSilentFail("ScriptureCalm"));

        // All source files are joined and every quoted PS_ key is collected once. There must be
        // exactly 52 keys, and each must translate to something other than itself.
        string src = string.Concat(Directory.GetFiles(Path.Combine(root, "src"), "*.cs").Select(File.ReadAllText));
        var keys = Regex.Matches(src, "\"(PS_\\w+)\"").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToList();
        Assert.Equal(52, keys.Count);
        Assert.DoesNotContain(keys, k => k.Translate() == k);
        // Every texture path passed literally to ContentFinder in the sources must resolve.
        var textures = Regex.Matches(src, "ContentFinder<Texture2D>.Get\\(\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value);
        Assert.DoesNotContain(textures, t => ContentFinder<Texture2D>.Get(t, false) == null);

        MethodBase[] targets =
        {
            AccessTools.Method(typeof(ITab_Pawn_Gear), "DrawThingRow"), AccessTools.Method(typeof(MassUtility), "GearMass"),
            AccessTools.Method(typeof(CompRottable), "CompTickRare"), AccessTools.Method(typeof(JobGiver_DropUnusedInventory), "Drop"),
        };
        // All four methods must carry patches owned by this Harmony id.
        Assert.All(targets, t => Assert.Contains("HotbarMod.BagInventoryFix", Harmony.GetPatchInfo(t).Owners));
        // No NiceInventoryTab patches exist here, because that mod is loaded only in the separate
        // domain used by NiceInventoryTabTests.
        Assert.False(Harmony.HasAnyPatches("HotbarMod.NiceInventoryTab"));
    }
}
