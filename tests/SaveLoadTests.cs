// Job 16: the world's save keeps every bag and the window's state, and loading brings them back.
using System.IO;
using System.Linq;
using HotbarMod;
using UnityEngine;
using Verse;
using Xunit;
using static ModStart;

public class SaveLoadTests
{
    /// <summary>
    /// The save sits next to the per-test preferences file, which has a unique name, so tests never
    /// share a save.
    /// </summary>
    private static string SavePath => Path.ChangeExtension(PlayerPrefs.path, ".rws");

    [Fact]
    public void SaveAndLoad_BringBackBagsWindowStateAndScale()
    {
        // The later assertion expects this bag to load as minimized after the Escape key and the
        // frames that follow it.
        Pawn pawn = WithOpenBag("Chariot");
        Manager.StoreItemAt(pawn, Make(Steel, 10), 0);
        Manager.StoreItemAt(pawn, Make(Knife), 5);
        Manager.scale = 1.2f;
        BagWindow.windowRect.position = new Vector2(300f, 200f);
        Root.Frame();
        Key(KeyCode.Escape);
        Root.Frame();

        Scribe.SaveGame(Current.Game, SavePath);
        Game loaded = Scribe.LoadGame(SavePath);

        var manager = loaded.World.GetComponent<PortableStorageManager>();
        Pawn again = loaded.Maps[0].mapPawns.AllPawnsSpawned.Single();
        PawnBag bag = manager.GetBag(again);
        Assert.Equal(("Chariot", 12, 100f), (bag.bagType, bag.maxSlots, bag.maxCapacity));
        Assert.Equal((Steel, 10), (bag.slots[0].def, bag.slots[0].stackCount));
        Assert.Equal(Knife, bag.slots[5].def);
        Assert.True(again.inventory.innerContainer.Contains(bag.slots[0]) && again.inventory.innerContainer.Contains(bag.slots[5]));
        Assert.Equal(2, bag.UsedSlots);
        // Scale, window position and a fixed minimized position must all come back from the save.
        Assert.Equal((1.2f, new Vector2(300f, 200f), new Vector2(925f, 721f)), (manager.scale, manager.windowPosition, manager.minimizedPosition));
        Assert.True(manager.GetBagMinimized(again));
    }

    /// <summary>
    /// A manager element with no children must still load with defaults.
    /// </summary>
    [Fact]
    public void Load_OfASaveLackingTheKeys_GivesDefaultsAndEmptyBags()
    {
        Pawn pawn = NewGame();
        // The save holds one empty map and a manager element with no saved fields.
        File.WriteAllText(SavePath, "<savegame><maps><li/></maps><worldComponents><li Class=\"HotbarMod.PortableStorageManager\"/></worldComponents></savegame>");
        var manager = Scribe.LoadGame(SavePath).World.GetComponent<PortableStorageManager>();
        // Defaults are scale 1, window position (-1, -1), no bags, and no pawn minimized.
        Assert.Equal((1f, new Vector2(-1f, -1f)), (manager.scale, manager.windowPosition));
        Assert.Empty(manager.bags);
        Assert.False(manager.GetBagMinimized(pawn));
        // A pawn with no record can still be marked minimized after such a load.
        manager.SetBagMinimized(pawn, true);
        Assert.True(manager.GetBagMinimized(pawn));
    }
}
