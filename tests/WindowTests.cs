// Jobs 3 and 8: the bag window follows the selection, and its toolbar.
using System.IO;
using System.Linq;
using HotbarMod;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;
using static ModStart;

public class WindowTests
{
    [Fact]
    public void Window_FollowsTheSelectionAndKeepsPositionAndMinimizedStates()
    {
        Pawn first = WithOpenBag("Fool");
        Assert.True(BagWindow.IsOpen);
        Assert.Contains(GUI.drawn, d => d.StartsWith("Texture UI/Bags/Bag_Fool_Simple"));

        Pawn second = PawnGenerator.GeneratePawn(true);
        GenSpawn.Spawn(second, new IntVec3(20, 0, 20), Find.CurrentMap);
        second.apparel.Wear(Bag("Chariot"));
        // Escape minimizes the first pawn's window, shrinking it to the 70-wide collapsed size.
        Key(KeyCode.Escape);
        Assert.Equal(70f, BagWindow.windowRect.width);

        Find.Selector.ClearSelection();
        Find.Selector.Select(second);
        // A single frame after the selection changes is enough for the window to switch to the
        // second pawn's bag.
        Root.Frame();
        Assert.Contains(GUI.drawn, d => d.StartsWith("Texture UI/Bags/Bag_Chariot_Simple"));
        BagWindow.windowRect.position = new Vector2(300f, 200f);   // where the player dragged it
        // The dragged position is copied into Manager.windowPosition only after a frame runs, so
        // it can be reused when the window reopens.
        Root.Frame();
        Assert.Equal(new Vector2(300f, 200f), Manager.windowPosition);

        Find.Selector.ClearSelection();
        Root.Frame();
        // Clearing the selection closes the window. Reselecting the first pawn restores its
        // minimized state, so that state is kept per pawn.
        Assert.Null(BagWindow);
        Find.Selector.Select(first);
        Root.Frame();
        Assert.True(Manager.GetBagMinimized(first));
        Assert.Equal(70f, BagWindow.windowRect.width);
        Find.Selector.ClearSelection();
        Find.Selector.Select(second);
        Root.Frame();
        // The second pawn was never minimized, so its window reopens at the dragged position at
        // full size. Here 409.6 is 512 times 0.8.
        Assert.Equal(new Rect(300f, 200f, 409.6f, 409.6f).ToString(), BagWindow.windowRect.ToString());

        second.IsColonistPlayerControlled = false;
        // The window also closes when the selected pawn is no longer a player-controlled colonist.
        Root.Frame();
        Assert.Null(BagWindow);
    }

    [Fact]
    public void Toolbar_StyleZoomAndMinimize()
    {
        WithOpenBag("Fool");
        MoveMouse(Tool(0));
        Root.Frame();
        Assert.Contains(GUI.drawn, d => d.StartsWith("Tip \"" + "PS_CurrentSimplified".Translate()));
        Click(Tool(0));
        Root.Frame();
        // The chosen art style is saved to the PlayerPrefs file as a tab-separated line holding
        // the key, a type letter and the value.
        Assert.Contains("PortableStorage_ArtStyle\ts\tRealistic", File.ReadAllLines(PlayerPrefs.path));
        Assert.Contains(GUI.drawn, d => d.StartsWith("Texture UI/Bags/Bag_Fool ("));
        Assert.Contains(GUI.drawn, d => d.StartsWith("Tip \"" + "PS_CurrentRealistic".Translate()));

        for (int i = 0; i < 3; i++) Click(Tool(3));
        Assert.Equal(0.6f, Manager.scale, 3);
        Assert.Equal(512f * 0.6f, BagWindow.windowRect.width, 2);
        for (int i = 0; i < 10; i++) Click(Tool(4));
        // Ten zoom-in clicks leave the scale at exactly 1.5.
        Assert.Equal(1.5f, Manager.scale, 3);

        Click(Tool(5));
        Assert.Equal(70f, BagWindow.windowRect.width);
        Press(BagWindow.windowRect.center);
        // Pressing the collapsed window restores it at the current scale: 512 times 1.5 gives 768.
        Assert.Equal(768f, BagWindow.windowRect.width);
    }

    [Fact]
    public void DevMode_TypeButtonsAndRedOverlay()
    {
        Prefs.DevMode = true;
        try
        {
            Pawn pawn = WithOpenBag("Fool");
            // In dev mode, one red box is drawn per slot, which gives 9 for the Fool bag and 12
            // once the "C" button switches the type.
            Assert.Equal(9, GUI.drawn.Count(d => d.StartsWith("BoxSolid") && d.EndsWith("RGBA(1, 0, 0, 0.15)")));
            // The "C" button is found at 8 + 24 + 10 pixels right of and 10 pixels below the
            // window's corner.
            Click(BagWindow.windowRect.position + new Vector2(8f + 24f + 10f, 10f));   // "C"
            Root.Frame();
            Assert.Equal(12, Manager.GetBag(pawn).maxSlots);
            Assert.Equal(12, GUI.drawn.Count(d => d.StartsWith("BoxSolid") && d.EndsWith("RGBA(1, 0, 0, 0.15)")));
        }
        finally { Prefs.DevMode = false; }
    }
}
