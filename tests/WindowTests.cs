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
        Key(KeyCode.Escape);
        Assert.Equal(70f, BagWindow.windowRect.width);

        Find.Selector.ClearSelection();
        Find.Selector.Select(second);
        Root.Frame();
        Assert.Contains(GUI.drawn, d => d.StartsWith("Texture UI/Bags/Bag_Chariot_Simple"));
        BagWindow.windowRect.position = new Vector2(300f, 200f);   // where the player dragged it
        Root.Frame();
        Assert.Equal(new Vector2(300f, 200f), Manager.windowPosition);

        Find.Selector.ClearSelection();
        Root.Frame();
        Assert.Null(BagWindow);
        Find.Selector.Select(first);
        Root.Frame();
        Assert.True(Manager.GetBagMinimized(first));
        Assert.Equal(70f, BagWindow.windowRect.width);
        Find.Selector.ClearSelection();
        Find.Selector.Select(second);
        Root.Frame();
        Assert.Equal(new Rect(300f, 200f, 409.6f, 409.6f).ToString(), BagWindow.windowRect.ToString());

        second.IsColonistPlayerControlled = false;
        Root.Frame();
        Assert.Null(BagWindow);
    }
}
