/*
 * Provides a window that edits one bag type's layout by writing straight into the BagLayout object
 * it was given. Position and size live in the window's own fields, each bound to both a text field
 * and a slider. At the end of every frame they are copied back into the layout, and
 * mainWindow.NotifyLayoutChanged is called. Slot offsets are edited directly in the layout's list.
 * Closing the window saves the layout to PlayerPrefs under the bag type and art style it was
 * opened with.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;

namespace HotbarMod
{
    public class Dialog_BagLayoutEditor : Window
    {
        private string bagType;
        private BagLayout layout;
        private PortableStorageWindow mainWindow;
        private BagArtStyle artStyle;
        /// <summary>
        /// Working copies of the layout's position and size, copied back into the layout every
        /// frame.
        /// </summary>
        private float startX, startY, width, height;
        /// <summary>
        /// Text buffers for the numeric fields. They must be rewritten whenever the value changes
        /// outside the field, as the reset button does, or the field keeps showing the old text.
        /// </summary>
        private string xBuffer, yBuffer, wBuffer, hBuffer;
        private int selectedSlot;
        private Vector2 scrollPos;

        public Dialog_BagLayoutEditor(string bagType, BagLayout layout, PortableStorageWindow mainWindow,
            BagArtStyle artStyle)
        {
            this.bagType = bagType;
            this.layout = layout;
            this.mainWindow = mainWindow;
            this.artStyle = artStyle;
            this.startX = layout.StartX;
            this.startY = layout.StartY;
            this.width = layout.Width;
            this.height = layout.Height;
            xBuffer = startX.ToString("F2");
            yBuffer = startY.ToString("F2");
            wBuffer = width.ToString("F2");
            hBuffer = height.ToString("F2");
            selectedSlot = 0;
            // The game pauses while the window is open. Escape and Enter do not close it, so it
            // closes through the X button.
            forcePause = true;
            doCloseX = true;
            absorbInputAroundWindow = true;
            closeOnCancel = false;
            closeOnAccept = false;
            layer = WindowLayer.Dialog;
            resizeable = false;
            draggable = true;
        }

        public override Vector2 InitialSize => new Vector2(420, 480);

        public override void DoWindowContents(Rect inRect)
        {
            Rect rect = inRect.ContractedBy(10f);
            Rect titleRect = new Rect(rect.x, rect.y, rect.width, 30);
            Widgets.Label(titleRect, "调整背包布局: " + bagType);

            float titleHeight = 30f;
            // The scroll area sits below the 30 px title and has a fixed 600 px content height.
            // The 16 px taken from the width leaves room for the scroll bar.
            Rect scrollRect = new Rect(rect.x, rect.y + titleHeight + 5, rect.width, rect.height - titleHeight - 5);
            float contentHeight = 600;
            Widgets.BeginScrollView(scrollRect, ref scrollPos, new Rect(0, 0, scrollRect.width - 16, contentHeight));

            float curY = 0f;
            float labelW = 80f;
            float valueW = 60f;
            // The slider fills the space between the 80 px label column and the 60 px value
            // column, with a 10 px gap.
            float sliderW = scrollRect.width - 16 - labelW - valueW - 10;

            Widgets.Label(new Rect(0, curY, labelW, 28), "PS_XPosition".Translate());
            // The field and the slider share startX, so typing or dragging both change it within
            // 0.01..1. A drag also rewrites the field's text, which the field would otherwise parse
            // back into startX. The same pattern repeats for Y, width and height.
            Widgets.TextFieldNumeric<float>(new Rect(labelW + sliderW + 5, curY, valueW, 28), ref startX, ref xBuffer,
                0.01f, 1f);
            float newX = Widgets.HorizontalSlider(new Rect(labelW, curY, sliderW, 28), startX, 0.01f, 1f, true,
                startX.ToString("F2"));
            if (newX != startX) { startX = newX; xBuffer = startX.ToString("F2"); }
            curY += 32f;

            Widgets.Label(new Rect(0, curY, labelW, 28), "PS_YPosition".Translate());
            Widgets.TextFieldNumeric<float>(new Rect(labelW + sliderW + 5, curY, valueW, 28), ref startY, ref yBuffer,
                0.01f, 1f);
            float newY = Widgets.HorizontalSlider(new Rect(labelW, curY, sliderW, 28), startY, 0.01f, 1f, true,
                startY.ToString("F2"));
            if (newY != startY) { startY = newY; yBuffer = startY.ToString("F2"); }
            curY += 32f;

            Widgets.Label(new Rect(0, curY, labelW, 28), "PS_Width".Translate());
            Widgets.TextFieldNumeric<float>(new Rect(labelW + sliderW + 5, curY, valueW, 28), ref width, ref wBuffer,
                0.01f, 1f);
            float newW = Widgets.HorizontalSlider(new Rect(labelW, curY, sliderW, 28), width, 0.01f, 1f, true,
                width.ToString("F2"));
            if (newW != width) { width = newW; wBuffer = width.ToString("F2"); }
            curY += 32f;

            Widgets.Label(new Rect(0, curY, labelW, 28), "PS_Height".Translate());
            Widgets.TextFieldNumeric<float>(new Rect(labelW + sliderW + 5, curY, valueW, 28), ref height, ref hBuffer,
                0.01f, 1f);
            float newH = Widgets.HorizontalSlider(new Rect(labelW, curY, sliderW, 28), height, 0.01f, 1f, true,
                height.ToString("F2"));
            if (newH != height) { height = newH; hBuffer = height.ToString("F2"); }
            curY += 40f;

            // Restores only the four position and size values from the defaults; slot offsets and
            // watch values stay as they are. The buffers are rewritten so the text fields show the
            // restored numbers.
            if (Widgets.ButtonText(new Rect(0, curY, 100, 30), "PS_ResetDefaults".Translate()))
            {
                BagLayout defaultLayout = BagLayoutDef.GetDefault(bagType);
                startX = defaultLayout.StartX;
                startY = defaultLayout.StartY;
                width = defaultLayout.Width;
                height = defaultLayout.Height;
                xBuffer = startX.ToString("F2");
                yBuffer = startY.ToString("F2");
                wBuffer = width.ToString("F2");
                hBuffer = height.ToString("F2");
            }

            curY += 40f;

            GUI.color = Color.grey;
            Widgets.DrawLineHorizontal(0, curY, scrollRect.width - 16);
            GUI.color = Color.white;
            curY += 10f;

            Widgets.Label(new Rect(0, curY, scrollRect.width - 16, 28), "格子偏移 (Slot Offset)");
            curY += 32f;

            // The list is padded so that every index from 0 to totalSlots - 1 can be read below.
            int totalSlots = layout.Columns * layout.Rows;
            if (layout.slotOffsets == null)
                layout.slotOffsets = new List<Vector2>();
            while (layout.slotOffsets.Count < totalSlots)
                layout.slotOffsets.Add(Vector2.zero);

            Widgets.Label(new Rect(0, curY, 80, 28), "选择格子:");
            // The field's text is rebuilt from selectedSlot every frame. Only an integer from 0 to
            // totalSlots - 1 is accepted; otherwise the valid range is shown. Example: "Chariot"
            // is 4 x 3, so the hint reads "0 - 11".
            string slotIndexBuffer = Widgets.TextField(new Rect(80, curY, 50, 28), selectedSlot.ToString());
            if (int.TryParse(slotIndexBuffer, out int newSlot) && newSlot >= 0 && newSlot < totalSlots)
            {
                selectedSlot = newSlot;
            }
            else
            {
                Widgets.Label(new Rect(135, curY, 100, 28), $"0 - {totalSlots - 1}");
            }

            curY += 32f;

            // Keeps the index inside the grid if the grid is smaller than the slot chosen before.
            if (selectedSlot >= totalSlots) selectedSlot = 0;

            Vector2 currentOffset = layout.slotOffsets[selectedSlot];

            Widgets.Label(new Rect(0, curY, labelW, 28), "X偏移");
            float tempX = Widgets.HorizontalSlider(new Rect(labelW, curY, sliderW, 28), currentOffset.x, -50f, 50f,
                true, currentOffset.x.ToString("F1"));
            string xBuf = tempX.ToString("F1");
            Widgets.TextFieldNumeric<float>(new Rect(labelW + sliderW + 5, curY, valueW, 28), ref tempX, ref xBuf,
                -50f, 50f);
            // X is stored at once so that the Y step below reads the updated X.
            layout.slotOffsets[selectedSlot] = new Vector2(tempX, currentOffset.y);
            curY += 32f;

            Widgets.Label(new Rect(0, curY, labelW, 28), "Y偏移");
            float tempY = Widgets.HorizontalSlider(new Rect(labelW, curY, sliderW, 28), currentOffset.y, -50f, 50f,
                true, currentOffset.y.ToString("F1"));
            string yBuf = tempY.ToString("F1");
            Widgets.TextFieldNumeric<float>(new Rect(labelW + sliderW + 5, curY, valueW, 28), ref tempY, ref yBuf, -50f,
                50f);
            // X is read back from the list rather than from currentOffset, so an X change made in
            // the same frame is kept.
            layout.slotOffsets[selectedSlot] = new Vector2(layout.slotOffsets[selectedSlot].x, tempY);
            curY += 40f;

            // Both reset buttons change only the in-memory offsets; the change is saved when the
            // window closes.
            if (Widgets.ButtonText(new Rect(0, curY, 120, 30), "重置当前格子"))
            {
                layout.slotOffsets[selectedSlot] = Vector2.zero;
            }

            if (Widgets.ButtonText(new Rect(130, curY, 120, 30), "重置全部偏移"))
            {
                for (int i = 0; i < totalSlots; i++)
                    layout.slotOffsets[i] = Vector2.zero;
            }

            Widgets.EndScrollView();

            // The values are copied back every frame, and the main window is notified so the
            // change shows while the user edits.
            layout.StartX = startX;
            layout.StartY = startY;
            layout.Width = width;
            layout.Height = height;
            mainWindow.NotifyLayoutChanged();
        }

        /// <summary>
        /// Saving happens on every close, so every edit made in the window is kept.
        /// </summary>
        public override void PostClose()
        {
            base.PostClose();
            BagLayoutDef.SaveToPlayerPrefs(bagType, layout, artStyle);
        }
    }
}
