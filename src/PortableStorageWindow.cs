/*
 * Draws the bag of the selected player-controlled colonist as a grid of slots laid over a bag
 * picture, and lets the player drag items between slots, drop them on the map, or act on them
 * through click menus. WindowUpdate runs every frame: it follows the selection, saves the window
 * position and minimized state into the world-level PortableStorageManager, and ends or cancels
 * drags by reading raw Input. DoWindowContents draws the picture, toolbar, grid, scrollbar, weight
 * watch and tooltip, and starts drags. WindowOnGUI draws the dragged icon at the cursor. Slot
 * geometry comes from a BagLayout chosen by bag type and art style and mapped through GetGridRect,
 * and HandleDrop repeats the same cell math so drops land on the cells that were drawn. During a
 * drag the item is taken out of bag.slots and held in draggedThing until the drop or cancel path
 * puts it into a slot, onto the map or into the pawn inventory.
 */
using RimWorld;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace HotbarMod
{
    /// <summary>
    /// Derives from Verse's Window. The window stack calls PostOpen when the window opens,
    /// WindowUpdate every frame, DoWindowContents for GUI events inside the window and WindowOnGUI
    /// for the whole window, and the fields below carry state between those calls.
    /// </summary>
    public class PortableStorageWindow : Window
    {
        /// <summary>
        /// Colonist whose bag is shown. It is null when nothing, or something other than a
        /// player-controlled colonist, is selected, and DoWindowContents then returns without
        /// drawing. WindowUpdate replaces it and resets scroll, click and drag state whenever the
        /// selection changes.
        /// </summary>
        private Pawn currentPawn;
        /// <summary>
        /// World component that holds the bags, zoom scale, art style and saved window corners. It
        /// is fetched in PostOpen, so it is null between construction and opening, which is why
        /// RecalculateSize falls back to scale 1 and the Fool bag.
        /// </summary>
        private PortableStorageManager storageManager;

        // 最小化和快速切换
        private bool minimized = false;
        /// <summary>
        /// Full-size window rectangle computed by RecalculateSize. Restore and PostOpen copy it
        /// into windowRect, and Minimize leaves it untouched while the window shows as a 70 px
        /// icon.
        /// </summary>
        private Rect expandedRect;

        // UI 与布局
        public float slotSize;
        /// <summary>
        /// slotSize and this gap are 48 and 4 pixels times the manager scale, so at scale 1.2 they
        /// are 57.6 and 4.8. Grid cells themselves are sized from the layout, and slotSize sizes
        /// the icon that follows the cursor in WindowOnGUI.
        /// </summary>
        private float slotGap;
        /// <summary>
        /// Left inset for the dev-mode bag-type buttons and right inset for the tool button panel.
        /// </summary>
        private const float Margin = 8f;
        /// <summary>
        /// Also used as the horizontal step between the 20 px dev-mode buttons, which leaves a 4 px
        /// gap between them.
        /// </summary>
        private const float TopBarHeight = 24f;
        /// <summary>
        /// Tool buttons are 18 px squares placed 22 px apart (size plus spacing), so six of them
        /// span 6*18 + 5*4 = 128 px, the width reserved for the panel at the top right.
        /// </summary>
        private const float ToolBtnSize = 18f;
        private const float ToolBtnSpacing = 4f;
        
        // 视图层级相关
        private Texture2D currentBagTexture;
        /// <summary>
        /// Grid geometry for the current bag type and art style: start and size as fractions of the
        /// picture, rows, columns, padding, per-slot offsets and watch placement. It is refetched
        /// whenever currentBagType stops matching the bag's type.
        /// </summary>
        private BagLayout currentLayout;

        // 拖放状态
        private Thing lastClickedItem = null;
        /// <summary>
        /// Together with lastClickedItem, this drives both double-click detection and drag start. A
        /// left press on an item records the item, this time and the press position, and a later
        /// MouseDrag past the threshold turns that item into a drag.
        /// </summary>
        private float lastClickTime = 0f;
        /// <summary>
        /// Seconds of Time.time allowed between two presses on the same item for them to count as a
        /// double click. Presses 0.25 s apart retrieve the item, and presses 0.35 s apart start a
        /// fresh click.
        /// </summary>
        private const float DoubleClickTime = 0.3f;
        
        /// <summary>
        /// Item lifted out of its slot during a drag. While this is set, the item sits in no bag
        /// slot, and the grid draws its origin cell as empty.
        /// </summary>
        public Thing draggedThing = null;
        /// <summary>
        /// Slot index the dragged item came from, or -1 when idle. Drops and cancels return the
        /// item there if the slot is still in range and empty.
        /// </summary>
        public int draggedSlotIndex = -1; 
        /// <summary>
        /// While true, the hover tooltip and the slot menus are suppressed, and WindowUpdate
        /// watches for a left-button release, Escape or a right click to end the drag.
        /// </summary>
        public bool isDraggingItem = false;
        /// <summary>
        /// Window-local mouse position of the last left press on an item, used as the origin for
        /// the drag threshold.
        /// </summary>
        private Vector2 dragStartMousePos;
        /// <summary>
        /// Pixels the mouse must move from the press point before the item is lifted, so a click or
        /// double click does not start a drag. A 3 px wobble stays a click, while 6 px starts a
        /// drag.
        /// </summary>
        private const float DragStartThreshold = 5f;
        
        // 自定义悬停放大镜状态
        private Texture2D mouseLeftIcon;
        /// <summary>
        /// Mouse-button icons for the tooltip hint rows. When an icon is missing, its rows are
        /// drawn as text only and the width calculation leaves out the icon space.
        /// </summary>
        private Texture2D mouseRightIcon;
        /// <summary>
        /// Item under the mouse, found during this event's grid pass. It is reset before the pass
        /// and read after it to decide whether to draw the tooltip.
        /// </summary>
        private Thing hoveredItem = null;
        private Rect hoveredCellRect;
        /// <summary>
        /// Set together with hoveredItem. The tooltip is drawn only when this is true, no drag is
        /// active and an item is hovered.
        /// </summary>
        private bool showCustomTooltip = false;

        // 自定义便携袋
        private string currentBagType = "Fool";
        
        // Textures
        private Texture2D watchBgTex;
        /// <summary>
        /// These textures load in PostOpen through ContentFinder with error reporting off, so any
        /// of them can be null. Each draw site either has a fallback or skips its element, and the
        /// watch needs both dial and hand.
        /// </summary>
        private Texture2D watchHandTex;
        private Texture2D iconWeight;
        private Texture2D iconGear;
        private Texture2D iconMinimize;
        private Texture2D iconBag;
        private Texture2D iconArtStyle;

        // Magic Bag Virtualization
        private int scrollIndex = 0;
        /// <summary>
        /// Opacity of the Magic bag scrollbar. Each wheel step sets it to 1, and WindowUpdate
        /// lowers it by 2 per second, so the bar is gone half a second after the last scroll.
        /// scrollIndex beside it is the absolute index of the first slot shown.
        /// </summary>
        private float magicScrollbarAlpha = 0f;

        /// <summary>
        /// Runs before the manager exists, so it builds a default layout and size that InitialSize
        /// can report. The flags make the window non-pausing and draggable, with no frame, close
        /// button or shadow, and Escape, Enter and clicks outside do not close it.
        /// </summary>
        public PortableStorageWindow() : base()
        {
            this.storageManager = null;
            this.currentBagTexture = null;
            // Fool in the Realistic style is the layout until the real bag and style are known.
            this.currentLayout = BagLayoutDef.GetLayout("Fool", BagArtStyle.Realistic);
            // With no manager and no texture, this gives scale 1 and a 512x512 rect centred at 40%
            // of screen height.
            this.RecalculateSize();
            
            // 窗口性质
            this.forcePause = false;
            this.draggable = true;
            this.doCloseX = false;
            this.doCloseButton = false;
            this.absorbInputAroundWindow = false;
            this.closeOnCancel = false;
            this.closeOnAccept = false;
            this.onlyOneOfTypeAllowed = true;
            this.layer = WindowLayer.GameUI;
            this.drawShadow = false;
            this.closeOnClickedOutside = false;
            this.doWindowBackground = false; // 隐藏原背景由我们自己接管
            this.resizeable = false;
            this.minimized = false;
            this.preventCameraMotion = false;
        }

        /// <summary>
        /// Converts Unity's bottom-left-origin Input.mousePosition into top-left GUI coordinates
        /// divided by the UI scale, the space windowRect lives in. It is used where no GUI event
        /// supplies a position, such as WindowUpdate and the drag overlay. For example, screen
        /// height 1080, raw y 100 and UI scale 1.5 give y = (1080 - 100) / 1.5 ≈ 653.3.
        /// </summary>
        private Vector2 GetGUIMousePosition()
        {
            Vector2 mousePos = Input.mousePosition;
            mousePos.y = Screen.height - mousePos.y;
            return mousePos / Prefs.UIScale;
        }

        /// <summary>
        /// Recomputes the derived sizes from the manager scale, the current bag and the loaded
        /// texture. It then places expandedRect and, unless the window is minimized, applies it to
        /// windowRect. Callers use it after zoom, style, type or texture changes.
        /// </summary>
        private void RecalculateSize()
        {
            float scale = this.storageManager?.scale ?? 1f;
            this.slotSize = 48f * scale;
            this.slotGap = 4f * scale;

            // With no pawn or no manager the bag is null, and the type falls back to Fool.
            PawnBag bag = (this.currentPawn != null) ? this.storageManager?.GetBag(this.currentPawn) : null;
            string bType = bag?.bagType ?? "Fool";
            BagArtStyle style = this.storageManager?.GetArtStyle() ?? BagArtStyle.Realistic;

            // Refetches the layout only when the bag type changed or no layout exists. A style
            // change alone does not trigger this, so the style button fetches its new layout
            // itself before calling here.
            if (this.currentBagType != bType || this.currentLayout == null)
            {
                this.currentBagType = bType;
                this.currentLayout = BagLayoutDef.GetLayout(bType, style);
            }

            // Window size follows the picture's pixel size times the scale, with 512 px used when
            // no texture is loaded. For example, a 600x400 picture at scale 0.8 gives a 480x320
            // window.
            float texWidth = (this.currentBagTexture != null) ? this.currentBagTexture.width : 512f;
            float texHeight = (this.currentBagTexture != null) ? this.currentBagTexture.height : 512f;
            
            float w = texWidth * scale;
            float h = texHeight * scale;
            
            this.expandedRect = new Rect(0f, 0f, w, h);
            // A positive x marks a saved corner, so a window saved at exactly x = 0 is re-centred
            // instead.
            if (this.storageManager != null && this.storageManager.windowPosition.x > 0f)
            {
                this.expandedRect.position = this.storageManager.windowPosition;
            }
            else
            {
                // On a 1920x1080 screen the centre lands at (960, 432).
                this.expandedRect.center = new Vector2(UI.screenWidth / 2f, UI.screenHeight * 0.4f);
            }
            // A minimized window keeps its corner and 70 px size, and only expandedRect changes.
            this.windowRect = this.minimized ? new Rect(this.windowRect.x, this.windowRect.y, 70f, 70f) : this.expandedRect;
        }

        /// <summary>
        /// Reports the size already placed in windowRect by the constructor, so the window stack
        /// opens the window at the bag's size.
        /// </summary>
        public override Vector2 InitialSize
        {
            get { return new Vector2(this.windowRect.width, this.windowRect.height); }
        }

        public override void PostOpen()
        {
            base.PostOpen();
            // The manager is a world component, so scale, style, positions and bag contents come
            // from the loaded game.
            this.storageManager = Find.World.GetComponent<PortableStorageManager>();
            // Clearing the pawn makes the next WindowUpdate treat a selected colonist as a new
            // selection and run its full switch logic.
            this.currentPawn = null;
            this.currentBagType = "";        // 强制下帧UpdateTexture
            this.lastClickedItem = null;
            this.lastClickTime = 0f;
            this.ClearDragState();
            
            this.mouseLeftIcon = ContentFinder<Texture2D>.Get("UI/MouseLeft", false);
            this.mouseRightIcon = ContentFinder<Texture2D>.Get("UI/MouseRight", false);
            this.watchBgTex = ContentFinder<Texture2D>.Get("UI/PocketWatch_BG", false);
            this.watchHandTex = ContentFinder<Texture2D>.Get("UI/PocketWatch_Hand", false);
            this.iconWeight = ContentFinder<Texture2D>.Get("UI/Icon_Weight", false);
            this.iconGear = ContentFinder<Texture2D>.Get("UI/Icon_Gear", false);
            this.iconMinimize = ContentFinder<Texture2D>.Get("UI/Icon_Minimize", false);
            this.iconBag = ContentFinder<Texture2D>.Get("UI/Icon_Bag", false);
            this.iconArtStyle = ContentFinder<Texture2D>.Get("UI/Icon_ArtStyle", false);
            
            Pawn pawn = (Find.Selector.SingleSelectedThing as Pawn);

            // 恢复最小化状态
            if (pawn != null && this.storageManager != null && this.storageManager.GetBagMinimized(pawn))
            {
                // The minimized icon has its own saved corner, kept separately from the expanded
                // windowPosition. The default centres the 70 px icon horizontally at 70% of screen
                // height, for example at (925, 721) on 1920x1080.
                this.minimized = true;
                float miniSize = 70f;
                
                if (this.storageManager.minimizedPosition.x > 0f)
                {
                    this.windowRect = new Rect(this.storageManager.minimizedPosition.x, this.storageManager.minimizedPosition.y, miniSize, miniSize);
                }
                else
                {
                    this.windowRect = new Rect(UI.screenWidth / 2f - miniSize / 2f, UI.screenHeight * 0.7f - miniSize / 2f, miniSize, miniSize);
                }
            }
            else
            {
                this.minimized = false;
                this.RecalculateSize(); // 初始应用存储缩放
                this.windowRect = this.expandedRect;
            }
            
            // Covers the minimized path, which skips RecalculateSize, so drawing has a layout to
            // work from.
            if (this.currentLayout == null)
            {
                this.currentLayout = BagLayoutDef.GetLayout("Fool", (this.storageManager?.GetArtStyle() ?? BagArtStyle.Realistic));
            }
        }

        /// <summary>
        /// Runs every frame whether or not the mouse is over the window. The order is: selection
        /// switch, position saving, drop or cancel of a drag, then the scrollbar fade.
        /// </summary>
        public override void WindowUpdate()
        {
            base.WindowUpdate();
            
            // 只有当选中的是Pawn时才显示窗口，否则隐藏
            Pawn selectedPawn = Find.Selector.SingleSelectedThing as Pawn;
            // Pawns that are not player-controlled colonists count as no selection, so the window
            // goes blank instead of showing their bag.
            if (selectedPawn != null && !selectedPawn.IsColonistPlayerControlled) selectedPawn = null;

            // On a selection change, the outgoing pawn's minimized flag is saved first and a
            // dragged item goes back as on a cancel. Scroll position, click record and drag state
            // are then reset so they cannot refer to the previous bag.
            if (this.currentPawn != selectedPawn)
            {
                // 保存当前选中角色的最小化状态
                if (this.currentPawn != null && this.storageManager != null)
                {
                    this.storageManager.SetBagMinimized(this.currentPawn, this.minimized);
                }

                this.CancelDrag();
                this.currentPawn = selectedPawn;
                this.scrollIndex = 0;
                this.lastClickedItem = null;
                this.lastClickTime = 0f;
                this.ClearDragState();
                
                // 切换选中角色时强制布局刷新
                this.currentBagType = "";
                // Clearing the texture together with the type makes DoWindowContents reload the
                // picture and layout for the new bag and resize.
                this.currentBagTexture = null;
                if (selectedPawn != null && this.storageManager != null)
                {
                    this.minimized = this.storageManager.GetBagMinimized(selectedPawn);
                    // Minimize and Restore also write the flag back to the manager and play their
                    // sound.
                    if (this.minimized) Minimize(); else Restore();
                }
                else
                {
                    // With no colonist selected, the size is recomputed for the default Fool bag,
                    // although DoWindowContents draws nothing.
                    this.minimized = false;
                    this.RecalculateSize();
                }
            }

            // 保存窗口位置
            if (!this.minimized && this.IsOpen && this.storageManager != null)
            {
                // Written every frame while expanded, so moving the window is persisted without a
                // separate event.
                this.storageManager.windowPosition = this.windowRect.position;
            }

            // 保存最小化状态的独立位置
            if (this.minimized && this.IsOpen && this.storageManager != null)
            {
                // Compares first so the manager field is written only when the icon has moved.
                if (this.storageManager.minimizedPosition != this.windowRect.position)
                {
                    this.storageManager.minimizedPosition = this.windowRect.position;
                }
            }
            
            // 全局释放 (GlobalMouseUp)
            if (isDraggingItem && Input.GetMouseButtonUp(0))
            {
                // The release is read from raw Input instead of a GUI MouseUp, so letting go over
                // the map, outside the window, still ends the drag. The screen point is made
                // window-local for HandleDrop's cell tests.
                Vector2 globalMouse = GetGUIMousePosition();
                Vector2 localMouse = globalMouse - this.windowRect.position;
                this.HandleDrop(localMouse);
            }
            
            // 拖拽中遇到取消按键或右键 (GlobalCancel)
            if (isDraggingItem && (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)))
            {
                // Escape or a right click during a drag returns the item instead of placing it.
                this.CancelDrag();
            }

            // 滚动条 UX 淡出特效
            if (magicScrollbarAlpha > 0f)
            {
                // Fade rate of 2 per second from the full value of 1, clamped at 0.
                magicScrollbarAlpha -= Time.deltaTime * 2f;
                if (magicScrollbarAlpha < 0f) magicScrollbarAlpha = 0f;
            }
        }

        /// <summary>
        /// Shrinks the window to a 70x70 icon at the saved minimized corner or at a clamped
        /// default, records the flag for the current pawn and plays the cancel sound. expandedRect
        /// is kept as it was.
        /// </summary>
        private void Minimize()
        {
            this.minimized = true;
            float miniSize = 70f;
            
            if (this.storageManager != null && this.storageManager.minimizedPosition.x > 0f)
            {
                this.windowRect = new Rect(this.storageManager.minimizedPosition.x, this.storageManager.minimizedPosition.y, miniSize, miniSize);
            }
            else
            {
                // 默认位置：屏幕中下方
                float mx = Mathf.Clamp(UI.screenWidth / 2f - miniSize / 2f, 0, UI.screenWidth - miniSize);
                // Clamping keeps the default icon on screen even on very small screens. On
                // 1920x1080 it lands at (925, 721).
                float my = Mathf.Clamp(UI.screenHeight * 0.7f - miniSize / 2f, 0, UI.screenHeight - miniSize);
                
                this.windowRect = new Rect(mx, my, miniSize, miniSize);
            }
            
            // 保存最小化状态
            if (this.currentPawn != null && this.storageManager != null)
            {
                this.storageManager.SetBagMinimized(this.currentPawn, true);
            }

            SoundDefOf.FloatMenu_Cancel.PlayOneShotOnCamera();
        }

        /// <summary>
        /// Recomputes expandedRect from the current scale, texture and saved windowPosition before
        /// applying it, so the window reopens at its last expanded corner and zoom.
        /// </summary>
        private void Restore()
        {
            this.minimized = false;
            this.RecalculateSize();
            this.windowRect = this.expandedRect;
            
            // 保存展开状态
            if (this.currentPawn != null && this.storageManager != null)
            {
                this.storageManager.SetBagMinimized(this.currentPawn, false);
            }

            SoundDefOf.FloatMenu_Open.PlayOneShotOnCamera();
        }

        /// <summary>
        /// Resolves a release at window-local coordinates in three steps. It first hit-tests the
        /// visible cells with the same geometry used for drawing. If the release is outside the
        /// window, it then tries to place the item on the map cell under the mouse. Otherwise it
        /// returns the item to its origin slot or the pawn inventory. Drag state is cleared at the
        /// end.
        /// </summary>
        private void HandleDrop(Vector2 localMousePos)
        {
            if (this.draggedThing == null || this.currentPawn == null) return;
            PawnBag bag = this.storageManager.GetBag(this.currentPawn);
            if (bag == null)
            {
                this.ClearDragState();
                return;
            }
            
            bool handled = false;
            
            // 检测放在插槽上的逻辑
            Thing[] slots = bag.slots;
            int maxSlots = bag.maxSlots;
            
            // Builds the grid from a rect at the window origin with the window's current size.
            Rect gridRect = GetGridRect(new Rect(0, 0, this.windowRect.width, this.windowRect.height));
            // Cell size spreads the grid across the columns after subtracting the padding between
            // them. For example, a 300 px wide grid with 5 columns and padding 5 gives (300 - 20)
            // / 5 = 56 px cells.
            float cellW = (gridRect.width - (currentLayout.Columns - 1) * currentLayout.Padding) / currentLayout.Columns;
            float cellH = (gridRect.height - (currentLayout.Rows - 1) * currentLayout.Padding) / currentLayout.Rows;
            
            for (int r = 0; r < currentLayout.Rows; r++)
            {
                for (int c = 0; c < currentLayout.Columns; c++)
                {
                    // Adds scrollIndex so that, on a scrolled Magic bag, cells map to the slots
                    // actually shown. For example, with 4 columns and scroll 8, row 1 column 2 is
                    // slot 1*4 + 2 + 8 = 14.
                    int index = r * currentLayout.Columns + c + scrollIndex;
                    // Cells past the bag's capacity are not drop targets.
                    if (index >= maxSlots) continue;
                    
                    Vector2 offset = Vector2.zero;
                    // Per-slot offsets are looked up by absolute slot index, the same way as when
                    // the cell was drawn.
                    if (currentLayout.slotOffsets != null && index < currentLayout.slotOffsets.Count)
                        offset = currentLayout.slotOffsets[index];

                    Rect rect = new Rect(gridRect.x + c * (cellW + currentLayout.Padding) + offset.x, 
                                         gridRect.y + r * (cellH + currentLayout.Padding) + offset.y, 
                                         cellW, cellH);
                    if (rect.Contains(localMousePos))
                    {
                        // Dropping on the origin cell simply puts the item back.
                        if (index == draggedSlotIndex)
                        {
                            slots[index] = this.draggedThing;
                        }
                        else if (slots[index] == null)
                        {
                            // 填入空插槽并保持空缺
                            slots[index] = this.draggedThing;
                        }
                        else
                        {
                            // 交换逻辑
                            Thing target = slots[index];
                            // Swap: the occupant moves into the origin slot, which was emptied
                            // when the drag began, and the dragged item takes the target cell.
                            slots[this.draggedSlotIndex] = target;
                            slots[index] = this.draggedThing;
                        }
                        
                        this.draggedThing = null;
                        handled = true;
                        break;
                    }
                }
                // Stops the row loop once the inner loop has placed the item.
                if (handled) break;
            }
            
            if (!handled)
            {
                Vector2 globalMouse = GetGUIMousePosition();
                // Only a release outside the window counts as a discard. A release inside the
                // window that misses every cell falls through to the return path.
                if (!this.windowRect.Contains(globalMouse))
                {
                    Map currentMap = Find.CurrentMap;
                    IntVec3 cell = UI.MouseCell();

                    if (currentMap != null && cell.IsValid)
                    {
                        // With ThingPlaceMode.Near the game may use a nearby cell if the exact one
                        // is unusable. If placement fails, the item falls through to be returned.
                        if (GenPlace.TryPlaceThing(this.draggedThing, cell, currentMap, ThingPlaceMode.Near))
                        {
                            Messages.Message($"{this.draggedThing.Label} 已丢弃", MessageTypeDefOf.NeutralEvent, false);
                            this.draggedThing = null;
                            handled = true;
                        }
                    }
                }
            }
            
            // Return path: the origin slot if it is in range and still empty, otherwise the pawn
            // inventory, where TryAdd may merge it into an existing stack.
            if (!handled)
            {
                // Return to slot or inventory
                if (this.draggedSlotIndex >= 0 && this.draggedSlotIndex < maxSlots && slots[this.draggedSlotIndex] == null)
                {
                    slots[this.draggedSlotIndex] = this.draggedThing;
                }
                else
                {
                    this.currentPawn.inventory?.innerContainer.TryAdd(this.draggedThing, true);
                }
                this.draggedThing = null;
            }
            this.ClearDragState();
        }
        
        /// <summary>
        /// Puts the dragged item back using the same rule as the end of HandleDrop: the origin slot
        /// when it is valid and empty, otherwise the pawn inventory.
        /// </summary>
        private void CancelDrag()
        {
            if (this.draggedThing == null || this.currentPawn == null) return;
            PawnBag bag = this.storageManager.GetBag(this.currentPawn);
            if (bag != null && this.draggedSlotIndex >= 0 && this.draggedSlotIndex < bag.maxSlots && bag.slots[this.draggedSlotIndex] == null)
            {
                bag.slots[this.draggedSlotIndex] = this.draggedThing;
            }
            else
            {
                this.currentPawn.inventory?.innerContainer.TryAdd(this.draggedThing, true);
            }
            this.draggedThing = null;
            this.ClearDragState();
        }

        /// <summary>
        /// Resets the drag fields and turns window dragging back on. Drag start disables it so the
        /// window does not move along with the item. This method does not place draggedThing
        /// anywhere, so callers place the item first.
        /// </summary>
        private void ClearDragState()
        {
            this.draggedThing = null;
            this.draggedSlotIndex = -1;
            this.isDraggingItem = false;
            this.draggable = true; // 恢复系统窗口拖拽
        }

        // ------ 具体分布与布局 ------
        private Rect GetGridRect(Rect windowRect)
        {
            // Maps the layout's StartX, StartY, Width and Height, which are fractions of the bag
            // picture, onto the given rect. texWidth times scaleX equals the rect width, so StartX
            // 0.2 in a 480 px wide rect gives x = 96, and Width 0.5 gives 240.
            float texWidth = (this.currentBagTexture != null) ? this.currentBagTexture.width : 512f;
            float texHeight = (this.currentBagTexture != null) ? this.currentBagTexture.height : 512f;
            
            float scaleX = windowRect.width / texWidth;
            float scaleY = windowRect.height / texHeight;
            // 严格根据分离的XML定义层级进行映射
            float x = texWidth * scaleX * currentLayout.StartX;
            float y = texHeight * scaleY * currentLayout.StartY;
            float w = texWidth * scaleX * currentLayout.Width;
            float h = texHeight * scaleY * currentLayout.Height;
            
            return new Rect(x, y, w, h);
        }

        /// <summary>
        /// Public entry point for code outside the window to resize after the layout or scale
        /// changes.
        /// </summary>
        public void NotifyLayoutChanged()
        {
            RecalculateSize();
        }

        /// <summary>
        /// Called for each GUI event. When minimized, it draws the bag icon and restores on a
        /// click. When expanded, the order is: picture, toolbar, grid with hover, clicks and menus,
        /// scrollbar, drag start, weight watch, dev overlay, and the tooltip last so it sits on
        /// top.
        /// </summary>
        public override void DoWindowContents(Rect inRect)
        {
            if (this.currentPawn == null || this.storageManager == null) return;

            if (this.minimized)
            {
                // The icon fills the whole 70x70 window.
                Rect miniRect = new Rect(0f, 0f, inRect.width, inRect.height);
                if (this.iconBag != null)
                {
                    // 如果存在自定义的小口袋袋贴图 - 直接显示图片
                    GUI.DrawTexture(miniRect, this.iconBag, ScaleMode.ScaleToFit, true);
                }
                else
                {
                    // 备用逻辑：如果图标丢失则显示文本方块
                    Widgets.DrawBoxSolid(miniRect, new Color(0.15f, 0.05f, 0.05f, 0.95f));
                    GUI.color = Color.yellow;
                    Widgets.DrawBox(miniRect, 4);
                    GUI.color = Color.white;
                    // Font, anchor and colour are shared IMGUI state, so each is set back after
                    // the label.
                    Text.Font = GameFont.Medium;
                    Text.Anchor = TextAnchor.MiddleCenter;
                    GUI.color = Color.yellow;
                    Widgets.Label(miniRect, "袋");
                    GUI.color = Color.white;
                    Text.Anchor = TextAnchor.UpperLeft;
                    Text.Font = GameFont.Small;
                }
                
                TooltipHandler.TipRegion(miniRect, $"{"PS_OpenBag".Translate()}\n{"PS_DragPosition".Translate()}");
                
                // 直接监听 MouseDown (0) 实现拖拽后也能重新展开，系统不会抢走这个事件
                if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && miniRect.Contains(Event.current.mousePosition))
                {
                    // Restore resizes the window, and Use stops the press from also reaching the
                    // window's own dragging.
                    this.Restore();
                    Event.current.Use();
                }
            }
            else
            {
                PawnBag bag = this.storageManager.GetBag(this.currentPawn);
                if (bag == null) return;
                
                string bagType = bag.bagType ?? "Fool";
                BagArtStyle artStyle = this.storageManager.GetArtStyle();
                
                // On a type change, this fetches the layout and clears the texture so the next
                // block loads the matching picture.
                if (this.currentBagType != bagType || this.currentLayout == null)
                {
                    this.currentBagType = bagType;
                    this.currentLayout = BagLayoutDef.GetLayout(bagType, artStyle);
                    this.currentBagTexture = null; // force re-evaluate
                }
                
                // 确认内容是否正确并调整大小
                if (this.currentBagTexture == null)
                {   
                    // The picture path is the bag type plus a "_Simple" suffix in the simple
                    // style, so Hunter in Simple loads UI/Bags/Bag_Hunter_Simple. A missing
                    // picture leaves the field null, so the lookup runs again on later events.
                    string suffix = artStyle == BagArtStyle.Simple ? "_Simple" : "";
                    string pathKey = "UI/Bags/Bag_" + bagType + suffix;
                    this.currentBagTexture = ContentFinder<Texture2D>.Get(pathKey, false);
                    // Resizes because the window size comes from the texture's dimensions.
                    RecalculateSize();
                }

                // 背景绘制 (按纵横比计算绘制区域)
                if (this.currentBagTexture != null)
                {
                    // Fits the picture inside the content rect without stretching. A 600x400
                    // picture (aspect 1.5) in a 480x400 rect (aspect 1.2) is wider, so it is drawn
                    // 480x320, offset 40 px down.
                    float texAspect = (float)this.currentBagTexture.width / this.currentBagTexture.height;
                    float rectAspect = inRect.width / inRect.height;
                    
                    Rect drawRect;
                    if (texAspect > rectAspect)
                    {
                        // 图片更宽，以宽度为准
                        float w = inRect.width;
                        float h = w / texAspect;
                        drawRect = new Rect(0, (inRect.height - h) / 2f, w, h);
                    }
                    else
                    {
                        // 图片更高，以高度为准
                        float h = inRect.height;
                        float w = h * texAspect;
                        drawRect = new Rect((inRect.width - w) / 2f, 0, w, h);
                    }
                    GUI.DrawTexture(drawRect, this.currentBagTexture, ScaleMode.StretchToFill);
                }
                
                float tx = Margin;
                float py = 0f;

                // 调试工具：切换背包类型 (仅限开发者模式)
                if (Prefs.DevMode)
                {
                    // Each dev button writes the type to the manager and mirrors it locally, so
                    // the type check above does not fire again. It then refetches the layout,
                    // clears the texture and resizes. Buttons step 24 px to the right.
                    if (Widgets.ButtonText(new Rect(tx, py, 20, 20), "F", true, true, true))
                    {
                        this.storageManager.SetBagType(this.currentPawn, "Fool");
                        this.currentBagType = "Fool";
                        this.currentLayout = BagLayoutDef.GetLayout("Fool", artStyle);
                        this.currentBagTexture = null;
                        this.RecalculateSize();
                    }
                    tx += TopBarHeight;
                    if (Widgets.ButtonText(new Rect(tx, py, 20, 20), "C", true, true, true))
                    {
                        this.storageManager.SetBagType(this.currentPawn, "Chariot");
                        this.currentBagType = "Chariot";
                        this.currentLayout = BagLayoutDef.GetLayout("Chariot", artStyle);
                        this.currentBagTexture = null;
                        this.RecalculateSize();
                    }
                    tx += TopBarHeight;
                    if (Widgets.ButtonText(new Rect(tx, py, 20, 20), "H", true, true, true))
                    {
                        this.storageManager.SetBagType(this.currentPawn, "Hunter");
                        this.currentBagType = "Hunter";
                        this.currentLayout = BagLayoutDef.GetLayout("Hunter", artStyle);
                        this.currentBagTexture = null;
                        this.RecalculateSize();
                    }
                    tx += TopBarHeight;
                    if (Widgets.ButtonText(new Rect(tx, py, 20, 20), "M", true, true, true))
                    {
                        this.storageManager.SetBagType(this.currentPawn, "Magic");
                        this.currentBagType = "Magic";
                        this.currentLayout = BagLayoutDef.GetLayout("Magic", artStyle);
                        this.currentBagTexture = null;
                        this.RecalculateSize();
                    }
                    tx += TopBarHeight;
                    if (Widgets.ButtonText(new Rect(tx, py, 20, 20), "S", true, true, true))
                    {
                        this.storageManager.SetBagType(this.currentPawn, "Surgical");
                        this.currentBagType = "Surgical";
                        this.currentLayout = BagLayoutDef.GetLayout("Surgical", artStyle);
                        this.currentBagTexture = null;
                        this.RecalculateSize();
                    }
                    tx += TopBarHeight;
                    if (Widgets.ButtonText(new Rect(tx, py, 20, 20), "B", true, true, true))
                    {
                        this.storageManager.SetBagType(this.currentPawn, "Scripture");
                        this.currentBagType = "Scripture";
                        this.currentLayout = BagLayoutDef.GetLayout("Scripture", artStyle);
                        this.currentBagTexture = null;
                        this.RecalculateSize();
                    }
                    tx += TopBarHeight;
                    if (Widgets.ButtonText(new Rect(tx, py, 20, 20), "O", true, true, true))
                    {
                        this.storageManager.SetBagType(this.currentPawn, "HiveCyst");
                        this.currentBagType = "HiveCyst";
                        this.currentLayout = BagLayoutDef.GetLayout("HiveCyst", artStyle);
                        this.currentBagTexture = null;
                        this.RecalculateSize();
                    }
                    tx += TopBarHeight;
                }
                
                // 按钮面板定位 (右上角)
                float px = inRect.width - Margin - 128f;

                // 1. 风格切换
                Rect rectArtStyle = new Rect(px, py, ToolBtnSize, ToolBtnSize);
                // The panel starts 128 px left of the right margin, exactly the width of the six
                // tool buttons. This first button toggles between the Simple and Realistic art
                // styles.
                bool isSimple = artStyle == BagArtStyle.Simple;
                if (iconArtStyle != null) {
                    if (Widgets.ButtonImage(rectArtStyle, iconArtStyle, true))
                    {
                        // Saves the new style in the manager and clears the texture so the styled
                        // picture loads on the next event. It then fetches the same bag type's
                        // layout in the new style and resizes.
                        BagArtStyle next = isSimple ? BagArtStyle.Realistic : BagArtStyle.Simple;
                        storageManager.SetArtStyle(next);
                        
                        this.currentBagTexture = null; // 强制未来刷新
                        this.currentLayout = BagLayoutDef.GetLayout(bagType, next);
                        RecalculateSize();
                    }
                } else {
                    // When the style icon is missing, the button shows minus in the Simple style
                    // and plus in the Realistic style.
                    if (Widgets.ButtonImage(rectArtStyle, isSimple ? TexButton.Minus : TexButton.Plus, true))
                    {
                        BagArtStyle next = isSimple ? BagArtStyle.Realistic : BagArtStyle.Simple;
                        storageManager.SetArtStyle(next);
                        
                        this.currentBagTexture = null;
                        this.currentLayout = BagLayoutDef.GetLayout(bagType, next);
                        RecalculateSize();
                    }
                }
                TooltipHandler.TipRegion(rectArtStyle, isSimple ? "PS_CurrentSimplified".Translate() : "PS_CurrentRealistic".Translate());
                
                px += ToolBtnSize + ToolBtnSpacing;

                // 2. 怀表调整
                Rect rectWeight = new Rect(px, py, ToolBtnSize, ToolBtnSize);
                if (iconWeight != null) {
                    if (Widgets.ButtonImage(rectWeight, iconWeight, true))
                    {
                        // The watch editor gets the bag type, the live layout object, this window
                        // and the style, and opens on top of the window stack.
                        Dialog_WatchEditor watchEditor = new Dialog_WatchEditor(currentBagType, currentLayout, this, artStyle);
                        Find.WindowStack.Add(watchEditor);
                    }
                } else {
                    if (Widgets.ButtonText(rectWeight, "W", true, true, true))
                    {
                        Dialog_WatchEditor watchEditor = new Dialog_WatchEditor(currentBagType, currentLayout, this, artStyle);
                        Find.WindowStack.Add(watchEditor);
                    }
                }
                TooltipHandler.TipRegion(rectWeight, "PS_AdjustWatch".Translate());
                px += ToolBtnSize + ToolBtnSpacing;
                
                // 3. 格子调整
                Rect rectGear = new Rect(px, py, ToolBtnSize, ToolBtnSize);
                if (iconGear != null) {
                    if (Widgets.ButtonImage(rectGear, iconGear, true))
                    {
                        // The layout editor is built from the same inputs as the watch editor.
                        Dialog_BagLayoutEditor layoutEditor = new Dialog_BagLayoutEditor(currentBagType, currentLayout, this, artStyle);
                        Find.WindowStack.Add(layoutEditor);
                    }
                } else {
                    if (Widgets.ButtonText(rectGear, "G", true, true, true))
                    {
                        Dialog_BagLayoutEditor layoutEditor = new Dialog_BagLayoutEditor(currentBagType, currentLayout, this, artStyle);
                        Find.WindowStack.Add(layoutEditor);
                    }
                }
                TooltipHandler.TipRegion(rectGear, "PS_AdjustLayout".Translate());
                px += ToolBtnSize + ToolBtnSpacing;

                // 4. 背包缩小
                if (Widgets.ButtonImage(new Rect(px, py, ToolBtnSize, ToolBtnSize), TexButton.Minus, true))
                {
                    // Each press lowers the scale by 0.1 within 0.6 to 1.5, so 0.65 becomes 0.6
                    // after clamping. The stored scale then drives the window and slot sizes
                    // through RecalculateSize.
                    storageManager.scale = Mathf.Clamp(storageManager.scale - 0.1f, PortableStorageManager.MinScale, PortableStorageManager.MaxScale);
                    RecalculateSize();
                }
                TooltipHandler.TipRegion(new Rect(px, py, ToolBtnSize, ToolBtnSize), "PS_ZoomOut".Translate());
                px += ToolBtnSize + ToolBtnSpacing;

                // 5. 背包放大
                if (Widgets.ButtonImage(new Rect(px, py, ToolBtnSize, ToolBtnSize), TexButton.Plus, true))
                {
                    // Raises the scale by 0.1 up to the 1.5 ceiling, so 1.45 becomes 1.5.
                    storageManager.scale = Mathf.Clamp(storageManager.scale + 0.1f, PortableStorageManager.MinScale, PortableStorageManager.MaxScale);
                    RecalculateSize();
                }
                TooltipHandler.TipRegion(new Rect(px, py, ToolBtnSize, ToolBtnSize), "PS_ZoomIn".Translate());
                px += ToolBtnSize + ToolBtnSpacing;

                // Last panel button. Minimize keeps expandedRect, so Restore can bring the window
                // back at the same size.
                Rect minBtnRect = new Rect(px, py, ToolBtnSize, ToolBtnSize);
                if (iconMinimize != null) {
                    if (Widgets.ButtonImage(minBtnRect, iconMinimize, true))
                    {
                        this.Minimize();
                    }
                } else {
                    if (Widgets.ButtonImage(minBtnRect, TexButton.CloseXSmall, true))
                    {
                        this.Minimize();
                    }
                }
                TooltipHandler.TipRegion(minBtnRect, "PS_Minimize".Translate());

                // 计算格子宽度/位置
                Rect gridRect = GetGridRect(inRect);
                // Same cell math as HandleDrop, but on this event's inRect.
                float cellW = (gridRect.width - (currentLayout.Columns - 1) * currentLayout.Padding) / currentLayout.Columns;
                float cellH = (gridRect.height - (currentLayout.Rows - 1) * currentLayout.Padding) / currentLayout.Rows;

                // ---------- VIRTUALIZATION OF MAGIC BAG ------------ //
                if (bagType == "Magic")
                {
                    // Only the Magic bag scrolls, by whole rows. A 5x4 grid shows 20 slots, so a
                    // 60-slot bag gives maxScroll 40, the first slot of the last page.
                    int visibleSlots = currentLayout.Columns * currentLayout.Rows;
                    int maxScroll = Mathf.Max(0, bag.maxSlots - visibleSlots);

                    if (Event.current.type == EventType.ScrollWheel && Mouse.IsOver(gridRect))
                    {
                        // Each wheel event moves one row in the wheel's direction. Mathf.Sign
                        // gives plus or minus 1 (1 for zero), times the column count, so with 5
                        // columns a scroll of 35 becomes 40 and is clamped at maxScroll.
                        scrollIndex += (int)Mathf.Sign(Event.current.delta.y) * currentLayout.Columns; 
                        scrollIndex = Mathf.Clamp(scrollIndex, 0, maxScroll);
                        magicScrollbarAlpha = 1f;
                        Event.current.Use();
                    }
                }
                else
                {
                    // Other bag types never scroll, so an index left over from a Magic bag is
                    // cleared.
                    scrollIndex = 0;
                }

                // 格子绘制与交互
                showCustomTooltip = false;
                // Hover state is rebuilt on every event by the grid loop below.
                hoveredItem = null;

                for (int r = 0; r < currentLayout.Rows; r++)
                {
                    for (int c = 0; c < currentLayout.Columns; c++)
                    {
                        // Absolute slot index, including the scroll offset.
                        int actualIndex = r * currentLayout.Columns + c + scrollIndex;
                        // Cells beyond the bag's capacity draw as empty slots.
                        Thing item = (actualIndex < bag.maxSlots) ? bag.slots[actualIndex] : null;

                        // The origin cell of a drag draws as empty even though the item is still
                        // being dragged.
                        if (isDraggingItem && draggedSlotIndex == actualIndex) item = null;

                        // 清理已销毁的物品
                        if (item != null && item.Destroyed)
                        {
                            // Destroyed items are cleared out of the bag as their cells are drawn.
                            bag.slots[actualIndex] = null;
                            item = null;
                        }

                        Vector2 offset = Vector2.zero;
                        if (currentLayout.slotOffsets != null && actualIndex < currentLayout.slotOffsets.Count)
                            offset = currentLayout.slotOffsets[actualIndex];

                        Rect cellRect = new Rect(gridRect.x + c * (cellW + currentLayout.Padding) + offset.x, 
                                                 gridRect.y + r * (cellH + currentLayout.Padding) + offset.y, 
                                                 cellW, cellH);
                        
                        // 绘制物品图标与背景
                        if (item != null)
                        {
                            // 耐久逻辑或者其他背景填充逻辑
                            bool hasDurability = item.def.IsApparel || item.def.IsWeapon ? (item is ThingWithComps twc && twc.def.useHitPoints && twc.MaxHitPoints > 0) : false;
                            // Apparel or weapons with hit points get a durability bar. Otherwise
                            // items that rot get a freshness bar, and everything else gets a plain
                            // dark cell. rotPct is RotProgress over TicksToRotStart clamped to 0
                            // to 1, so 30000 of 60000 ticks gives 0.5.
                            CompRottable rotComp = item.TryGetComp<CompRottable>();
                            bool hasRot = rotComp != null && rotComp.PropsRot.TicksToRotStart > 0;
                            float rotPct = hasRot ? Mathf.Clamp01(rotComp.RotProgress / rotComp.PropsRot.TicksToRotStart) : 0f;

                            if (hasDurability)
                            {
                                // The durability bar grows up from the bottom of the cell. Half
                                // hit points on a 56 px cell give a 28 px yellow bar.
                                float durPct = GetDurability(item);
                                Widgets.DrawBoxSolid(cellRect, new Color(0.1f, 0.1f, 0.1f, 0.8f));
                                float barHeight = cellRect.height * durPct;
                                Color durColor = GetDurabilityColor(durPct);
                                Rect durRect = new Rect(cellRect.x, cellRect.yMax - barHeight, cellRect.width, barHeight);
                                Widgets.DrawBoxSolid(durRect, durColor);
                            }
                            else if (hasRot)
                            {
                                Widgets.DrawBoxSolid(cellRect, new Color(0.1f, 0.1f, 0.1f, 0.8f));
                                // The freshness bar hangs from the top and shrinks as rot
                                // progresses. At rotPct 0.25 it covers 75% of the cell and is
                                // green, since 0.75 is above 0.66.
                                float fillPct = 1f - rotPct;
                                float barHeight = cellRect.height * fillPct;

                                // The bar turns pale blue when the temperature at the pawn's cell
                                // stops rot, or when any worn bag comp has rotRateMultiplier 0.
                                float roomTemp = GenTemperature.GetTemperatureForCell(currentPawn.Position, currentPawn.Map);
                                bool freezeEnv = GenTemperature.RotRateAtTemperature(roomTemp) == 0f;
                                bool freezeBag = false;
                                if (currentPawn.apparel?.WornApparel != null)
                                {
                                    // Stops at the first worn bag comp whose multiplier is 0.
                                    foreach (var apparel in currentPawn.apparel.WornApparel)
                                    {
                                        var comp = apparel.GetComp<Comp_PortableStorageBag>();
                                        if (comp != null && comp.Props.rotRateMultiplier == 0f) { freezeBag = true; break; }
                                    }
                                }
                                Color fillColor = (freezeEnv || freezeBag) ? new Color(0.5f, 0.75f, 0.95f) : GetDurabilityColor(fillPct);

                                Rect rotRect = new Rect(cellRect.x, cellRect.y, cellRect.width, barHeight);
                                Widgets.DrawBoxSolid(rotRect, fillColor);
                            }
                            else
                            {
                                Widgets.DrawBoxSolid(cellRect, new Color(0, 0, 0, 0.35f));
                            }
                            // 边缘绘制，确保对浅色物品也有清晰边界
                            Widgets.DrawBoxSolid(cellRect, new Color(0.0f, 0, 0, 0.15f)); // 极淡的阴影
                            
                            // The icon is drawn at 90% opacity, and the colour is reset so later
                            // drawing is unaffected.
                            GUI.color = new Color(1f, 1f, 1f, 0.9f);
                            Widgets.ThingIcon(cellRect, item);
                            GUI.color = Color.white;
                        }
                        else
                        {
                            // 空物品插槽背景
                            Color emptySlotColor = new Color(0.05f, 0.05f, 0.05f, 0.25f);
                            // Faint fill for an empty slot.
                            Widgets.DrawBoxSolid(cellRect, emptySlotColor);
                            
                            if (Mouse.IsOver(cellRect))
                            {
                                // L型拐角覆盖区高光光效 (边染金色而非默认边框)
                                float cornerSize = Mathf.Min(cellW, cellH) * 0.2f;
                                float cThickness = 2f;
                                Color cColor = new Color(0.9f, 0.85f, 0.6f, 0.7f); 
                                
                                Widgets.DrawBoxSolid(new Rect(cellRect.x, cellRect.y, cornerSize, cThickness), cColor);
                                Widgets.DrawBoxSolid(new Rect(cellRect.x, cellRect.y, cThickness, cornerSize), cColor);
                                Widgets.DrawBoxSolid(new Rect(cellRect.xMax - cornerSize, cellRect.y, cornerSize, cThickness), cColor);
                                Widgets.DrawBoxSolid(new Rect(cellRect.xMax - cThickness, cellRect.y, cThickness, cornerSize), cColor);
                                Widgets.DrawBoxSolid(new Rect(cellRect.x, cellRect.yMax - cThickness, cornerSize, cThickness), cColor);
                                Widgets.DrawBoxSolid(new Rect(cellRect.x, cellRect.yMax - cornerSize, cThickness, cornerSize), cColor);
                                Widgets.DrawBoxSolid(new Rect(cellRect.xMax - cornerSize, cellRect.yMax - cThickness, cornerSize, cThickness), cColor);
                                Widgets.DrawBoxSolid(new Rect(cellRect.xMax - cThickness, cellRect.yMax - cornerSize, cThickness, cornerSize), cColor);
                                
                                if (!isDraggingItem)
                                {
                                    // Hovering an empty cell clears any item tooltip.
                                    this.hoveredItem = null;
                                    this.hoveredCellRect = cellRect;
                                    this.showCustomTooltip = false;
                                    // 右键菜单填入背包
                                    if (Event.current.type == EventType.MouseDown && Event.current.button == 1)
                                    {
                                        // The slot index is captured for the menu delegate, which
                                        // runs after the player picks the option.
                                        int slotToFill = actualIndex;
                                        var subMenu = new List<FloatMenuOption>
                                        {
                                            new FloatMenuOption("PS_StoreFromInventory".Translate(), delegate
                                            {
                                                Find.WindowStack.Add(new Dialog_PickItemForBag(this.currentPawn, slotToFill));
                                            }, MenuOptionPriority.Default, null, null, 0f, null, null, true)
                                        };
                                        Find.WindowStack.Add(new FloatMenu(subMenu));
                                        Event.current.Use();
                                    }
                                }
                            }
                            
                            //如果在拖拽时鼠标悬浮在上面，绿色高亮
                            if (isDraggingItem && cellRect.Contains(Event.current.mousePosition))
                            {
                                // During a drag, an empty cell under the mouse gets a green
                                // outline to show it can take the item.
                                GUI.color = new Color(0.5f, 1f, 0.5f, 0.5f);
                                Widgets.DrawBox(cellRect, 2);
                                GUI.color = Color.white;
                            }
                        }
                        
                        // 气泡及点击逻辑: 未拖拽时对物体具有悬停操作和响应
                        if (Mouse.IsOver(cellRect) && !isDraggingItem && item != null)
                        {
                            // Marks the item for the tooltip drawn at the end of DoWindowContents.
                            this.hoveredItem = item;
                            this.hoveredCellRect = cellRect;
                            this.showCustomTooltip = true;

                            if (Event.current.type == EventType.MouseDown && Event.current.button == 0)
                            {
                                // A second press on the same item within 0.3 s retrieves it,
                                // equipping or consuming it. Any other press is recorded as a
                                // possible first click and as the drag origin.
                                float clickTime = Time.time;
                                // 只双击操作
                                if (lastClickedItem == item && clickTime - lastClickTime < DoubleClickTime)
                                {
                                    // 双击直接取回到玩家手里
                                    storageManager.RetrieveItem(currentPawn, item, useOrEquip: true);
                                    // Clearing the record makes a third press count as a new first
                                    // click, and keeps a drag from starting on the retrieved item.
                                    lastClickedItem = null;
                                    lastClickTime = 0f;
                                    Event.current.Use();
                                }
                                else
                                {
                                    lastClickedItem = item;
                                    lastClickTime = clickTime;
                                    dragStartMousePos = Event.current.mousePosition;
                                    Event.current.Use();
                                }
                            }
                            else if (Event.current.type == EventType.MouseDown && Event.current.button == 1)
                            {
                                // The item's own menu options for the pawn come first, followed by
                                // retrieve, discard, split (only for stacks above 1) and merge.
                                var subMenu = new List<FloatMenuOption>();
                                subMenu.AddRange(item.GetFloatMenuOptions(currentPawn));
                                subMenu.Add(new FloatMenuOption("PS_RetrieveToInventory".Translate(), delegate {
                                    storageManager.RetrieveItem(currentPawn, item, false);
                                }, MenuOptionPriority.Default, null, null, 0f, null, null, true));
                                
                                subMenu.Add(new FloatMenuOption("PS_Discard".Translate(), delegate {
                                    // Discard first retrieves the item through the manager, then
                                    // places it near the pawn's position on its map.
                                    storageManager.RetrieveItem(currentPawn, item, false);
                                    GenPlace.TryPlaceThing(item, currentPawn.Position, currentPawn.Map, ThingPlaceMode.Near);
                                }, MenuOptionPriority.Default, null, null, 0f, null, null, true));
                                
                                if (item.stackCount > 1)
                                {
                                    // The slider offers 1 to stackCount - 1, so a stack of 10
                                    // offers 1 to 9.
                                    int maxSplit = item.stackCount - 1;
                                    subMenu.Add(new FloatMenuOption("PS_SplitStack".Translate(), delegate {
                                        Func<int, string> labelGetter = (int val) => $"{"PS_SelectSplitAmount".Translate()}: {val}";
                                        Dialog_Slider sliderDialog = new Dialog_Slider(labelGetter, 1, maxSplit, delegate(int val) {
                                            storageManager.SplitItem(currentPawn, item, val);
                                        }, 600, 1f);
                                        Find.WindowStack.Add(sliderDialog);
                                    }, MenuOptionPriority.Default, null, null, 0f, null, null, true));
                                }

                                subMenu.Add(new FloatMenuOption("PS_MergeItems".Translate(), delegate {
                                    // MergeItems returns a count. A positive count is reported as
                                    // a completion message, and zero gives a rejection message.
                                    int merged = storageManager.MergeItems(currentPawn, item);
                                    if (merged > 0)
                                    {
                                        Messages.Message("PS_MergeCompleted".Translate(merged.ToString()), MessageTypeDefOf.TaskCompletion, false);
                                    }
                                    else
                                    {
                                        Messages.Message("PS_NoMergeTarget".Translate(), MessageTypeDefOf.RejectInput, false);
                                    }
                                }, MenuOptionPriority.Default, null, null, 0f, null, null, true));
                                
                                Find.WindowStack.Add(new FloatMenu(subMenu));
                                Event.current.Use();
                            }
                        }
                    }
                }

                // 魔法大包的内部滚动条
                if (bagType == "Magic" && magicScrollbarAlpha > 0f)
                {
                    // Thumb height is the visible fraction of the track, at least 20 px, and its
                    // top follows scrollIndex / maxScroll. With 20 of 60 slots on a 300 px track
                    // the thumb is 100 px, and at scroll 20 of 40 it sits 100 px down.
                    int visibleSlots = currentLayout.Columns * currentLayout.Rows;
                    int maxScroll = Mathf.Max(0, bag.maxSlots - visibleSlots);
                    
                    float trackH = gridRect.height;
                    float thumbH = Mathf.Max(20f, trackH * ((float)visibleSlots / bag.maxSlots));
                    float thumbY = gridRect.y + (trackH - thumbH) * ((float)scrollIndex / maxScroll);
                    
                    // The bar is an 8 px strip 4 px right of the grid, and both its colours are
                    // scaled by the fade value.
                    Rect scrollTrack = new Rect(gridRect.xMax + 4f, gridRect.y, 8f, trackH);
                    Rect scrollThumb = new Rect(scrollTrack.x, thumbY, scrollTrack.width, thumbH);
                    
                    Color prevGUIColor = GUI.color;
                    GUI.color = new Color(1f, 1f, 1f, 0.3f * magicScrollbarAlpha);
                    Widgets.DrawBoxSolid(scrollTrack, new Color(0,0,0, 0.4f * magicScrollbarAlpha));
                    Widgets.DrawBoxSolid(scrollThumb, new Color(0.8f, 0.8f, 0.8f, 0.6f * magicScrollbarAlpha));
                    GUI.color = prevGUIColor;
                }

                // 拖拽起始检测
                if (Event.current.type == EventType.MouseDrag && Event.current.button == 0 && !isDraggingItem)
                {
                    // A drag can start only from an item pressed earlier. Its current slot is
                    // found by reference, and once the mouse is more than 5 px from the press
                    // point the item is taken out of the slot, its index is stored and window
                    // dragging is disabled. The search ends at the first matching slot whether or
                    // not the threshold was passed.
                    if (lastClickedItem != null)
                    {
                        for (int i = 0; i < bag.maxSlots; i++)
                        {
                            if (bag.slots[i] == lastClickedItem)
                            {
                                if (Vector2.Distance(Event.current.mousePosition, dragStartMousePos) > DragStartThreshold)
                                {
                                    this.draggedThing = lastClickedItem;
                                    this.draggedSlotIndex = i;
                                    bag.slots[i] = null;
                                    this.isDraggingItem = true;
                                    
                                    this.lastClickedItem = null;
                                    this.lastClickTime = 0f;
                                    this.draggable = false; // 关掉窗口拖拽
                                    
                                    Event.current.Use();
                                }
                                break;
                            }
                        }
                    }
                }

                // 绘制怀表
                if (this.watchBgTex != null && this.watchHandTex != null)
                {
                    // Needle fraction is carried mass over capacity, clamped to 0 to 1, and zero
                    // capacity reads as empty. 30 of 40 kg gives 0.75.
                    float currentMass = bag.CurrentMass;
                    float maxCap = bag.maxCapacity;
                    float pct = maxCap > 0 ? Mathf.Clamp01(currentMass / maxCap) : 0f;

                    // 怀表坐标按布局定义的比例定位
                    float watchCenterX = inRect.x + inRect.width * currentLayout.WatchX;
                    // The watch centre is a fraction of the content rect, so WatchX 0.8 on a 480
                    // px wide rect gives x = 384.
                    float watchCenterY = inRect.y + inRect.height * currentLayout.WatchY;

                    if (this.currentLayout.WatchDigital)
                    {
                        // The digital form prints whole kilograms, such as "30/40 kg", in an 80x20
                        // box centred on that point.
                        string txt = $"{currentMass:F0}/{maxCap:F0} kg";
                        Text.Font = GameFont.Tiny;
                        Text.Anchor = TextAnchor.MiddleCenter;
                        Color prevGUIColor = GUI.color;
                        GUI.color = new Color(1f, 1f, 1f, this.currentLayout.WatchAlpha);
                        Rect watchRect = new Rect(watchCenterX - 40f, watchCenterY - 10f, 80f, 20f);
                        Widgets.Label(watchRect, txt);
                        GUI.color = prevGUIColor;
                        Text.Anchor = TextAnchor.UpperLeft;
                        Text.Font = GameFont.Small;
                    }
                    else
                    {
                        // The analog dial is a square whose side is WatchSize times the content
                        // width.
                        float watchWidth = inRect.width * this.currentLayout.WatchSize;
                        Rect watchRect = new Rect(watchCenterX - watchWidth/2f, watchCenterY - watchWidth/2f, watchWidth, watchWidth);
                        
                        Color prevGUIColor = GUI.color;
                        GUI.color = new Color(1f, 1f, 1f, this.currentLayout.WatchAlpha);
                        
                        GUI.DrawTexture(watchRect, watchBgTex, ScaleMode.ScaleToFit);
                        float angle = 360f * pct;
                        Vector2 center = watchRect.center;
                        // The hand turns 360 degrees times the fraction, so 0.75 gives 270
                        // degrees. The second RotateAroundPivot undoes the GUI matrix rotation so
                        // later drawing is upright.
                        GUIUtility.RotateAroundPivot(angle, center);
                        GUI.DrawTexture(watchRect, watchHandTex, ScaleMode.ScaleToFit);
                        GUIUtility.RotateAroundPivot(-angle, center);
                        
                        GUI.color = prevGUIColor;
                    }
                }

                // 调试：当开启开发者选项时，绘制全部物品槽的红色辅助框
                if (Prefs.DevMode)
                {
                    // Dev overlay tints every visible cell, including cells past the bag's
                    // capacity, to check the layout against the picture.
                    for (int r = 0; r < currentLayout.Rows; r++)
                    {
                        for (int c = 0; c < currentLayout.Columns; c++)
                        {
                            int actualIndex = r * currentLayout.Columns + c + scrollIndex;
                            Vector2 offset = Vector2.zero;
                            if (currentLayout.slotOffsets != null && actualIndex < currentLayout.slotOffsets.Count)
                                offset = currentLayout.slotOffsets[actualIndex];

                            Rect cellRect = new Rect(gridRect.x + c * (cellW + currentLayout.Padding) + offset.x, 
                                                     gridRect.y + r * (cellH + currentLayout.Padding) + offset.y, 
                                                     cellW, cellH);
                            Widgets.DrawBoxSolid(cellRect, new Color(1f, 0f, 0f, 0.15f));
                        }
                    }
                }

                // 绘制自定义 Tooltip
                if (showCustomTooltip && !isDraggingItem && hoveredItem != null)
                {
                    // Drawn last so it sits above the cells, the scrollbar and the watch.
                    DrawCustomTooltip();
                }
            }
        }

        /// <summary>
        /// Builds the item name, optional freshness lines and three hint rows, measures them in the
        /// Tiny font, and draws a box next to the mouse kept inside the window.
        /// </summary>
        private void DrawCustomTooltip()
        {
            Vector2 mousePos = Event.current.mousePosition;
            
            // 组装文字数据
            string nameStr = hoveredItem.LabelCap;
            // The second hint names the action a double click takes: equip for weapons and
            // apparel, use for ingestibles, retrieve otherwise.
            string actionStr;
            if (hoveredItem.def.IsWeapon || hoveredItem.def.IsApparel)
                actionStr = "PS_TooltipEquip".Translate();
            else if (hoveredItem.def.IsIngestible)
                actionStr = "PS_TooltipUse".Translate();
            else
                actionStr = "PS_TooltipRetrieve".Translate();

            // 获取食材新鲜度详情
            CompRottable rotComp = hoveredItem.TryGetComp<CompRottable>();
            string rotNowStr = null;
            string rotTickStr = null;
            string rotRateStr = null;
            Color rateColor = Color.white;

            if (rotComp != null)
            {
                // When the remaining ticks are int.MaxValue, the remaining-time line is left out.
                // Otherwise ticks divided by 60000 give days, so 90000 shows 1.5.
                int ticksRemaining = rotComp.TicksUntilRotAtCurrentTemp;
                if (ticksRemaining < int.MaxValue)
                {
                    float days = ticksRemaining / 60000f;
                    rotNowStr = $"{"PS_RotRemaining".Translate()}: {days:F1} {"PS_Days".Translate()}";
                }
                rotTickStr = $"{"PS_RotProgress".Translate()}: {rotComp.RotProgress:F0} / {rotComp.PropsRot.TicksToRotStart}";

                // The multiplier comes from the first worn apparel that has a bag comp, and
                // defaults to 1. A value of 0 reads frozen, below 1 slow, and above 1 fast. For
                // example, 0.5 shows "(x0.5)" in green.
                float mult = 1f;
                if (currentPawn?.apparel?.WornApparel != null)
                {
                    foreach (var apparel in currentPawn.apparel.WornApparel)
                    {
                        var comp = apparel.GetComp<Comp_PortableStorageBag>();
                        if (comp != null) { mult = comp.Props.rotRateMultiplier; break; }
                    }
                }
                if (mult == 0f)
                {
                    rotRateStr = "PS_RotRateFrozen".Translate();
                    rateColor = new Color(0.5f, 0.75f, 0.95f);
                }
                else if (mult < 1f)
                {
                    rotRateStr = "PS_RotRateSlow".Translate() + $" (x{mult:F1})";
                    rateColor = new Color(0.4f, 0.7f, 0.3f);
                }
                else if (mult > 1f)
                {
                    rotRateStr = "PS_RotRateFast".Translate() + $" (x{mult:F1})";
                    rateColor = new Color(0.85f, 0.25f, 0.2f);
                }
                else
                {
                    rotRateStr = "PS_RotRateNormal".Translate();
                    rateColor = Color.white;
                }
            }

            string hint1 = "PS_TooltipDrag".Translate();
            string hint2 = actionStr ?? "";
            string hint3 = "PS_TooltipRightClick".Translate();

            Text.Font = GameFont.Tiny;
            float iconSize = 16f;
            float iconTextGap = 4f;
            float lineGap = 4f;

            // 测量最长宽度
            float w1 = Text.CalcSize(hint1).x + (mouseLeftIcon != null ? iconSize + iconTextGap : 0f);
            // Each hint's width adds 20 px (a 16 px icon plus a 4 px gap) when its icon exists,
            // and the second row uses the left-mouse icon as well.
            float w2 = Text.CalcSize(hint2).x + (mouseLeftIcon != null ? iconSize + iconTextGap : 0f);
            float w3 = Text.CalcSize(hint3).x + (mouseRightIcon != null ? iconSize + iconTextGap : 0f);
            float maxWidth = Mathf.Max(Text.CalcSize(nameStr).x, w1, w2, w3);
            
            // 预存食材信息
            float wNow = 0f, wTick = 0f, wRate = 0f;
            if (rotNowStr != null) wNow = Text.CalcSize(rotNowStr).x;
            if (rotTickStr != null) wTick = Text.CalcSize(rotTickStr).x;
            if (rotRateStr != null) wRate = Text.CalcSize(rotRateStr).x;
            maxWidth = Mathf.Max(maxWidth, wNow, wTick, wRate);

            // Width is the widest line plus 4 px padding on each side.
            float width = maxWidth + lineGap * 2f;
            float rowH = Text.CalcSize("A").y;
            int rows = 5; // name + sep + 3 hints
            if (rotNowStr != null) rows++;
            if (rotTickStr != null) rows++;
            if (rotRateStr != null) rows++;
            // Height is rows times line height plus 12 px. With 16 px lines and no freshness info
            // that is 5*16 + 12 = 92 px.
            float height = rowH * rows + lineGap * 2 + 4f;

            // Placed 12 px right of and 10 px above the mouse, flipped to the left or upward when
            // it would cross the window edge, then clamped inside the window.
            float posX = mousePos.x + 12f;
            float posY = mousePos.y - 10f;

            if (posX + width > windowRect.width) posX = mousePos.x - width - 12f;
            if (posY + height > windowRect.height) posY = mousePos.y - height - 12f;
            
            posX = Mathf.Clamp(posX, 0, windowRect.width - width);
            posY = Mathf.Clamp(posY, 0, windowRect.height - height);

            Rect tooltipRect = new Rect(posX, posY, width, height);
            
            Widgets.DrawBoxSolid(tooltipRect, new Color(0.08f, 0.08f, 0.08f, 0.85f));
            Widgets.DrawBox(tooltipRect, 1);

            float cx = tooltipRect.x + lineGap;
            float cy = tooltipRect.y + lineGap;
            
            Text.Anchor = TextAnchor.UpperLeft;
            Widgets.Label(new Rect(cx, cy, width - lineGap*2, rowH), nameStr);
            // Each line advances by its height plus 2 px, and the freshness block and the hint
            // rows each start after an extra half-line gap.
            cy += rowH + 2f;

            // 食材鲜度信息
            if (rotNowStr != null)
            {
                cy += rowH * 0.5f;
                Widgets.Label(new Rect(cx, cy, width - lineGap*2, rowH), rotNowStr);
                cy += rowH + 2f;
            }
            if (rotTickStr != null)
            {
                GUI.color = Color.gray;
                Widgets.Label(new Rect(cx, cy, width - lineGap * 2, rowH), rotTickStr);
                GUI.color = Color.white;
                cy += rowH + 2f;
            }
            if (rotRateStr != null)
            {
                GUI.color = rateColor;
                Widgets.Label(new Rect(cx, cy, width - lineGap * 2, rowH), rotRateStr);
                GUI.color = Color.white;
                cy += rowH + 2f;
            }
            cy += rowH * 0.5f;

            if (mouseLeftIcon != null)
            {
                GUI.DrawTexture(new Rect(cx, cy, iconSize, iconSize), mouseLeftIcon);
                Widgets.Label(new Rect(cx + iconSize + iconTextGap, cy, width, rowH), hint1);
            } else Widgets.Label(new Rect(cx, cy, width, rowH), hint1);
            cy += rowH + 2f;
            
            if (mouseLeftIcon != null)
            {
                GUI.DrawTexture(new Rect(cx, cy, iconSize, iconSize), mouseLeftIcon);
                Widgets.Label(new Rect(cx + iconSize + iconTextGap, cy, width, rowH), hint2);
            } else Widgets.Label(new Rect(cx, cy, width, rowH), hint2);
            cy += rowH + 2f;

            if (mouseRightIcon != null)
            {
                GUI.DrawTexture(new Rect(cx, cy, iconSize, iconSize), mouseRightIcon);
                Widgets.Label(new Rect(cx + iconSize + iconTextGap, cy, width, rowH), hint3);
            } else Widgets.Label(new Rect(cx, cy, width, rowH), hint3);
        }

        /// <summary>
        /// Draws the drag icon outside DoWindowContents so it follows the mouse beyond the window.
        /// A red border and the Discard label show when the cursor is outside windowRect, green and
        /// Move when inside, using the same test HandleDrop uses to decide on a map drop.
        /// </summary>
        public override void WindowOnGUI()
        {
            base.WindowOnGUI();

            if (this.isDraggingItem && this.draggedThing != null)
            {
                Vector2 mousePos = GetGUIMousePosition();
                // Centres a slotSize square on the cursor. With slotSize 48 and the mouse at (500,
                // 300), the rect is (476, 276, 48, 48).
                Rect dragRect = new Rect(mousePos.x - this.slotSize / 2f, mousePos.y - this.slotSize / 2f, this.slotSize, this.slotSize);
                
                GUI.color = new Color(0, 0, 0, 0.4f);
                GUI.DrawTexture(dragRect, Texture2D.whiteTexture);
                
                GUI.color = Color.white;
                Widgets.ThingIcon(dragRect, this.draggedThing);

                bool isDiscarding = !this.windowRect.Contains(mousePos);
                GUI.color = isDiscarding ? Color.red : Color.green;
                Widgets.DrawBox(dragRect, 2);
                GUI.color = Color.white;

                Text.Font = GameFont.Tiny;
                Text.Anchor = TextAnchor.UpperCenter;
                string actionName = isDiscarding ? "PS_Discard".Translate() : "PS_Move".Translate();
                Rect labelRect = new Rect(dragRect.x, dragRect.yMax + 2f, dragRect.width, 20f);
                Widgets.Label(labelRect, actionName);
                Text.Anchor = TextAnchor.UpperLeft;
                Text.Font = GameFont.Small;
            }
        }

        /// <summary>
        /// Hit point fraction, so 45 of 60 gives 0.75. Things without hit points count as full.
        /// </summary>
        private float GetDurability(Thing t)
        {
            if (t is ThingWithComps twc && twc.def.useHitPoints)
            {
                return (float)twc.HitPoints / twc.MaxHitPoints;
            }
            return 1f;
        }

        /// <summary>
        /// Above 0.66 is green, above 0.33 yellow, and anything lower red. Exactly 0.66 is
        /// therefore yellow, and exactly 0.33 red.
        /// </summary>
        private Color GetDurabilityColor(float pct)
        {
            if (pct > 0.66f) return new Color(0.4f, 0.7f, 0.3f); // Green
            if (pct > 0.33f) return new Color(0.9f, 0.8f, 0.2f); // Yellow
            return new Color(0.85f, 0.25f, 0.2f);                // Red
        }

        /// <summary>
        /// Minimize stores the flag for the current pawn, so the bag shows minimized again the next
        /// time that colonist is selected.
        /// </summary>
        public override void OnCancelKeyPressed()
        {
            Minimize(); // ESC 时最小化而非关闭
        }
    }
}
