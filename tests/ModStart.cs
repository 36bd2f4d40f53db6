// Starts the mod as the example does: loads the mod folder once (defs, strings, textures, the
// assembly, the static constructors with their Harmony patches), then a new game per test with a
// spawned colonist and a clean screen, messages and preferences file.
using System;
using System.IO;
using System.Linq;
using HotbarMod;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class ModStart
{
    public static readonly string ModFolder = FindRoot();
    public static ThingDef Steel, Rifle, Knife, Shirt, Meal;

    static ModStart()
    {
        // A test domain may have another mod installed, loaded first as the game loads mods.
        if (AppDomain.CurrentDomain.GetData("otherMod") is string otherMod) LoadedModManager.LoadMod(otherMod);
        LoadedModManager.LoadMod(ModFolder);
        LoadedModManager.CallAllStaticConstructors();
        Steel = Item("Steel", 0.5f, 75);
        Rifle = Item("Rifle", 3f, 1, d => { d.equipmentType = "Primary"; d.comps.Add(new CompProperties { compClass = typeof(CompQuality) }); });
        Knife = Item("Knife", 1f, 1, d => d.equipmentType = "Primary");
        Shirt = Item("Shirt", 0.3f, 1, d => { d.thingClass = typeof(Apparel); d.apparel = new ApparelProperties(); });
        Meal = Item("Meal", 0.4f, 10, d => { d.ingestible = new IngestibleProperties(); d.comps.Add(new CompProperties_Rottable { daysToRotStart = 4f }); });
    }

    private static string FindRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "About", "About.xml"))) dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
        return dir;
    }

    private static ThingDef Item(string name, float mass, int stackLimit, Action<ThingDef> more = null)
    {
        var def = new ThingDef { defName = name, label = name.ToLower(), stackLimit = stackLimit };
        def.statBases["Mass"] = mass;
        more?.Invoke(def);
        return DefDatabase<ThingDef>.Add(def);
    }

    public static Pawn Colonist;
    public static PortableStorageManager Manager => Find.World.GetComponent<PortableStorageManager>();

    /// <summary>A new game with one spawned colonist at (10, 0, 10) and nothing left over from the last test.</summary>
    public static Pawn NewGame()
    {
        Messages.history.Clear();
        foreach (Window w in Find.WindowStack.windows.ToList()) Find.WindowStack.TryRemove(w, false);
        PlayerPrefs.path = Path.Combine(Path.GetTempPath(), "HotbarModTests", Guid.NewGuid() + ".txt");
        Directory.CreateDirectory(Path.GetDirectoryName(PlayerPrefs.path));
        Game.StartNewGame();
        Colonist = PawnGenerator.GeneratePawn(true);
        GenSpawn.Spawn(Colonist, new IntVec3(10, 0, 10), Find.CurrentMap);
        return Colonist;
    }

    public static Thing Make(ThingDef def, int count = 1)
    {
        Thing t = ThingMaker.MakeThing(def);
        t.stackCount = count;
        return t;
    }

    public static Thing SpawnAt(ThingDef def, int count, int x, int z) => GenSpawn.Spawn(Make(def, count), new IntVec3(x, 0, z), Find.CurrentMap);

    /// <summary>A left press and release at a screen point (top-left origin) in one frame, as the game hands them to the windows.</summary>
    public static void Click(Vector2 at)
    {
        MoveMouse(at);
        Root.Frame(new Event { type = EventType.MouseDown, mousePosition = at }, new Event { type = EventType.MouseUp, mousePosition = at });
    }

    public static void ClickIn(Window window, float x, float y) => Click(window.windowRect.position + new Vector2(x, y));

    public static void MoveMouse(Vector2 at) => Input.mousePosition = new Vector3(at.x, Screen.height - at.y, 0f);

    public static void Ticks(Pawn pawn, int count) { for (int i = 0; i < count; i++) pawn.jobs.JobTrackerTick(); }

    public static void Press(Vector2 at, int button = 0)
    {
        MoveMouse(at);
        Root.Frame(new Event { type = EventType.MouseDown, button = button, mousePosition = at });
    }

    public static void Key(KeyCode key)
    {
        Input.keysDown.Add(key);
        Root.Frame(new Event { type = EventType.KeyDown, keyCode = key });
    }

    /// <summary>Types characters into whatever field lies under the point ('\b' deletes one).</summary>
    public static void Type(Vector2 at, string text)
    {
        MoveMouse(at);
        foreach (char c in text) Root.Frame(new Event { type = EventType.KeyDown, character = c, mousePosition = at });
    }

    /// <summary>The bag window's toolbar button k: style, watch, layout, zoom out, zoom in, minimize.</summary>
    public static Vector2 Tool(int k) => BagWindow.windowRect.position + new Vector2(BagWindow.windowRect.width - 136f + 9f + 22f * k, 9f);

    /// <summary>Whether the last repaint drew something starting so (and ending in that colour).</summary>
    public static bool Drew(string start, string colour = "") => GUI.drawn.Any(d => d.StartsWith(start) && d.EndsWith(colour));
    public static bool Label(string text) => Drew("Label \"" + text + "\"");

    public static PortableStorageWindow BagWindow => Find.WindowStack.WindowOfType<PortableStorageWindow>();

    /// <summary>The screen centre of a bag cell, laid out from the bag's layout as the window lays it out.</summary>
    public static Vector2 Cell(int index)
    {
        PawnBag bag = Manager.GetBag(Colonist);
        BagLayout l = BagLayoutDef.GetLayout(bag.bagType, Manager.GetArtStyle());
        Rect w = BagWindow.windowRect;
        float cellW = (w.width * l.Width - (l.Columns - 1) * l.Padding) / l.Columns;
        float cellH = (w.height * l.Height - (l.Rows - 1) * l.Padding) / l.Rows;
        int r = index / l.Columns, c = index % l.Columns;
        return w.position + new Vector2(w.width * l.StartX + c * (cellW + l.Padding) + cellW / 2f, w.height * l.StartY + r * (cellH + l.Padding) + cellH / 2f);
    }

    /// <summary>A colonist wearing the bag, selected, with the bag window open after one frame.</summary>
    public static Pawn WithOpenBag(string type)
    {
        Pawn pawn = NewGame();
        pawn.apparel.Wear(Bag(type));
        Find.Selector.Select(pawn);
        Root.Frame();
        return pawn;
    }

    public static Apparel Bag(string type) => (Apparel)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("PortableBag_" + type));
}
