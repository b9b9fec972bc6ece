/*
 * Draws a small map in a screen corner on its own overlay canvas, centred on the local player and
 * redrawn every frame. Tick drives everything. It builds the UI once the game's HUD exists, cycles
 * a display mode on a hotkey, and retries the map calibration every two seconds until it succeeds.
 * It then rebuilds the set of pins once a second in Refresh and moves every pin in Draw each
 * frame. Pins live in a dictionary keyed by the native pointer of the customer, dealer or marker
 * they stand for: Refresh creates and culls them, while Draw only moves, hides and restyles them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppTMPro;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace LanneVik
{
    // The minimap itself: one small square in the corner of the screen, drawn with plain
    // Unity UI pieces.  The map picture comes from `MapCalibration`.  Dots are built by
    // cloning the game's own map markers, and who counts as a customer or dealer is asked
    // of the game itself every second - that is what keeps everyone in the right place.
    internal class MiniMap
    {
        /// <summary>
        /// The hotkey cycles Normal, Big, Hidden and back to Normal. Big only swaps the frame size
        /// to BigSize, and Hidden deactivates the whole canvas.
        /// </summary>
        private enum Mode { Normal, Big, Hidden }

        /// <summary>
        /// UI state for one tracked object. Customer and dealer pins set Npc and Dot, marker pins
        /// set Poi, Arrow, DistRt and the cloned picture lists, and both use Body for the icon
        /// child.
        /// </summary>
        private class Pin
        {
            public RectTransform Rt, Body, Arrow, DistRt;
            public TextMeshProUGUI Dist;
            public POI Poi;
            public NPC Npc;
            /// <summary>
            /// Clamp marks an active mission marker, which sticks to the frame's edge instead of
            /// hiding when out of range. Seen is cleared and set again in each Refresh, and pins
            /// left unseen are removed.
            /// </summary>
            public bool Clamp, Seen;
            public Il2CppArrayBase<Image> Src, Dst;                // copies of the game's marker pictures
            public Image Dot;                                      // customer / dealer marker
            public bool IsDealer;
            /// <summary>
            /// Last whole-meter distance written to Dist, so the text is only reassigned when the
            /// rounded value changes; -1 forces the first write.
            /// </summary>
            public int LastMeters = -1;
        }

        private const float IconSize = 22f;                         // game markers drawn this big
        private const float CustomerSize = 15f;                     // wandering-customer dot, before the map is zoomed
        private const float DealerSize = 18f;                       // dealer bubble, before the map is zoomed
        private const float Edge = 13f;                             // keep-out gap between the map's edge and a pin

        private Mode _mode = Mode.Normal;
        /// <summary>
        /// Mirrors whether _root is active, so SetActive is only called when visibility actually
        /// changes.
        /// </summary>
        private bool _shown = true;
        private GameObject _root;
        private RectTransform _frame, _view, _mapLayer, _mapRt, _pinLayer, _playerRt, _northRt;
        private RawImage _mapImg;
        private TMP_FontAsset _font;
        private bool _built, _stopped;
        private MapCalibration _cal;
        /// <summary>
        /// Timers are compared with unscaled time, so they keep running while the game is paused.
        /// _meters is the smoothed view width in world meters, and -1 makes the first Draw jump
        /// straight to the target. For _selfTestAt, -1 means not armed, a positive value is the due
        /// time and 0 means already taken.
        /// </summary>
        private float _nextCal, _nextRefresh, _nextCountLog, _meters = -1f, _selfTestAt = -1f;
        /// <summary>
        /// Last logged texts; a message is only logged again when its text changes.
        /// </summary>
        private string _lastCalWhy, _lastCounts;
        /// <summary>
        /// Never reset, so the limit in Fail counts problems over the whole session.
        /// </summary>
        private int _errors;
        // One pin per customer, dealer or map marker, keyed by the object it stands for.
        private readonly Dictionary<IntPtr, Pin> _pins = new Dictionary<IntPtr, Pin>();

        /// <summary>
        /// Called once per frame. Calibration is attempted before Refresh and Draw so a newly found
        /// picture is shown on the same frame.
        /// </summary>
        internal void Tick()
        {
            // Once stopped after too many problems, nothing is rebuilt.
            if (_stopped) return;
            Player me = Player.Local;
            if (me == null) return;
            // Build returns false until the HUD canvas exists, so building is retried every frame
            // until then.
            if (!_built && !Build()) return;

            // Ignored while the game reports typing, so typing the key into a text field does not
            // change the mode.
            if (UnityEngine.Input.GetKeyDown(Mod.Key.Value) && !IsTyping())
            {
                _mode = _mode == Mode.Normal ? Mode.Big : _mode == Mode.Big ? Mode.Hidden : Mode.Normal;
                Mod.Log.Msg("Minimap: " + _mode);
            }
            // HideInMenus treats an unlocked cursor as a sign that a menu is open.
            bool show = _mode != Mode.Hidden && HudShowing()
                && (!Mod.HideInMenus.Value || UnityEngine.Cursor.lockState == CursorLockMode.Locked);
            if (show != _shown) { _root.SetActive(show); _shown = show; }
            // Returning here skips calibration, refreshing and drawing while the map is not
            // visible.
            if (!show) return;

            float now = UnityEngine.Time.unscaledTime;
            // Retried every 2 seconds; the reason for waiting is logged only when it changes.
            if (_cal == null && now >= _nextCal)
            {
                _nextCal = now + 2f;
                string why;
                _cal = MapCalibration.TryMake(out why);
                if (_cal != null) { UseCalibration(); Mod.Log.Msg("Map ready: " + _cal.Info); }
                else if (why != _lastCalWhy) { _lastCalWhy = why; Mod.Log.Msg("Waiting for the map: " + why); }
            }
            // Refresh searches the whole scene for markers, so it runs once a second while Draw
            // runs every frame.
            if (now >= _nextRefresh) { _nextRefresh = now + 1f; Refresh(me); }
            Draw(me);

            // The first frame with a calibration arms an 8-second delay; when it passes, the value
            // is set to 0 so the shot is taken once.
            if (Mod.SelfTest.Value && _cal != null)
            {
                if (_selfTestAt < 0f) { _selfTestAt = now + 8f; return; }
                if (_selfTestAt > 0f && now >= _selfTestAt) { _selfTestAt = 0f; SelfTestShot(me); }
            }
        }

        /// <summary>
        /// Only the first three problems are logged in full. At 300 the minimap stops for good and
        /// removes its UI.
        /// </summary>
        internal void Fail(Exception e)
        {
            _errors++;
            if (_errors <= 3) Mod.Log.Warning("Minimap problem: " + e);
            if (_errors >= 300)
            {
                _stopped = true;
                Mod.Log.Error("Minimap turned itself off after repeated problems (see above).");
                Destroy();
            }
        }

        /// <summary>
        /// Destroying _root also destroys every child, including every pin, so the dictionary is
        /// simply cleared. Any exception from Destroy is swallowed.
        /// </summary>
        internal void Destroy()
        {
            try { if (_root != null) UnityEngine.Object.Destroy(_root); } catch { }
            // _built and _cal are cleared so the next Tick builds the map again and lines up the new
            // picture, unless it has been stopped.
            _root = null; _built = false; _cal = null; _pins.Clear();
        }

        // ------------------------------------------------------------------ setup

        private static bool IsTyping()
        {
            // If reading the game's typing flag throws, it counts as not typing, so the hotkey
            // still works.
            try { return GameInput.IsTyping; } catch { return false; }
        }

        /// <summary>
        /// The minimap follows the game HUD: it is hidden whenever the HUD canvas is disabled or
        /// inactive.
        /// </summary>
        private static bool HudShowing()
        {
            HUD hud = Singleton<HUD>.Instance;
            if (hud == null || hud.canvas == null) return true;         // no way to tell: leave it on
            return hud.canvas.enabled && hud.canvas.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Builds a separate overlay canvas instead of adding to the HUD's, copying the HUD root
        /// canvas's sorting order and scaler settings so pixel sizes scale the same way. The font
        /// is borrowed from a HUD label; if that is missing, TextMeshPro keeps its default.
        /// </summary>
        private bool Build()
        {
            HUD hud = Singleton<HUD>.Instance;
            if (hud == null || hud.canvas == null) return false;
            try { _font = hud.selectedItemLabel != null ? hud.selectedItemLabel.font : null; } catch { _font = null; }

            _root = new GameObject("LanneVik");
            Canvas cv = _root.AddComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            Canvas src = hud.canvas.rootCanvas != null ? hud.canvas.rootCanvas : hud.canvas;
            cv.sortingOrder = src.sortingOrder;
            CanvasScaler sc = _root.AddComponent<CanvasScaler>();
            CanvasScaler g = src.GetComponent<CanvasScaler>();
            if (g != null)
            {
                sc.uiScaleMode = g.uiScaleMode;
                sc.referenceResolution = g.referenceResolution;
                sc.screenMatchMode = g.screenMatchMode;
                sc.matchWidthOrHeight = g.matchWidthOrHeight;
                sc.scaleFactor = g.scaleFactor;
            }
            else
            {
                // Without a scaler to copy, it scales against a 1920x1080 reference, and 0.5
                // weighs width and height equally.
                sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                sc.referenceResolution = new Vector2(1920f, 1080f);
                sc.matchWidthOrHeight = 0.5f;
            }

            _frame = NewRect("Frame", _root.transform);
            AddImage(Fill(NewRect("Back", _frame)), null, new Color(0.03f, 0.04f, 0.06f, 0.88f));
            _view = Fill(NewRect("View", _frame));
            // Clips the map picture and pins to the square, so anything past the edge is cut off.
            _view.gameObject.AddComponent<RectMask2D>();

            _mapLayer = Center(NewRect("MapLayer", _view), Vector2.zero);   // turned with the player, like a satnav
            _mapRt = Center(NewRect("Picture", _mapLayer), Vector2.zero);   // the map picture+position
            _mapImg = _mapRt.gameObject.AddComponent<RawImage>();
            _mapImg.raycastTarget = false;
            _mapImg.color = new Color(1f, 1f, 1f, 0f);          // nothing shown until lined up (see UseCalibration)
            // The pin layer is a sibling of the map layer, not a child, so pins are not turned
            // with the picture. Draw rotates their offsets itself, which keeps icons upright.
            _pinLayer = Center(NewRect("Pins", _view), Vector2.zero);

            // Created after the pin layer, so the player arrow and the north badge are drawn over
            // all pins.
            _playerRt = Center(NewRect("You", _view), new Vector2(24f, 24f));
            Shade(AddImage(_playerRt, Shapes.PlayerArrow, Color.white));

            _northRt = Center(NewRect("North", _view), new Vector2(20f, 20f));
            AddImage(_northRt, Shapes.Ring, Color.white);
            Text(_northRt, "N", 12f, Color.white);

            Color edge = new Color(Shapes.Blue.r, Shapes.Blue.g, Shapes.Blue.b, 0.55f);
            // Four 2-pixel border lines, each anchored along one edge, with offsets setting the
            // thickness inward. For example, the top line spans from 2 pixels below the top edge
            // up to it.
            Bar(_frame, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -2f), Vector2.zero, edge);
            Bar(_frame, new Vector2(0f, 0f), new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, 2f), edge);
            Bar(_frame, new Vector2(0f, 0f), new Vector2(0f, 1f), Vector2.zero, new Vector2(2f, 0f), edge);
            Bar(_frame, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-2f, 0f), Vector2.zero, edge);
            // Each corner gets an L of two bars, one 22 by 4 pixels and one 4 by 22. Corner drops
            // the signs and places the bars through its pivot.
            foreach (Vector2 corner in new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) })
            {
                float sx = corner.x == 0f ? 1 : -1, sy = corner.y == 0f ? 1 : -1;
                Corner(_frame, corner, new Vector2(IconSize * sx, 4f * sy));
                Corner(_frame, corner, new Vector2(4f * sx, IconSize * sy));
            }

            Place();
            _built = true; _shown = true;
            Mod.Log.Msg("Minimap built (" + Mod.Corner.Value + ", " + Mod.Size.Value + " px).");
            return true;
        }

        /// <summary>
        /// The corner name is matched ignoring case and surrounding spaces; anything else,
        /// including null or empty, falls back to bottom left. The frame is inset 24 pixels
        /// sideways and 40 vertically toward the screen centre: "TopRight" gives anchor (1,1) and
        /// position (-24,-40).
        /// </summary>
        private void Place()
        {
            float s = _mode == Mode.Big ? Mod.BigSize.Value : Mod.Size.Value;
            string v = (Mod.Corner.Value ?? "").Trim().ToLowerInvariant();
            Vector2 corner = v == "topleft" ? new Vector2(0f, 1f)
                : v == "topright" ? new Vector2(1f, 1f)
                : v == "bottomright" ? new Vector2(1f, 0f)
                : new Vector2(0f, 0f);
            _frame.anchorMin = _frame.anchorMax = _frame.pivot = corner;
            _frame.sizeDelta = new Vector2(s, s);
            _frame.anchoredPosition = new Vector2(corner.x == 0f ? 24f : -24f, corner.y == 0f ? 40f : -40f);
        }

        /// <summary>
        /// Shows the calibrated texture, cropped by its uvRect, and raises alpha to 1; until now
        /// the picture was fully transparent.
        /// </summary>
        private void UseCalibration()
        {
            _mapImg.texture = _cal.Texture;
            _mapImg.uvRect = _cal.Uv;
            _mapImg.color = Color.white;
        }

        // ------------------------------------------------------------------ everything that is going on

        private void Refresh(Player me)
        {
            foreach (Pin p in _pins.Values) p.Seen = false;
            HashSet<IntPtr> withNpc = new HashSet<IntPtr>();

            Il2CppSystem.Collections.Generic.List<Customer> unlocked = Customer.UnlockedCustomers;
            int customers = 0, dealers = 0, onMap = 0, missions = 0;
            if (unlocked != null)
            {
                for (int i = 0; i < unlocked.Count; i++)
                {
                    NPC npc = unlocked[i]?.NPC;
                    if (npc == null) continue;
                    // Want only runs the lambda when no usable pin exists under this pointer.
                    Pin p = Want(npc.Pointer, () => NpcPin(npc, false));
                    p.Seen = true;
                    withNpc.Add(npc.Pointer);
                    customers++;
                }
            }
            Il2CppSystem.Collections.Generic.List<Dealer> dealersNow = Dealer.AllPlayerDealers;
            if (dealersNow != null)
            {
                for (int i = 0; i < dealersNow.Count; i++)
                {
                    Dealer d = dealersNow[i];
                    if (d == null || !d.IsRecruited) continue;
                    Pin p = Want(d.Pointer, () => NpcPin(d, true));
                    p.Seen = true;
                    withNpc.Add(d.Pointer);
                    dealers++;
                }
            }

            // Things to stay on screen for: the markers of active missions.
            HashSet<IntPtr> guided = new HashSet<IntPtr>();
            Il2CppSystem.Collections.Generic.List<Quest> quests = Quest.ActiveQuests;
            if (quests != null)
                for (int i = 0; i < quests.Count; i++)
                {
                    Il2CppSystem.Collections.Generic.List<QuestEntry> ents = quests[i]?.Entries;
                    if (ents == null) continue;
                    for (int j = 0; j < ents.Count; j++)
                    {
                        QuestEntry e = ents[j];
                        if (e != null && e.State == EQuestState.Active && e.PoI != null) guided.Add(e.PoI.Pointer);
                    }
                }

            // If reading the player's own marker fails, own stays zero and no marker is skipped on
            // that ground.
            IntPtr own = IntPtr.Zero;
            try { if (me.PoI != null) own = me.PoI.Pointer; } catch { }
            // Look for every shown map marker in the game, rather than a list of them.
            // Their pictures are copied rather than remade, so new styles cost nothing.
            Il2CppArrayBase<UnityEngine.Object> all = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<POI>());
            for (int i = 0; i < all.Length; i++)
            {
                POI poi = all[i]?.TryCast<POI>();
                if (poi == null || !poi.enabled) continue;
                if (poi.Pointer == own) continue;
                // Not set up yet (its marker appears a moment after the POI does) or hidden:
                // the picture would not be there to copy.
                if (!poi.UISetup || poi.UI == null || poi.IconContainer == null || !poi.UI.gameObject.activeSelf) continue;
                NPCPoI npcPoi = poi.TryCast<NPCPoI>();
                if (npcPoi != null && npcPoi.NPC != null && withNpc.Contains(npcPoi.NPC.Pointer)) continue;     // drawn as that person already
                Pin p = Want(poi.Pointer, () => PoiPin(poi));
                p.Seen = true;
                // Recomputed on every refresh, so a marker whose quest entry is no longer active
                // stops sticking to the edge within a second.
                p.Clamp = guided.Contains(poi.Pointer);
                // When copying the picture fails, the pin is dropped; Want recreates it on the
                // next refresh, so it is retried each second.
                if (!SyncIcon(p)) { Remove(poi.Pointer); continue; }
                onMap++;
                if (p.Clamp) missions++;
            }

            // Whoever is not on the map any more goes too.
            List<IntPtr> gone = new List<IntPtr>();
            foreach (KeyValuePair<IntPtr, Pin> kv in _pins) if (!kv.Value.Seen) gone.Add(kv.Key);
            foreach (IntPtr k in gone) Remove(k);

            string line = customers + " customers, " + dealers + " dealers, " + onMap + " map markers (" + missions + " missions/deals)";
            // Logged at most once per 60 seconds. A change inside that window is not recorded, so
            // it is logged once the window ends if the counts still differ.
            if (line != _lastCounts && UnityEngine.Time.unscaledTime >= _nextCountLog)
            {
                _lastCounts = line;
                _nextCountLog = UnityEngine.Time.unscaledTime + 60f;
                Mod.Log.Msg("Showing " + line + ".");
            }
        }

        /// <summary>
        /// A stored pin whose Rt is null counts as missing and is replaced by a fresh one under the
        /// same key.
        /// </summary>
        private Pin Want(IntPtr key, Func<Pin> make)
        {
            Pin p;
            if (_pins.TryGetValue(key, out p) && p.Rt != null) return p;
            p = make();
            _pins[key] = p;
            return p;
        }

        /// <summary>
        /// Does nothing for an unknown key. Destroying the pin's root also removes its icon, arrow
        /// and distance text.
        /// </summary>
        private void Remove(IntPtr key)
        {
            Pin p;
            if (!_pins.TryGetValue(key, out p)) return;
            try { if (p.Rt != null) UnityEngine.Object.Destroy(p.Rt.gameObject); } catch { }
            _pins.Remove(key);
        }

        /// <summary>
        /// Customer dots go to the front of the pin layer so they are drawn under everything;
        /// dealers go last so they are drawn on top. Dealers are 18 pixels with a "D" label,
        /// customers 15 pixels.
        /// </summary>
        private Pin NpcPin(NPC npc, bool dealer)
        {
            Pin p = new Pin { Npc = npc, IsDealer = dealer };
            p.Rt = Center(NewRect(dealer ? "Dealer" : "Customer", _pinLayer), Vector2.zero);
            float s = dealer ? DealerSize : CustomerSize;
            p.Body = Center(NewRect("Icon", p.Rt), new Vector2(s, s));
            p.Dot = AddImage(p.Body, dealer ? Shapes.Dealer : Shapes.Customer, Color.white);
            Shade(p.Dot);
            if (dealer) Text(p.Body, "D", 10f, Color.white);
            if (dealer) p.Rt.SetAsLastSibling(); else p.Rt.SetAsFirstSibling();
            return p;
        }

        /// <summary>
        /// A marker pin carries an arrow and a distance label, both hidden until Draw pins the
        /// marker to the frame's edge. It is added last so it draws over customer dots, and Clone
        /// supplies the icon itself.
        /// </summary>
        private Pin PoiPin(POI poi)
        {
            Pin p = new Pin { Poi = poi };
            p.Rt = Center(NewRect("Marker", _pinLayer), Vector2.zero);
            p.Rt.SetAsLastSibling();
            p.Arrow = Center(NewRect("Arrow", p.Rt), new Vector2(12f, 12f));
            AddImage(p.Arrow, Shapes.EdgeArrow, Color.white);
            p.Arrow.gameObject.SetActive(false);
            p.DistRt = Center(NewRect("Distance", p.Rt), new Vector2(70f, 16f));
            p.Dist = Text(p.DistRt, "", 11f, Color.white);
            p.DistRt.gameObject.SetActive(false);
            Clone(p);
            return p;
        }

        // Copies the game's own map picture for this place: the official icons, with no new
        // artwork to keep track of.
        private static void Clone(Pin pin)
        {
            // When rebuilding after the game changed the marker, the previous copy is discarded
            // first.
            if (pin.Body != null) UnityEngine.Object.Destroy(pin.Body.gameObject);
            RectTransform src = pin.Poi.IconContainer;
            GameObject copy = UnityEngine.Object.Instantiate(src.gameObject);
            copy.name = "Icon";
            RectTransform rt = copy.GetComponent<RectTransform>();
            // Passing false keeps the copy's local values, which are then reset so it sits centred
            // in the pin.
            rt.SetParent(pin.Rt, false);
            Vector2 size = src.rect.size;
            if (size.x < 1f || size.y < 1f) size = new Vector2(30f, 30f);
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = Vector2.zero;
            rt.localRotation = Quaternion.identity;
            // Scales the longest side to IconSize: a 40 by 30 source gets a scale of 22/40 = 0.55.
            // A source smaller than 1 pixel either way is treated as 30 by 30, giving about 0.733.
            float s = IconSize / Mathf.Max(size.x, size.y);
            rt.localScale = new Vector3(s, s, 1f);
            foreach (Graphic g in copy.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            pin.Body = rt;
            // Index 0 puts the icon under the arrow and the distance label.
            pin.Body.SetSiblingIndex(0);
            pin.Src = src.GetComponentsInChildren<Image>(true);
            // SyncIcon pairs the source's pictures and the copy's by index, relying on the copy
            // keeping the source's child order.
            pin.Dst = copy.GetComponentsInChildren<Image>(true);
        }

        // Each second: copy the marker's current pictures onto the pin.  A different number
        // of pictures than at the last check (the game sometimes rebuilds a marker) means
        // rebuilding the copy.
        private static bool SyncIcon(Pin pin)
        {
            try
            {
                if (pin.Poi == null || pin.Poi.IconContainer == null) return false;
                Il2CppArrayBase<Image> now = pin.Poi.IconContainer.GetComponentsInChildren<Image>(true);
                // On a count mismatch the whole copy is rebuilt and nothing is copied, since a
                // fresh copy already matches the source.
                if (pin.Dst == null || now.Length != pin.Dst.Length) { Clone(pin); return true; }
                for (int i = 0; i < now.Length; i++)
                {
                    Image a = now[i], b = pin.Dst[i];
                    if (a == null || b == null) continue;
                    b.sprite = a.sprite;
                    b.color = a.color;
                    b.enabled = a.enabled;
                    if (b.gameObject.activeSelf != a.gameObject.activeSelf) b.gameObject.SetActive(a.gameObject.activeSelf);
                }
            }
            catch { return false; }
            return true;
        }

        // ------------------------------------------------------------------ drawing every frame

        private void Draw(Player me)
        {
            float s = _mode == Mode.Big ? Mod.BigSize.Value : Mod.Size.Value;
            // Runs Place again when the size changes through a mode switch or setting, with a
            // 0.5-pixel tolerance.
            if (Mathf.Abs(_frame.sizeDelta.x - s) > 0.5f) Place();
            float half = s * 0.5f;

            Vector3 p = me.transform.position;
            float yaw = me.transform.eulerAngles.y;         // where the body faces
            float camYaw = yaw;                             // where the player is looking, for the map's turn
            PlayerCamera cam = PlayerSingleton<PlayerCamera>.Instance;
            if (cam != null) camYaw = cam.transform.eulerAngles.y;
            // With rotation off, mapTurn is 0, the map stays north-up and only the player arrow
            // turns.
            float mapTurn = Mod.Rotate.Value ? camYaw : 0f; // turned this far, so its forward is always the screen's up
            bool car = false;
            try { car = me.IsInVehicle; } catch { }
            // At least 20 meters are shown, and the target switches to the car setting while in a
            // vehicle.
            float target = Mathf.Max(20f, car ? Mod.CarMeters.Value : Mod.Meters.Value);
            // Exponential smoothing that does not depend on frame rate: each frame closes a
            // fraction 1 - exp(-2.5 dt) of the gap. Over one second that is 1 - exp(-2.5), about
            // 92 percent.
            _meters = _meters < 0f ? target : Mathf.Lerp(_meters, target, 1f - Mathf.Exp(-UnityEngine.Time.unscaledDeltaTime * 2.5f));
            float scale = s / _meters;
            // The layer turns about the view centre, where the player is, so the map turns around
            // the player.
            _mapLayer.localEulerAngles = new Vector3(0f, 0f, mapTurn);

            if (_cal != null)
            {
                // Calibration gives the world X and Z bounds covered by the picture. A reversed
                // range gives a negative extent: its absolute value is the size and its sign
                // mirrors the picture. The picture's centre is placed relative to the player: X
                // from -500 to 500, player x 100 and scale 2 give (0 - 100) * 2 = -200 pixels.
                float pictureWidth = (_cal.X1 - _cal.X0) * scale;
                float pictureHeight = (_cal.Z1 - _cal.Z0) * scale;
                _mapRt.sizeDelta = new Vector2(Mathf.Abs(pictureWidth), Mathf.Abs(pictureHeight));
                _mapRt.localScale = new Vector3(Mathf.Sign(pictureWidth), Mathf.Sign(pictureHeight), 1f);
                _mapRt.localPosition = new Vector3(((_cal.X0 + _cal.X1) * 0.5f - p.x) * scale, ((_cal.Z0 + _cal.Z1) * 0.5f - p.z) * scale, 0f);
            }
            // With rotation on and the body facing where the camera looks, the two angles cancel
            // and the arrow points straight up.
            _playerRt.localEulerAngles = new Vector3(0f, 0f, mapTurn - yaw);

            // The N badge slides along a square 12 pixels inside the border. At mapTurn 45, north
            // becomes (-0.707, 0.707), and dividing by 0.707 puts it exactly in the top-left
            // corner.
            Vector2 north = Turn(new Vector2(0f, 1f), mapTurn);
            float nx = Mathf.Max(Mathf.Abs(north.x), Mathf.Abs(north.y));
            _northRt.anchoredPosition = north * ((half - 12f) / nx);

            foreach (Pin pin in _pins.Values)
            {
                if (pin.Rt == null) continue;
                Vector3 at;
                bool inside = false;
                try
                {
                    if (pin.Npc != null)
                    {
                        at = pin.Npc.Movement != null ? pin.Npc.Movement.FootPosition : pin.Npc.transform.position;
                        inside = pin.Npc.isInBuilding;
                    }
                    else if (pin.Poi != null) { at = pin.Poi.transform.position; }
                    else continue;
                }
                catch { continue; }
                // World x maps to screen x and world z to screen y. The offset is turned by the
                // same mapTurn as the picture so pins land on it while staying upright.
                Vector2 off = Turn(new Vector2(at.x - p.x, at.z - p.z) * scale, mapTurn);

                // The range test is square, matching the frame. Pins out of range that are not
                // missions are only deactivated, never removed here.
                float limit = half - Edge;
                bool tooFar = Mathf.Abs(off.x) > limit || Mathf.Abs(off.y) > limit;
                if (tooFar && !pin.Clamp)
                {
                    if (pin.Rt.gameObject.activeSelf) pin.Rt.gameObject.SetActive(false);
                    continue;
                }
                if (!pin.Rt.gameObject.activeSelf) pin.Rt.gameObject.SetActive(true);

                if (tooFar)     // a mission not on the map right now: point the way, say how far
                {
                    // Dividing by the larger component puts dir on the unit square's border, so
                    // the pin lands on a square 10 pixels inside the limit. An offset of (300,
                    // 100) gives dir (1, 0.333). The shown distance is the true world distance,
                    // not the scaled one.
                    float ab = Mathf.Max(Mathf.Abs(off.x), Mathf.Abs(off.y));
                    Vector2 dir = off / ab;
                    off = dir * (limit - 10f);
                    float ang = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
                    pin.Arrow.gameObject.SetActive(true);
                    pin.Arrow.anchoredPosition = dir.normalized * 17f;
                    pin.Arrow.localEulerAngles = new Vector3(0f, 0f, ang);
                    int m = Mathf.RoundToInt(new Vector2(at.x - p.x, at.z - p.z).magnitude);
                    if (m != pin.LastMeters) { pin.LastMeters = m; pin.Dist.text = m + " m"; }
                    if (!pin.DistRt.gameObject.activeSelf) pin.DistRt.gameObject.SetActive(true);
                    // The label goes above the pin in the lower half and below it in the upper
                    // half, so it stays toward the centre and inside the frame.
                    pin.DistRt.anchoredPosition = new Vector2(0f, off.y < 0f ? 19f : -19f);
                }
                else if (pin.Arrow != null && pin.Arrow.gameObject.activeSelf)
                {
                    pin.Arrow.gameObject.SetActive(false);
                    pin.DistRt.gameObject.SetActive(false);
                }

                pin.Rt.anchoredPosition = off;
                // Only customer and dealer pins have a Dot. The colour is reassigned only when
                // alpha is off by more than 0.01, and always as white.
                if (pin.Dot != null)
                {
                    Color c = pin.Dot.color;
                    float want = inside ? 0.45f : 1f;           // in a building: a see-through dot
                    if (Mathf.Abs(c.a - want) > 0.01f) pin.Dot.color = new Color(1f, 1f, 1f, want);
                }
                if (pin.Poi != null && pin.Body != null)        // markers that rotate follow the way their object faces
                {
                    bool dir = false;
                    try { dir = pin.Poi.Rotate; } catch { }
                    // Same turn as the player arrow: the icon shows the marker's own facing on the
                    // turned map.
                    pin.Body.localEulerAngles = new Vector3(0f, 0f, dir ? mapTurn - pin.Poi.transform.eulerAngles.y : 0f);
                }
            }
        }

        /// <summary>
        /// Turns v counter-clockwise by deg degrees: (1, 0) turned by 90 gives (0, 1).
        /// </summary>
        private static Vector2 Turn(Vector2 v, float deg)
        {
            float a = deg * Mathf.Deg2Rad, c = Mathf.Cos(a), s = Mathf.Sin(a);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        // Takes a picture of the screen plus a text file of every pin's position, so the map's
        // picture crop and where the pins land can be checked side by side.
        private void SelfTestShot(Player me)
        {
            try
            {
                string dir = Path.Combine(MelonEnvironment.UserDataDirectory, "LanneVik");
                Directory.CreateDirectory(dir);
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, "selftest.png"));
                System.Text.StringBuilder log = new System.Text.StringBuilder();
                log.AppendLine("calibration: " + _cal.Info);
                log.AppendLine("player: " + me.transform.position + " yaw " + me.transform.eulerAngles.y);
                foreach (Pin pin in _pins.Values)
                {
                    string who = pin.Npc != null ? (pin.IsDealer ? "dealer " : "customer ") + pin.Npc.FirstName
                        : "marker " + (pin.Poi != null ? pin.Poi.gameObject.name + " '" + pin.Poi.MainText + "'" : "?");
                    log.AppendLine(who + (pin.Clamp ? " [mission]" : "") + " at " + (pin.Rt != null ? pin.Rt.anchoredPosition.ToString() : "-")
                        + (pin.Rt != null && !pin.Rt.gameObject.activeSelf ? " (off the map)" : ""));
                }
                File.WriteAllText(Path.Combine(dir, "selftest.txt"), log.ToString());
                Mod.Log.Msg("[selftest] saved " + dir);
            }
            catch (Exception e) { Mod.Log.Warning("[selftest] " + e.Message); }
        }

        // ------------------------------------------------------------------ little builders

        private static RectTransform NewRect(string name, Transform parent)
        {
            // Layer 5 is Unity's built-in UI layer.
            GameObject go = new GameObject(name) { layer = 5 };
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>
        /// Stretches rt to cover its parent exactly.
        /// </summary>
        private static RectTransform Fill(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            return rt;
        }

        /// <summary>
        /// Centres rt on its parent with a fixed size; a zero size lets AddImage decide.
        /// </summary>
        private static RectTransform Center(RectTransform rt, Vector2 size)
        {
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = Vector2.zero;
            return rt;
        }

        /// <summary>
        /// A rect with zero size and single-point anchors, as Center with Vector2.zero leaves it,
        /// is stretched to fill its parent. Sized rects such as the 24-pixel player arrow keep
        /// their size.
        /// </summary>
        private static Image AddImage(RectTransform rt, Sprite sprite, Color color)
        {
            Image img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            img.raycastTarget = false;
            if (sprite != null) img.preserveAspect = true;
            if (rt.sizeDelta == Vector2.zero && rt.anchorMin == rt.anchorMax) Fill(rt);
            return img;
        }

        /// <summary>
        /// Soft black drop shadow, 1 pixel right and 1.5 pixels down.
        /// </summary>
        private static void Shade(Graphic g)
        {
            Shadow s = g.gameObject.AddComponent<Shadow>();
            s.effectColor = new Color(0f, 0f, 0f, 0.65f);
            s.effectDistance = new Vector2(1f, -1.5f);
        }

        /// <summary>
        /// The text fills its parent and is centred without wrapping, so short labels sit in the
        /// middle of their rect. Any exception from setting the outline is ignored and the text
        /// stays without one.
        /// </summary>
        private TextMeshProUGUI Text(RectTransform parent, string text, float size, Color color)
        {
            RectTransform rt = Fill(NewRect("Text", parent));
            TextMeshProUGUI tx = rt.gameObject.AddComponent<TextMeshProUGUI>();
            if (_font != null) tx.font = _font;
            tx.text = text;
            tx.fontSize = size;
            tx.fontStyle = FontStyles.Bold;
            tx.alignment = TextAlignmentOptions.Center;
            tx.color = color;
            tx.raycastTarget = false;
            tx.enableWordWrapping = false;
            tx.overflowMode = TextOverflowModes.Overflow;
            try
            {
                tx.outlineWidth = 0.22f;
                tx.outlineColor = new Color32(0, 0, 0, 220);
            }
            catch { }
            return tx;
        }

        /// <summary>
        /// A plain coloured Image with no sprite, fitted to the given anchors and offsets.
        /// </summary>
        private static void Bar(RectTransform parent, Vector2 aMin, Vector2 aMax, Vector2 offMin, Vector2 offMax, Color color)
        {
            RectTransform rt = NewRect("Line", parent);
            rt.anchorMin = aMin; rt.anchorMax = aMax; rt.offsetMin = offMin; rt.offsetMax = offMax;
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
        }

        /// <summary>
        /// Anchor and pivot both sit on the corner, so the rect grows inward from it; the sizes are
        /// taken as absolute values.
        /// </summary>
        private static void Corner(RectTransform parent, Vector2 corner, Vector2 size)
        {
            RectTransform rt = NewRect("Corner", parent);
            rt.anchorMin = rt.anchorMax = corner; rt.pivot = corner;
            rt.sizeDelta = new Vector2(Mathf.Abs(size.x), Mathf.Abs(size.y));
            rt.anchoredPosition = Vector2.zero;
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = Shapes.BlueHi;
            img.raycastTarget = false;
        }
    }
}
