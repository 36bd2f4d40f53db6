// Stand-in for the game: Verse's windows, window stack, float menus and widgets. Widgets answer
// the current event (Event.current) and record what they draw in GUI.drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace Verse
{
    public enum WindowLayer { GameUI, Dialog }

    public abstract class Window
    {
        public WindowLayer layer = WindowLayer.Dialog;
        public Rect windowRect;
        public bool doCloseButton;
        public bool doCloseX;
        public bool closeOnAccept = true;
        public bool closeOnCancel = true;
        public bool closeOnClickedOutside;
        public bool forcePause;
        public bool preventCameraMotion = true;
        public bool doWindowBackground = true;
        public bool onlyOneOfTypeAllowed = true;
        public bool absorbInputAroundWindow;
        public bool resizeable;
        public bool draggable;
        public bool drawShadow = true;
        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        public bool IsOpen => Find.WindowStack.windows.Contains(this);
        public abstract void DoWindowContents(Rect inRect);
        public virtual void PostOpen() { }
        public virtual void PostClose() { }
        public virtual void WindowUpdate() { }

        /// <summary>Hands the current event to DoWindowContents in window-local coordinates, then draws the close X when asked.</summary>
        public virtual void WindowOnGUI()
        {
            Event e = Event.current;
            Vector2 global = e.mousePosition;
            e.mousePosition = global - windowRect.position;
            Widgets.windowOffset = windowRect.position;
            // DoWindowContents gets the whole window as inRect here, while the game hands it the
            // window contracted by its 18 px margin.
            DoWindowContents(new Rect(0f, 0f, windowRect.width, windowRect.height));
            // Only the close X is drawn; a window with doCloseButton set gets no bottom close
            // button in this stub, unlike the game.
            if (doCloseX && Widgets.ButtonImage(new Rect(windowRect.width - 22f, 4f, 18f, 18f), TexButton.CloseXSmall, true)) Close();
            Widgets.windowOffset = Vector2.zero;
            e.mousePosition = global;
        }

        public virtual void OnCancelKeyPressed()
        {
            if (closeOnCancel) { Close(); Event.current.Use(); }
        }

        public virtual void Close(bool doCloseSound = true) { Find.WindowStack.TryRemove(this, doCloseSound); }
    }

    public class WindowStack
    {
        /// <summary>Open windows, bottom first: by layer, then in the order they opened.</summary>
        public readonly List<Window> windows = new List<Window>();

        public void Add(Window window)
        {
            if (window.onlyOneOfTypeAllowed)
                foreach (Window w in windows.Where(w => w.GetType() == window.GetType()).ToList()) TryRemove(w, false);
            Vector2 size = window.InitialSize;
            window.windowRect = new Rect((UI.screenWidth - size.x) / 2f, (UI.screenHeight - size.y) / 2f, size.x, size.y);
            windows.Insert(windows.FindLastIndex(w => w.layer <= window.layer) + 1, window);
            window.PostOpen();
        }

        public bool TryRemove(Window window, bool doCloseSound = true)
        {
            // doCloseSound is ignored and no sound plays, while the game plays the window's close
            // sound when asked.
            if (!windows.Remove(window)) return false;
            window.PostClose();
            return true;
        }

        public T WindowOfType<T>() where T : Window => windows.OfType<T>().LastOrDefault();

        public void WindowsUpdate()
        {
            foreach (Window w in windows.ToList()) if (w.IsOpen) w.WindowUpdate();
        }

        /// <summary>Escape goes to the topmost window; other events go to each window, topmost first, until one uses it.</summary>
        public void WindowStackOnGUI()
        {
            Event e = Event.current;
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape && windows.Count > 0)
            {
                windows[windows.Count - 1].OnCancelKeyPressed();
                return;
            }
            if (e.type == EventType.MouseDown)
                foreach (Window w in windows.ToList())
                    if (w.closeOnClickedOutside && !w.windowRect.Contains(e.mousePosition)) TryRemove(w);
            for (int i = windows.Count - 1; i >= 0; i--)
            {
                if (i >= windows.Count) continue;
                Window w = windows[i];
                EventType before = e.type;
                bool mouseEvent = before == EventType.MouseDown || before == EventType.MouseUp || before == EventType.ScrollWheel;
                // absorbInputAroundWindow is not honoured here: a mouse event outside a window
                // passes on to the windows below it, where the game absorbs it.
                if (mouseEvent && !w.windowRect.Contains(e.mousePosition)) continue;
                Widgets.currentWindow = w;
                w.WindowOnGUI();
                Widgets.currentWindow = null;
                if (mouseEvent && e.type != EventType.Used) e.Use();
                if (e.type == EventType.Used) break;
            }
        }
    }

    public enum MenuOptionPriority { Default }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        /// <summary>
        /// Only the label and action are kept; the priority, mouseover action, extra part and
        /// revalidation targets are ignored, so options are never sorted or revalidated as they are
        /// in the game.
        /// </summary>
        public FloatMenuOption(string label, Action action, MenuOptionPriority priority, Action<Rect> mouseoverGuiAction = null, Thing revalidateClickTarget = null, float extraPartWidth = 0f, Func<Rect, bool> extraPartOnGUI = null, WorldObject revalidateWorldClickTarget = null, bool playSelectionSound = true)
        {
            Label = label;
            this.action = action;
        }
        public bool Disabled => action == null;
        public void Chosen() { action?.Invoke(); }
    }

    /// <summary>A list of options, 30 px a row; clicking a row chooses it and closes the menu.</summary>
    public class FloatMenu : Window
    {
        public const float RowHeight = 30f;
        public List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options)
        {
            this.options = options;
            closeOnClickedOutside = true;
        }
        public override Vector2 InitialSize => new Vector2(300f, RowHeight * options.Count);

        public override void PostOpen()
        {
            Vector2 m = UI.MousePositionOnUIInverted;
            windowRect.position = m;
        }

        public override void DoWindowContents(Rect inRect)
        {
            for (int i = 0; i < options.Count; i++)
                if (Widgets.ButtonText(new Rect(0f, i * RowHeight, inRect.width, RowHeight), options[i].Label))
                {
                    Close();
                    options[i].Chosen();
                }
        }
    }

    public class Dialog_Slider : Window
    {
        public Func<int, string> textGetter;
        public int from;
        public int to;
        public Action<int> confirmAction;
        public int curValue;
        public Dialog_Slider(Func<int, string> textGetter, int from, int to, Action<int> confirmAction, int startingValue, float roundTo)
        {
            this.textGetter = textGetter;
            this.from = from;
            this.to = to;
            this.confirmAction = confirmAction;
            curValue = startingValue;
        }
        public override Vector2 InitialSize => new Vector2(300f, 130f);

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(0f, 0f, inRect.width, 30f), textGetter(curValue));
            curValue = (int)Math.Round(Widgets.HorizontalSlider(new Rect(0f, 40f, inRect.width, 30f), curValue, from, to, true, null));
            if (Widgets.ButtonText(new Rect(0f, inRect.height - 35f, inRect.width / 2f, 35f), "CancelButton".Translate())) Close();
            if (Widgets.ButtonText(new Rect(inRect.width / 2f, inRect.height - 35f, inRect.width / 2f, 35f), "OK".Translate()))
            {
                confirmAction(curValue);
                Close();
            }
        }
    }

    public static class Widgets
    {
        internal static Window currentWindow;
        internal static Vector2 windowOffset;
        private static readonly Stack<Vector2> scrollShifts = new Stack<Vector2>();

        private static bool Clicked(Rect rect)
        {
            Event e = Event.current;
            if (e.type != EventType.MouseUp || e.button != 0 || !rect.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        public static void Label(Rect rect, string label) { GUI.Record("Label \"" + label + "\"", rect); }

        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true)
        {
            GUI.Record("Button \"" + label + "\"", rect);
            return Clicked(rect) && active;
        }

        public static bool ButtonImage(Rect butRect, Texture2D tex, bool doMouseoverSound)
        {
            GUI.Record("Button " + tex?.name, butRect);
            return Clicked(butRect);
        }

        /// <summary>Contents are laid out in viewRect space, shifted by the scroll position; the wheel scrolls.</summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect)
        {
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && outRect.Contains(e.mousePosition))
            {
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + e.delta.y * 20f, 0f, Math.Max(0f, viewRect.height - outRect.height));
                e.Use();
            }
            Vector2 shift = outRect.position - scrollPosition;
            scrollShifts.Push(shift);
            e.mousePosition = e.mousePosition - shift;
        }

        public static void EndScrollView()
        {
            Event.current.mousePosition = Event.current.mousePosition + scrollShifts.Pop();
        }

        /// <summary>A keypress while the mouse is over the field appends its character (backspace removes one); the buffer then sets the value on every event, as a field that is not being typed into does in the game.</summary>
        public static void TextFieldNumeric<T>(Rect rect, ref T val, ref string buffer, float min, float max) where T : struct
        {
            if (buffer == null) buffer = Convert.ToString(val, CultureInfo.InvariantCulture);
            buffer = TextField(rect, buffer);
            if (float.TryParse(buffer, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                val = (T)Convert.ChangeType(Mathf.Clamp(f, min, max), typeof(T), CultureInfo.InvariantCulture);
        }

        public static string TextField(Rect rect, string text)
        {
            Event e = Event.current;
            if (e.type == EventType.KeyDown && rect.Contains(e.mousePosition))
            {
                if (e.character == '\b') text = text.Length > 0 ? text.Substring(0, text.Length - 1) : text;
                else if (e.character != '\0') text += e.character;
                e.Use();
            }
            GUI.Record("TextField \"" + text + "\"", rect);
            return text;
        }

        /// <summary>A press or drag inside the bar sets the value from the mouse's x position; the value is kept within min..max.</summary>
        public static float HorizontalSlider(Rect rect, float value, float min, float max, bool middleAlignment, string label)
        {
            Event e = Event.current;
            value = Mathf.Clamp(value, min, max);
            if ((e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && e.button == 0 && rect.Contains(e.mousePosition))
            {
                value = min + (e.mousePosition.x - rect.x) / rect.width * (max - min);
                e.Use();
            }
            GUI.Record("Slider \"" + label + "\" " + value.ToString(CultureInfo.InvariantCulture), rect);
            return value;
        }

        public static void Checkbox(float x, float y, ref bool checkOn)
        {
            var rect = new Rect(x, y, 24f, 24f);
            if (Clicked(rect)) checkOn = !checkOn;
            GUI.Record("Checkbox " + checkOn, rect);
        }

        public static void ThingIcon(Rect rect, Thing thing) { GUI.Record("ThingIcon " + thing?.ThingID, rect); }
        public static void DrawHighlight(Rect rect) { GUI.Record("Highlight", rect); }
        public static void DrawLineHorizontal(float x, float y, float length) { GUI.Record("Line", new Rect(x, y, length, 1f)); }

        public static void DrawBoxSolid(Rect rect, Color color)
        {
            Color old = GUI.color;
            GUI.color = color;
            GUI.Record("BoxSolid", rect);
            GUI.color = old;
        }

        public static void DrawBox(Rect rect, int thickness) { GUI.Record("Box " + thickness, rect); }
    }

    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font { get; set; } = GameFont.Small;
        public static TextAnchor Anchor { get; set; }
        /// <summary>A plain monospaced measure: 6, 7 or 9 px a character and 16, 22 or 28 px a line by font.</summary>
        public static Vector2 CalcSize(string text)
        {
            int f = (int)Font;
            string[] lines = (text ?? "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * (6 + f * 1.5f), lines.Length * (16 + f * 6));
        }
    }

    public struct TipSignal
    {
        public string text;
        public static implicit operator TipSignal(string str) => new TipSignal { text = str };
        public static implicit operator TipSignal(TaggedString str) => new TipSignal { text = str };
    }

    public static class TooltipHandler
    {
        public static void TipRegion(Rect rect, TipSignal tip)
        {
            if (Mouse.IsOver(rect)) GUI.Record("Tip \"" + tip.text + "\"", rect);
        }
    }

    public static class Mouse
    {
        /// <summary>True when the mouse is inside the rect (current GUI coordinates) and inside the window being drawn.</summary>
        public static bool IsOver(Rect rect)
        {
            if (!rect.Contains(Event.current.mousePosition)) return false;
            return Widgets.currentWindow == null || Widgets.currentWindow.windowRect.Contains(UI.MousePositionOnUIInverted);
        }
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect rect, float margin) => new Rect(rect.x + margin, rect.y + margin, rect.width - 2f * margin, rect.height - 2f * margin);
    }

    public static class UI
    {
        public const float CellPixels = 32f;
        /// <summary>
        /// The screen size is fixed at 1920 by 1080 here, while the game derives it from
        /// Screen.width and Screen.height divided by the UI scale.
        /// </summary>
        public static int screenWidth = 1920;
        public static int screenHeight = 1080;

        /// <summary>Input.mousePosition (bottom-left origin) in top-left UI coordinates.</summary>
        public static Vector2 MousePositionOnUIInverted => new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) / Prefs.UIScale;

        /// <summary>The camera looks straight down at the map from cell (0,0) at the screen's bottom-left, 32 px a cell.</summary>
        public static IntVec3 MouseCell()
        {
            var c = new IntVec3((int)(Input.mousePosition.x / CellPixels), 0, (int)(Input.mousePosition.y / CellPixels));
            return Find.CurrentMap != null && c.InBounds(Find.CurrentMap) ? c : IntVec3.Invalid;
        }
    }

    public static class Prefs
    {
        public static bool DevMode;
        public static float UIScale = 1f;
    }

    [StaticConstructorOnStartup]
    public static class TexButton
    {
        public static readonly Texture2D Plus = new Texture2D(24, 24) { name = "UI/Buttons/Plus" };
        public static readonly Texture2D Minus = new Texture2D(24, 24) { name = "UI/Buttons/Minus" };
        public static readonly Texture2D CloseXSmall = new Texture2D(24, 24) { name = "UI/Buttons/CloseXSmall" };
    }
}
