/*
 * Handles Tilt Five wand input for one to four seats from a single MonoBehaviour. Init builds each
 * seat's cursor, lines, text, menu card and, for the GM seat only, a chip row, then loads mini
 * ownership from a file. Each Update rescans the scene's minis at most every half second and runs
 * UpdateSeat for each seat. UpdateSeat handles tracking loss, reads the trigger and buttons,
 * places the menu and chips, then acts on the seat's Mode: carrying a mini, panning the board,
 * rotate/zoom, or picking a target (menu first, then chips, then minis by a ray-versus-capsule
 * test, then the floor). Per-camera visibility works by disabling renderers in PreCull and turning
 * them back on in PostRender and LateUpdate through the shared switchedOff list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using TiltFive;
using Unity.Mathematics;

namespace TaleSpireTiltFive
{
    // Wand interaction for every seat: a cursor on the wand ray, picking up and
    // putting down minis, dragging, rotating and zooming a board, a per-seat menu,
    // and GM seat chips that assign mini owners (kept in a small id=seat file).
    internal class WandInteraction : MonoBehaviour
    {
        // One colour per seat (plus one for "with the GM, nobody"). Everything a seat
        // does lands in its own colour: its cursor, carried ghost, rings, flashes.
        static readonly Color[] PlayerColors = new Color[]
        {
            new Color(0.20f, 0.85f, 1f),     // seat 1 cyan
            new Color(1f, 0.60f, 0.15f),     // seat 2 amber
            new Color(0.35f, 0.95f, 0.35f),  // seat 3 green
            new Color(0.95f, 0.35f, 0.90f),  // seat 4 magenta
        };
        /// <summary>
        /// Used for chip seat 0. GM rings also use it for any mini whose owner is outside 1..4,
        /// which includes unowned minis, because OwnerOf reports 0 for them.
        /// </summary>
        static readonly Color NobodyColor = new Color(0.85f, 0.85f, 0.85f);

        // ----- per-seat state -----------------------------------------------------

        private class Seat
        {
            /// <summary>
            /// Init sets this to i + 1, so seat numbers start at 1 and Number - 1 can index
            /// PlayerColors directly.
            /// </summary>
            public TiltFive.PlayerIndex Index;
            /// <summary>
            /// The seat number used everywhere else: owner values, Table calls, colour lookups and
            /// log text.
            /// </summary>
            public int Number { get { return (int)Index; } }
            /// <summary>
            /// Every seat starts in Pointer. The switch in UpdateSeat is the only place that moves
            /// between modes each frame; ActOnTrigger and BeginHold/FinishHold also set the mode.
            /// </summary>
            public Mode Mode = Mode.Pointer;

            // cursor
            public GameObject Cursor;
            /// <summary>
            /// A billboarded disc. Its scale is set each frame from CursorCm times the seat's
            /// world-per-cm, so its size stays the same on the board.
            /// </summary>
            public MeshRenderer CursorDot;
            /// <summary>
            /// Emits only while SetCursor or DockCursor runs. HideCursor stops it and disables it.
            /// </summary>
            public TrailRenderer CursorTrail;
            /// <summary>
            /// Drawn from the wand tip to the menu card while a menu row or the card is targeted.
            /// The cursor dot is hidden during that time.
            /// </summary>
            public LineRenderer UiLine;
            /// <summary>
            /// Smoothed position. Each frame it eases toward the goal, so its distance from the
            /// goal drives the trail blend.
            /// </summary>
            public Vector3 CursorPos;
            /// <summary>
            /// When false, the next SetCursor or DockCursor snaps CursorPos to the tip and clears
            /// the trail, so no streak is drawn from an old position.
            /// </summary>
            public bool CursorPlaced;
            /// <summary>
            /// 0 gives the short rest trail and 1 the long one. ApplyTrail interpolates all trail
            /// settings by this value.
            /// </summary>
            public float TrailBlend;
            /// <summary>
            /// Time the cursor first landed on its current target. Drift is faded in over
            /// DriftFadeSec from this moment.
            /// </summary>
            public float OnTargetSince;

            // target selection
            public TargetKind Kind = TargetKind.None;
            /// <summary>
            /// Only meaningful while Kind is Mini. Menu and chip hits null it but keep it as
            /// ReleasedMini.
            /// </summary>
            public CreatureBoardAsset TargetMini;
            /// <summary>
            /// Set once when a mini is newly selected: the ray's hit point minus the mini's
            /// position. It is reused for the cursor and the drift-angle check.
            /// </summary>
            public Vector3 AnchorOffset;          // grab point relative to the mini
            /// <summary>
            /// LastDirectHit is refreshed whenever the picked mini equals the selected one.
            /// ReleasedAt stamps when a mini was last let go.
            /// </summary>
            public float LastDirectHit, ReleasedAt;
            /// <summary>
            /// For ReacquireSec after ReleasedAt, this mini can be selected again only by a direct
            /// capsule hit, not through the margin.
            /// </summary>
            public CreatureBoardAsset ReleasedMini;
            /// <summary>
            /// Set only while the menu is open and the ray is over it. It is cleared whenever
            /// targeting falls through to chips or minis.
            /// </summary>
            public UiButton HoverButton;
            public SeatChip HoverChip;            // chip under the cursor
            public SeatChip ReleasedChip;         // just-left chip
            /// <summary>
            /// Time the hovered chip changed. For 0.4 s after that, the old chip gets a tighter
            /// 4.5° cone.
            /// </summary>
            public float ChipReleasedAt;
            /// <summary>
            /// Last floor hit on the board plane. Dragging anchors to it, and the "Set party start
            /// here" button treats an exact zero as unset.
            /// </summary>
            public Vector3 FloorPoint;

            // carry
            public CreatureBoardAsset Held;
            /// <summary>
            /// World position at pickup. It is the ghost ring centre, the put-back target and the
            /// start of the distance readout.
            /// </summary>
            public Vector3 HeldOrigin;
            /// <summary>
            /// HeldRadius comes from the mini's capsule. CarryY is the last legal drop height.
            /// NextLegalCheck throttles FindLegalDropPos to ten checks a second.
            /// </summary>
            public float HeldRadius, CarryY, NextLegalCheck;
            /// <summary>
            /// True when Pickup() threw. Release then uses DropAtPosition, and cancel then sets the
            /// transform directly instead of calling Drop.
            /// </summary>
            public bool UsedFallback;

            // board
            public Vector3 PanGrabWorld;
            /// <summary>
            /// False until the drag has moved past half a centimetre. Until then the board is not
            /// moved and BoardMovedBy is not called.
            /// </summary>
            public bool DragNotified;
            /// <summary>
            /// Debounced trigger state. Pressed and released in UpdateSeat are edges of this flag.
            /// </summary>
            public bool TriggerDown;

            // menu
            public MenuCard Menu;
            /// <summary>
            /// Toggled only by OpenMenu and CloseMenu. While true, PlaceMenu repositions the card
            /// every frame.
            /// </summary>
            public bool MenuOpen;
            /// <summary>
            /// Menu position in board-local centimetres. It is multiplied by world-per-cm when
            /// placed, so it follows board moves and zoom.
            /// </summary>
            public Vector3 MenuLocalCm;
            /// <summary>
            /// Menu rotation relative to the board, fixed when the menu is opened.
            /// </summary>
            public Quaternion MenuLocalRot;

            // chips (GM seat only)
            public GameObject ChipRow;
            /// <summary>
            /// -1 means no chip is held, 0 means the "nobody" chip, and 1..4 means a player seat.
            /// CursorColor and ActOnTrigger branch on these ranges.
            /// </summary>
            public int ChipSeat = -1;             // picked seat while holding a chip
            /// <summary>
            /// One chip per non-GM seat, plus a final seat-0 chip when there is at least one player
            /// chip.
            /// </summary>
            public readonly List<SeatChip> Chips = new List<SeatChip>();
            /// <summary>
            /// Toggled from the GM menu. Hiding the chips also drops any held chip.
            /// </summary>
            public bool ChipsShown = true;

            // visuals
            public LineRenderer Trail, Ghost, Frame;
            /// <summary>
            /// One ring per mini this seat may act on. Created lazily by UpdateRings and destroyed
            /// when the mini leaves the live set or on ResetForBoard.
            /// </summary>
            public readonly Dictionary<CreatureBoardAsset, LineRenderer> Rings = new Dictionary<CreatureBoardAsset, LineRenderer>();
            public TextMesh Readout, Flash;
            /// <summary>
            /// Text shown by ShowFlash until FlashUntil. Later flashes overwrite earlier ones.
            /// </summary>
            public string FlashText;
            public float FlashUntil;
            /// <summary>
            /// Set after the first floor drag, so the rotate/zoom hint appears only once per seat.
            /// </summary>
            public bool ShownRotateHint;
            /// <summary>
            /// Renderers hidden from cameras whose seat has a different board transform from this
            /// seat's.
            /// </summary>
            public readonly List<Renderer> BoardScoped = new List<Renderer>();
            /// <summary>
            /// Renderers hidden from every seat camera except this seat's own. The PC camera maps
            /// to seat 0, so they are hidden from it too.
            /// </summary>
            public readonly List<Renderer> Private = new List<Renderer>();

            // dropout
            public bool DroppedOut;
            /// <summary>
            /// -1 means not set. LostSince marks when tracking or the connection failed, and
            /// BackSince when it returned.
            /// </summary>
            public float LostSince = -1f, BackSince = -1f;
            /// <summary>
            /// "glasses" or "wand", or null when only tracking was lost. Read when the loss is
            /// announced.
            /// </summary>
            public string LostWhat;
            /// <summary>
            /// Set each frame the seat is tracked, and cleared by HideAll. PlaceChips, PulseSeat,
            /// TryGetGmPointer and the dropout check depend on it.
            /// </summary>
            public bool Active;
        }

        /// <summary>
        /// Pointer and HoldingChip both run target picking. The other three modes bypass picking
        /// until the trigger or button 1 is released.
        /// </summary>
        private enum Mode
        {
            /// <summary>
            /// Default mode: picking targets and acting on trigger presses.
            /// </summary>
            Pointer,
            /// <summary>
            /// Carrying a mini. Set only by BeginHold and cleared by FinishHold.
            /// </summary>
            HoldingMini,
            /// <summary>
            /// Panning the board after a trigger press on the floor, until release.
            /// </summary>
            DraggingBoard,
            /// <summary>
            /// Entered while button 1 is held and the seat may move the board; left when the button
            /// is let go.
            /// </summary>
            RotateZoom,
            /// <summary>
            /// The GM holds a chip. Trigger on a mini assigns it to ChipSeat; drag and rotate
            /// return here afterwards.
            /// </summary>
            HoldingChip,
        }

        /// <summary>
        /// What the seat's ray currently rests on. Chosen by UpdateTargets and read by
        /// DrawTargetFeedback and ActOnTrigger.
        /// </summary>
        private enum TargetKind
        {
            None,
            Mini,
            Floor,
            Button,
            Chip,
        }

        // ----- configuration -------------------------------------------------------

        internal Func<float> BoardHeight;
        /// <summary>
        /// World units per tile. Every division by it is clamped to at least 0.0001 so a zero value
        /// cannot divide by zero.
        /// </summary>
        internal Func<float> WorldPerTile;
        /// <summary>
        /// Every seat does nothing while this is null, because UpdateSeat returns early.
        /// </summary>
        internal ITable Table;
        /// <summary>
        /// Null disables both loading and saving. Owners then live only in memory.
        /// </summary>
        internal string OwnersFile;
        /// <summary>
        /// When null, the session buttons (party start, gather, the rolls) are hidden through their
        /// visibility callbacks.
        /// </summary>
        internal SessionFeatures Session;

        // Number of player seats to build.
        internal int PlayerCount = 4;

        // When on (default), every seat's ray points from the glasses through the
        // wand tip; off uses the wand's own direction. Config: Players.PointerFromEyes.
        internal System.Func<bool> HeadThroughTip = () => true;

        // When on, a player seat may move only the minis it owns.
        internal System.Func<bool> RestrictToOwned = () => true;

        // Which seat is the GM's.
        internal System.Func<int> GmSeat = () => 1;

        // Whether a player seat may turn its own view on and drag the board
        // across the real table. Default on.
        internal System.Func<bool> AllowPersonalView = () => true;

        // ----- tuning ---------------------------------------------------------------

        const float ChipConeDeg = 6f;          // chip pick cone
        /// <summary>
        /// Hysteresis: a hovered chip keeps focus out to 9° but a new chip needs to be within 6°,
        /// so the hover does not flicker between neighbours.
        /// </summary>
        const float ChipStickyDeg = 9f;        // wider cone for the chip already hovered
        /// <summary>
        /// Time a selected mini stays selected with no direct hit, provided the ray stays within
        /// AnchorDriftDeg of the grab point.
        /// </summary>
        const float AnchorHoldSec = 0.35f;     // how long a selected mini survives without a direct hit
        const float AnchorDriftDeg = 15f;      // how far the ray may leave the grab point
        /// <summary>
        /// Only the just-released mini needs this. Other minis are picked up normally through the
        /// margin.
        /// </summary>
        const float ReacquireSec = 0.4f;       // a just-released mini needs a direct hit this long
        /// <summary>
        /// Extra radius, in centimetres, of the margin capsule used when no capsule is hit
        /// directly.
        /// </summary>
        const float FallbackCm = 2f;           // margin around minis when nothing is hit directly
        const float IdleCm = 3f;               // cursor distance ahead of the tip with no target
        /// <summary>
        /// Largest wobble offset, in cm, added to the cursor goal once it is on a target.
        /// </summary>
        const float DriftCm = 0.4f;            // cursor drift while on target
        /// <summary>
        /// Scales the time input to the Perlin noise, so larger values wobble faster.
        /// </summary>
        const float DriftSpeed = 0.35f;
        /// <summary>
        /// Seconds over which the drift is faded in after landing on a target.
        /// </summary>
        const float DriftFadeSec = 0.4f;
        /// <summary>
        /// Cursor dot diameter in centimetres. DockCursor draws it at 80% of this.
        /// </summary>
        const float CursorCm = 1f;
        /// <summary>
        /// A connection loss must last longer than this before the seat drops out and its carried
        /// mini goes back.
        /// </summary>
        const float DropoutSec = 0.5f;
        /// <summary>
        /// After a dropout, the connection must be back this long before input unlocks.
        /// </summary>
        const float ResumeSec = 0.5f;
        /// <summary>
        /// After this long without tracking, for any reason, all of the seat's visuals are hidden.
        /// </summary>
        const float RigGraceSec = 1.5f;

        // ----- state ----------------------------------------------------------------

        UiKit kit;
        /// <summary>
        /// Built once by Init in seat-number order. Only UpdateSeat's paths change the per-seat
        /// state.
        /// </summary>
        readonly List<Seat> seats = new List<Seat>();
        /// <summary>
        /// Refilled with FindObjectsOfType every 0.5 s. Entries can be destroyed between refreshes,
        /// which is why loops test for null.
        /// </summary>
        readonly List<CreatureBoardAsset> creatures = new List<CreatureBoardAsset>();
        /// <summary>
        /// Creature id string to seat number. Unowned minis have no entry rather than a 0 entry.
        /// </summary>
        readonly Dictionary<string, int> owners = new Dictionary<string, int>();
        /// <summary>
        /// Records which seats have already logged that tracking started, so each logs it once.
        /// </summary>
        readonly HashSet<int> reportedSeats = new HashSet<int>();
        /// <summary>
        /// Renderers that PreCull disabled and that must be re-enabled. Hide fills it and
        /// RestoreVisuals empties it.
        /// </summary>
        readonly List<Renderer> switchedOff = new List<Renderer>();
        /// <summary>
        /// Unscaled time of the next creature scan. Setting it to 0 forces a scan on the next
        /// Update.
        /// </summary>
        float nextCreatureRefresh;
        /// <summary>
        /// Counts Update exceptions so that only the first 20 are logged.
        /// </summary>
        int errors;
        /// <summary>
        /// Cleared at the start of each Update and set by a dropped or reconnecting seat. OnGUI
        /// shows it on the PC screen.
        /// </summary>
        string pcBanner;

        // ----- setup ---------------------------------------------------------------

        internal void Init()
        {
            // Shared materials, meshes and text factory. If kit.Ok is false, UpdateSeat returns
            // immediately for every seat.
            kit = new UiKit();
            // At most four seats, because PlayerColors has four entries and seat numbers index it.
            int count = Mathf.Clamp(PlayerCount, 1, 4);
            for (int i = 0; i < count; i++)
            {
                Seat s = new Seat();
                s.Index = (TiltFive.PlayerIndex)(i + 1);
                // Seat i + 1 takes colour index i, the same Number - 1 mapping used everywhere
                // else.
                Color c = PlayerColors[i];

                // cursor parts live under this object so Disable hides them all
                s.Cursor = new GameObject("T5 Cursor P" + (i + 1));
                // Parent without keeping world position, so the child starts at this object's
                // origin.
                s.Cursor.transform.SetParent(transform, false);
                s.CursorDot = kit.MakeQuad(s.Cursor.transform, "Dot", kit.Overlay, c, kit.Disc);
                // The billboard is told which seat's glasses to face.
                s.CursorDot.gameObject.AddComponent<Billboard>().Seat = s.Index;
                s.CursorTrail = s.Cursor.AddComponent<TrailRenderer>();
                s.CursorTrail.sharedMaterial = kit.Overlay;
                s.CursorTrail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                s.CursorTrail.receiveShadows = false;
                // Starts silent and hidden. SetCursor or DockCursor turns it on once the seat has
                // a cursor goal.
                s.CursorTrail.emitting = false;
                s.CursorTrail.enabled = false;
                s.CursorDot.enabled = false;

                // Overlay material, like the cursor, unlike the move lines, which use kit.Lines.
                s.UiLine = MakeLine("T5 UI Line P" + (i + 1), c, 2, false, kit.Overlay);

                s.Trail = MakeLine("T5 Move Trail P" + (i + 1), c, 2, false, kit.Lines);
                // 33 points in a loop give a closed circle for the ghost ring drawn by DrawRing.
                s.Ghost = MakeLine("T5 Move Ghost P" + (i + 1), c, 33, true, kit.Lines);
                // Four looped points form the personal-view square in DrawFrame.
                s.Frame = MakeLine("T5 Personal Frame P" + (i + 1), c, 4, true, kit.Lines);

                s.Readout = kit.MakeText(transform, "T5 Move Readout P" + (i + 1), c, 1.4f, TextAnchor.LowerCenter);
                s.Flash = kit.MakeText(transform, "T5 Flash P" + (i + 1), c, 1.1f, TextAnchor.LowerCenter);
                // Both texts start inactive. UpdateCarry and ShowFlash activate them only when
                // there is something to show.
                s.Readout.gameObject.SetActive(false);
                s.Flash.gameObject.SetActive(false);

                // Hidden in captures of another seat's board: the dot and trail,
                // the move line and ghost, and the move readout.
                s.BoardScoped.AddRange(new Renderer[] { s.CursorDot,
                    s.CursorTrail, s.Trail, s.Ghost, s.Readout.GetComponent<MeshRenderer>() });
                // Private: hidden in every capture but this seat's own.
                s.Private.AddRange(new Renderer[] { s.UiLine, s.Frame,
                    s.Flash.GetComponent<MeshRenderer>() });

                // Each seat gets its own menu card, built before the seat is added to the list.
                BuildMenu(s);
                // BuildChips reads this list, so every seat must be added before any chips are
                // built.
                seats.Add(s);
            }
            foreach (Seat s in seats)
            {
                // Runs after all seats exist, because each GM chip row needs the full seat list to
                // know which player chips to make.
                BuildChips(s);
            }
            // Loaded once here. From then on AssignOwner keeps memory and file in step.
            LoadOwners();
            // Summarises the controls once at start-up for the log.
            TaleSpireTiltFivePlugin.Log.LogInfo("Wand interaction ready for " + seats.Count
                + " seat(s); GM seat P" + GmSeat() + ", " + owners.Count + " owned mini(s) loaded. "
                + "Trigger = pick up / drag board / click, release on the ghost = put back, "
                + "hold 1 + stick = rotate/zoom, T5 = menu; GM seat chips assign owners.");
        }

        // A hidden world-space line without shadows.
        LineRenderer MakeLine(string name, Color color, int points, bool loop, Material mat)
        {
            // Parented to this object, so disabling the component's GameObject hides every line
            // with it.
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.loop = loop;
            lr.positionCount = points;
            lr.sharedMaterial = mat;
            // Start and end share one colour. Callers later set alpha through startColor and
            // endColor.
            lr.startColor = lr.endColor = color;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // Hidden until the code that owns it sets positions and enables it.
            lr.enabled = false;
            return lr;
        }

        /// <summary>
        /// The label callbacks are lambdas, so each row reads live state (level, follow camera,
        /// chip visibility) every time the card is laid out.
        /// </summary>
        void BuildMenu(Seat seat)
        {
            // Seat numbers start at 1, so subtract one for the colour.
            Color c = PlayerColors[seat.Number - 1];
            // The GM check is read once here. GM-only rows are built only for the seat that is GM
            // at this moment.
            bool gm = seat.Number == GmSeat();
            // The title shows the GM label with the seat number, or "Player n".
            MenuCard m = MenuCard.Build(kit, transform, "T5 Menu P" + seat.Number,
                gm ? "GM  (player " + seat.Number + ")" : "Player " + seat.Number, c);
            if (gm)
            {
                // StepLevel's returned text is flashed straight back at the seat.
                m.AddButton(kit, () => "Level up", () => Flash(seat, Table.StepLevel(1)));
                m.AddButton(kit, () => "Level down", () => Flash(seat, Table.StepLevel(-1)));
                // "(now)" is shown only when the table already reports "All levels". Otherwise the
                // current level text is shown in brackets.
                m.AddButton(kit, () => "All levels" + (Table.LevelText == "All levels"
                    ? "  (now)" : "  (now: " + Table.LevelText + ")"), () => Flash(seat, Table.ClearLevel()));
                // The label reads FollowCamera each time, so the toggle's new state appears on the
                // next layout.
                m.AddButton(kit, () => "Follow PC camera: " + (Table.FollowCamera ? "on" : "off"),
                    () => Table.FollowCamera = !Table.FollowCamera);
                // Hiding the chips also drops any chip being held and returns the seat to Pointer,
                // so no hidden chip keeps colouring the cursor.
                m.AddButton(kit, () => "Seat chips: " + (seat.ChipsShown ? "shown" : "hidden"), () =>
                {
                    seat.ChipsShown = !seat.ChipsShown;
                    if (!seat.ChipsShown)
                    {
                        seat.ChipSeat = -1;
                        seat.Mode = Mode.Pointer;
                    }
                });
                // Offered only when there is more than one seat. Otherwise there is no one else to
                // bring back.
                m.AddButton(kit, () => "Everyone to the table view", () =>
                {
                    Table.EveryoneToTable();
                    Flash(seat, "Everyone is on the table view");
                }, () => PlayerCount > 1);
                // The visibility check hides this row when there is no session.
                m.AddButton(kit, () => "Set party start here", () =>
                {
                    // Recomputes the ray only to find a floor point if FloorPoint is unset.
                    Ray r = SelectionRay(seat, out _, out _);
                    // A FloorPoint of exactly zero counts as unset. Then the ray's hit on the
                    // board plane is used, and failing that, the seat's board origin.
                    Vector3 p = seat.FloorPoint != Vector3.zero
                        ? seat.FloorPoint
                        : (IntersectPlane(r, BoardHeight()) ?? Table.BoardFor(seat.Number).position);
                    // Result strings have any leading '!' and spaces stripped before they are
                    // flashed.
                    Flash(seat, Session.SetStartPoint(p).TrimStart('!', ' '));
                }, () => Session != null);
                // Shown only once a start point exists. The gather runs as a coroutine and flashes
                // its result when it calls back.
                m.AddButton(kit, () => "Gather party at start", () => StartCoroutine(Session.GatherParty(
                    r => Flash(seat, r.TrimStart('!', ' ')))), () => Session != null && Session.HasStartPoint);
                // GM roll with the hidden flag set to true, labelled "GM".
                m.AddButton(kit, () => "Roll d20 (hidden)", () => StartCoroutine(
                    Session.Roll("1d20", "GM", true, r => Flash(seat, r.TrimStart('!', ' ')))),
                    () => Session != null);
            }
            else
            {
                // Toggles the seat's personal view and flashes which view is now active. Shown
                // only while AllowPersonalView returns true.
                m.AddButton(kit, () => Table.IsPersonal(seat.Number) ? "Back to the table view" : "Unlock my own view",
                    () => { bool on = !Table.IsPersonal(seat.Number); Table.SetPersonal(seat.Number, on); Flash(seat, on ? "Your own view: drag the floor to move" : "Table view"); }, () => AllowPersonalView());
            }
            // Every seat gets a visible d20 roll labelled with its seat number.
            m.AddButton(kit, () => "Roll d20", () => StartCoroutine(Session.Roll(
                "1d20", "P" + seat.Number, false, r => Flash(seat, r.TrimStart('!', ' ')))),
                () => Session != null);
            // Close is added last, so it is the bottom row.
            m.AddButton(kit, () => "Close", () => CloseMenu(seat));
            // Shows empty text when the seat cannot move the board and either personal views are
            // off or the seat is the GM. Non-GM seats get an unlock prompt when personal views are
            // allowed.
            m.HintText = () => !CanMoveBoard(seat) ? (AllowPersonalView() && !gm ? "Unlock your own view to move around" : "") : "Trigger on the floor: drag the board\nHold 1 + stick: rotate / zoom";
            // Called after all rows are added, before the renderers are collected below.
            m.Finish();
            seat.Menu = m;
            // The menu's renderers are private, so other seats' cameras and the PC camera never
            // see this seat's menu.
            seat.Private.AddRange(m.Renderers);
        }

        /// <summary>
        /// Only the GM seat gets chips. The call order in Init guarantees every seat exists before
        /// this runs.
        /// </summary>
        void BuildChips(Seat seat)
        {
            // GmSeat() is read when chips are built. Other seats leave ChipRow null, which
            // PlaceChips and UpdateTargets treat as having no chips.
            if (seat.Number != GmSeat())
            {
                return;
            }
            // One parent for the row, so a single SetActive shows or hides every chip.
            seat.ChipRow = new GameObject("T5 Seat Chips");
            seat.ChipRow.transform.SetParent(transform, false);
            foreach (Seat s in seats)
            {
                if (s.Number != GmSeat())
                {
                    // One chip per other seat, coloured like that seat, carrying the seat number
                    // it assigns.
                    seat.Chips.Add(SeatChip.Build(kit, seat.ChipRow.transform, s.Number,
                        PlayerColors[s.Number - 1]));
                }
            }
            // With a single seat there are no player chips, so the row stays hidden and gets no
            // nobody chip.
            if (seat.Chips.Count == 0)
            {
                seat.ChipRow.SetActive(false);
                return;
            }
            // Seat 0 is the nobody chip. Assigning with it removes ownership, so only the GM may
            // move that mini.
            seat.Chips.Add(SeatChip.Build(kit, seat.ChipRow.transform, 0, new Color(0.25f, 0.25f, 0.30f)));
            // Includes inactive children, because the row is about to be deactivated.
            seat.Private.AddRange(seat.ChipRow.GetComponentsInChildren<Renderer>(true));
            // Starts hidden. PlaceChips shows it while the seat is active and chips are shown.
            seat.ChipRow.SetActive(false);
        }

        // ----- the loop ---------------------------------------------------

        private void Update()
        {
            // Any exception stops the current frame's remaining seats, but the component keeps
            // running next frame.
            try
            {
                // Object scan at most twice a second; everything else is cached.
                if (Time.unscaledTime >= nextCreatureRefresh)
                {
                    // Unscaled time, so pausing the game does not stop the refresh.
                    nextCreatureRefresh = Time.unscaledTime + 0.5f;
                    creatures.Clear();
                    // The list is rebuilt from scratch. Minis created since the last scan become
                    // pickable only after the next one.
                    creatures.AddRange(FindObjectsOfType<CreatureBoardAsset>());
                }
                // Cleared each frame, so the banner disappears as soon as no seat sets it.
                pcBanner = null;
                foreach (Seat seat in seats)
                {
                    // Seats are handled in order. If two seats set pcBanner in the same frame, the
                    // later seat's text wins.
                    UpdateSeat(seat);
                }
            }
            catch (Exception e)
            {
                // Logs the first 20 exceptions only, then stays silent to avoid flooding the log
                // every frame.
                if (errors++ < 20)
                {
                    TaleSpireTiltFivePlugin.Log.LogError("Wand update error: " + e);
                }
            }
        }

        /// <summary>
        /// Re-read on every call, so a change to GmSeat takes effect at once for rights and ring
        /// colours.
        /// </summary>
        bool IsGm(Seat seat) { return seat.Number == GmSeat(); }
        /// <summary>
        /// The GM can always move the board. Others can only while their personal view is on.
        /// </summary>
        bool CanMoveBoard(Seat seat) { return Table != null && (IsGm(seat) || Table.IsPersonal(seat.Number)); }

        /// <summary>
        /// World units per real centimetre for this seat's view. 0.4 is the fallback when there is
        /// no Table.
        /// </summary>
        float Wpc(Seat seat)
        {
            // Never 0 in practice here. Divisions by wpc elsewhere clamp it to at least 1e-6.
            return Table == null ? 0.4f : Table.WorldPerCm(seat.Number);
        }

        /// <summary>
        /// Does everything for one seat for one frame. It returns early on tracking loss or while
        /// reconnecting, so nothing below runs for a seat that is not tracked.
        /// </summary>
        void UpdateSeat(Seat seat)
        {
            // With no kit or no table there is nothing to draw or move against.
            if (!kit.Ok || Table == null)
            {
                return;
            }
            // Unscaled time is used throughout, so timers ignore the game's time scale.
            float now = Time.unscaledTime;

            // --- dropout -------------------------------------------------------
            bool headOk = Player.IsConnected(seat.Index);
            // The wand counts as connected only when the check succeeds and reports a known state.
            bool wandOk = Wand.TryCheckConnected(out bool wandKnown, seat.Index,
                ControllerIndex.Right) && wandKnown;
            // Losing tracking alone also enters this branch and blocks input, but only a
            // connection loss can cause a dropout below.
            if (!headOk || !wandOk || !Wand.IsTracked(ControllerIndex.Right, seat.Index))
            {
                // LostSince is stamped only on the first lost frame, so lostFor measures the whole
                // loss.
                if (seat.LostSince < 0)
                {
                    seat.LostSince = now;
                    // Records which device failed first. It is null when only tracking was lost.
                    seat.LostWhat = !headOk ? "glasses" : !wandOk ? "wand" : null;
                }
                // Any lost frame restarts the resume timer.
                seat.BackSince = -1f;
                // Example: lost at 10.0 s, now 10.7 s, gives lostFor 0.7, which is past DropoutSec
                // (0.5) but not past RigGraceSec (1.5).
                float lostFor = now - seat.LostSince;
                // Needs an active seat, a real connection loss and more than 0.5 s. It fires once
                // per loss, because DroppedOut is set right after.
                if (seat.Active && (!headOk || !wandOk) && lostFor > DropoutSec && !seat.DroppedOut)
                {
                    seat.DroppedOut = true;
                    // A carried mini goes back to where it was picked up rather than being dropped
                    // at the lost position.
                    if (seat.Held != null) { CancelHold(seat); }
                    seat.Mode = Mode.Pointer;
                    AnnounceDropout(seat, true);
                }
                if (seat.DroppedOut)
                {
                    // Falls back to "wand" when the loss began as tracking only and the connection
                    // dropped later.
                    pcBanner = "Player " + seat.Number + "'s " + (seat.LostWhat ?? "wand") + " lost";
                }
                // Runs for any kind of loss, including tracking only, so an untracked seat's
                // visuals vanish after 1.5 s even without a dropout.
                if (lostFor > RigGraceSec)
                {
                    // HideAll also clears Active, so later losses cannot cause a dropout until the
                    // seat is tracked again.
                    HideAll(seat);
                }
                // Nothing below runs while the seat is not tracked.
                return;
            }
            else if (seat.LostSince >= 0)
            {
                // Back within frame.
                if (seat.BackSince < 0) { seat.BackSince = now; }
                // A dropped-out seat stays locked until it has been back for ResumeSec. A seat
                // that was lost without dropping out resumes at once.
                if (seat.DroppedOut && now - seat.BackSince < ResumeSec)
                {
                    // Shown on the PC screen while the reconnect timer runs.
                    pcBanner = "Player " + seat.Number + " reconnecting...";
                    return;
                }
                // Other seats hear "is back" only if they were told about the loss.
                if (seat.DroppedOut) { AnnounceDropout(seat, false); }
                seat.DroppedOut = false;
                // Clears both timers, so the next loss starts fresh.
                seat.LostSince = seat.BackSince = -1f;
                // Reads the trigger as it is now, so a trigger held through the reconnect is not
                // seen as a new press.
                seat.TriggerDown = TiltFive.Input.GetTrigger(ControllerIndex.Right, seat.Index) > 0.3f;
                // The next cursor update snaps to the tip instead of streaking from where it was
                // before the loss.
                seat.CursorPlaced = false; // start the trail fresh
            }
            // Active is set every tracked frame.
            seat.Active = true;
            // HashSet.Add returns true only the first time, so this logs once per seat number.
            if (reportedSeats.Add(seat.Number))
            {
                TaleSpireTiltFivePlugin.Log.LogInfo("Wand tracking for player " + seat.Number
                    + (IsGm(seat) ? " (GM seat)" : "") + ".");
            }

            // --- frame of reference ---------------------------------------------
            float tile = Mathf.Max(0.0001f, WorldPerTile());
            // Recomputed each frame, because zoom changes the scale.
            float wpc = Wpc(seat);
            // The eye is needed for menu, chip and anchor angle tests. The tip is the start point
            // for the cursor and the lines.
            Ray ray = SelectionRay(seat, out Vector3 tip, out Vector3 eye);
            // The seat's board transform. It may be shared with other seats or be the seat's own
            // personal board.
            Transform board = Table.BoardFor(seat.Number);

            // --- buttons --------------------------------------------------------
            float trig = TiltFive.Input.GetTrigger(ControllerIndex.Right, seat.Index);
            // Press needs the trigger above 0.6, and release needs it below 0.3. Example: after a
            // press, a trigger sitting at 0.5 neither releases nor presses again.
            bool pressed = !seat.TriggerDown && trig > 0.6f;
            // Only a seat already marked down can release, so each release pairs with an earlier
            // press.
            bool released = seat.TriggerDown && trig < 0.3f;
            if (pressed)
            {
                seat.TriggerDown = true;
            }
            if (released)
            {
                seat.TriggerDown = false;
            }
            // Level-triggered: true for every frame the button is held. RotateZoom is left on the
            // first frame it reads false.
            bool rotating = TiltFive.Input.GetButton(TiltFive.Input.WandButton.One, ControllerIndex.Right, seat.Index);
            // The T5 button toggles the menu, but is ignored while carrying or dragging, so a
            // mid-move press cannot take over the trigger's target.
            if (TiltFive.Input.GetButtonDown(TiltFive.Input.WandButton.T5, ControllerIndex.Right, seat.Index)
                && seat.Mode != Mode.HoldingMini && seat.Mode != Mode.DraggingBoard)
            {
                // OpenMenu needs the board and eye to place the card facing the wearer.
                if (seat.MenuOpen) { CloseMenu(seat); }
                else { OpenMenu(seat, board, eye, wpc); }
            }

            // Runs before targeting, so this frame's hit tests use the card's current position.
            PlaceMenu(seat, board, wpc);
            // Also shows or hides the row, so chip hit tests below see this frame's active state.
            PlaceChips(seat, board, eye, wpc);

            // --- state ----------------------------------------------------------
            switch (seat.Mode)
            {
                // The trigger is down for the whole carry. Releasing it is what drops the mini.
                case Mode.HoldingMini:
                    UpdateCarry(seat, ray, tip, tile, wpc);
                    // The drop point is read back from the held mini's position, so it must follow
                    // UpdateCarry in the same frame.
                    if (released) { EndHoldAtCursor(seat, tile); }
                    break;

                // Entered from ActOnTrigger on a floor target. Leaves on trigger release.
                case Mode.DraggingBoard:
                    // Pan on the floor: the grabbed point stays under the wand.
                    Vector3? at = IntersectPlane(ray, BoardHeight());
                    // While the ray misses the plane, the board does not move and FloorPoint keeps
                    // its last value.
                    if (at.HasValue)
                    {
                        // The horizontal gap between the grab point and the current floor hit.
                        // Dropping y keeps the board at its height.
                        Vector3 delta = seat.PanGrabWorld - at.Value;
                        delta.y = 0f;
                        // Example: with wpc 0.4, the drag starts once the gap exceeds 0.2 world
                        // units. BoardMovedBy is called once, on that frame.
                        if (!seat.DragNotified && delta.magnitude > 0.5f * wpc)
                        {
                            seat.DragNotified = true;
                            Table.BoardMovedBy(seat.Number);
                        }
                        if (seat.DragNotified)
                        {
                            // Applied only after the threshold, so a small shake on pressing never
                            // moves the board.
                            board.position += delta;
                        }
                        // Equals the grab point horizontally (at + grab - at) with the hit's
                        // height, so the cursor stays on the grabbed spot.
                        seat.FloorPoint = at.Value + delta;
                    }
                    SetCursor(seat, seat.FloorPoint, tip, ray, wpc, true, CursorColor(seat));
                    // A held chip survives the drag: the seat returns to HoldingChip, not Pointer.
                    if (released) { seat.Mode = seat.ChipSeat >= 0 ? Mode.HoldingChip : Mode.Pointer; }
                    break;

                case Mode.RotateZoom:
                    // x rotates about world up and y zooms.
                    Vector2 t = TiltFive.Input.GetStickTilt(ControllerIndex.Right, seat.Index);
                    float dt = Time.unscaledDeltaTime;
                    // A 0.2 dead zone on each axis keeps small stick drift from turning the board.
                    if (Mathf.Abs(t.x) > 0.2f)
                    {
                        // Full tilt turns 60° per second. The new yaw is applied in world space
                        // before the existing rotation.
                        board.rotation = Quaternion.Euler(0f, t.x * 60f * dt, 0f) * board.rotation;
                        // Rotation is reported every frame it happens. Zoom alone is not reported.
                        Table.BoardMovedBy(seat.Number);
                    }
                    if (Mathf.Abs(t.y) > 0.2f)
                    {
                        // Multiplicative zoom. Example: full tilt of +1 for one second multiplies
                        // zoom by e^-0.8, about 0.45. Negative tilt zooms the other way at the
                        // same rate.
                        Table.SetZoomFor(seat.Number, Table.ZoomFor(seat.Number) * Mathf.Exp(-t.y * 0.8f * dt));
                    }
                    // No target is picked while rotating, so the dot sits at the wand tip.
                    DockCursor(seat, tip, ray, wpc);
                    // As with dragging, a held chip is kept when button 1 is released.
                    if (!rotating) { seat.Mode = seat.ChipSeat >= 0 ? Mode.HoldingChip : Mode.Pointer; }
                    break;

                // Covers Pointer and HoldingChip.
                default:
                    // Button 1 starts rotate/zoom only if this seat may move the board. Otherwise
                    // it is ignored and picking continues.
                    if (rotating && CanMoveBoard(seat))
                    {
                        seat.Mode = Mode.RotateZoom;
                        // Clearing marks any selected mini as just released, so it is not grabbed
                        // again by the margin when rotating ends.
                        ClearTargets(seat);
                    }
                    else
                    {
                        // Targets are picked before feedback is drawn and before the trigger is
                        // acted on, so a press acts on this frame's target.
                        UpdateTargets(seat, ray, eye, tip, tile, wpc);
                        DrawTargetFeedback(seat, ray, tip, wpc);
                        if (pressed) { ActOnTrigger(seat, ray, tile); }
                    }
                    break;
            }

            // Move visuals belong only to HoldingMini, so every other mode hides them, including
            // the frame after a drop.
            if (seat.Mode != Mode.HoldingMini)
            {
                seat.Trail.enabled = false;
                seat.Ghost.enabled = false;
                seat.Readout.gameObject.SetActive(false);
            }

            // Drawn in every mode. UpdateRings skips the mini being carried.
            UpdateRings(seat, tile, wpc);
            DrawFrame(seat, board, wpc);
            // Runs last, so the flash is placed at this frame's tip.
            ShowFlash(seat, tip, wpc);
        }

        // ----- API surface for table control --------------------------------------

        // Show a short line of text at a seat's wand.
        internal void FlashSeat(int seatNumber, string text, float seconds = 2.5f)
        {
            // Unknown seat numbers are ignored without error.
            Seat seat = seats.FirstOrDefault(x => x.Number == seatNumber);
            if (seat == null) { return; }
            seat.FlashText = text;
            // The same storage as Flash, but with a caller-chosen duration.
            seat.FlashUntil = Time.unscaledTime + seconds;
        }

        // A buzz through one seat's own wand.
        internal void PulseSeat(int seatNumber, float amplitude, float duration)
        {
            Seat seat = seats.FirstOrDefault(x => x.Number == seatNumber);
            // Inactive seats get no pulse.
            if (seat != null && seat.Active) { TryPulse(seat, amplitude, duration); }
        }

        // Notice at the GM's wand.
        internal void FlashGm(string text, float seconds = 2.5f)
        {
            // Finds the current GM seat. If GmSeat names a seat that was never built, nothing is
            // flashed.
            Seat seat = seats.FirstOrDefault(s => IsGm(s));
            if (seat == null) { return; }
            seat.FlashText = text;
            seat.FlashUntil = Time.unscaledTime + seconds;
        }

        // The GM seat's floor point, targeted mini and flat facing.
        internal bool TryGetGmPointer(out Vector3? floor, out CreatureBoardAsset mini, out Vector3 forward)
        {
            // Defaults returned when the GM seat is missing or inactive.
            floor = null;
            mini = null;
            forward = Vector3.forward;
            Seat seat = seats.FirstOrDefault(s => IsGm(s));
            // False tells the caller none of the outputs are usable.
            if (seat == null || !seat.Active) { return false; }
            Ray r = SelectionRay(seat, out _, out _);
            // Null when the ray misses the board plane or the hit is more than 10000 units away.
            floor = IntersectPlane(r, BoardHeight());
            // Reported only when the GM seat's current target kind is Mini.
            mini = seat.Kind == TargetKind.Mini ? seat.TargetMini : null;
            // Facing comes from the glasses, flattened onto the horizontal plane.
            if (Glasses.TryGetPose(seat.Index, out Pose eye))
            {
                Vector3 f = eye.rotation * Vector3.forward;
                f.y = 0f;
                // A view looking straight up or down has no horizontal direction, so the default
                // forward is kept.
                if (f.sqrMagnitude > 1e-6f) { forward = f.normalized; }
            }
            return true;
        }

        /// <summary>
        /// Returns the live list itself, which Update clears and refills every half second.
        /// </summary>
        internal List<CreatureBoardAsset> CreatureList { get { return creatures; } }

        // A new table or campaign is a new set of positions.
        internal void ResetForBoard()
        {
            // Drops carried minis without calling Drop or put-back. Only the seat state is reset.
            foreach (Seat seat in seats)
            {
                seat.Held = null;
                seat.Mode = Mode.Pointer;
                seat.ChipSeat = -1;
                // Re-reads the trigger, so a trigger already held does not count as a fresh press.
                seat.TriggerDown = TiltFive.Input.GetTrigger(ControllerIndex.Right, seat.Index) > 0.3f;
                if (seat.MenuOpen) { CloseMenu(seat); }
                ClearTargets(seat);
                seat.ReleasedMini = null;
                foreach (LineRenderer r in seat.Rings.Values)
                {
                    // Rings are also removed from Private, so PreCull never touches destroyed
                    // renderers.
                    if (r != null) { seat.Private.Remove(r); Destroy(r.gameObject); }
                }
                seat.Rings.Clear();
                seat.Trail.enabled = false;
                seat.Ghost.enabled = false;
                seat.Readout.gameObject.SetActive(false);
            }
            creatures.Clear();
            // Zero forces a creature scan on the very next Update.
            nextCreatureRefresh = 0f;
        }

        /// <summary>
        /// Public access to ownership lookups, where 0 means no owner.
        /// </summary>
        internal int OwnerOfCreature(CreatureBoardAsset c) { return OwnerOf(c); }
        /// <summary>
        /// A seat number of 0 or below removes ownership. Otherwise it sets it, and saves either
        /// way.
        /// </summary>
        internal void SetOwner(CreatureBoardAsset c, int seatNumber) { AssignOwner(c, seatNumber); }
        /// <summary>
        /// True if any seat is carrying this mini.
        /// </summary>
        internal bool IsHeld(CreatureBoardAsset c) { return seats.Any(s => s.Held == c); }

        // ----- aiming ---------------------------------------------------------------

        // The ray starts at the wand tip. With HeadThroughTip on it points along the
        // line from the glasses through the tip, otherwise along the wand. The eye
        // is the glasses position, or a point behind the tip without a glasses pose.
        Ray SelectionRay(Seat seat, out Vector3 tip, out Vector3 eye)
        {
            // The aim position of the right-hand wand is where the ray starts.
            tip = Wand.GetPosition(ControllerIndex.Right, ControllerPosition.Aim, seat.Index);
            Vector3 dirWand = Wand.GetRotation(ControllerIndex.Right, seat.Index) * Vector3.forward;
            // Fallback eye 0.3 units behind the tip along the wand, used when there is no glasses
            // pose.
            eye = tip - dirWand * 0.3f;
            if (Glasses.TryGetPose(seat.Index, out Pose pose))
            {
                eye = pose.position;
                Vector3 through = tip - pose.position;
                // Skipped when the tip and the eye coincide, because then the direction is
                // undefined and the wand direction is kept.
                if (HeadThroughTip() && through.sqrMagnitude > 1e-6f)
                {
                    dirWand = through.normalized;
                }
            }
            // The direction is normalised either way: rotation times forward, or a normalised
            // vector.
            return new Ray(tip, dirWand);
        }

        /// <summary>
        /// Stamping ReleasedMini keeps the mini that was just dropped from being grabbed again by
        /// the margin.
        /// </summary>
        void ClearTargets(Seat seat)
        {
            if (seat.TargetMini != null)
            {
                seat.ReleasedMini = seat.TargetMini;
                seat.ReleasedAt = Time.unscaledTime;
            }
            seat.Kind = TargetKind.None;
            seat.TargetMini = null;
            seat.HoverButton = null;
            seat.HoverChip = null;
        }

        /// <summary>
        /// Picks one target per frame in priority order: menu, then chips, then minis, then floor.
        /// Each branch returns once it claims the ray, so lower ones never run.
        /// </summary>
        void UpdateTargets(Seat seat, Ray ray, Vector3 eye, Vector3 tip, float tile, float wpc)
        {
            float now = Time.unscaledTime;
            UiButton prevButton = seat.HoverButton;
            SeatChip prevChip = seat.HoverChip;

            // The menu comes first, so its backplate and rows cannot be shadowed by a mini.
            if (seat.MenuOpen)
            {
                // The tolerance is wider (0.5) while a row is already hovered and narrower (0.15)
                // for a new one, so the hover does not flicker at row edges.
                UiButton hit = seat.Menu.HitTest(ray,
                    seat.HoverButton != null ? 0.5f : 0.15f,
                    out Vector3 hitPoint);
                // Keep the hovered row while the ray is still over the card.
                if (hit == null && seat.HoverButton != null && seat.Menu.Covers(ray))
                {
                    // Keeps the current row while the ray is still over the card.
                    hit = seat.HoverButton;
                }
                // Claims the ray even when no row is hit but the card is, so minis behind the card
                // cannot be selected through it.
                if (hit != null || seat.Menu.Covers(ray))
                {
                    seat.HoverButton = hit;
                    seat.Kind = TargetKind.Button;
                    // The mini is moved to ReleasedMini, so looking back at it needs a direct hit
                    // for ReacquireSec.
                    if (seat.TargetMini != null)
                    {
                        seat.ReleasedMini = seat.TargetMini;
                        seat.ReleasedAt = now;
                        seat.TargetMini = null;
                    }
                    seat.HoverChip = null;
                    // A small tick when a new row is hovered, not while staying on the same row.
                    if (hit != null && hit != prevButton)
                    {
                        TryPulse(seat, 0.15f, 0.015f);
                    }
                    return;
                }
            }
            // Reached only when the menu is closed or the ray is off the card.
            seat.HoverButton = null;

            // Chips next, picked by the smallest angle within a pointing tolerance.
            if (seat.ChipRow != null && seat.ChipRow.activeSelf)
            {
                // The chip with the smallest angle from the eye wins, not the first chip in the
                // list.
                SeatChip best = null;
                float bestAngle = float.MaxValue;
                foreach (SeatChip chip in seat.Chips)
                {
                    // The angle is taken from the eye, not from the tip. With HeadThroughTip on,
                    // the ray also runs from the eye's line through the tip, so the two agree.
                    float angle = Vector3.Angle(ray.direction, chip.Root.transform.position - eye);
                    float tol = chip == seat.HoverChip ? ChipStickyDeg : ChipConeDeg;
                    // The chip just left gets a 4.5° cone for 0.4 s, tighter than the normal 6°,
                    // so the cursor moves on cleanly.
                    if (chip == seat.ReleasedChip && now - seat.ChipReleasedAt < 0.4f)
                    {
                        // Example: leaving chip A at 5° toward B at 5.5°: A needs under 4.5°, so B
                        // wins.
                        tol = 4.5f;
                    }
                    if (angle < tol && angle < bestAngle)
                    {
                        bestAngle = angle;
                        best = chip;
                    }
                }
                // Record the chip that just lost focus for the tighter cone above.
                if (seat.HoverChip != null && best != seat.HoverChip)
                {
                    seat.ReleasedChip = seat.HoverChip;
                    seat.ChipReleasedAt = now;
                }
                seat.HoverChip = best;
                // Chips claim the ray ahead of minis.
                if (best != null)
                {
                    seat.Kind = TargetKind.Chip;
                    if (best != prevChip)
                    {
                        TryPulse(seat, 0.15f, 0.015f);
                    }
                    if (seat.TargetMini != null)
                    {
                        seat.ReleasedMini = seat.TargetMini;
                        seat.ReleasedAt = now;
                        seat.TargetMini = null;
                    }
                    return;
                }
            }

            // The mini selected last frame, or null.
            CreatureBoardAsset previous = seat.TargetMini;
            // hitDist is along the ray. direct is false when only the margin capsule was hit.
            CreatureBoardAsset under = PickCreature(seat, ray, wpc, out float hitDist, out bool direct);

            // Keep the selected mini while the ray stays near its grab point.
            if (previous != null)
            {
                // Still under the ray, so the hold timer is refreshed.
                if (under == previous)
                {
                    seat.LastDirectHit = now;
                }
                else
                {
                    // The remembered grab point moves with the mini.
                    Vector3 anchor = previous.transform.position + seat.AnchorOffset;
                    // Keeps the selection while the ray stays within 15° of the grab point, even
                    // without a capsule hit.
                    bool stillPointing = Vector3.Angle(ray.direction, anchor - eye) < AnchorDriftDeg;
                    // Only a direct hit on another mini takes over. A margin hit on a neighbour
                    // does not.
                    bool shadowed = under != null && direct;

                    // Lose the mini if another mini is hit directly, the ray has moved away,
                    // or there has been no direct hit for too long.
                    if (shadowed || !stillPointing || now - seat.LastDirectHit > AnchorHoldSec)
                    {
                        // Deselected minis become ReleasedMini, so the margin cannot pick them
                        // straight back.
                        seat.ReleasedMini = previous;
                        seat.ReleasedAt = now;
                        previous = null;
                    }
                }
            }
            if (previous == null && under != null)
            {
                // Example: released at 3.0 s, margin hit at 3.2 s, gives 0.2 s, under 0.4, so it
                // is not taken. A direct hit takes it at once.
                bool sticky = under == seat.ReleasedMini && !direct && now - seat.ReleasedAt < ReacquireSec;
                if (!sticky)
                {
                    previous = under;
                    seat.LastDirectHit = now;
                    // A margin hit gives the closest-approach point, so the anchor may lie just
                    // outside the capsule.
                    seat.AnchorOffset = ray.GetPoint(hitDist) - under.transform.position;
                    // Restarting the time on target fades the cursor drift in again for the new
                    // mini.
                    seat.OnTargetSince = now;
                }
            }

            seat.TargetMini = previous;
            if (previous != null)
            {
                seat.Kind = TargetKind.Mini;
                return;
            }

            // The floor is a target only for seats that may move the board and that are not
            // holding a chip.
            if (CanMoveBoard(seat) && seat.ChipSeat < 0)
            {
                Vector3? floor = IntersectPlane(ray, BoardHeight());
                // Hits farther than 400 cm in the seat's scale are ignored. Example: wpc 0.4 gives
                // 160 world units.
                if (floor.HasValue && Vector3.Distance(floor.Value, tip) < 400f * wpc)
                {
                    seat.FloorPoint = floor.Value;
                    seat.Kind = TargetKind.Floor;
                    return;
                }
            }
            // Nothing targeted, so the cursor idles ahead of the tip.
            seat.Kind = TargetKind.None;
        }

        // The mini whose capsule the ray enters nearest; failing that, the nearest
        // one within a small margin around the capsule.
        CreatureBoardAsset PickCreature(Seat seat, Ray ray, float wpc, out float hitDistance, out bool direct)
        {
            // The GM may pick minis hidden from players.
            bool gm = IsGm(seat);

            CreatureBoardAsset directNearest = null;    // nearest direct hit
            CreatureBoardAsset marginNearest = null;    // nearest hit within the margin
            hitDistance = float.MaxValue;
            // marginDepth tracks the ray distance of the best margin candidate, separate from
            // hitDistance.
            float marginDepth = float.MaxValue;
            // The margin is widened by 2 cm in this seat's world scale.
            float graceRadius = FallbackCm * wpc;

            foreach (CreatureBoardAsset c in creatures)
            {
                // Destroyed or disabled minis can remain in the cached list until the next scan.
                if (c == null || !c.isActiveAndEnabled)
                {
                    continue;
                }
                bool hidden = PlayerVisibility.IsHiddenFromPlayers(c);
                // Minis hidden from players can only be picked by the GM.
                if (hidden && !gm)
                {
                    continue;
                }

                // The capsule is scaled by 1.15 below, so a slightly larger shape than the mini
                // counts as a direct hit.
                GetCapsule(c, out Vector3 basePos, out float radius, out float height);
                // A smaller t means nearer along the ray, so the nearest direct hit wins.
                if (RayVsVerticalCapsule(ray, basePos, radius * 1.15f, height, out float t))
                {
                    if (t < hitDistance)
                    {
                        hitDistance = t;
                        directNearest = c;
                    }
                }
                else if (directNearest == null && RayVsVerticalCapsule(ray, basePos, radius * 1.15f + graceRadius, height, out float t2) && t2 < marginDepth)
                {
                    // Margin candidates are only gathered while no direct hit has been found. Any
                    // direct hit wins below anyway.
                    marginDepth = t2;
                    marginNearest = c;
                }
            }

            // A direct hit takes priority over every margin candidate.
            direct = directNearest != null;
            if (direct)
            {
                return directNearest;
            }
            // With no hit at all, this is float.MaxValue and the return value is null.
            hitDistance = marginDepth;
            return marginNearest;
        }

        static void GetCapsule(CreatureBoardAsset c, out Vector3 basePos, out float radius, out float height)
        {
            basePos = c.transform.position;
            // Uniform scale taken from x, at least 0.1, so tiny scales still give a pickable
            // capsule.
            float scale = Mathf.Max(0.1f, c.transform.lossyScale.x);
            // The default capsule is 0.4 radius by 1.0 tall, times the scale.
            radius = 0.4f * scale;
            height = 1.0f * scale;
            try
            {
                Bounds b = c.CreatureBounds;
                // Bounds are trusted only with a height between 0.05 and 50. Otherwise the default
                // above stays.
                if (b.size.y > 0.05f && b.size.y < 50f)
                {
                    // The larger horizontal extent, clamped to 0.25..5, so thin or huge bounds
                    // still give a usable radius.
                    radius = Mathf.Clamp(Mathf.Max(b.extents.x, b.extents.z), 0.25f, 5f);
                    height = b.size.y;
                }
            }
            catch
            {
                // No bounds: default capsule above.
            }
        }

        // Nearest ray parameter onto a vertical capsule at basePos (standing on the
        // floor), or false when the ray passes outside it.
        static bool RayVsVerticalCapsule(Ray ray, Vector3 basePos, float radius, float height, out float t)
        {
            // Closest points between the ray and the capsule's vertical axis segment from basePos
            // up to basePos + height, then a distance test against radius.
            Vector3 o = ray.origin;
            Vector3 d = ray.direction;
            Vector3 p0 = basePos;
            Vector3 a = Vector3.up;
            Vector3 m = o - p0;
            float dDotA = Vector3.Dot(d, a);
            float mDotD = Vector3.Dot(d, m);
            float mDotA = Vector3.Dot(a, m);
            // Equals sin² of the angle between the ray and up. Near zero means the ray is vertical
            // and the lines are parallel.
            float a00 = 1f - dDotA * dDotA; // d is a unit vector
            // Ray parameter of closest approach to the infinite axis. For a vertical ray, 0 is
            // used.
            float tSeg = a00 > 1e-5f ? (dDotA * mDotA - mDotD) / a00 : 0f;
            // The axis point is clamped to the segment, giving a spherical end at the top and the
            // base.
            float sSeg = Mathf.Clamp(mDotA + dDotA * tSeg, 0f, height);
            // Recomputed for the clamped axis point, and never behind the ray origin. Example:
            // origin (0,1,-5), dir (0,0,1), base 0, height 2 gives t 5 and axis point (0,1,0), a
            // hit at distance 0.
            tSeg = Mathf.Max(0f, Vector3.Dot(p0 + a * sSeg - o, d));
            Vector3 closestRay = o + d * tSeg;
            Vector3 closestSeg = p0 + a * sSeg;
            t = tSeg;
            // Squared distances avoid a square root. Touching the surface counts as a hit.
            return (closestRay - closestSeg).sqrMagnitude <= radius * radius;
        }

        /// <summary>
        /// Horizontal plane at height y.
        /// </summary>
        static Vector3? IntersectPlane(Ray ray, float y)
        {
            Plane p = new Plane(Vector3.up, new Vector3(0f, y, 0f));
            // Only hits in front of the ray and closer than 10000 units count. A ray parallel to
            // the plane gives null.
            if (p.Raycast(ray, out float d) && d > 0f && d < 10000f)
            {
                return ray.GetPoint(d);
            }
            return null;
        }

        // ----- feedback -------------------------------------------------------------

        void DrawTargetFeedback(Seat seat, Ray ray, Vector3 tip, float wpc)
        {
            // Runs after UpdateTargets each Pointer or HoldingChip frame and draws the matching
            // cursor or line.
            switch (seat.Kind)
            {
                case TargetKind.Button:
                    // A line from the wand tip to the card replaces the cursor.
                    seat.Menu.HitTest(ray, 10f, out Vector3 hitPoint);
                    // With a zero hit point, the line runs 20 cm along the ray instead.
                    seat.UiLine.enabled = true;
                    // The line width is 0.25 cm in this seat's world scale.
                    seat.UiLine.widthMultiplier = 0.25f * wpc;
                    seat.UiLine.SetPosition(0, tip);
                    seat.UiLine.SetPosition(1, hitPoint != Vector3.zero ? hitPoint : ray.GetPoint(20f * wpc));
                    // The line replaces the cursor, and the next cursor appearance snaps to the
                    // tip.
                    HideCursor(seat);
                    // Relayout with the hovered row highlighted in the seat colour.
                    seat.Menu.Layout(seat.HoverButton, PlayerColors[seat.Number - 1]);
                    break;

                case TargetKind.Chip:
                    // The cursor goes to the chip centre, not to where the ray passes.
                    SetCursor(seat, seat.HoverChip.Root.transform.position, tip, ray, wpc, true, CursorColor(seat));
                    break;

                case TargetKind.Mini:
                    // The cursor sits on the grab point, so it moves with the mini.
                    SetCursor(seat, seat.TargetMini.transform.position + seat.AnchorOffset, tip, ray, wpc, true, CursorColor(seat));
                    break;

                case TargetKind.Floor:
                    SetCursor(seat, seat.FloorPoint, tip, ray, wpc, true, CursorColor(seat));
                    break;

                default:
                    // With no target, the cursor floats 3 cm ahead of the tip, and onTarget false
                    // means no drift.
                    SetCursor(seat, tip + ray.direction * IdleCm * wpc, tip, ray, wpc, false, CursorColor(seat));
                    break;
            }

            // Clears any row highlight when the ray leaves the card while the menu stays open.
            if (seat.Kind != TargetKind.Button)
            {
                seat.UiLine.enabled = false;
                if (seat.MenuOpen)
                {
                    seat.Menu.Layout(null, PlayerColors[seat.Number - 1]);
                }
            }
        }

        /// <summary>
        /// A held chip colours the cursor: grey for nobody, or the chip's seat colour. Otherwise
        /// the seat's own colour is used.
        /// </summary>
        Color CursorColor(Seat seat)
        {
            // Seat 0, the nobody chip, uses the grey.
            if (seat.ChipSeat == 0)
            {
                return NobodyColor;
            }
            if (seat.ChipSeat > 0)
            {
                // ChipSeat values 1..4 map to colour index 0..3.
                return PlayerColors[seat.ChipSeat - 1];
            }
            return PlayerColors[seat.Number - 1];
        }

        /// <summary>
        /// Called only on a trigger press edge in Pointer or HoldingChip. Kind is this frame's
        /// target.
        /// </summary>
        void ActOnTrigger(Seat seat, Ray ray, float tile)
        {
            switch (seat.Kind)
            {
                case TargetKind.Button:
                    // Over the card but between rows, so a press does nothing.
                    if (seat.HoverButton != null)
                    {
                        TryPulse(seat, 0.3f, 0.03f);
                        try
                        {
                            // Click runs the row's action. A failure is logged and the loop
                            // continues.
                            seat.HoverButton.Click();
                        }
                        catch (Exception e)
                        {
                            TaleSpireTiltFivePlugin.Log.LogError("Menu action failed: " + e.Message);
                        }
                    }
                    break;

                case TargetKind.Chip:
                    SeatChip chip = seat.HoverChip;
                    // Clicking the chip already held puts it back. Clicking another chip swaps to
                    // it.
                    if (seat.ChipSeat == chip.Seat)
                    {
                        seat.ChipSeat = -1;
                        seat.Mode = Mode.Pointer;
                        Flash(seat, "Chip returned");
                    }
                    else
                    {
                        // Holding a chip turns the floor off as a target, because UpdateTargets
                        // checks ChipSeat < 0.
                        seat.ChipSeat = chip.Seat;
                        seat.Mode = Mode.HoldingChip;
                        Flash(seat, chip.Seat == 0 ? "Holding: nobody (GM only)" : ("Holding: player " + chip.Seat));
                    }
                    // Either way, the pulse confirms the chip action.
                    TryPulse(seat, 0.35f, 0.03f);
                    break;

                case TargetKind.Mini:
                    CreatureBoardAsset c = seat.TargetMini;
                    // Holding a chip assigns ownership instead of picking up.
                    if (seat.Mode == Mode.HoldingChip)
                    {
                        // ChipSeat 0 removes ownership.
                        AssignOwner(c, seat.ChipSeat);
                        TryPulse(seat, 0.35f, 0.03f);
                        Flash(seat, seat.ChipSeat == 0
                            ? SafeName(c) + ": GM only" : (SafeName(c) + ": player " + seat.ChipSeat));
                    }
                    else if (CanMove(seat, c) && !IsHeld(c))
                    {
                        // Moving requires CanMove, and no other seat may be carrying the mini.
                        BeginHold(seat, c);
                    }
                    else
                    {
                        // Two pulses in the same frame. Whether they are felt as two depends on
                        // the wand's impulse handling.
                        TryPulse(seat, 0.2f, 0.02f);
                        TryPulse(seat, 0.2f, 0.02f); // two short pulses says "no"
                        // Being carried is checked first, so the message names the more specific
                        // reason.
                        Flash(seat, IsHeld(c) ? "Someone is carrying it" : "Not your mini");
                    }
                    break;

                case TargetKind.Floor:
                    // The drag starts at the floor point found this frame.
                    seat.Mode = Mode.DraggingBoard;
                    seat.PanGrabWorld = seat.FloorPoint;
                    seat.DragNotified = false;
                    TryPulse(seat, 0.3f, 0.03f);
                    // The rotate/zoom hint is shown only on a seat's first floor drag.
                    if (!seat.ShownRotateHint)
                    {
                        seat.ShownRotateHint = true;
                        Flash(seat, "Hold 1 + stick: rotate / zoom");
                    }
                    break;
            }
        }

        // ----- carrying ---------------------------------------------------------------

        void UpdateCarry(Seat seat, Ray ray, Vector3 tip, float tile, float wpc)
        {
            // The mini vanished or was cleared, so the seat drops back to Pointer.
            if (seat.Held == null)
            {
                seat.Mode = Mode.Pointer;
                return;
            }

            // The ray is cut at the last legal height, so the mini slides over terrain at that
            // height.
            Vector3? hit = IntersectPlane(ray, seat.CarryY);
            // With no plane hit, the mini's own position minus its half-tile lift is used, so it
            // stays put.
            Vector3 target = hit ?? (seat.Held.transform.position - Vector3.up * 0.5f * tile);

            if (Time.unscaledTime >= seat.NextLegalCheck)
            {
                // Checks are limited to ten a second.
                seat.NextLegalCheck = Time.unscaledTime + 0.1f;
                try
                {
                    // Only the height of the legal drop point is used while carrying. The full
                    // legal point is found on release.
                    seat.CarryY = seat.Held.FindLegalDropPos(target).y;
                }
                catch
                {
                    // Keep the last good height.
                }
            }
            target.y = seat.CarryY;
            // The carried mini floats half a tile above its drop point. EndHoldAtCursor subtracts
            // the same half tile.
            seat.Held.transform.position = target + Vector3.up * 0.5f * tile;

            // The cursor docks at the tip while carrying. The mini itself shows where it will
            // land.
            DockCursor(seat, tip, ray, wpc);

            // True when the carry target is close enough horizontally to the pickup spot to count
            // as put back.
            bool overGhost = OverGhost(seat, target);
            Color c = PlayerColors[seat.Number - 1];
            // The ghost is stronger (alpha 0.75) when the release would put the mini back, and
            // faint (0.2) otherwise.
            c.a = overGhost ? 0.75f : 0.2f;
            seat.Ghost.startColor = seat.Ghost.endColor = c;
            // The ring grows 15% and thickens when hovered, centred on the pickup spot.
            DrawRing(seat.Ghost, seat.HeldOrigin, seat.HeldRadius * (overGhost ? 1.15f : 1f), (overGhost ? 0.6f : 0.35f) * wpc);

            // The move line is hidden over the ghost, because that release is a put-back, not a
            // move.
            seat.Trail.enabled = !overGhost;
            seat.Trail.widthMultiplier = 0.30f * wpc;
            // Both line ends are raised 3% of a tile so they do not sit inside the floor.
            seat.Trail.SetPosition(0, seat.HeldOrigin + Vector3.up * 0.03f * tile);
            seat.Trail.SetPosition(1, target + Vector3.up * 0.03f * tile);

            float tiles = Tiles(seat.HeldOrigin, target);
            // Five feet per tile. Example: 2.4 tiles reads "2.4 tiles  12 ft". A whole number such
            // as 3 prints as "3".
            seat.Readout.text = overGhost ? "put back" : (tiles.ToString("0.#") + " tiles  " + (tiles * 5f).ToString("0") + " ft");
            // Shown only when the kit has a text font.
            seat.Readout.gameObject.SetActive(kit.Text != null);
            seat.Readout.transform.position = target + Vector3.up * 1.8f * tile;
            // Scaled by world-per-cm, so the text stays the same real size at any zoom.
            seat.Readout.transform.localScale = Vector3.one * wpc;
            FaceViewer(seat, seat.Readout.transform);
        }

        bool OverGhost(Seat seat, Vector3 target)
        {
            // Horizontal distance only. Height differences do not matter.
            float dxz = new Vector2(target.x - seat.HeldOrigin.x, target.z - seat.HeldOrigin.z).magnitude;
            // Example: HeldRadius 0.4 gives put-back within 0.48 units of the pickup spot.
            return dxz < seat.HeldRadius * 1.2f;
        }

        void EndHoldAtCursor(Seat seat, float tile)
        {
            if (seat.Held == null)
            {
                seat.Mode = Mode.Pointer;
                return;
            }
            // Undo the half-tile lift applied in UpdateCarry to get the floor point under the
            // mini.
            Vector3 desired = seat.Held.transform.position - Vector3.up * 0.5f * tile;
            if (OverGhost(seat, desired))
            {
                // Releasing over the ghost cancels the move instead of dropping in place.
                CancelHold(seat);
            }
            else
            {
                EndHold(seat, desired);
            }
        }

        void OpenMenu(Seat seat, Transform board, Vector3 eye, float wpc)
        {
            // Eye position in board space, so the menu side is chosen relative to the board's own
            // axes.
            Vector3 flat = Quaternion.Inverse(board.rotation) * (eye - board.position);
            Vector2 dir = new Vector2(flat.x, flat.z);
            // With the eye right above the board centre, the card goes on the board's local -z
            // side.
            Vector2 unit = dir.sqrMagnitude > 1e-6f ? dir.normalized : new Vector2(0f, -1f);
            // Distance from the board centre in cm. Example: eye 50 units away, wpc 0.4, gives 50
            // / 0.4 × 0.4 = 50, clamped to 18. The range is 8..18 cm.
            float dist = Mathf.Clamp(dir.magnitude / wpc * 0.4f, 8f, 18f);
            // The card is placed 11 cm above the board, toward the wearer.
            seat.MenuLocalCm = new Vector3(unit.x * dist, 11f, unit.y * dist);
            // The card faces back toward the board centre, tilted 25° about its local x.
            seat.MenuLocalRot = Quaternion.LookRotation(new Vector3(-unit.x, 0f, -unit.y))
                * Quaternion.Euler(25f, 0f, 0f);
            seat.MenuOpen = true;
            // The menu root is shown here. It is placed from the next PlaceMenu call onward.
            seat.Menu.Root.SetActive(true);
            // A short pulse confirms the menu opened.
            TryPulse(seat, 0.25f, 0.02f);
        }

        void CloseMenu(Seat seat)
        {
            // Targets on the card drop back to None, so the next press does not click a hidden
            // row.
            seat.MenuOpen = false;
            seat.Menu.Root.SetActive(false);
            seat.HoverButton = null;
            seat.UiLine.enabled = false;
            if (seat.Kind == TargetKind.Button)
            {
                seat.Kind = TargetKind.None;
            }
        }

        /// <summary>
        /// Runs every frame while open, so the card follows board pans, turns and zoom.
        /// </summary>
        void PlaceMenu(Seat seat, Transform board, float wpc)
        {
            if (!seat.MenuOpen)
            {
                return;
            }
            Transform tr = seat.Menu.Root.transform;
            // Board-local cm times wpc, then rotated and offset into world space.
            tr.position = board.position + board.rotation * (seat.MenuLocalCm * wpc);
            tr.rotation = board.rotation * seat.MenuLocalRot;
            // Scaled so one local unit is one centimetre in this seat's view.
            tr.localScale = Vector3.one * wpc;
        }

        void PlaceChips(Seat seat, Transform board, Vector3 eye, float wpc)
        {
            if (seat.ChipRow == null || seat.Chips.Count == 0)
            {
                return;
            }

            // An inactive seat's row is hidden, matching HideAll.
            bool show = seat.ChipsShown && seat.Active;
            // SetActive is called only when the state changes.
            if (seat.ChipRow.activeSelf != show)
            {
                seat.ChipRow.SetActive(show);
            }
            if (!show)
            {
                return;
            }

            // Put the row on the board side nearest the wearer, tilted toward them.
            Vector3 flat = Quaternion.Inverse(board.rotation) * (eye - board.position);
            // Picks whichever board axis, x or z, points more toward the wearer, so the row lies
            // along one board edge.
            Vector3 side = Mathf.Abs(flat.x) > Mathf.Abs(flat.z)
                ? new Vector3(Mathf.Sign(flat.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(flat.z));
            // Direction along that edge, perpendicular to the chosen side.
            Vector3 along = Vector3.Cross(Vector3.up, side);
            // Chips face back toward the wearer, tilted 35°.
            Quaternion face = board.rotation * Quaternion.LookRotation(-side) * Quaternion.Euler(35f, 0f, 0f);

            const float spacing = 4.6f;   // cm between chips
            for (int i = 0; i < seat.Chips.Count; i++)
            {
                SeatChip chip = seat.Chips[i];
                // Centres the row. Example: four chips give slots -6.9, -2.3, 2.3 and 6.9 cm.
                float slot = (i - (seat.Chips.Count - 1) / 2f) * spacing;
                // 24 cm out from the board centre on the wearer's side and 2.5 cm up.
                Vector3 local = side * 24f + along * slot + Vector3.up * 2.5f;
                chip.Root.transform.position = board.position + board.rotation * (local * wpc);
                chip.Root.transform.rotation = face;
                chip.Root.transform.localScale = Vector3.one * wpc;
                // Show receives whether this chip is held and whether it is hovered.
                chip.Show(seat.ChipSeat == chip.Seat, chip == seat.HoverChip);
            }
        }

        // ----- cursor --------------------------------------------------------

        void SetCursor(Seat seat, Vector3 goal, Vector3 tip, Ray ray, float wpc, bool onTarget, Color color)
        {
            // Moves the cursor smoothly toward a goal, adds drift when on target, and sets the
            // trail from how far the cursor still lags.
            float now = Time.unscaledTime;
            // dt is capped at 0.1 s, so a long frame cannot overshoot the smoothing or blend.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);

            // While idle, OnTargetSince keeps resetting to now, so the drift always starts from
            // zero on arrival.
            if (!onTarget)
            {
                seat.OnTargetSince = now;
            }
            else if (seat.OnTargetSince <= 0f)
            {
                // A zero or unset timestamp is treated as arriving now.
                seat.OnTargetSince = now;
            }

            if (onTarget)
            {
                // Ease in a small drift once on target.
                float blend = Mathf.Clamp01((now - seat.OnTargetSince) / DriftFadeSec);
                // The seat number offsets the noise, so different seats do not wobble in step.
                float t = now * DriftSpeed * 3f + seat.Number * 17.3f;
                // Three noise samples at different fixed coordinates, one per axis.
                Vector3 wobble = new Vector3(
                    Mathf.PerlinNoise(t, 0.1f) - 0.5f,
                    Mathf.PerlinNoise(0.7f, t) - 0.5f,
                    Mathf.PerlinNoise(t, 3.3f) - 0.5f) * 2f; // Perlin 0..1 mapped to -1..1
                // The wobble is at most DriftCm (0.4 cm) per axis at full blend.
                goal += wobble * DriftCm * wpc * blend;
            }

            // Snap to the tip on first placement and clear the trail, so no streak is drawn from
            // an old position.
            if (!seat.CursorPlaced)
            {
                seat.CursorPos = tip;
                seat.CursorPlaced = true;
                seat.CursorTrail.Clear();
            }
            // Frame-rate independent easing. At 60 fps, 1 - e^(-16/60) moves about 23% of the
            // remaining gap each frame.
            seat.CursorPos = Vector3.Lerp(seat.CursorPos, goal, 1f - Mathf.Exp(-16f * dt));
            seat.Cursor.transform.position = seat.CursorPos;

            seat.CursorDot.enabled = true;
            seat.CursorDot.transform.localScale = Vector3.one * CursorCm * wpc;
            // Colour is applied every frame, so a chip pick recolours the cursor at once.
            UiKit.SetColor(seat.CursorDot, color);

            // Fade by how far behind its goal the cursor still is, not by speed.
            float error = Vector3.Distance(seat.CursorPos, goal) / Mathf.Max(1e-6f, wpc);
            // The lag in cm is mapped onto 0..1 between 1.5 and 7. Example: 4.25 cm gives 0.5.
            float targetBlend = Mathf.InverseLerp(1.5f, 7f, error);
            // The long trail grows at rate 20 and shrinks at rate 5, so streaks appear quickly and
            // fade slowly.
            float rate = targetBlend > seat.TrailBlend ? 20f : 5f;
            seat.TrailBlend = Mathf.Lerp(seat.TrailBlend, targetBlend, 1f - Mathf.Exp(-rate * dt));
            // On target, the rest trail is slightly longer, wider and more opaque than when idle.
            ApplyTrail(seat, onTarget ? 0.12f : 0.04f, onTarget ? 0.8f : 0.6f, onTarget ? 0.6f : 0.35f, wpc, color);
        }

        // While carrying or rotating, the dot follows the wand tip.
        void DockCursor(Seat seat, Vector3 tip, Ray ray, float wpc)
        {
            // Same dt cap as SetCursor.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            if (!seat.CursorPlaced)
            {
                seat.CursorPos = tip;
                seat.CursorPlaced = true;
                seat.CursorTrail.Clear();
            }
            // A faster follow (20) than SetCursor's 16, with no drift.
            seat.CursorPos = Vector3.Lerp(seat.CursorPos, tip, 1f - Mathf.Exp(-20f * dt));
            seat.Cursor.transform.position = seat.CursorPos;
            seat.CursorDot.enabled = true;
            // Drawn 20% smaller than the free cursor, to show it is docked.
            seat.CursorDot.transform.localScale = Vector3.one * CursorCm * 0.8f * wpc;
            UiKit.SetColor(seat.CursorDot, CursorColor(seat));

            float error = Vector3.Distance(seat.CursorPos, tip) / Mathf.Max(1e-6f, wpc);
            // Uses only the slow rate 5 in both directions, unlike SetCursor.
            seat.TrailBlend = Mathf.Lerp(seat.TrailBlend, Mathf.InverseLerp(1.5f, 7f, error),
                1f - Mathf.Exp(-5f * dt));
            // Always uses the idle rest values.
            ApplyTrail(seat, 0.04f, 0.6f, 0.35f, wpc, CursorColor(seat));
            // Docking also removes any menu line.
            seat.UiLine.enabled = false;
        }

        // One place for the blend between a rest trail and a long one: driven by
        // blend, not by motion or elapsed time.
        static void ApplyTrail(Seat seat, float restTime, float restWidthCm, float restAlpha, float wpc, Color color)
        {
            // The blend sets every trail parameter. Movement speed is not read here.
            float trail = seat.TrailBlend;
            TrailRenderer tr = seat.CursorTrail;
            tr.enabled = true;
            tr.emitting = true;
            // Trail lifetime runs from the rest value up to 0.45 s at full blend.
            tr.time = Mathf.Lerp(restTime, 0.45f, trail);
            // Width in cm times wpc, from the rest width up to 1.2 cm.
            tr.widthMultiplier = Mathf.Lerp(restWidthCm, 1.2f, trail) * wpc;
            // New trail points need 0.1 cm of travel.
            tr.minVertexDistance = 0.1f * wpc;
            float alpha = Mathf.Lerp(restAlpha, 0.9f, trail);
            // A new Gradient is built each call. Only the head alpha changes with the blend.
            Gradient g = new Gradient();
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) },
                // Fade from the head to the tail.
                new GradientAlphaKey[] { new GradientAlphaKey(alpha, 0f), new GradientAlphaKey(0f, 1f) });
            // The colorGradient property is assigned a whole gradient, so the changes take effect.
            tr.colorGradient = g;
        }

        /// <summary>
        /// Static, because it touches only seat fields.
        /// </summary>
        static void HideCursor(Seat seat)
        {
            seat.CursorDot.enabled = false;
            seat.CursorTrail.emitting = false;
            seat.CursorTrail.enabled = false;
            // The next cursor display snaps to the tip.
            seat.CursorPlaced = false;
        }

        // A ring around every mini this seat may pick up (any visible mini while
        // holding a chip), in the owner's colour for the GM.
        void UpdateRings(Seat seat, float tile, float wpc)
        {
            // Minis that still get a ring this frame. Rings for any others are destroyed below.
            HashSet<CreatureBoardAsset> live = new HashSet<CreatureBoardAsset>();
            bool gm = IsGm(seat);
            foreach (CreatureBoardAsset c in creatures)
            {
                // The carried mini gets no ring. The ghost marks its spot instead.
                if (c == null || !c.isActiveAndEnabled || seat.Held == c)
                {
                    continue;
                }
                // Hidden minis are shown to the GM only, faintly, by the alpha below.
                bool hidden = PlayerVisibility.IsHiddenFromPlayers(c);
                if (hidden && !gm)
                {
                    continue;
                }
                // While holding a chip, every visible mini is ringed, because any can be assigned.
                // Otherwise only the minis this seat may move.
                if (seat.Mode != Mode.HoldingChip && !CanMove(seat, c))
                {
                    continue;
                }
                live.Add(c);

                LineRenderer ring;
                // A ring is made again if its renderer was destroyed, for example by
                // ResetForBoard.
                if (!seat.Rings.TryGetValue(c, out ring) || ring == null)
                {
                    ring = MakeLine("T5 Grab Ring P" + seat.Number, Color.white, 33, true, kit.Lines);
                    seat.Rings[c] = ring;
                    // Private, so only this seat's camera sees its rings.
                    seat.Private.Add(ring);
                }
                int owner = OwnerOf(c);
                // The GM sees the owner's colour, or grey for none. Players see their own colour.
                Color color = gm
                    ? (owner >= 1 && owner <= 4 ? PlayerColors[owner - 1] : NobodyColor)
                    : PlayerColors[seat.Number - 1];
                // Highlighted only when this mini is the current Mini target.
                bool under = seat.TargetMini == c && seat.Kind == TargetKind.Mini;
                // The hovered ring is opaque, a hidden mini's ring is 0.25, and others are 0.5.
                color.a = under ? 1f : (hidden ? 0.25f : 0.5f);
                ring.startColor = ring.endColor = color;
                GetCapsule(c, out Vector3 basePos, out float radius, out _);
                // The hovered ring grows 12% and is thicker.
                DrawRing(ring, basePos, radius * (under ? 1.12f : 1f), (under ? 0.55f : 0.3f) * wpc);
            }

            // ToList copies the keys first, so the dictionary can be changed inside the loop. Null
            // keys catch destroyed minis.
            foreach (CreatureBoardAsset gone in seat.Rings.Keys.Where(k => k == null || !live.Contains(k)).ToList())
            {
                // Removed from Private before being destroyed, so PreCull never holds a dead
                // renderer.
                LineRenderer lr = seat.Rings[gone];
                if (lr != null)
                {
                    seat.Private.Remove(lr);
                    Destroy(lr.gameObject);
                }
                seat.Rings.Remove(gone);
            }
        }

        // A square frame on the board while the seat has its own view.
        void DrawFrame(Seat seat, Transform board, float wpc)
        {
            // The frame shows only while this seat's view is personal.
            if (!Table.IsPersonal(seat.Number))
            {
                seat.Frame.enabled = false;
                return;
            }
            // A half-size of 30 cm gives a 60 cm square in this seat's scale.
            float half = 30f * wpc;
            // Raised 0.02 world units, not scaled, so it sits just above the board surface.
            Vector3 ctr = board.position + Vector3.up * 0.02f; // just above the board
            // Follows the board's own axes, so the square turns with the board.
            Vector3 right = board.right * half;
            Vector3 fwd = board.forward * half;
            seat.Frame.enabled = true;
            seat.Frame.widthMultiplier = 0.4f * wpc;
            seat.Frame.SetPosition(0, ctr - right - fwd);
            seat.Frame.SetPosition(1, ctr + right - fwd);
            seat.Frame.SetPosition(2, ctr + right + fwd);
            seat.Frame.SetPosition(3, ctr - right + fwd);
        }

        // ----- flashes ---------------------------------------------------------

        void Flash(Seat seat, string text)
        {
            // Flashes last 2 seconds. FlashSeat and FlashGm allow other lengths.
            seat.FlashText = text;
            seat.FlashUntil = Time.unscaledTime + 2f;
        }

        void ShowFlash(Seat seat, Vector3 tip, float wpc)
        {
            // Hidden while carrying, where the move readout takes its place, and when there is no
            // font.
            bool show = seat.FlashText != null && Time.unscaledTime <= seat.FlashUntil && kit.Text != null
                && seat.Mode != Mode.HoldingMini;
            seat.Flash.gameObject.SetActive(show);
            if (!show)
            {
                return;
            }
            seat.Flash.text = seat.FlashText;
            // Placed 3 cm above the wand tip in this seat's scale.
            seat.Flash.transform.position = tip + Vector3.up * 3f * wpc;
            seat.Flash.transform.localScale = Vector3.one * wpc;
            // Turned to face this seat's glasses.
            FaceViewer(seat, seat.Flash.transform);
        }

        // Tell the other active seats with a flash (and a pulse on loss), and log it.
        void AnnounceDropout(Seat seat, bool lost)
        {
            // Loss and return messages name the device that failed, with "wand" as the default.
            string what = seat.LostWhat ?? "wand";
            string text = lost ? ("Player " + seat.Number + "'s " + what + " lost") : ("Player " + seat.Number + " is back");
            // The log line also states the effect on input.
            TaleSpireTiltFivePlugin.Log.LogInfo(lost ? text + ": input locked, any carried mini put back." : text + ": input unlocked.");
            foreach (Seat other in seats)
            {
                // Seats that are not active, or are currently losing tracking themselves, are not
                // told.
                if (other == seat || !other.Active || other.LostSince >= 0)
                {
                    continue;
                }
                Flash(other, text);
                if (lost)
                {
                    // Only a loss pulses the other wands. A return flashes text only.
                    TryPulse(other, 0.5f, 0.12f);
                }
            }
        }

        /// <summary>
        /// Used after RigGraceSec without tracking. Clears the target and Active, but leaves Mode
        /// and any carry untouched.
        /// </summary>
        void HideAll(Seat seat)
        {
            HideCursor(seat);
            seat.UiLine.enabled = false;
            seat.Trail.enabled = false;
            seat.Ghost.enabled = false;
            seat.Frame.enabled = false;
            seat.Readout.gameObject.SetActive(false);
            seat.Flash.gameObject.SetActive(false);
            // The chip row exists only on the GM seat.
            if (seat.ChipRow != null)
            {
                seat.ChipRow.SetActive(false);
            }
            foreach (LineRenderer r in seat.Rings.Values)
            {
                if (r != null)
                {
                    r.enabled = false;
                }
            }
            seat.Kind = TargetKind.None;
            seat.TargetMini = null;
            // Until Active is set again, PlaceChips keeps the row hidden and PulseSeat and
            // TryGetGmPointer ignore the seat.
            seat.Active = false;
        }

        void OnGUI()
        {
            // No banner means nothing to draw.
            if (string.IsNullOrEmpty(pcBanner))
            {
                return;
            }
            // A new style is built each GUI call, based on the current box skin.
            GUIStyle style = new GUIStyle(GUI.skin.box) { fontSize = 22, alignment = TextAnchor.MiddleCenter };
            // A 440 by 44 pixel box, centred horizontally, 20 pixels from the top.
            GUI.Box(new Rect(Screen.width / 2f - 220f, 20f, 440f, 44f), pcBanner, style);
        }

        /// <summary>
        /// The camera hooks are added and removed in pairs, so they do not pile up across enable
        /// and disable cycles.
        /// </summary>
        void OnEnable()
        {
            Camera.onPreCull += PreCull;
            Camera.onPostRender += PostRender;
        }

        void OnDisable()
        {
            Camera.onPreCull -= PreCull;
            Camera.onPostRender -= PostRender;
            // Turns back on anything still switched off, so renderers are not left hidden once the
            // hooks are gone.
            RestoreVisuals();
        }

        // Hide each seat's private graphics in every capture but its owner's, and
        // board-scoped things from captures of another seat's board. Restored again
        // in PostRender, so other views keep everything.
        void PreCull(Camera cam)
        {
            // Without a table there are no boards to compare.
            if (Table == null || cam == null)
            {
                return;
            }
            // 0 is treated as not a seat camera. Then only the PC camera is handled, as seat 0.
            int seatOfCam = SeatCameras.SeatOf(cam);
            Transform board;
            if (seatOfCam != 0)
            {
                board = Table.BoardFor(seatOfCam);
            }
            else if (cam == Table.PcCamera)
            {
                // The PC camera sees the board returned for seat 0. Since no seat is numbered 0,
                // every seat's private renderers are hidden from it.
                board = Table.BoardFor(0);
            }
            else
            {
                // Cameras that are neither seat nor PC render everything.
                return; // other cameras are left alone
            }

            // Undo the previous camera's hides first, so each camera starts from the real enabled
            // state.
            RestoreVisuals();
            foreach (Seat seat in seats)
            {
                // Other seats' private renderers, such as menus, rings, lines and flashes, are
                // hidden from this camera.
                if (seat.Number != seatOfCam)
                {
                    Hide(seat.Private);
                }
                // Boards are compared by transform, so seats sharing the table board still see
                // each other's cursors and moves.
                if (Table.BoardFor(seat.Number) != board)
                {
                    Hide(seat.BoardScoped);
                }
            }
        }

        void Hide(List<Renderer> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                Renderer r = list[i];
                // Only renderers that are on now are switched off and recorded, so restoring never
                // turns on something that was off already.
                if (r != null && r.enabled)
                {
                    r.enabled = false;
                    switchedOff.Add(r);
                }
            }
        }

        void PostRender(Camera cam)
        {
            if (switchedOff.Count > 0)
            {
                // Restores right after each camera renders.
                RestoreVisuals();
            }
        }

        void LateUpdate()
        {
            // Also restores once per frame, after Update, in case a camera culled but never
            // reached PostRender.
            RestoreVisuals();
        }

        void RestoreVisuals()
        {
            // Destroyed renderers are skipped, and the list is cleared either way.
            for (int i = 0; i < switchedOff.Count; i++)
            {
                if (switchedOff[i] != null)
                {
                    switchedOff[i].enabled = true;
                }
            }
            switchedOff.Clear();
        }

        // ----- ownership ------------------------------------------------------

        static string Key(CreatureBoardAsset c)
        {
            try
            {
                // The creature id as text is the owners key. Any failure to read it gives null,
                // and the mini cannot be owned.
                return c.CreatureId.ToString();
            }
            catch
            {
                return null;
            }
        }

        int OwnerOf(CreatureBoardAsset c)
        {
            string k = Key(c);
            int owner;
            // 0 when the mini has no key or no entry, the same value AssignOwner uses for nobody.
            return k != null && owners.TryGetValue(k, out owner) ? owner : 0;
        }

        // The GM seat may move anything, and so may everyone with restriction off;
        // otherwise only the owning seat.
        bool CanMove(Seat seat, CreatureBoardAsset c)
        {
            // The GM seat may move any mini, and so may every seat when RestrictToOwned is off.
            if (IsGm(seat) || !RestrictToOwned())
            {
                return true;
            }
            // Unowned minis (owner 0) never match a seat number, so only the GM can move them
            // while restriction is on.
            return OwnerOf(c) == seat.Number;
        }

        void AssignOwner(CreatureBoardAsset c, int seatNumber)
        {
            string k = Key(c);
            // Without a key there is nothing to store, so the call is ignored.
            if (k == null)
            {
                return;
            }
            if (seatNumber <= 0)
            {
                // 0 or negative removes the entry rather than storing 0.
                owners.Remove(k);
            }
            else
            {
                owners[k] = seatNumber;
            }
            // The whole file is rewritten on every change.
            SaveOwners();
            TaleSpireTiltFivePlugin.Log.LogInfo(seatNumber <= 0
                ? ("'" + SafeName(c) + "' now belongs to nobody (GM only).")
                : ("'" + SafeName(c) + "' now belongs to player " + seatNumber + "."));
        }

        void LoadOwners()
        {
            // Cleared first, so a missing or unreadable file leaves no owners.
            owners.Clear();
            try
            {
                if (OwnersFile == null || !System.IO.File.Exists(OwnersFile))
                {
                    return;
                }
                foreach (string raw in System.IO.File.ReadAllLines(OwnersFile))
                {
                    // Blank lines and lines starting with '#' are skipped after trimming.
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    // Lines must be exactly id=seat. A line with more than one '=' or a non-number
                    // seat is skipped.
                    string[] parts = line.Split('=');
                    int seat;
                    if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out seat))
                    {
                        // A later line for the same id overwrites an earlier one.
                        owners[parts[0].Trim()] = seat;
                    }
                }
            }
            catch (Exception e)
            {
                // A read failure is logged as a warning and keeps whatever was loaded before it.
                TaleSpireTiltFivePlugin.Log.LogWarning("Could not read owners file: " + e.Message);
            }
        }

        void SaveOwners()
        {
            try
            {
                if (OwnersFile == null)
                {
                    return;
                }
                List<string> lines = new List<string>();
                // A '#' header line, which LoadOwners skips.
                lines.Add("# TaleSpire Tilt Five: which player seat owns which mini (creature id = seat number)");
                // One id=seat line per entry, in dictionary order.
                lines.AddRange(owners.Select(kv => kv.Key + "=" + kv.Value));
                // Replaces the file contents.
                System.IO.File.WriteAllLines(OwnersFile, lines);
            }
            catch (Exception e)
            {
                TaleSpireTiltFivePlugin.Log.LogWarning("Could not save owners file: " + e.Message);
            }
        }

        // ----- holding / dropping ----------------------------------------------

        void BeginHold(Seat seat, CreatureBoardAsset c)
        {
            // Held and HoldingMini are set first. UpdateCarry runs from the next frame.
            seat.Held = c;
            seat.Mode = Mode.HoldingMini;
            seat.HeldOrigin = c.transform.position;
            // Carrying starts at the mini's current height.
            seat.CarryY = c.transform.position.y;
            // Zero makes the first UpdateCarry check the legal height at once.
            seat.NextLegalCheck = 0f;
            seat.UsedFallback = false;

            // HeldRadius sets the ghost ring size and the put-back distance.
            GetCapsule(c, out Vector3 basePos, out seat.HeldRadius, out _);

            // No selection while carrying.
            seat.TargetMini = null;
            // Target kind is cleared, so feedback and rings no longer treat the mini as hovered.
            seat.Kind = TargetKind.None;

            try
            {
                // If Pickup throws, the carry still goes ahead, and the release path is switched
                // by UsedFallback.
                c.Pickup();
            }
            catch (Exception e)
            {
                seat.UsedFallback = true;
                TaleSpireTiltFivePlugin.Log.LogWarning("Pickup() failed ("
                    + e.GetType().Name + ": " + e.Message + "); will move with DropAtPosition on release.");
            }
            TaleSpireTiltFivePlugin.Log.LogInfo("Player " + seat.Number + " picked up '" + SafeName(c) + "'.");
            // A strong pulse confirms the pickup.
            TryPulse(seat, 0.4f, 0.05f);
        }

        // Release the held mini at the given floor point, at a legal spot nearby:
        // with Drop(), or DropAtPosition when Pickup() failed.
        void EndHold(Seat seat, Vector3 desired)
        {
            // The reference is taken before FinishHold clears Held.
            CreatureBoardAsset c = seat.Held;
            // The seat state is reset first, so the seat leaves HoldingMini even if the drop below
            // throws.
            FinishHold(seat);
            if (c == null)
            {
                return;
            }

            try
            {
                // The requested floor point is replaced by the nearest legal spot found by the
                // game.
                Vector3 goal = c.FindLegalDropPos(desired);
                if (seat.UsedFallback)
                {
                    // The fallback path places the mini through the creature manager by id,
                    // keeping its rotation.
                    CreatureManager.DropAtPosition(c.CreatureId, goal, c.transform.rotation);
                }
                else
                {
                    // The normal path drops at the legal spot at that spot's height.
                    c.Drop(goal, goal.y);
                }
                TaleSpireTiltFivePlugin.Log.LogInfo("Player " + seat.Number + " put '" + SafeName(c)
                    + "' down at " + goal + " (" + Tiles(seat.HeldOrigin, goal).ToString("0.#") + " tiles).");
                // A longer, stronger pulse confirms the move.
                TryPulse(seat, 0.6f, 0.08f);
            }
            catch (Exception e)
            {
                TaleSpireTiltFivePlugin.Log.LogError("Drop failed for '" + SafeName(c) + "': " + e);
                try
                {
                    // On failure, a second try drops the mini back at its pickup spot.
                    c.Drop(seat.HeldOrigin, seat.HeldOrigin.y);
                }
                catch
                {
                    // Leave it where it is rather than compound the problem.
                }
            }

            // The mini just dropped needs a direct hit to be selected again for ReacquireSec.
            seat.ReleasedMini = c;
            seat.ReleasedAt = Time.unscaledTime;
        }

        // Put the mini back where it was picked up.
        void CancelHold(Seat seat)
        {
            // The same order as EndHold: clear the seat state, then move the mini.
            CreatureBoardAsset c = seat.Held;
            FinishHold(seat);
            if (c == null)
            {
                return;
            }
            try
            {
                if (seat.UsedFallback)
                {
                    // With no successful Pickup, the transform is simply moved back.
                    c.transform.position = seat.HeldOrigin;
                }
                else
                {
                    // After a successful Pickup, Drop releases it at the original spot and height.
                    c.Drop(seat.HeldOrigin, seat.HeldOrigin.y);
                }
                TaleSpireTiltFivePlugin.Log.LogInfo("Player " + seat.Number + " put '" + SafeName(c) + "' back.");
                TryPulse(seat, 0.3f, 0.04f);
            }
            catch (Exception e)
            {
                // A failed put-back is only logged. The seat is already free.
                TaleSpireTiltFivePlugin.Log.LogError("Put-back failed for '" + SafeName(c) + "': " + e.Message);
            }

            // Do not re-highlight it on the next few frames, or the player cannot tell the put-back worked.
            seat.ReleasedMini = c;
            seat.ReleasedAt = Time.unscaledTime;
        }

        static void FinishHold(Seat seat)
        {
            // Clears the carry, returns to Pointer and hides every carry visual.
            seat.Held = null;
            seat.Mode = Mode.Pointer;
            seat.Trail.enabled = false;
            seat.Ghost.enabled = false;
            seat.Readout.gameObject.SetActive(false);
        }

        // ----- helpers ---------------------------------------------------------

        static string SafeName(CreatureBoardAsset c)
        {
            try
            {
                // Falls back to the GameObject name, or "?" for null, if reading Name throws.
                return c.Name;
            }
            catch
            {
                return c != null ? c.name : "?";
            }
        }

        static void TryPulse(Seat seat, float amplitude, float duration)
        {
            try
            {
                // Failures are swallowed, so a missing wand never breaks the caller.
                Wand.TrySendImpulse(amplitude, duration, seat.Index, ControllerIndex.Right);
            }
            catch
            {
                // Pulse is cosmetic.
            }
        }

        float Tiles(Vector3 a, Vector3 b)
        {
            // Horizontal distance in tiles. Example: dx 3, dz 4, 1 unit per tile gives 5 tiles.
            return new Vector2(b.x - a.x, b.z - a.z).magnitude / Mathf.Max(0.0001f, WorldPerTile());
        }

        static void DrawRing(LineRenderer lr, Vector3 center, float radius, float width)
        {
            lr.enabled = true;
            lr.widthMultiplier = width;
            // Uses the line's own point count. The looped 33-point lines close the circle.
            int n = lr.positionCount;
            for (int i = 0; i < n; i++)
            {
                float a = (float)i / n * Mathf.PI * 2f;
                // Each point is raised 0.02 units so the ring sits just above the centre height.
                lr.SetPosition(i, center + new Vector3(Mathf.Cos(a) * radius, 0.02f, Mathf.Sin(a) * radius));
            }
        }

        // Keep world-space billboards facing the seat's eye, yawing about world up.
        static void FaceViewer(Seat seat, Transform t)
        {
            // Without a glasses pose, the text keeps its last rotation.
            if (Glasses.TryGetPose(seat.Index, out Pose pose))
            {
                Vector3 toEye = t.position - pose.position;
                // Flattened, so the text turns about world up only and stays upright.
                toEye.y = 0f;
                if (toEye.sqrMagnitude > 1e-6f)
                {
                    // The forward axis points from the eye to the text horizontally.
                    t.rotation = Quaternion.LookRotation(toEye);
                }
            }
        }

        // For the diagnostic log: what each seat is doing right now, as one line.
        internal string Describe()
        {
            List<string> parts = new List<string>();
            foreach (Seat s in seats)
            {
                // The first matching state wins, in order: inactive, carrying, dragging,
                // rotate/zoom, chip, mini target, then the raw target kind in lower case.
                string what = !s.Active ? (s.DroppedOut ? "dropped out" : "no wand")
                    : s.Held != null ? "holding '" + SafeName(s.Held) + "'"
                    : s.Mode == Mode.DraggingBoard ? "dragging board"
                    : s.Mode == Mode.RotateZoom ? "rotate/zoom"
                    : s.Mode == Mode.HoldingChip ? ("holding chip " + (s.ChipSeat == 0 ? "none" : "P" + s.ChipSeat))
                    : s.Kind == TargetKind.Mini && s.TargetMini != null ? "on '" + SafeName(s.TargetMini) + "'"
                    : s.Kind.ToString().ToLowerInvariant();
                // A personal view adds a prefix to whatever state was chosen.
                if (Table != null && Table.IsPersonal(s.Number))
                {
                    what = "personal " + what;
                }
                if (s.MenuOpen)
                {
                    // An open menu is added as a suffix.
                    what += " +menu";
                }
                parts.Add("P" + s.Number + ":" + what);
            }
            // Ends with the cached creature count and the number of owned minis.
            return "wands[" + string.Join(", ", parts.ToArray()) + "] creatures=" + creatures.Count
                + " owned=" + owners.Count;
        }
    }
}
