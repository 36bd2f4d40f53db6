/*
 * Edits the position, size, opacity and digital mode of the clock overlay for one bag type. The
 * constructor copies the layout's watch values into local fields. Each frame the controls change
 * those fields, which are then written straight into the shared layout, and the main window is
 * told to redraw, so edits show live. Only closing the dialog persists them, saving the layout and
 * art style under the bag type.
 */
using UnityEngine;
using Verse;

namespace HotbarMod
{
    public class Dialog_WatchEditor : Window
    {
        private string bagType;
        private BagLayout layout;
        private PortableStorageWindow mainWindow;
        private BagArtStyle artStyle;

        private float watchX;
        private float watchY;
        private float watchSize;
        private float watchAlpha;
        private bool showDigital;
        /// <summary>
        /// Text buffers for the numeric fields, kept apart from the floats so typed text survives
        /// between frames; they must be rebuilt whenever the values change from code, as on reset.
        /// </summary>
        private string xBuffer;
        private string yBuffer;
        private string sizeBuffer;
        private string alphaBuffer;

        public override Vector2 InitialSize => new Vector2(420f, 340f);

        private Vector2 scrollPosition = Vector2.zero;

        public Dialog_WatchEditor(string bagType, BagLayout layout, PortableStorageWindow mainWindow, BagArtStyle artStyle)
        {
            this.bagType = bagType;
            this.layout = layout;
            this.mainWindow = mainWindow;
            this.artStyle = artStyle;

            this.watchX = layout.WatchX;
            this.watchY = layout.WatchY;
            this.watchSize = layout.WatchSize;
            this.watchAlpha = layout.WatchAlpha;
            this.showDigital = layout.WatchDigital;
            this.xBuffer = watchX.ToString("F2");
            this.yBuffer = watchY.ToString("F2");
            this.sizeBuffer = watchSize.ToString("F2");
            this.alphaBuffer = watchAlpha.ToString("F2");

            forcePause = true;
            doCloseX = true;
            absorbInputAroundWindow = true;
            // Escape and Enter do not close the dialog; closing it by any route runs PostClose,
            // which saves.
            closeOnCancel = false;
            closeOnAccept = false;
            layer = WindowLayer.Dialog;
            resizeable = false;
            draggable = true;
        }

