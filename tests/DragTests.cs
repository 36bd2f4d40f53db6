// Job 7: drag and drop in the bag grid.
using System.Linq;
using HotbarMod;
using UnityEngine;
using Verse;
using Xunit;
using static ModStart;

/// <summary>
/// Each test gets a new pawn with an open bag; BagNow asks Manager for the bag on every read, so
/// each assert sees the slots as the last frame left them.
/// </summary>
public class DragTests
{
    private readonly Pawn pawn = WithOpenBag("Fool");
    private PawnBag BagNow => Manager.GetBag(pawn);

    /// <summary>
    /// The mouse is moved before the MouseDrag frame, so the mouse position and the event name the
    /// same point.
    /// </summary>
    private static void DragTo(Vector2 at)
    {
        MoveMouse(at);
        Root.Frame(new Event { type = EventType.MouseDrag, button = 0, mousePosition = at });
    }

    /// <summary>
    /// The left button also goes into Input.buttonsUp, so code that polls Input.GetMouseButtonUp
    /// sees the release as well as code that reads the MouseUp event.
    /// </summary>
    private static void Release(Vector2 at)
    {
        MoveMouse(at);
        Input.buttonsUp.Add(0);
        Root.Frame(new Event { type = EventType.MouseUp, button = 0, mousePosition = at });
    }

    /// <summary>
    /// A whole left-button drag from the cell of slot from to a screen point: press, one drag frame
    /// at the target, release there.
    /// </summary>
    private static void Drag(int from, Vector2 to) { Press(Cell(from)); DragTo(to); Release(to); }

    [Fact]
    public void Drag_MovesSwapsAndDiscards()
    {
        Thing knife = Make(Knife), steel = Make(Steel, 10);
        Manager.StoreItem(pawn, knife);
        Manager.StoreItem(pawn, steel);

        Press(Cell(0));
        DragTo(Cell(0) + new Vector2(3f, 0f));
        Assert.Same(knife, BagNow.slots[0]);       // a 3 px wobble is still a click
        // Mid-drag the source slot is already empty and the move label shows; the knife lands in
        // slot 4 only on release.
        DragTo(Cell(4));
        Assert.Null(BagNow.slots[0]);
        Assert.True(Label("PS_Move".Translate()));
        Release(Cell(4));
        Assert.Same(knife, BagNow.slots[4]);

        // Dropping on an occupied cell swaps: the knife goes to slot 1 and the steel that was
        // there ends up in slot 4.
        Drag(4, Cell(1));
        Assert.Equal(new[] { knife, steel }, new[] { BagNow.slots[1], BagNow.slots[4] });

        Vector2 mapPoint = new Vector2(100f, 980f);   // cell (3, 3): 32 px a cell from the bottom left
        Press(Cell(1));
        DragTo(mapPoint);
        Assert.True(Label("PS_Discard".Translate()));
        Release(mapPoint);
        Assert.Equal(new IntVec3(3, 0, 3), knife.Position);
        Assert.True(knife.Spawned);
        Assert.Null(BagNow.slots[1]);
        Assert.Equal("NeutralEvent: knife 已丢弃", Messages.history.Single());
    }

    [Fact]
    public void Drag_ReturnsOrCancels()
    {
        Thing steel = Make(Steel, 10);
        Manager.StoreItemAt(pawn, steel, 2);
        Rect w = BagWindow.windowRect;

        Drag(2, w.position + new Vector2(20f, w.height - 20f));    // inside the window, on no cell
        Assert.Same(steel, BagNow.slots[2]);

        Find.CurrentMap.Size = new IntVec3(20, 1, 20);
        Drag(2, new Vector2(1800f, 1000f));                           // off the map
        Assert.Same(steel, BagNow.slots[2]);

        // A right-button press during a drag cancels it: the steel stays in slot 2 and dragging
        // stops.
        Press(Cell(2));
        DragTo(Cell(5));
        Input.buttonsDown.Add(1);
        Root.Frame(new Event { type = EventType.MouseDown, button = 1, mousePosition = Cell(5) });
        Assert.Same(steel, BagNow.slots[2]);
        Assert.False(BagWindow.isDraggingItem);

        // Escape cancels as well, and the steel is neither moved nor dropped on the map.
        Press(Cell(2));
        DragTo(Cell(5));
        Key(KeyCode.Escape);
        Assert.Same(steel, BagNow.slots[2]);
        Assert.False(steel.Spawned);
    }
}
