/*
 * Supplies the on-screen layout of each bag type's storage grid, built from a fixed table of
 * defaults with the player's saved adjustments from Unity PlayerPrefs laid over it. GetLayout
 * copies the default for a type and overlays any values saved under a key prefix made from the bag
 * type and art style. It then pads the slot offset list to one entry per grid cell.
 * SaveToPlayerPrefs writes the keys that LoadFromPlayerPrefs reads. ResetSlotOffsets deletes only
 * the offset keys, so a later GetLayout keeps the saved position and size but gives all-zero
 * offsets.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;

namespace HotbarMod
{
    /// <summary>
    /// In every default, StartX, StartY, Width and Height lie between 0 and 1, and the layout
    /// editor limits them to 0.01..1. Columns, Rows and Padding are never saved, so they always
    /// come from the defaults table.
    /// </summary>
    public class BagLayout
    {
        public int Columns;
        public int Rows;
        public float StartX;
        public float StartY;
        public float Width;
        public float Height;
        public float Padding;
        public float WatchX = 0.85f;
        public float WatchY = 0.05f;
        public float WatchSize = 0.10f;
        public float WatchAlpha = 0.85f;
        public bool WatchDigital = false;
        /// <summary>
        /// Per-cell offsets indexed by slot number. GetLayout pads this list to Columns * Rows
        /// entries, and the editor limits each component to -50..50.
        /// </summary>
        public List<Vector2> slotOffsets = new List<Vector2>();
    }

    public static class BagLayoutDef
    {
        /// <summary>
        /// The field is readonly, but the dictionary and its BagLayout objects can still be
        /// changed, so GetLayout and GetDefault hand out copies rather than these instances. Every
        /// entry leaves WatchDigital false and slotOffsets empty.
        /// </summary>
        public static readonly Dictionary<string, BagLayout> DefaultLayouts = new Dictionary<string, BagLayout>
        {
            {
                "Fool",
                new BagLayout
                {
                    Columns = 3, Rows = 3,
                    StartX = 0.31f, StartY = 0.27f,
                    Width = 0.36f, Height = 0.38f,
                    Padding = 4,
                    WatchX = 0.85f, WatchY = 0.21f, WatchSize = 0.23f, WatchAlpha = 0.85f
                }
            },
            {
                "Chariot",
                new BagLayout
                {
                    Columns = 4, Rows = 3,
                    StartX = 0.30f, StartY = 0.34f,
                    Width = 0.40f, Height = 0.35f,
                    Padding = 4,
                    WatchX = 0.85f, WatchY = 0.84f, WatchSize = 0.25f, WatchAlpha = 0.85f
                }
            },
            {
                "Hunter",
                new BagLayout
                {
                    Columns = 5, Rows = 4,
                    StartX = 0.27f, StartY = 0.17f,
                    Width = 0.45f, Height = 0.51f,
                    Padding = 4,
                    WatchX = 0.13f, WatchY = 0.76f, WatchSize = 0.17f, WatchAlpha = 0.85f
                }
            },
            {
                "Magic",
                new BagLayout
                {
                    Columns = 3, Rows = 3,
                    StartX = 0.32f, StartY = 0.26f,
                    Width = 0.35f, Height = 0.33f,
                    Padding = 4,
                    WatchX = 0.08f, WatchY = 0.64f, WatchSize = 0.17f, WatchAlpha = 0.85f
                }
            },
            {
                "Surgical",
                new BagLayout
                {
                    Columns = 5, Rows = 2,
                    StartX = 0.18f, StartY = 0.57f,
                    Width = 0.65f, Height = 0.21f,
                    Padding = 4,
                    WatchX = 0.91f, WatchY = 0.15f, WatchSize = 0.13f, WatchAlpha = 0.85f
                }
            },
            {
                "Scripture",
                new BagLayout
                {
                    Columns = 1, Rows = 1,
                    StartX = 0.45f, StartY = 0.44f,
                    Width = 0.10f, Height = 0.10f,
                    Padding = 4,
                    WatchX = 0.85f, WatchY = 0.21f, WatchSize = 0.23f, WatchAlpha = 0.85f
                }
            },
            {
                "HiveCyst",
                new BagLayout
                {
                    Columns = 5, Rows = 5,
                    StartX = 0.29f, StartY = 0.32f,
                    Width = 0.41f, Height = 0.41f,
                    Padding = 4,
                    WatchX = 0.85f, WatchY = 0.84f, WatchSize = 0.16f, WatchAlpha = 0.85f
                }
            }
        };

        /// <summary>
        /// An unknown bag type falls back to the "Fool" entry. Example: "Hunter" is 5 x 4 = 20
        /// cells, so if 12 offsets were saved, 8 zero offsets are appended. A saved list longer
        /// than the grid is left as it is.
        /// </summary>
        public static BagLayout GetLayout(string bagType, BagArtStyle artStyle)
        {
            if (!DefaultLayouts.TryGetValue(bagType, out BagLayout layout))
                layout = DefaultLayouts["Fool"];

            // A new object with its own list, so the editor's changes to the result never reach
            // DefaultLayouts.
            BagLayout result = new BagLayout
            {
                Columns = layout.Columns,
                Rows = layout.Rows,
                StartX = layout.StartX,
                StartY = layout.StartY,
                Width = layout.Width,
                Height = layout.Height,
                Padding = layout.Padding,
                WatchX = layout.WatchX,
                WatchY = layout.WatchY,
                WatchSize = layout.WatchSize,
                WatchAlpha = layout.WatchAlpha,
                WatchDigital = layout.WatchDigital,
                slotOffsets = new List<Vector2>()
            };

            // When saved values exist, this replaces slotOffsets with a new list of exactly the
            // saved count.
            LoadFromPlayerPrefs(bagType, result, artStyle);

            int total = result.Columns * result.Rows;
            while (result.slotOffsets.Count < total)
                result.slotOffsets.Add(Vector2.zero);

            return result;
        }

        /// <summary>
        /// Unlike GetLayout, an unknown type does not fall back to "Fool". It yields a blank layout
        /// with zero columns, rows, position and size, and the field initializer values for the
        /// watch fields. Saved player values are never applied here, and slotOffsets is always
        /// empty.
        /// </summary>
        public static BagLayout GetDefault(string bagType)
        {
            if (DefaultLayouts.TryGetValue(bagType, out BagLayout layout))
            {
                return new BagLayout
                {
                    Columns = layout.Columns,
                    Rows = layout.Rows,
                    StartX = layout.StartX,
                    StartY = layout.StartY,
                    Width = layout.Width,
                    Height = layout.Height,
                    Padding = layout.Padding,
                    WatchX = layout.WatchX,
                    WatchY = layout.WatchY,
                    WatchSize = layout.WatchSize,
                    WatchAlpha = layout.WatchAlpha,
                    WatchDigital = layout.WatchDigital,
                    slotOffsets = new List<Vector2>()
                };
            }
            return new BagLayout();
        }

        /// <summary>
        /// Any style other than Simple maps to "Realistic", so each bag type keeps two separate
        /// sets of saved values.
        /// </summary>
        private static string GetStyleSuffix(BagArtStyle artStyle)
        {
            return (artStyle == BagArtStyle.Simple) ? "Simple" : "Realistic";
        }

        /// <summary>
        /// A null slotOffsets list leaves earlier saved offsets and their count untouched. The
        /// count is written after the offsets. An example key is
        /// "BagLayout_Hunter_Simple_SlotOffset_3_x".
        /// </summary>
        public static void SaveToPlayerPrefs(string bagType, BagLayout layout, BagArtStyle artStyle)
        {
            string suffix = GetStyleSuffix(artStyle);
            string prefix = $"BagLayout_{bagType}_{suffix}_";
            PlayerPrefs.SetFloat(prefix + "StartX", layout.StartX);
            PlayerPrefs.SetFloat(prefix + "StartY", layout.StartY);
            PlayerPrefs.SetFloat(prefix + "Width", layout.Width);
            PlayerPrefs.SetFloat(prefix + "Height", layout.Height);
            PlayerPrefs.SetFloat(prefix + "WatchX", layout.WatchX);
            PlayerPrefs.SetFloat(prefix + "WatchY", layout.WatchY);
            PlayerPrefs.SetFloat(prefix + "WatchSize", layout.WatchSize);
            PlayerPrefs.SetFloat(prefix + "WatchAlpha", layout.WatchAlpha);
            PlayerPrefs.SetInt(prefix + "WatchDigital", layout.WatchDigital ? 1 : 0);
            if (layout.slotOffsets != null)
            {
                for (int i = 0; i < layout.slotOffsets.Count; i++)
                {
                    PlayerPrefs.SetFloat($"{prefix}SlotOffset_{i}_x", layout.slotOffsets[i].x);
                    PlayerPrefs.SetFloat($"{prefix}SlotOffset_{i}_y", layout.slotOffsets[i].y);
                }
                PlayerPrefs.SetInt(prefix + "SlotOffsetCount", layout.slotOffsets.Count);
            }
            PlayerPrefs.Save();
        }

        /// <summary>
        /// The StartX key alone decides whether anything is loaded. StartY, Width and Height are
        /// read without a fallback, so Unity returns 0 for any of them that is missing. The watch
        /// fields fall back to the values already in the layout.
        /// </summary>
        private static void LoadFromPlayerPrefs(string bagType, BagLayout layout, BagArtStyle artStyle)
        {
            string suffix = GetStyleSuffix(artStyle);
            string prefix = $"BagLayout_{bagType}_{suffix}_";
            if (PlayerPrefs.HasKey(prefix + "StartX"))
            {
                layout.StartX = PlayerPrefs.GetFloat(prefix + "StartX");
                layout.StartY = PlayerPrefs.GetFloat(prefix + "StartY");
                layout.Width = PlayerPrefs.GetFloat(prefix + "Width");
                layout.Height = PlayerPrefs.GetFloat(prefix + "Height");
                layout.WatchX = PlayerPrefs.GetFloat(prefix + "WatchX", layout.WatchX);
                layout.WatchY = PlayerPrefs.GetFloat(prefix + "WatchY", layout.WatchY);
                layout.WatchSize = PlayerPrefs.GetFloat(prefix + "WatchSize", layout.WatchSize);
                layout.WatchAlpha = PlayerPrefs.GetFloat(prefix + "WatchAlpha", layout.WatchAlpha);
                layout.WatchDigital = PlayerPrefs.GetInt(prefix + "WatchDigital", layout.WatchDigital ? 1 : 0) == 1;

                // A missing count reads as 0, which gives an empty list that GetLayout then pads
                // with zeros.
                int count = PlayerPrefs.GetInt(prefix + "SlotOffsetCount", 0);
                layout.slotOffsets = new List<Vector2>();
                for (int i = 0; i < count; i++)
                {
                    float x = PlayerPrefs.GetFloat($"{prefix}SlotOffset_{i}_x", 0);
                    float y = PlayerPrefs.GetFloat($"{prefix}SlotOffset_{i}_y", 0);
                    layout.slotOffsets.Add(new Vector2(x, y));
                }
            }
        }

        /// <summary>
        /// Only the saved data changes; any layout already in memory keeps its offsets. Keys are
        /// deleted up to the saved count, and the count key itself is removed, so loading then
        /// yields an empty offset list.
        /// </summary>
        public static void ResetSlotOffsets(string bagType, BagArtStyle artStyle)
        {
            string suffix = GetStyleSuffix(artStyle);
            string prefix = $"BagLayout_{bagType}_{suffix}_";
            int oldCount = PlayerPrefs.GetInt(prefix + "SlotOffsetCount", 0);
            for (int i = 0; i < oldCount; i++)
            {
                PlayerPrefs.DeleteKey($"{prefix}SlotOffset_{i}_x");
                PlayerPrefs.DeleteKey($"{prefix}SlotOffset_{i}_y");
            }
            PlayerPrefs.DeleteKey(prefix + "SlotOffsetCount");
            PlayerPrefs.Save();
        }
    }
}
