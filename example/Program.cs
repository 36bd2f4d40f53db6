// The start: does the game's part and no more. Loads the mod folder, starts a game with a map and
// one player colonist, puts on the bag named on the command line, selects the colonist, runs a
// frame and prints what came of it.
// Usage: dotnet run --project example -- [BagType] [modFolder]
using System;
using System.Linq;
using RimWorld;
using Verse;

public static class Program
{
    public static int Main(string[] args)
    {
        string bagType = args.Length > 0 ? args[0] : "Fool";
        string modFolder = args.Length > 1 ? args[1] : ".";
        ModContentPack mod = LoadedModManager.LoadMod(modFolder);
        LoadedModManager.CallAllStaticConstructors();
        Console.WriteLine("Loaded mod: " + mod.Name + " (" + mod.PackageId + ")");

        Game game = Game.StartNewGame();
        Pawn colonist = PawnGenerator.GeneratePawn(true);
        GenSpawn.Spawn(colonist, new IntVec3(10, 0, 10), game.Maps[0]);
        ThingDef bagDef = DefDatabase<ThingDef>.GetNamed("PortableBag_" + bagType);
        if (bagDef == null) return 1;
        colonist.apparel.Wear((Apparel)ThingMaker.MakeThing(bagDef), true);
        Find.Selector.Select(colonist);
        Root.Frame();

        dynamic manager = game.World.components.First(c => c.GetType().Name == "PortableStorageManager");
        dynamic bag = manager.GetBag(colonist);
        Console.WriteLine("Colonist wears: " + string.Join(", ", colonist.apparel.WornApparel.Select(a => a.LabelCap)));
        Console.WriteLine("Bag type: " + bag.bagType + ", slots: " + bag.maxSlots + ", capacity: " + bag.maxCapacity + " kg");
        Console.WriteLine("Bag window open: " + Find.WindowStack.windows.Any(w => w.GetType().Name == "PortableStorageWindow"));
        return 0;
    }
}
