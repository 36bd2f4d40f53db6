// Jobs 12 and 13: the layout and watch editors, live in the bag window and saved on close.
using System.IO;
using HotbarMod;
using UnityEngine;
using Verse;
using Xunit;
using static ModStart;

public class EditorTests
{
    private readonly Pawn pawn = WithOpenBag("Fool");
    private static BagLayout Saved => BagLayoutDef.GetLayout("Fool", BagArtStyle.Simple);

    // The layout editor opens at (750, 300); its rows start at (760, 345).
    private static readonly Vector2 LayoutX = new Vector2(1109f, 359f), LayoutYSliderThreeQuarters = new Vector2(1015.5f, 391f), LayoutReset = new Vector2(810f, 496f),
        OffsetXAt25 = new Vector2(1015.5f, 609f), ResetCell = new Vector2(820f, 682f), LayoutCloseX = new Vector2(1157f, 313f);
    // The watch editor opens at (750, 370); its rows start at (760, 415).
    private static readonly Vector2 WatchX = new Vector2(1109f, 429f), WatchYSliderMiddle = new Vector2(957f, 461f), WatchCloseX = new Vector2(1157f, 383f);
    private static Vector2 WatchToggle(bool digital) => new Vector2(950f, digital ? 534f : 566f);
    private static Vector2 WatchReset(bool digital) => new Vector2(810f, digital ? 534f : 566f);

    [Fact]
    public void LayoutEditor_EditsLiveAndSavesOnClose()
    {
        Click(Tool(2));
        Type(LayoutX, "\b\b5");                  // 0.31 -> 0.5
        Press(LayoutYSliderThreeQuarters);       // 0.27 -> 0.7525, kept as the field shows it: 0.75
        Assert.True(Drew("BoxSolid (204.8, 307.2"));  // the grid now starts half way across and 3/4 down the 409.6 px window
        Click(OffsetXAt25);
        Click(LayoutCloseX);

        Assert.Null(Find.WindowStack.WindowOfType<Dialog_BagLayoutEditor>());
        Assert.Contains("BagLayout_Fool_Simple_StartX\tf\t0.5", File.ReadAllLines(PlayerPrefs.path));
        Assert.Equal((0.5f, 0.75f, 25f), (Saved.StartX, Saved.StartY, Saved.slotOffsets[0].x));

        BagLayoutDef.ResetSlotOffsets("Fool", BagArtStyle.Simple);
        Assert.Equal((0.5f, 0f), (Saved.StartX, Saved.slotOffsets[0].x));
    }

    [Fact]
    public void LayoutEditor_Resets()
    {
        Click(Tool(2));
        Type(LayoutX, "\b\b5");
        Click(OffsetXAt25);
        Click(LayoutReset);
        Click(ResetCell);
        Click(LayoutCloseX);
        Assert.Equal((0.31f, 0f), (Saved.StartX, Saved.slotOffsets[0].x));
    }

    [Fact]
    public void WatchEditor_EditsLiveSavesAndResets()
    {
        Click(Tool(1));
        Type(WatchX, "\b\b\b\b0.5");
        Click(WatchToggle(false));
        Press(WatchYSliderMiddle);               // 0.21 -> 0.5
        Assert.True(Drew("Label \"0/50 kg\" (164.8, 194.8"));   // digital, centred at half the width and height
        Click(WatchCloseX);
        Assert.Equal((0.5f, 0.5f, true), (Saved.WatchX, Saved.WatchY, Saved.WatchDigital));

        Click(Tool(1));
        Click(WatchReset(true));
        Click(WatchCloseX);
        Assert.Equal((0.85f, false), (Saved.WatchX, Saved.WatchDigital));
    }
}
