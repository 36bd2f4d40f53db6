/*
 * Keeps each pawn's bag in a world-level dictionary keyed by the pawn's ThingID, together with the
 * bag window's position, orientation, scale and per-pawn collapsed flags, and saves all of it with
 * the world. A stored item is moved into the pawn's inventory container, and the bag slot holds a
 * reference to it. Storing, retrieving, merging and splitting therefore work by editing the slot
 * array alongside that container. GetBag creates a bag the first time it is asked for, so the bag
 * methods need no setup per pawn. The art style is kept in Unity player preferences, not in the
 * save.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI;

namespace HotbarMod
{
    public class PortableStorageManager : WorldComponent
    {
        /// <summary>
        /// Keyed by Pawn.ThingID; GetBag adds entries and this class never removes them.
        /// </summary>
        public Dictionary<string, PawnBag> bags
            = new Dictionary<string, PawnBag>();

        /// <summary>
        /// Field initializers run before this body, so a new world starts at scale 0.8, while a
        /// save that lacks the key loads 1.
        /// </summary>
        public PortableStorageManager(World world) : base(world)
        {
            scale = 0.8f;
        }

        public Vector2 windowPosition = new Vector2(-1f, -1f);
        public bool isVertical = false;
        public float scale = 1f;
        public Vector2 minimizedPosition = new Vector2(-1f, -1f);
        /// <summary>
        /// Collapsed flag per pawn ThingID; it can be null after loading, which is why both
        /// accessors check it.
        /// </summary>
        private Dictionary<string, bool> minimizedStates
            = new Dictionary<string, bool>();

        public const float MinScale = 0.6f;
        public const float MaxScale = 1.5f;

        public PawnBag GetBag(Pawn pawn)
        {
            if (pawn == null) return null;
            string id = pawn.ThingID;
            // A bag made here has 10 slots and the default capacity of 50 until SetBagType is
            // called.
            if (!bags.ContainsKey(id)) bags[id] = new PawnBag(id, 10);
            return bags[id];
        }

        public void SetBagMinimized(Pawn pawn, bool minimized) { if (pawn == null) return; if (minimizedStates == null) minimizedStates = new Dictionary<string, bool>(); minimizedStates[pawn.ThingID] = minimized; }
        public bool GetBagMinimized(Pawn pawn) { if (pawn == null) return false; if (minimizedStates == null) return false; return minimizedStates.TryGetValue(pawn.ThingID, false); }

        public void SetBagType(Pawn pawn, string bagType)
        {
            var bag = GetBag(pawn);
            if (bag == null) return;
            // Non-null items are copied out first so they survive the slot array being replaced
            // below.
            var existing = bag.slots?.Where(t => t != null).ToList();
            bag.bagType = bagType;
            switch (bagType)
            {
                case "Fool":     bag.maxSlots = 9;   bag.maxCapacity = 50f;  break;
                case "Chariot":  bag.maxSlots = 12;  bag.maxCapacity = 100f; break;
                case "Hunter":   bag.maxSlots = 20;  bag.maxCapacity = 50f;  break;
                case "Magic":    bag.maxSlots = 999; bag.maxCapacity = 50f;  break;
                case "Surgical": bag.maxSlots = 10;  bag.maxCapacity = 25f;  break;
                case "Scripture":bag.maxSlots = 1;   bag.maxCapacity = 5f;   break;
                case "HiveCyst": bag.maxSlots = 25;  bag.maxCapacity = 100f; break;
                default:         bag.maxSlots = 9;   bag.maxCapacity = 50f;  break;
            }
            bag.slots = new Thing[bag.maxSlots];
            // Items are packed to the front in their old order; with the one-slot Scripture type
            // only the first keeps a slot, and this method leaves the pawn's inventory as it was.
            if (existing != null)
            {
                for (int i = 0; i < existing.Count && i < bag.maxSlots; i++)
                    bag.slots[i] = existing[i];
            }
        }

        /// <summary>
        /// Only the first empty slot is tried; if StoreItemAt refuses there, later empty slots are
        /// skipped and false is returned.
        /// </summary>
        public bool StoreItem(Pawn pawn, Thing item)
        {
            var bag = GetBag(pawn);
            if (bag == null) return false;
            for (int i = 0; i < bag.maxSlots; i++)
            {
                if (bag.slots[i] == null)
                    return StoreItemAt(pawn, item, i);
            }
            return false;
        }

        public bool StoreItemAt(Pawn pawn, Thing item, int slotIndex)
        {
            if (pawn == null || item == null || item.Destroyed) return false;
            var bag = GetBag(pawn);
            if (bag == null || slotIndex < 0 || slotIndex >= bag.maxSlots) return false;
            if (item is ThingWithComps twc && twc.GetComp<Comp_PortableStorageBag>() != null
                && pawn.apparel?.WornApparel.Contains(item) == true) return false;
            if (bag.slots[slotIndex] != null) return false;
            // The mass check counts the whole stack: with 45 stored under a limit of 50, ten items
            // of mass 1 give 55 and are refused.
            float itemMass = item.GetStatValue(StatDefOf.Mass) * item.stackCount;
            float totalMass = bag.CurrentMass + itemMass;
            if (totalMass > bag.maxCapacity) return false;
            // The item leaves the map or its current holder before the inventory add, so it is not
            // held in two places.
            if (item.Spawned) item.DeSpawn(DestroyMode.Vanish);
            else if (item.holdingOwner != null) item.holdingOwner.Remove(item);
            pawn.inventory.innerContainer.TryAdd(item, false);
            bag.slots[slotIndex] = item;
            return true;
        }

        public bool RetrieveItem(Pawn pawn, Thing item, bool useOrEquip = false)
        {
            if (pawn == null || item == null) return false;
            var bag = GetBag(pawn);
            if (bag == null) return false;
            // Searches by reference, so it finds only the exact Thing that was placed in a slot.
            int slotIndex = -1;
            for (int i = 0; i < bag.slots.Length; i++) { if (bag.slots[i] == item) { slotIndex = i; break; } }
            if (slotIndex < 0) return false;
            // The item leaves both the slot and the inventory before any use or equip branch runs;
            // food to be eaten goes back into the inventory, where the Ingest job eats it from.
            bag.slots[slotIndex] = null;
            pawn.inventory?.innerContainer.Remove(item);

            if (useOrEquip)
            {
                if (item.def.IsWeapon)
                {
                    var oldWeapon = pawn.equipment?.Primary;
                    // The current primary weapon is moved into inventory, so equipping the new one
                    // does not drop it.
                    if (oldWeapon != null) { pawn.equipment.Remove(oldWeapon); pawn.inventory.innerContainer.TryAdd(oldWeapon, true); }
                    pawn.equipment.AddEquipment((ThingWithComps)item); return true;
                }
                if (item.def.IsApparel) { pawn.apparel.Wear((Apparel)item, dropReplacedApparel: true); return true; }
                if (item.def.IsIngestible)
                {
                    pawn.inventory.innerContainer.TryAdd(item, false);
                    Job job = JobMaker.MakeJob(JobDefOf.Ingest, item);
                    pawn.jobs.TryTakeOrderedJob(job, JobTag.NoTag);
                    return true;
                }
            }
            // Reached when useOrEquip is false, or when the item is not a weapon, apparel or
            // ingestible; the item goes back into inventory with no slot.
            pawn.inventory?.innerContainer.TryAdd(item, false);
            return true;
        }

        public BagArtStyle GetArtStyle()
        {
            // Any stored value other than Realistic, including none, gives Simple.
            string saved = PlayerPrefs.GetString("PortableStorage_ArtStyle", "Simple");
            return (saved == "Realistic") ? BagArtStyle.Realistic : BagArtStyle.Simple;
        }

        public void SetArtStyle(BagArtStyle style)
        {
            PlayerPrefs.SetString("PortableStorage_ArtStyle", style.ToString());
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Pulls matching stacks from other slots into targetItem and returns how many slots gave
        /// items. Items match when def and quality match, and two items that both lack CompQuality
        /// count as equal.
        /// </summary>
        public int MergeItems(Pawn pawn, Thing targetItem)
        {
            var bag = GetBag(pawn);
            if (bag == null || targetItem == null) return 0;

            int mergeCount = 0;
            ThingDef targetDef = targetItem.def;
            int maxStack = targetDef.stackLimit;

            int targetSlotIndex = -1;
            for (int i = 0; i < bag.maxSlots; i++)
            {
                if (bag.slots[i] == targetItem) { targetSlotIndex = i; break; }
            }
            if (targetSlotIndex < 0) return 0;

            for (int i = 0; i < bag.maxSlots; i++)
            {
                if (i == targetSlotIndex) continue;
                Thing slotItem = bag.slots[i];
                if (slotItem == null || slotItem.def != targetDef) continue;

                var slotComp = slotItem.TryGetComp<CompQuality>();
                var targetComp = targetItem.TryGetComp<CompQuality>();
                if (slotComp?.Quality != targetComp?.Quality) continue;

                int targetCurrentStack = bag.slots[targetSlotIndex].stackCount;
                int slotItemStack = slotItem.stackCount;
                // Example: with a stack limit of 75, a target at 60 and another slot holding 30,
                // 15 move over and 15 stay behind; the target is then full, so the next match ends
                // the loop.
                int spaceAvailable = maxStack - targetCurrentStack;
                if (spaceAvailable <= 0) break;

                int amountToAdd = Mathf.Min(spaceAvailable, slotItemStack);
                bag.slots[targetSlotIndex].stackCount += amountToAdd;
                slotItem.stackCount -= amountToAdd;
                mergeCount++;

                // A source slot is cleared, and its stack destroyed, only once it is emptied; a
                // stack that was only partly taken keeps its slot.
                if (slotItem.stackCount <= 0)
                {
                    bag.slots[i] = null;
                    slotItem.Destroy();
                }
            }

            return mergeCount;
        }

        /// <summary>
        /// Requires 1 &lt;= splitAmount &lt; stackCount, with the item in a slot and an empty slot
        /// free.
        /// </summary>
        public bool SplitItem(Pawn pawn, Thing item, int splitAmount)
        {
            var bag = GetBag(pawn);
            if (bag == null || item == null || item.stackCount <= 1 || splitAmount <= 0 || splitAmount >= item.stackCount) return false;

            int sourceSlot = -1;
            for (int i = 0; i < bag.maxSlots; i++)
            {
                if (bag.slots[i] == item) { sourceSlot = i; break; }
            }
            if (sourceSlot < 0) return false;

            int emptySlot = -1;
            for (int i = 0; i < bag.maxSlots; i++)
            {
                if (bag.slots[i] == null) { emptySlot = i; break; }
            }
            if (emptySlot < 0) return false;

            // Example: splitting a stack of 10 by 3 leaves 7 in the original slot and puts a new
            // stack of 3, with the same stuff, quality and hit points, in the first empty slot.
            int remainingCount = item.stackCount - splitAmount;
            item.stackCount = remainingCount;

            Thing newItem = ThingMaker.MakeThing(item.def, item.Stuff);
            newItem.stackCount = splitAmount;

            var itemQuality = item.TryGetComp<CompQuality>();
            var newQuality = newItem.TryGetComp<CompQuality>();
            if (itemQuality != null && newQuality != null)
            {
                newQuality.SetQuality(itemQuality.Quality, ArtGenerationContext.Outsider);
            }

            newItem.HitPoints = item.HitPoints;
            pawn.inventory.innerContainer.TryAdd(newItem, false);
            bag.slots[emptySlot] = newItem;
            return true;
        }

        /// <summary>
        /// Splits amount off the given stack and stores that part; an amount equal to the whole
        /// stack is allowed.
        /// </summary>
        public bool StoreItemPartial(Pawn pawn, Thing item, int amount)
        {
            if (pawn == null || item == null || item.Destroyed || amount <= 0 || amount > item.stackCount)
                return false;

            var bag = GetBag(pawn);
            if (bag == null) return false;

            Thing singleItem = item.SplitOff(amount);
            if (StoreItem(pawn, singleItem)) return true;
            // Refused: a split-off part that is no longer spawned is placed back near the pawn.
            if (singleItem != item && !singleItem.Spawned)
                GenPlace.TryPlaceThing(singleItem, pawn.Position, pawn.Map, ThingPlaceMode.Near);
            return false;
        }

        public override void ExposeData()
        {
            base.ExposeData();

            // On save, each occupied slot is also written as a reference under a key built from
            // the pawn ID and the slot index.
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (bags != null)
                {
                    foreach (var kvp in bags)
                    {
                        PawnBag bag = kvp.Value;
                        if (bag.slots != null)
                        {
                            for (int i = 0; i < bag.slots.Length; i++)
                            {
                                Thing item = bag.slots[i];
                                if (item != null)
                                {
                                    Scribe_References.Look(ref item, $"bagItem_{kvp.Key}_{i}");
                                }
                            }
                        }
                    }
                }
            }

            // Bags are saved deep, so each PawnBag runs its own ExposeData, which writes its slot
            // references.
            Scribe_Collections.Look(ref bags, "bags", LookMode.Value, LookMode.Deep);

            // Dictionaries missing from the save are replaced with empty ones.
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                if (bags == null) bags = new Dictionary<string, PawnBag>();
                if (minimizedStates == null) minimizedStates = new Dictionary<string, bool>();

                foreach (var kvp in bags)
                {
                    PawnBag bag = kvp.Value;
                    if (bag.slots != null)
                    {
                        for (int i = 0; i < bag.slots.Length; i++)
                        {
                            Thing item = bag.slots[i];
                            if (item != null)
                            {
                                Scribe_References.Look(ref item, $"bagItem_{kvp.Key}_{i}");
                            }
                        }
                    }
                }
            }

            Scribe_Values.Look(ref windowPosition, "windowPosition", new Vector2(-1f, -1f));
            Scribe_Values.Look(ref minimizedPosition, "minimizedPosition", new Vector2(-1f, -1f));
            Scribe_Values.Look(ref isVertical, "isVertical", false);
            Scribe_Values.Look(ref scale, "scale", 1f);
            Scribe_Collections.Look(ref minimizedStates, "minimizedStates", LookMode.Value, LookMode.Value);
        }
    }
}