        public override void DoWindowContents(Rect inRect)
        {
            Rect outerRect = inRect.ContractedBy(10f);
            
            Widgets.Label(new Rect(outerRect.x, outerRect.y, outerRect.width, 30f), "PS_AdjustWatchFor".Translate(bagType));

            float headerHeight = 35f;
            Rect scrollRect = new Rect(outerRect.x, outerRect.y + headerHeight, outerRect.width, outerRect.height - headerHeight);
            
            // Fixed inner height; the tallest layout needs 166 px: four 32-px rows, an 8-px gap
            // and 30-px buttons.
            float contentHeight = 260f;
            Widgets.BeginScrollView(scrollRect, ref scrollPosition, new Rect(0f, 0f, scrollRect.width - 16f, contentHeight));

            float curY = 0f;
            float rowHeight = 32f;
            float labelWidth = 80f;
            float inputWidth = 60f;
            // The slider fills what remains after the 16-px scrollbar gutter, the label, the input
            // and 10 px of gaps. For a 360-px scroll area that is 360-16-80-60-10 = 194, so the
            // input starts at 279 and ends 5 px before the gutter.
            float sliderWidth = scrollRect.width - 16f - labelWidth - inputWidth - 10f;

            Widgets.Label(new Rect(0f, curY, labelWidth, rowHeight - 4f), "PS_XPosition".Translate());
            // The slider is handled after the text field and a moved slider also rewrites the
            // field's text, so the slider's result is what the frame keeps and the field does not
            // parse its old text back; both controls clamp X to 0..1.
            Widgets.TextFieldNumeric(new Rect(labelWidth + sliderWidth + 5f, curY, inputWidth, rowHeight - 4f), ref watchX, ref xBuffer, 0f, 1f);
            float newX = Widgets.HorizontalSlider(new Rect(labelWidth, curY, sliderWidth, rowHeight - 4f), watchX, 0f, 1f, true, label: watchX.ToString("F2"));
            if (newX != watchX) { watchX = newX; xBuffer = watchX.ToString("F2"); }
            curY += rowHeight;

            Widgets.Label(new Rect(0f, curY, labelWidth, rowHeight - 4f), "PS_YPosition".Translate());
            Widgets.TextFieldNumeric(new Rect(labelWidth + sliderWidth + 5f, curY, inputWidth, rowHeight - 4f), ref watchY, ref yBuffer, 0f, 1f);
            float newY = Widgets.HorizontalSlider(new Rect(labelWidth, curY, sliderWidth, rowHeight - 4f), watchY, 0f, 1f, true, label: watchY.ToString("F2"));
            if (newY != watchY) { watchY = newY; yBuffer = watchY.ToString("F2"); }
            curY += rowHeight;

            Widgets.Label(new Rect(0f, curY, labelWidth, rowHeight - 4f), "PS_Size".Translate());
            Widgets.TextFieldNumeric(new Rect(labelWidth + sliderWidth + 5f, curY, inputWidth, rowHeight - 4f), ref watchSize, ref sizeBuffer, 0.05f, 0.4f);
            float newSize = Widgets.HorizontalSlider(new Rect(labelWidth, curY, sliderWidth, rowHeight - 4f), watchSize, 0.05f, 0.4f, true, label: watchSize.ToString("F2"));
            if (newSize != watchSize) { watchSize = newSize; sizeBuffer = watchSize.ToString("F2"); }
            curY += rowHeight;

            // Opacity only applies to the analogue watch, so its row is hidden in digital mode and
            // the buttons move up 32 px.
            if (!showDigital)
            {
                Widgets.Label(new Rect(0f, curY, labelWidth, rowHeight - 4f), "PS_Opacity".Translate());
                Widgets.TextFieldNumeric(new Rect(labelWidth + sliderWidth + 5f, curY, inputWidth, rowHeight - 4f), ref watchAlpha, ref alphaBuffer, 0.2f, 1f);
                float newAlpha = Widgets.HorizontalSlider(new Rect(labelWidth, curY, sliderWidth, rowHeight - 4f), watchAlpha, 0.2f, 1f, true, label: watchAlpha.ToString("F2"));
                if (newAlpha != watchAlpha) { watchAlpha = newAlpha; alphaBuffer = watchAlpha.ToString("F2"); }
                curY += rowHeight;
            }

            curY += 8f;
            if (Widgets.ButtonText(new Rect(0f, curY, 100f, 30f), "PS_ResetDefaults".Translate()))
            {
                // Defaults come from the def for this bag type, and showDigital is reset too. The
                // buffers are rebuilt so the text fields show the new numbers rather than the old
                // text.
                BagLayout defaults = BagLayoutDef.GetDefault(bagType);
                watchX = defaults.WatchX;
                watchY = defaults.WatchY;
                watchSize = defaults.WatchSize;
                watchAlpha = defaults.WatchAlpha;
                showDigital = defaults.WatchDigital;
                xBuffer = watchX.ToString("F2");
                yBuffer = watchY.ToString("F2");
                sizeBuffer = watchSize.ToString("F2");
                alphaBuffer = watchAlpha.ToString("F2");
            }

            // Only flips the local flag; the write-back below carries it into the layout in the
            // same frame.
            if (Widgets.ButtonText(new Rect(110f, curY, 160f, 30f), showDigital ? "PS_SwitchToWatch".Translate() : "PS_SwitchToDigital".Translate()))
            {
                showDigital = !showDigital;
            }

            Widgets.EndScrollView();

            // Written back every frame, changed or not, so the main window always mirrors the
            // dialog's state.
            layout.WatchX = watchX;
            layout.WatchY = watchY;
            layout.WatchSize = watchSize;
            layout.WatchAlpha = watchAlpha;
            layout.WatchDigital = showDigital;

            mainWindow.NotifyLayoutChanged();
        }

        public override void PostClose()
        {
            base.PostClose();
            // Persists under the bag type together with the art style passed in, which this dialog
            // never changes.
            BagLayoutDef.SaveToPlayerPrefs(bagType, layout, artStyle);
        }
    }
}
