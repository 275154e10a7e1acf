/*
 * Runs three session features from one MonoBehaviour: a turn indicator, per-board party start
 * points and dice rolls. Update polls the host's initiative tracker every 0.25 s of unscaled time,
 * matches the current creature against Wands.CreatureList, alerts the GM seat and the owning seat
 * through Wands, and redraws a pulsing ring around that creature each frame. Start points sit in a
 * dictionary keyed by board id and are mirrored to StartPointsFile, which must be set before Init
 * loads it. GatherParty and Roll are coroutines that report their outcome as a short message
 * through the done callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using TiltFive;

namespace TaleSpireTiltFive
{
    /// <summary>
    /// TaleSpire-side automation for the tabletop session: the initiative/turn indicator (read from
    /// TaleSpire's own initiative tracker), the party start point per board (gathering the players'
    /// minis there), and dice: a roll expression ("1d20+7") is loaded into the dice tray and thrown
    /// for everyone to see, or for the GM's eyes only.
    /// </summary>
    internal class SessionFeatures : MonoBehaviour
    {
        /// <summary>
        /// Reading Name can throw; the fallback is the Unity object name, or "?" when c is null,
        /// since c.Name on null lands in the same catch.
        /// </summary>
        private static string SafeName(CreatureBoardAsset c)
        {
            try
            {
                return c.Name;
            }
            catch
            {
                return c != null ? c.name : "?";
            }
        }

        /// <summary>
        /// Supplies the creature list, seat ownership, held state and seat flashes and pulses; the
        /// turn poll and ring tolerate null, but GatherParty needs it set.
        /// </summary>
        internal WandInteraction Wands;
        internal Func<int> GmSeat = () => 1;
        /// <summary>
        /// World units per tile; every use clamps it to at least 0.0001 so divisions and sizes
        /// never reach zero.
        /// </summary>
        internal Func<float> WorldPerTile = () => 1f;
        /// <summary>
        /// Null disables both loading and saving, so start points then live only in memory.
        /// </summary>
        internal string StartPointsFile;

        // --- initiative / turn indicator ---
        private string currentTurnKey;
        private float nextTurnPoll;
        private LineRenderer turnRing;
        /// <summary>The creature whose turn it is now (null: none / not on the board).</summary>
        internal CreatureBoardAsset CurrentTurn { get; private set; }

        // --- party start point (per board) ---
        private readonly Dictionary<string, Vector3> startPoints = new Dictionary<string, Vector3>();

        internal void Init()
        {
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader != null)
            {
                Material mat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                // Alpha blending, no depth write and no culling; queue 3100 comes after Unity's
                // default transparent queue of 3000.
                mat.renderQueue = 3100;
                mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                mat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                mat.SetInt("_ZWrite", 0);
                mat.SetInt("_Cull", (int)CullMode.Off);
                GameObject ringGo = new GameObject("T5 Turn Ring");
                ringGo.transform.SetParent(transform, false);
                turnRing = ringGo.AddComponent<LineRenderer>();
                turnRing.sharedMaterial = mat;
                turnRing.useWorldSpace = true;
                turnRing.loop = true;
                turnRing.positionCount = 48;
                turnRing.shadowCastingMode = ShadowCastingMode.Off;
                turnRing.receiveShadows = false;
                turnRing.enabled = false;
            }

            LoadStartPoints();
        }

        private void Update()
        {
            // Unscaled time keeps polling going when the time scale is zero; once initiativeBroken
            // is set polling stops, while the ring keeps drawing for the last CurrentTurn.
            if (Time.unscaledTime >= nextTurnPoll && !initiativeBroken)
            {
                nextTurnPoll = Time.unscaledTime + 0.25f;
                PollTurn();
            }

            DrawTurnRing();
        }

        /// <summary>
        /// Reads the current creature key and, only when it differs from the last one, resolves it
        /// to a board creature and alerts seats, so alerts fire once per turn change.
        /// </summary>
        private void PollTurn()
        {
            string key = null;
            try
            {
                key = CurrentTurnCreatureKey();
            }
            catch (Exception e)
            {
                initiativeBroken = true;
                TaleSpireTiltFivePlugin.Log.LogWarning("Turn indicator off: TaleSpire's initiative tracker isn't readable (" + e.GetType().Name + ": " + e.Message + ").");
                return;
            }

            if (key == currentTurnKey)
            {
                return;
            }

            currentTurnKey = key;
            CurrentTurn = null;
            if (key != null && Wands != null)
            {
                foreach (CreatureBoardAsset c in Wands.CreatureList)
                {
                    try
                    {
                        // Creatures are matched by comparing CreatureId with the queue's
                        // CreatureGuid as strings; a creature that throws while being read is
                        // skipped.
                        if (c != null && c.CreatureId.ToString() == key)
                        {
                            CurrentTurn = c;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            if (CurrentTurn == null)
            {
                // Clearing the key makes the next poll see a change again, so the lookup repeats
                // until the creature appears in the list, and the announcement happens then.
                currentTurnKey = null; // looked up again on the next poll
                return; // a non-board creature's turn, or not seated yet
            }

            string name = SafeName(CurrentTurn);
            int owner = Wands.OwnerOfCreature(CurrentTurn);
            bool hidden = PlayerVisibility.IsHiddenFromPlayers(CurrentTurn);

            TaleSpireTiltFivePlugin.Log.LogInfo("[turn] " + name + "'s turn" + (owner > 0 ? " (player " + owner + ")" : "") + (hidden ? ", hidden" : "") + ".");
            Wands.FlashSeat(GmSeat(), "Turn: " + name, 3f);
            // owner > 0 means a player seat holds the creature; the GM seat is flashed on every
            // change, and a different owning seat also gets its own flash plus two pulses 0.25 s
            // apart.
            if (owner > 0 && owner != GmSeat())
            {
                Wands.FlashSeat(owner, "Your turn: " + name, 4f);
                Wands.PulseSeat(owner, 0.6f, 0.1f);
                StartCoroutine(SecondPulse(owner));
            }
        }

        private IEnumerator SecondPulse(int seat)
        {
            yield return new WaitForSecondsRealtime(0.25f);
            Wands.PulseSeat(seat, 0.6f, 0.1f);
        }

        /// <summary>
        /// NoInlining keeps the host-type references in this separate method, so a failure to
        /// resolve them surfaces at the call inside PollTurn's try rather than when the caller is
        /// compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string CurrentTurnCreatureKey()
        {
            List<QueueElement> queue = InitiativeManager.TurnQueueList;
            // An empty or missing queue means no turn; a current element that is not a creature
            // also yields null.
            if (queue == null || queue.Count == 0)
            {
                return null;
            }

            QueueElement cur = InitiativeManager.CurrentTurnElement;
            return cur.Type != QueueElement.ElementType.Creature ? null : cur.CreatureGuid.ToString();
        }

        private bool initiativeBroken;
        /// <summary>
        /// Runs every frame: hides the ring when there is no current creature or it is inactive,
        /// hidden from players or held by a wand; otherwise re-centers and re-colors it.
        /// </summary>
        private void DrawTurnRing()
        {
            if (turnRing == null)
            {
                return;
            }

            CreatureBoardAsset c = CurrentTurn;
            bool hidden = PlayerVisibility.IsHiddenFromPlayers(c);

            if (c == null || !c.isActiveAndEnabled || hidden || (Wands != null && Wands.IsHeld(c)))
            {
                turnRing.enabled = false;
                return;
            }

            // Default radius is 0.55 tiles. If the bounds are taller than 0.05, the larger
            // horizontal extent, clamped to 0.25..5 world units, times 1.35 is used: extents
            // x=0.4, z=0.6 give 0.81; x=z=0.1 give 0.3375.
            float tile = Mathf.Max(0.0001f, WorldPerTile());
            float radius = 0.55f * tile;
            try
            {
                Bounds cb = c.CreatureBounds;
                if (cb.size.y > 0.05f)
                {
                    radius = Mathf.Clamp(Mathf.Max(cb.extents.x, cb.extents.z), 0.25f, 5f) * 1.35f;
                }
            }
            catch
            {
            }

            // pulse swings 0..1 at 4 rad/s, about 1.57 s per cycle; alpha runs 0.55 to 1 and width
            // 0.05 to 0.08 tiles.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4f);
            Color col = new Color(1f, 0.82f, 0.25f, 0.55f + 0.45f * pulse);
            turnRing.startColor = turnRing.endColor = col;
            turnRing.widthMultiplier = (0.05f + 0.03f * pulse) * tile;
            Vector3 center = c.transform.position;
            int n = turnRing.positionCount;
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                turnRing.SetPosition(i, center + new Vector3(Mathf.Cos(a) * radius, 0.03f * tile, Mathf.Sin(a) * radius));
            }

            turnRing.enabled = true;
        }

        /// <summary>
        /// NoInlining for the same reason as CurrentTurnCreatureKey; SafeBoardKey turns any failure
        /// here into null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string BoardKey()
        {
            return BoardSessionManager.CurrentBoardInfo.Id.ToString();
        }

        private static string SafeBoardKey()
        {
            try
            {
                return BoardKey();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Whether the current board has a party start point.</summary>
        internal bool HasStartPoint
        {
            get
            {
                string b = SafeBoardKey();
                return b != null && startPoints.ContainsKey(b);
            }
        }

        /// <summary>Set the current board's party start here; returns a short toast.</summary>
        internal string SetStartPoint(Vector3 at)
        {
            string b = SafeBoardKey();
            if (b == null)
            {
                return "! no board loaded";
            }

            // Overwrites any earlier point for this board and rewrites the whole file at once.
            startPoints[b] = at;
            SaveStartPoints();
            float tile = Mathf.Max(0.0001f, WorldPerTile());
            TaleSpireTiltFivePlugin.Log.LogInfo("[start] party start for board " + b.Substring(0, Math.Min(8, b.Length)) + " set at " + at + ".");
            // The toast is in tiles: at=(3, 0, 4.5) with 1.5 units per tile reads "(2, 3)".
            return string.Format(CultureInfo.InvariantCulture, "Party start set at ({0:0.#}, {1:0.#})", at.x / tile, at.z / tile);
        }

        internal Vector3? StartPoint
        {
            get
            {
                string b = SafeBoardKey();
                return b != null && startPoints.TryGetValue(b, out Vector3 p) ? (Vector3?)p : null;
            }
        }

        /// <summary>Move every assigned player mini to the start point, fanning outward (Spiral order) so they don't stack.</summary>
        internal IEnumerator GatherParty(Action<string> done)
        {
            // Checks run in order: start point, edit permission, then a non-empty party; each
            // failure ends the coroutine with a "!" message.
            Vector3? start = StartPoint;
            if (!start.HasValue)
            {
                done("! no party start on this board yet (menu: Set party start here)");
                yield break;
            }

            string blocked;
            if (!TaleSpireOps.CanEdit(out blocked))
            {
                done("! can't move minis: " + blocked);
                yield break;
            }

            float tile = Mathf.Max(0.0001f, WorldPerTile());
            // The party is every creature owned by seat 1 or above other than the GM seat and not
            // being held, sorted by owner then name so slot assignment is repeatable.
            List<CreatureBoardAsset> party = Wands.CreatureList
                .Where(c => c != null && Wands.OwnerOfCreature(c) >= 1 && Wands.OwnerOfCreature(c) != GmSeat() && !Wands.IsHeld(c))
                .OrderBy(c => Wands.OwnerOfCreature(c)).ThenBy(c => SafeName(c))
                .ToList();
            if (party.Count == 0)
            {
                done("! no minis are assigned to players yet");
                yield break;
            }

            List<Vector2> spots = Spiral(party.Count);
            int moved = 0;
            for (int i = 0; i < party.Count; i++)
            {
                CreatureBoardAsset c = party[i];
                // Slots are tile offsets from the start; the mini keeps its current height, and
                // FindLegalDropPos may shift the target before Drop. A failed move is logged and
                // the rest still move, one per frame.
                Vector3 target = start.Value + new Vector3(spots[i].x * tile, 0f, spots[i].y * tile);
                target.y = c.transform.position.y;
                try
                {
                    c.Pickup();
                    Vector3 legal = c.FindLegalDropPos(target);
                    c.Drop(legal, legal.y);
                    moved++;
                }
                catch (Exception e)
                {
                    TaleSpireTiltFivePlugin.Log.LogWarning("[start] couldn't move " + SafeName(c) + ": " + e.Message);
                }

                yield return null;
            }

            TaleSpireTiltFivePlugin.Log.LogInfo("[start] gathered " + moved + " of " + party.Count + " party mini(s) at the start.");
            done(moved > 0 ? "Party gathered (" + moved + ")" : "! couldn't move the party");
        }

        /// <summary>Lattice slots in spiral order from the center.</summary>
        private static List<Vector2> Spiral(int n)
        {
            // Rings are squares by Chebyshev distance: ring 0 is the center and ring r adds 8r
            // cells, ordered by dx then dy. Whole rings are added, so n=2 returns 9 slots starting
            // (0,0), (-1,-1); ten rings cap the list at 361 slots.
            List<Vector2> slots = new List<Vector2>();
            for (int ring = 0; slots.Count < n && ring < 10; ring++)
            {
                for (int dx = -ring; dx <= ring; dx++)
                {
                    for (int dy = -ring; dy <= ring; dy++)
                    {
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) == ring)
                        {
                            slots.Add(new Vector2(dx, dy));
                        }
                    }
                }
            }

            return slots;
        }

        private void LoadStartPoints()
        {
            try
            {
                if (StartPointsFile == null || !File.Exists(StartPointsFile))
                {
                    return;
                }

                foreach (string raw in File.ReadAllLines(StartPointsFile))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }

                    // Lines read "boardId=x,y,z"; a line without exactly one '=' or without three
                    // numbers is skipped.
                    string[] kv = line.Split('=');
                    if (kv.Length != 2)
                    {
                        continue;
                    }

                    // A number that fails to parse throws to the outer catch and ends the read;
                    // entries already read are kept.
                    float[] c = kv[1].Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    if (c.Length == 3)
                    {
                        startPoints[kv[0].Trim()] = new Vector3(c[0], c[1], c[2]);
                    }
                }
            }
            catch (Exception e)
            {
                TaleSpireTiltFivePlugin.Log.LogWarning("Could not read start points: " + e.Message);
            }
        }

        private void SaveStartPoints()
        {
            try
            {
                if (StartPointsFile == null)
                {
                    return;
                }

                // The header starts with '#', which LoadStartPoints skips; invariant culture keeps
                // '.' decimals so the file reads back under any locale.
                var lines = new List<string> { "# TaleSpire Tilt Five: party start point per board (board id = x,y,z in world units)" };
                lines.AddRange(startPoints.Select(kv => string.Format(CultureInfo.InvariantCulture, "{0}={1},{2},{3}", kv.Key, kv.Value.x, kv.Value.y, kv.Value.z)));
                File.WriteAllLines(StartPointsFile, lines);
            }
            catch (Exception e)
            {
                TaleSpireTiltFivePlugin.Log.LogWarning("Could not save start points: " + e.Message);
            }
        }

        // --- dice ---

        /// <summary>
        /// Roll a dice expression in the dice tray for everyone (gmHidden=true: GM's eyes only). If the
        /// throw can't be done, the dice are still loaded in the tray and you throw from there.
        /// Returns a short toast for the wand flash.
        /// </summary>
        internal IEnumerator Roll(string roll, string label, bool gmHidden, Action<string> done)
        {
            // Null means 1d20; spaces are removed and letters lowered, so "2D6 + 3" becomes
            // "2d6+3".
            roll = (roll ?? "1d20").Replace(" ", "").ToLowerInvariant();
            // Accepts terms of an optional count, 'd' and sides, or plain integers, joined by + or
            // -: "1d20+7" and "d6-1" pass, "2d6*2" and an empty string fail.
            if (!Regex.IsMatch(roll, @"^(\d*d\d+|\d+)([+-](\d*d\d+|\d+))*$"))
            {
                done("! '" + roll + "' isn't a dice roll TaleSpire understands");
                yield break;
            }

            // A blank label falls back to the expression; only the name is escaped, since the
            // checked roll holds only digits, d, + and -.
            string name = string.IsNullOrWhiteSpace(label) ? roll : label.Trim();
            string url = "talespire://dice/" + Uri.EscapeDataString(name) + ":" + roll;
            string err = null;
            try
            {
                // If loading throws, nothing reaches the tray and the coroutine ends with a "!"
                // message.
                LoadDice(url);
            }
            catch (Exception e)
            {
                err = e.Message;
            }

            if (err != null)
            {
                done("! dice failed: " + err);
                yield break;
            }

            yield return null;
            yield return null;
            try
            {
                // A failed throw still leaves the loaded dice in the tray, and the message says
                // so.
                Throw(gmHidden);
            }
            catch (Exception e)
            {
                err = e.Message;
            }

            TaleSpireTiltFivePlugin.Log.LogInfo("[dice] " + name + ": " + roll + (gmHidden ? " (GM hidden)" : "") + (err != null ? " - throw failed: " + err : "") + ".");
            done(err == null ? "Rolling " + roll + (gmHidden ? " (hidden)" : "") : "Dice loaded in the tray (" + roll + "); throw failed: " + err);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LoadDice(string url)
        {
            LocalConnectionManager.ProcessTaleSpireUrl(url);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Throw(bool gmHidden)
        {
            UIDiceTray tray = GUIManager.DiceTray;
            if (tray == null)
            {
                throw new InvalidOperationException("no dice tray");
            }

            if (gmHidden)
            {
                tray.SpawnGMDice(); // dice only the GM sees
            }
            else
            {
                tray.SpawnDice();
            }
        }

        // --- describe ---

        internal string Describe(Func<CreatureBoardAsset, string> idOf)
        {
            // Joins up to two sentences, giving an empty string when there is no current turn and
            // no start point; idOf returning null prints "?".
            var lines = new List<string>();
            if (CurrentTurn != null)
            {
                lines.Add("Current turn (TaleSpire initiative): " + (idOf(CurrentTurn) ?? "?") + " \"" + SafeName(CurrentTurn) + "\".");
            }

            Vector3? start = StartPoint;
            float tile = Mathf.Max(0.0001f, WorldPerTile());
            if (start.HasValue)
            {
                lines.Add(string.Format(CultureInfo.InvariantCulture, "Party start point: ({0:0.#}, {1:0.#}).", start.Value.x / tile, start.Value.z / tile));
            }

            return string.Join(" ", lines);
        }
    }
}
