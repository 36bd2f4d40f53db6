/*
 * Lists the things a pawn carries that could be stored, and puts the ticked ones into the pawn's
 * empty bag slots through PortableStorageManager. The candidate list is built once in the
 * constructor from equipment, worn apparel and inventory. It skips destroyed things, things
 * already in any bag's slots, and worn storage bags. Ticks are kept in selectedItems across
 * frames. Pressing the store button fills free slots in order, reports how many items were stored,
 * and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace HotbarMod
{
    public class Dialog_PickItemForBag : Window
    {
        private Pawn pawn;
        private List<Thing> items;
        private Vector2 scroll;
        private float rowHeight = 50f;
        private int targetSlotIndex = -1;
        /// <summary>
        /// Holds the ticked items between frames; each checkbox's state is read from membership in
        /// this set.
        /// </summary>
        private HashSet<Thing> selectedItems = new HashSet<Thing>();

        public Dialog_PickItemForBag(Pawn pawn, int targetSlotIndex = -1)
        {
            this.pawn = pawn;
            this.targetSlotIndex = targetSlotIndex;
            forcePause = true;
            doCloseX = true;
            absorbInputAroundWindow = true;
            closeOnCancel = true;
            closeOnAccept = false;
            items = new List<Thing>();
            if (pawn.equipment != null)
                items.AddRange(pawn.equipment.AllEquipmentListForReading);
            if (pawn.apparel != null)
                items.AddRange(pawn.apparel.WornApparel);
            if (pawn.inventory != null)
                items.AddRange(pawn.inventory.innerContainer);

            // The filter runs only once, so things that change while the window is open are not
            // checked again. Worn storage bags are left out, so a worn bag is not offered for
            // storage.
            items = items.Where(t =>
            {
                if (t == null || t.Destroyed) return false;
                if (IsBagItem(t)) return false;
                return !(t is ThingWithComps twc && twc.GetComp<Comp_PortableStorageBag>() != null &&
                         (pawn.apparel?.WornApparel.Contains(t) ?? false));
            }).ToList();
        }

        /// <summary>
        /// Checks every bag the manager holds. Returns false when there is no world, manager or bag
        /// dictionary, so in that case nothing is filtered out here.
        /// </summary>
        private static bool IsBagItem(Thing thing)
        {
            PortableStorageManager manager = Find.World?.GetComponent<PortableStorageManager>();
            if (manager?.bags == null) return false;
            foreach (var kvp in manager.bags)
            {
                if (kvp.Value.slots != null && Array.IndexOf(kvp.Value.slots, thing) >= 0)
                    return true;
            }

            return false;
        }

        public override Vector2 InitialSize => new Vector2(450, 550);

        public override void DoWindowContents(Rect inRect)
        {
            Rect rect = inRect.ContractedBy(10f);
            Widgets.Label(new Rect(rect.x, rect.y, rect.width, 30), "PS_SelectItemsToStore".Translate());

            float listTop = rect.y + 35;
            float listHeight = rect.height - 80;
            Rect viewRect = new Rect(rect.x, listTop, rect.width, listHeight);
            // The content is one rowHeight per item; 16 px of width is kept for the scroll bar.
            Rect contentRect = new Rect(0, 0, viewRect.width - 16, items.Count * rowHeight);
            Widgets.BeginScrollView(viewRect, ref scroll, contentRect);

            float y = 0;
            for (int i = 0; i < items.Count; i++)
            {
                Thing t = items[i];
                Rect row = new Rect(0, y, contentRect.width, rowHeight - 2);
                if (i % 2 == 0) Widgets.DrawHighlight(row);

                Rect checkRect = new Rect(row.x + 5, row.y + 10, 24, 24);
                bool isSelected = selectedItems.Contains(t);
                bool nowSelected = isSelected;
                // The checkbox flips a local copy, and the set changes only when that copy differs
                // from the current membership.
                Widgets.Checkbox(checkRect.x, checkRect.y, ref nowSelected);
                if (nowSelected != isSelected)
                {
                    if (nowSelected)
                        selectedItems.Add(t);
                    else
                        selectedItems.Remove(t);
                }

                Rect iconRect = new Rect(checkRect.xMax + 5, row.y + 5, 40, 40);
                Widgets.ThingIcon(iconRect, t);

                Rect labelRect = new Rect(iconRect.xMax + 8, row.y, row.width - iconRect.xMax - 20, row.height);
                Widgets.Label(labelRect, t.LabelCap);

                y += rowHeight;
            }

            Widgets.EndScrollView();

            // The store button appears only when something is ticked, and its label includes the
            // count.
            if (selectedItems.Count > 0)
            {
                Rect storeBtn = new Rect(rect.x, rect.yMax - 35, 140, 30);
                if (Widgets.ButtonText(storeBtn, "PS_AddSelected".Translate(selectedItems.Count.ToString())))
                {
                    PortableStorageManager manager = Find.World.GetComponent<PortableStorageManager>();
                    if (manager != null)
                    {
                        PawnBag bag = manager.GetBag(pawn);
                        if (bag == null)
                        {
                            Messages.Message("PS_CannotGetBagData".Translate(), MessageTypeDefOf.RejectInput, false);
                            Close();
                            return;
                        }

                        // Collects free slot indices in ascending order from 0 to maxSlots - 1.
                        List<int> emptySlots = new List<int>();
                        for (int i = 0; i < bag.maxSlots; i++)
                        {
                            if (bag.slots[i] == null)
                                emptySlots.Add(i);
                        }

                        int stored = 0;
                        List<Thing> selected = selectedItems.ToList();
                        // Each item tries the next free slot; a failed store leaves that slot for
                        // the next item. Example: with free slots 1, 4 and 6 and five ticked items
                        // where the second fails, items 1, 3 and 4 fill slots 1, 4 and 6, and item
                        // 5 is never tried. Item order follows the HashSet's enumeration.
                        for (int i = 0; i < selected.Count && stored < emptySlots.Count; i++)
                        {
                            int slotIdx = emptySlots[stored];
                            if (manager.StoreItemAt(pawn, selected[i], slotIdx))
                                stored++;
                        }

                        // Any result of zero stored shows the no-space message.
                        if (stored > 0)
                            Messages.Message("PS_StoreSucceeded".Translate(stored.ToString()),
                                MessageTypeDefOf.TaskCompletion, false);
                        else
                            Messages.Message("PS_StoreFailedNoSpace".Translate(), MessageTypeDefOf.RejectInput, false);
                    }

                    // The window closes after the attempt, whether or not anything was stored.
                    Close();
                }
            }

            Rect cancelBtn = new Rect(rect.x + 150, rect.yMax - 35, 100, 30);
            if (Widgets.ButtonText(cancelBtn, "PS_Cancel".Translate())) Close();
        }
    }
}
