/*
 * Shows a window for the portal the local player stands at, listing the other portals, drawing
 * them on a zoomable map, and linking, unlinking, marking as main or renaming that portal. Open
 * captures the portal, resets state and asks PortalNetwork for the portal list;
 * OnPortalListReceived fills the sorted list, its labels and the initial selection, and
 * RebuildVisible applies the search filter. Each frame Update closes the window when the player
 * walks off or dies, OnGUI draws the window, and LateUpdate clamps the view and hands the same
 * screen rectangle and UV view to GameMapView when that map clone is active. Input edits
 * _mapCenter and _zoom; drawing uses the snapshot copied in LateUpdate.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace PortalSelector
{
    /// <summary>
    /// Valheim-style portal selector window: portal list, paper map and portal icons.
    /// </summary>
    internal class PortalSelectorUI : MonoBehaviour
    {
        /// <summary>
        /// Passed to GUI.Window as the window's id.
        /// </summary>
        private const int WindowId = 0x50534C;
        /// <summary>
        /// Update closes the window once the player is farther than this many world units from the
        /// portal.
        /// </summary>
        private const float MaxUseDistance = 8f;
        private const float ListWidth = 320f;
        private const float ItemHeight = 36f;
        private const float BottomHeight = 64f;
        private const float MinZoom = 1f;
        /// <summary>
        /// Zoom is how many map heights fit in the view: at 1 the whole map height is visible, at
        /// 48 one 48th of it.
        /// </summary>
        private const float MaxZoom = 48f;
        /// <summary>
        /// A click or hover counts on a pin when it lies within this many pixels of the pin's
        /// centre.
        /// </summary>
        private const float MarkerHitRadius = 14f;
        /// <summary>
        /// Seconds after a list request before the list panel shows the no-response text instead of
        /// the loading text.
        /// </summary>
        private const float RequestTimeout = 5f;
        private const string SearchControl = "PortalSelector_Search";
        private const float WindowPad = 20f;
        private const float MapFrameWidth = 9f;
        private const float MapButtonSize = 32f;
        private const float PortalIconSize = 22f;
        private const float ZoomStep = 1.5f;

        private static readonly Color MapTint = new Color(0.93f, 0.87f, 0.74f);
        private static readonly Color CurrentColor = new Color(0.95f, 0.93f, 0.88f);
        private static readonly Color MainColor = new Color(1.00f, 0.55f, 0.25f);

        internal static PortalSelectorUI Instance { get; private set; }
        /// <summary>
        /// The window counts as open only while a portal is held; Close sets it to null, and
        /// Unity's null check also turns false once that portal object is destroyed.
        /// </summary>
        internal static bool IsOpen => Instance != null && Instance._portal != null;

        private TeleportWorld _portal;
        /// <summary>
        /// Portals other than the one being used, sorted by tag and then by distance to the player;
        /// _labels and _selected index into this list.
        /// </summary>
        private readonly List<PortalInfo> _portals = new List<PortalInfo>();
        private readonly List<string> _labels = new List<string>();
        /// <summary>
        /// Indices into _portals that pass the search filter, in list order; the list and the map
        /// pins both iterate it.
        /// </summary>
        private readonly List<int> _visible = new List<int>();
        private bool _loading;
        private float _requestTime;
        /// <summary>
        /// Index into _portals, or -1 when nothing is selected.
        /// </summary>
        private int _selected = -1;
        private string _filter = "";
        private Vector2 _listScroll;

        private Rect _windowRect;
        private bool _dragging;

        /// <summary>
        /// Centre and zoom that input changes; UV space runs 0 to 1 over the whole map, with y
        /// pointing up.
        /// </summary>
        private Vector2 _mapCenter = new Vector2(0.5f, 0.5f);
        private float _zoom = 4f;
        /// <summary>
        /// Map button rectangles in map-local coordinates, rebuilt on each DrawMap call, so clicks
        /// and hovers over them are not taken as map input.
        /// </summary>
        private readonly List<Rect> _mapControls = new List<Rect>();
        /// <summary>
        /// Clamped copy of _mapCenter and _zoom taken in LateUpdate; DrawMap and GameMapView both
        /// draw from it.
        /// </summary>
        private Vector2 _viewCenter = new Vector2(0.5f, 0.5f);
        private float _viewZoom = 4f;
        private bool _loggedFirstDraw;

        private void Awake()
        {
            // Open is static and forwards to this instance, so it does nothing until this
            // component has woken.
            Instance = this;
            // The event is static, so it is unsubscribed in OnDestroy to stop it calling a
            // destroyed component.
            PortalNetwork.PortalListReceived += OnPortalListReceived;
        }

        private void OnDestroy()
        {
            PortalNetwork.PortalListReceived -= OnPortalListReceived;
            // Hides the map clone even if the window was still open when the component went away.
            GameMapView.Hide();
            if (Instance == this) Instance = null;
        }

        public static void Open(TeleportWorld portal)
        {
            if (Instance != null)
                Instance.OpenInternal(portal);
        }

        private void OpenInternal(TeleportWorld portal)
        {
            // Every bit of list, filter and drag state is reset so nothing from a previous opening
            // leaks into this one.
            _portal = portal;
            _portals.Clear();
            _labels.Clear();
            _visible.Clear();
            _selected = -1;
            _filter = "";
            _listScroll = Vector2.zero;
            _dragging = false;
            _loading = true;
            _requestTime = Time.unscaledTime;

            // The window is at most 1200 by 760 and keeps 20 pixels per side free on smaller
            // screens; on a 1920 by 1080 screen it is 1200 by 760 at (360, 160).
            float width = Mathf.Min(1200f, Screen.width - 40f);
            float height = Mathf.Min(760f, Screen.height - 40f);
            _windowRect = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);

            // The map data is refreshed before the portal's position is turned into UV, so the
            // first view centres on the portal.
            MinimapData.Refresh();
            _mapCenter = MinimapData.WorldToUV(portal.transform.position);
            _zoom = 4f;
            // The draw snapshot is set at once so the first frames do not show the previous view
            // before LateUpdate runs.
            _viewCenter = _mapCenter;
            _viewZoom = _zoom;
            // GameMapView.Show is only tried when the setting is on; when it is off or fails,
            // DrawMap draws its own paper map.
            bool gameMapShown = Plugin.UseGameMap.Value && GameMapView.Show();
            Plugin.Log.LogInfo($"Open portal selector: screen {Screen.width}x{Screen.height}, window {_windowRect}, " +
                $"game map clone {(gameMapShown ? "ok" : "off/failed")}, map texture {(MinimapData.MapTexture != null ? "yes" : "no")}");
            _loggedFirstDraw = false;
            // The reply arrives later through PortalListReceived; until then _loading keeps the
            // list showing the loading text.
            PortalNetwork.RequestPortalList();
        }

        public void Close()
        {
            if (_portal != null)
                Plugin.Log.LogInfo("Close portal selector");

            _portal = null;
            _dragging = false;
            // Hides the map clone too, since Update only checks the clone while IsOpen is false.
            GameMapView.Hide();
        }

        private void Update()
        {
            // Ticks the network helper every frame, whether the window is open or not.
            PortalNetwork.Tick();
            if (!IsOpen)
            {
                if (GameMapView.Active) Close(); // the portal was destroyed while open
                return;
            }

            var player = Player.m_localPlayer;
            // The window closes when there is no local player, the player is dead, or the player
            // is more than 8 units from the portal.
            if (player == null || player.IsDead() ||
                Vector3.Distance(player.transform.position, _portal.transform.position) > MaxUseDistance)
            {
                Close();
            }
        }

        /// <summary>
        /// Runs after all updates, so the game-map clone gets the new view
        /// before it is rendered.
        /// </summary>
        private void LateUpdate()
        {
            if (!IsOpen) return;

            // Uses the same layout as DrawWindow so the clamped view and the clone's screen
            // rectangle match the drawn map frame.
            ComputeLayout(_windowRect.width, _windowRect.height, out _, out Rect mapRect);
            Rect inner = MapInner(mapRect);
            // Guarded with 1 so a zero-height map area cannot divide by zero.
            float aspect = inner.width / Mathf.Max(1f, inner.height);
            ClampView(aspect);
            // Input since the last frame changed _mapCenter and _zoom; copying them only here,
            // after clamping, gives both the map clone and the next OnGUI pass one consistent
            // view.
            _viewCenter = _mapCenter;
            _viewZoom = _zoom;

            if (GameMapView.Active)
            {
                // The inner map rectangle is window-relative, so the window's position is added to
                // get screen coordinates for the clone.
                GameMapView.Place(new Rect(
                    _windowRect.x + inner.x, _windowRect.y + inner.y, inner.width, inner.height),
                    ViewUV(_viewCenter, _viewZoom, aspect));
            }
        }

        private void OnPortalListReceived(List<PortalInfo> portals)
        {
            // A reply that arrives after the window closed is dropped.
            if (!IsOpen) return;

            _loading = false;
            _portals.Clear();

            // skip the portal we are standing at
            var nv = _portal.GetComponent<ZNetView>();
            // When the portal's network view is missing or invalid, the list is compared against
            // ZDOID.None.
            var current = nv != null && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None;
            foreach (PortalInfo p in portals)
            {
                if (p.Id != current)
                    _portals.Add(p);
            }

            // Sorts by tag without regard to case, then by distance from the player, so among
            // portals with the same tag the nearest comes first.
            _portals.Sort((a, b) =>
            {
                int c = string.Compare(a.Tag, b.Tag, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : DistanceTo(a).CompareTo(DistanceTo(b));
            });

            _labels.Clear();
            // Portals sharing an exact tag get a number by their sorted position: three portals
            // tagged home at 50, 200 and 900 units become home #1, home #2 and home #3, with #1
            // the nearest.
            for (int i = 0; i < _portals.Count; i++)
            {
                int ordinal = 0, sameTagCount = 0;
                // This scan is quadratic in the portal count; j <= i counts the current portal and
                // all same-tag portals before it.
                for (int j = 0; j < _portals.Count; j++)
                {
                    if (_portals[j].Tag == _portals[i].Tag)
                    {
                        sameTagCount++;
                        if (j <= i) ordinal++;
                    }
                }
                // SafeText keeps angle brackets in tags from being read as rich-text markup when
                // the label is shown in the bottom panel.
                string baseLabel = SafeText(PortalNetwork.DisplayTag(_portals[i].Tag));
                if (sameTagCount > 1) baseLabel += " #" + ordinal;
                // The main prefix is only added to portals with a non-empty tag.
                _labels.Add(_portals[i].IsMain && !string.IsNullOrEmpty(_portals[i].Tag)
                    ? Lang.T("main_tag") + baseLabel : baseLabel);
            }

            _selected = -1;
            // If this portal already has a link, the selection starts on the listed portal with
            // the same link tag that lies nearest to the stored link position, compared by squared
            // distance.
            if (PortalNetwork.TryGetLink(_portal, out PortalLink link))
            {
                float best = float.MaxValue;
                for (int i = 0; i < _portals.Count; i++)
                {
                    // LinkTag is applied to both sides so the match follows PortalNetwork's own
                    // tag comparison rather than the raw strings.
                    if (PortalNetwork.LinkTag(_portals[i].Tag) != PortalNetwork.LinkTag(link.Tag)) continue;
                    float d = (_portals[i].Position - link.Position).sqrMagnitude;
                    if (d < best) { best = d; _selected = i; }
                }
            }

            RebuildVisible();
        }

        private void RebuildVisible()
        {
            _visible.Clear();
            // Surrounding spaces in the search are ignored; an empty filter keeps every portal.
            string filter = _filter.Trim();
            for (int i = 0; i < _portals.Count; i++)
            {
                // Matches any part of the raw tag, regardless of case, not the shown label.
                if (filter.Length == 0 ||
                    _portals[i].Tag.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _visible.Add(i);
                }
            }
        }

        private void OnGUI()
        {
            if (!IsOpen) return;
            // Any drawing error is logged and the window is closed, so the same exception does not
            // repeat every GUI event.
            try { DrawGui(); }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Error while drawing the portal selector, closing it: " + ex);
                Close();
            }
        }

        private void DrawGui()
        {
            if (!_loggedFirstDraw && Event.current.type == EventType.Repaint)
            {
                _loggedFirstDraw = true;
                Plugin.Log.LogInfo("Portal selector first draw");
            }

            Event e = Event.current;
            // Escape is consumed and closes the window before anything else is drawn or handled.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                e.Use();
                Close();
                return;
            }

            ValheimStyle.Ensure();
            GUI.skin = ValheimStyle.Skin;               // the game UI's own Valheim skin
            // A lower depth draws later, so -1000 keeps the window over other IMGUI drawing.
            GUI.depth = -1000;                          // draw over the map and the whole HUD

            // Drop shadow around the window, leaving the map area clear.
            ValheimStyle.DrawTextureExcept(new Rect(
                _windowRect.x - 28f, _windowRect.y - 28f + 8f, _windowRect.width + 56f, _windowRect.height + 56f),
                ScreenMapHole(), ValheimStyle.Shadow, false);

            // The window has no drag handle, so the returned rectangle only changes if GUI.Window
            // itself changes it.
            _windowRect = GUI.Window(WindowId, _windowRect, DrawWindow, GUIContent.none, ValheimStyle.Skin.window);
        }

        private void DrawWindow(int id)
        {
            float w = _windowRect.width, h = _windowRect.height;
            ComputeLayout(w, h, out Rect listRect, out Rect mapRect);

            // When the map clone is active, the inner map area is left out of the panel background
            // so the clone behind it stays visible.
            ValheimStyle.DrawPanel(new Rect(0, 0, w, h), GameMapView.Active ? MapInner(mapRect) : Rect.zero);

            string title = PortalNetwork.IsMain(_portal) ? Lang.T("title_main") : Lang.T("title_select");
            ValheimStyle.ShadowLabel(new Rect(0, 10, w, 38), title, ValheimStyle.Title, ValheimStyle.Gold);
            ValheimStyle.DrawDivider(40f, 52f, w - 80f);

            // Closing returns at once, since the rest of the window reads _portal, which Close has
            // cleared.
            if (GUI.Button(new Rect(w - WindowPad - 34f, 14f, 34f, 32f), "X", ValheimStyle.CloseButton))
            {
                Close();
                return;
            }

            float contentY = 66f;
            var searchRect = new Rect(WindowPad, contentY, ListWidth, 34f);
            GUI.SetNextControlName(SearchControl);
            // The search text is limited to 32 characters; the visible list is rebuilt only when
            // the text actually changes.
            string newFilter = GUI.TextField(searchRect, _filter, 32);
            if (newFilter != _filter)
            {
                _filter = newFilter;
                RebuildVisible();
            }
            // The placeholder is drawn over the empty field only while it is unfocused, and gives
            // the portal count once the list has loaded.
            if (_filter.Length == 0 && GUI.GetNameOfFocusedControl() != SearchControl)
            {
                string placeholder = _loading ? Lang.T("search") : Lang.T("search_count", _portals.Count);
                GUI.Label(searchRect, placeholder, ValheimStyle.Placeholder);
            }

            var refreshRect = new Rect(w - WindowPad - 120f, contentY, 120f, 34f);
            // A refresh restarts the loading state and timeout; the list keeps its old contents
            // until the reply replaces them.
            if (GUI.Button(refreshRect, Lang.T("refresh")))
            {
                _loading = true;
                _requestTime = Time.unscaledTime;
                PortalNetwork.RequestPortalList();
            }
            GUI.Label(new Rect(searchRect.xMax + 16f, contentY, refreshRect.x - searchRect.xMax - 28f, 34f),
                Lang.T("map_help"), ValheimStyle.Small);

            float bottomY = h - WindowPad - BottomHeight;

            DrawList(listRect);
            DrawMap(mapRect);
            // Stops before the bottom panel if the window closed during this pass, because
            // DrawBottom needs _portal.
            if (!IsOpen) return;
            ValheimStyle.DrawDivider(WindowPad, bottomY - 7f, w - 40f);
            DrawBottom(new Rect(WindowPad, bottomY, w - 40f, BottomHeight));
        }

        /// <summary>
        /// Example for a 1200 by 760 window: both areas start at y 112 and are 760 - 20 - 64 - 14 -
        /// 112 = 550 high; the list spans x 20 to 340 and the map starts at 354 and is 826 wide,
        /// ending 20 pixels before the right edge.
        /// </summary>
        private static void ComputeLayout(float w, float h, out Rect listRect, out Rect mapRect)
        {
            float topY = 112f;
            float height = h - WindowPad - BottomHeight - 14f - topY;
            listRect = new Rect(WindowPad, topY, ListWidth, height);
            float mapX = listRect.xMax + 14f;
            mapRect = new Rect(mapX, topY, w - WindowPad - listRect.xMax - 14f, height);
        }

        /// <summary>
        /// Gives the screen rectangle GameMapView is placed at in LateUpdate, or an empty rectangle
        /// when the clone is not active, so the shadow leaves that area unpainted.
        /// </summary>
        private Rect ScreenMapHole()
        {
            if (!GameMapView.Active) return Rect.zero;
            ComputeLayout(_windowRect.width, _windowRect.height, out _, out Rect mapRect);
            Rect inner = MapInner(mapRect);
            return new Rect(_windowRect.x + inner.x, _windowRect.y + inner.y, inner.width, inner.height);
        }

        private void DrawList(Rect rect)
        {
            GUI.Box(rect, GUIContent.none, ValheimStyle.Inset);
            var content = new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f, rect.height - 4f);

            // Loading still shows after the timeout, only with a different message; a late reply
            // still fills the list.
            if (_loading)
            {
                bool timedOut = Time.unscaledTime - _requestTime > RequestTimeout;
                string msg = timedOut ? Lang.T("no_response") : Lang.T("loading");
                GUI.Label(new Rect(content.x + 14f, content.y + 14f, content.width - 28f, 60f),
                    msg, ValheimStyle.LabelDim);
                return;
            }

            // Separates an empty network list from a filter that matches nothing.
            if (_visible.Count == 0)
            {
                string msg = _portals.Count == 0 ? Lang.T("no_portals") : Lang.T("no_results");
                GUI.Label(new Rect(content.x + 14f, content.y + 14f, content.width - 28f, 40f),
                    msg, ValheimStyle.LabelDim);
                return;
            }

            int vCount = _visible.Count;
            var viewRect = new Rect(0, 0, content.width - 14f, vCount * ItemHeight);
            _listScroll = GUI.BeginScrollView(content, _listScroll, viewRect);

            // Only rows that can be seen are drawn: with scroll 100, a 360-pixel-high area and
            // 36-pixel rows, rows 2 to 13 are drawn, the last one capped at the final row.
            int first = Mathf.Max(0, (int)(_listScroll.y / ItemHeight));
            int last = Mathf.Min(vCount - 1, (int)((_listScroll.y + content.height) / ItemHeight) + 1);
            for (int v = first; v <= last; v++)
            {
                // v is the row's place in the filtered list, i its index into _portals, labels and
                // selection.
                int i = _visible[v];
                bool selected = i == _selected;
                var itemRect = new Rect(0, v * ItemHeight, viewRect.width, ItemHeight - 1f);

                if (GUI.Button(itemRect, GUIContent.none, selected ? ValheimStyle.ListItemSelected : ValheimStyle.ListItem))
                {
                    // Clicking a row selects it and centres the map on it, zooming in to at least
                    // 6 but never zooming out.
                    _selected = i;
                    _mapCenter = MinimapData.WorldToUV(_portals[i].Position);
                    _zoom = Mathf.Max(_zoom, 6f);
                }

                GUI.Label(new Rect(itemRect.x + 14f, itemRect.y, itemRect.width - 90f, itemRect.height),
                    _labels[i], selected ? ValheimStyle.ListTagSelected : ValheimStyle.ListTag);

                float dist = DistanceTo(_portals[i]);
                GUI.Label(new Rect(itemRect.xMax - 80f, itemRect.y, 70f, itemRect.height),
                    FormatDistance(dist), ValheimStyle.ListDistance);

                // No separator is drawn under the last row.
                if (v < vCount - 1) // row separator
                {
                    // GUI.color is saved and restored so the faint separator tint does not affect
                    // later controls.
                    var prev = GUI.color;
                    GUI.color = new Color(1f, 1f, 1f, 0.06f);
                    GUI.DrawTexture(new Rect(itemRect.x + 10f, itemRect.yMax, itemRect.width - 20f, 1f),
                        Texture2D.whiteTexture);
                    GUI.color = prev;
                }
            }

            GUI.EndScrollView();
        }

        private void DrawBottom(Rect rect)
        {
            bool hasLink = PortalNetwork.TryGetLink(_portal, out PortalLink link);
            // The index is range-checked because _portals can be replaced by a new reply while the
            // old index is still held.
            bool haveSelection = _selected >= 0 && _selected < _portals.Count;
            bool isMain = PortalNetwork.IsMain(_portal);

            // These strings use rich-text colour tags; tag text inside them is passed through
            // SafeText, and labels were already escaped when they were built.
            string mainPart = isMain
                ? $"<color=#ffcc5c><b>{Lang.T("main_portal")}</b></color>   ·   " : "";
            string linkPart = hasLink
                ? $"<color=#a19480>{Lang.T("linked_label")}</color>   <color=#73d9ff><b>{SafeText(PortalNetwork.DisplayTag(link.Tag))}</b></color>"
                : $"<color=#a19480>{Lang.T("linked_label")}</color>   <color=#a19480>{Lang.T("none")}</color>";
            string selPart = haveSelection
                ? $"<color=#a19480>{Lang.T("selected_label")}</color>          <color=#ffcc5c><b>{_labels[_selected]}</b></color>   <color=#a19480>{FormatDistance(DistanceTo(_portals[_selected]))}" +
                  $"  ·  X {_portals[_selected].Position.x:0}, Z {_portals[_selected].Position.z:0}</color>"
                : $"<color=#a19480>{Lang.T("selected_label")}</color>          <color=#a19480>{Lang.T("select_hint")}</color>";
            // Five 112-pixel buttons with four 8-pixel gaps take 592 pixels on the right; the text
            // gets the rest minus a 16-pixel gap.
            float textW = rect.width - (5 * 112f + 4 * 8f) - 16f;
            GUI.Label(new Rect(rect.x, rect.y + 4f, textW, 28f), mainPart + linkPart, ValheimStyle.Label);
            GUI.Label(new Rect(rect.x, rect.y + 34f, textW, 28f), selPart, ValheimStyle.Label);

            // Button row on the right of the bottom panel.
            float btnY = rect.y + (rect.height - 44f) / 2f;
            // The buttons are placed 120 pixels apart, which is the 112-pixel width plus one
            // 8-pixel gap.
            float btnX = rect.xMax - (5 * 112f + 4 * 8f);

            // Connect is only clickable with a selection, Disconnect only when a link exists.
            GUI.enabled = haveSelection;
            if (GUI.Button(new Rect(btnX, btnY, 112f, 44f), Lang.T("btn_connect"), ValheimStyle.PrimaryButton))
            {
                PortalInfo target = _portals[_selected];
                PortalNetwork.SetLink(_portal, target);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    Lang.T("msg_connected", SafeText(PortalNetwork.DisplayTag(target.Tag))));
                Close();
                // Restores GUI.enabled here, because the return skips the reset below and the
                // disabled state would otherwise carry into later drawing.
                GUI.enabled = true;
                return;
            }

            GUI.enabled = hasLink;
            if (GUI.Button(new Rect(btnX + 120f, btnY, 112f, 44f), Lang.T("btn_disconnect")))
            {
                PortalNetwork.SetLink(_portal, null);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Lang.T("msg_disconnected"));
            }
            GUI.enabled = true;

            // The label and the message use isMain as read before the click, so they describe the
            // change being made.
            if (GUI.Button(new Rect(btnX + 240f, btnY, 112f, 44f), isMain ? Lang.T("btn_unset_main") : Lang.T("btn_set_main")))
            {
                PortalNetwork.SetMain(_portal, !isMain);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    isMain ? Lang.T("msg_main_unset") : Lang.T("msg_main_set"));
            }

            if (GUI.Button(new Rect(btnX + 360f, btnY, 112f, 44f), Lang.T("btn_tag")))
            {
                // The portal is kept in a local because Close clears _portal before the text input
                // request needs it.
                TeleportWorld portal = _portal;
                Close();
                TextInput.instance.RequestText(portal, "$piece_portal_tag", 10);
                return;
            }

            if (GUI.Button(new Rect(btnX + 480f, btnY, 112f, 44f), Lang.T("btn_close")))
                Close();
        }

        /// <summary>
        /// Returns 0 when there is no local player, which makes the secondary sort by distance have
        /// no effect.
        /// </summary>
        private static float DistanceTo(PortalInfo p)
        {
            var player = Player.m_localPlayer;
            return player == null ? 0f : Vector3.Distance(player.transform.position, p.Position);
        }

        /// <summary>
        /// Below 1000 it shows whole metres, for example 850 gives 850m; from 1000 up it shows
        /// kilometres with one decimal, so 2345 gives 2.3km.
        /// </summary>
        private static string FormatDistance(float meters)
        {
            return meters < 1000f ? meters.ToString("0") + "m" : (meters / 1000f).ToString("0.0") + "km";
        }

        /// <summary>
        /// Null or empty text becomes an empty string; angle brackets are swapped for
        /// similar-looking characters so the text is never parsed as rich-text markup.
        /// </summary>
        internal static string SafeText(string text)
        {
            return string.IsNullOrEmpty(text) ? "" : text.Replace("<", "‹").Replace(">", "›");
        }

        /// <summary>
        /// Shrinks the map rectangle by the 9-pixel frame on every side; this is the area that is
        /// drawn into and given to the map clone.
        /// </summary>
        private static Rect MapInner(Rect mapRect)
        {
            return new Rect(mapRect.x + MapFrameWidth, mapRect.y + MapFrameWidth,
                mapRect.width - 2f * MapFrameWidth, mapRect.height - 2f * MapFrameWidth);
        }

        private void DrawMap(Rect rect)
        {
            Rect inner = MapInner(rect);
            // Everything drawn in the group is clipped to the inner map area.
            GUI.BeginGroup(inner); // every coordinate below is relative to the inner drawing area
            var local = new Rect(0, 0, inner.width, inner.height);
            float aspect = local.width / Mathf.Max(1f, local.height);

            // Map controls in the same top-right group, below the compass.
            var compassRect = new Rect(local.width - 12f - 48f, 12f, 48f, 48f);
            float cx = compassRect.x + 8f;
            var zoomInRect = new Rect(cx, compassRect.yMax + 10f, MapButtonSize, MapButtonSize);
            var zoomOutRect = new Rect(cx, zoomInRect.yMax + 4f, MapButtonSize, MapButtonSize);
            var centerRect = new Rect(cx, zoomOutRect.yMax + 12f, MapButtonSize, MapButtonSize);

            // The controls are registered before HandleMapInput runs so a click on them is not
            // taken as a map drag or pin selection.
            _mapControls.Clear();
            _mapControls.Add(compassRect);
            _mapControls.Add(zoomInRect);
            _mapControls.Add(zoomOutRect);
            _mapControls.Add(centerRect);

            HandleMapInput(local, aspect);
            // Clamps _mapCenter and _zoom after input, but drawing below uses the snapshot from
            // LateUpdate, so input shows on screen from the next frame.
            ClampView(aspect);
            Rect uv = ViewUV(_viewCenter, _viewZoom, aspect);

            // When the game-map clone is active it already draws the map,
            // so this paper map is skipped.
            if (!GameMapView.Active)
                DrawMapImage(local, uv);

            bool hasLink = PortalNetwork.TryGetLink(_portal, out PortalLink link);
            bool haveSelection = _selected >= 0 && _selected < _portals.Count;
            // The current portal's position in map-local pixels is the start point of both dotted
            // lines.
            Vector2 current = WorldToLocal(local, uv, _portal.transform.position);

            // Dotted link: current portal -> linked one (unless the dotted route to the
            // selected portal (== link) would fully cover it).
            if (hasLink && !(haveSelection && IsLinkTarget(_portals[_selected], link)))
            {
                // The link line is static and dimmer; the selection line below is brighter and
                // animated by a phase of 14 pixels per second.
                DrawDottedLine(current, WorldToLocal(local, uv, link.Position),
                    ValheimStyle.Linked, 0.55f, 0f);
            }
            if (haveSelection)
            {
                DrawDottedLine(current, WorldToLocal(local, uv, _portals[_selected].Position),
                    ValheimStyle.Selected, 0.95f, Time.unscaledTime * 14f);
            }

            int hover = CurrentHover(local, uv);
            bool showLabels = Plugin.ShowMapLabels.Value;

            // Only filtered portals get pins; the hovered pin is drawn 1.2 times larger.
            foreach (int i in _visible)
            {
                if (i == _selected) continue; // drawn separately on top
                bool linked = hasLink && IsLinkTarget(_portals[i], link);
                bool main = _portals[i].IsMain;
                // With labels enabled, every pin is labelled from zoom 3 up; below that only
                // linked, main and hovered pins keep a label.
                bool label = showLabels && (_zoom >= 3f || linked || main || i == hover);
                DrawPortalPin(local, uv, _portals[i].Position, i == hover ? 1.2f : 1.0f,
                    linked ? ValheimStyle.Linked : main ? (Color?)MainColor : null,
                    false, label ? _labels[i] : null, linked ? ValheimStyle.Linked : main ? MainColor : Color.white);
            }

            // The current portal and then the selected one are drawn after the others so they sit
            // on top.
            DrawPortalPin(local, uv, _portal.transform.position, 0.9f, CurrentColor, false,
                PortalNetwork.IsMain(_portal) ? Lang.T("current_main") : Lang.T("current_portal"), CurrentColor);

            if (haveSelection)
            {
                DrawPortalPin(local, uv, _portals[_selected].Position, _selected == hover ? 1.35f : 1.25f,
                    ValheimStyle.Selected, true, _labels[_selected], ValheimStyle.Selected);
            }

            if (Player.m_localPlayer != null)
                DrawPlayerArrow(local, uv, Player.m_localPlayer.transform);

            DrawCompass(compassRect);
            DrawMapButtons(local, aspect, zoomInRect, zoomOutRect, centerRect);
            DrawLegend(local);
            DrawCursorCoordinates(local, uv);

            if (hover >= 0) DrawTooltip(local, hover);

            GUI.EndGroup();
            // The frame and corners are drawn after the group ends, in window coordinates, so they
            // are not clipped to the inner area.
            GUI.Box(rect, GUIContent.none, ValheimStyle.MapFrame);
            ValheimStyle.DrawCorners(rect, 14f, -3f);
        }

        private void DrawMapImage(Rect local, Rect uv)
        {
            var old = GUI.color;
            // A dark fill shows wherever the map texture does not cover the view.
            GUI.color = new Color(0.10f, 0.08f, 0.06f);
            GUI.DrawTexture(local, Texture2D.whiteTexture);
            GUI.color = old;

            if (MinimapData.MapTexture != null)
            {
                GUI.color = MapTint;
                GUI.DrawTextureWithTexCoords(local, MinimapData.MapTexture, uv);
                GUI.color = old;

                if (MinimapData.FogTexture != null)
                    GUI.DrawTextureWithTexCoords(local, MinimapData.FogTexture, uv);

                var paper = ValheimStyle.Paper;
                // Texture coordinates above 1 repeat the paper texture at one texel per pixel
                // instead of stretching it over the map.
                GUI.DrawTextureWithTexCoords(local, paper, new Rect(0f, 0f, local.width / paper.width, local.height / paper.height));
            }
            else
            {
                // Without a map texture only the message is drawn, with no paper layer.
                GUI.Label(new Rect(20f, 20f, local.width - 40f, 30f), Lang.T("no_map"), ValheimStyle.LabelDim);
            }

            GUI.DrawTexture(local, ValheimStyle.Vignette, ScaleMode.StretchToFill);
        }

        private void DrawPortalPin(Rect local, Rect uv, Vector3 world, float scale,
            Color? accent, bool pulse, string label, Color labelColor)
        {
            Vector2 p = WorldToLocal(local, uv, world);
            float size = PortalIconSize * scale;
            float margin = size + 24f;
            // Pins farther outside the map than their size plus 24 pixels are skipped; nearer ones
            // are still drawn so their glow and label can show at the edge.
            if (p.x < -margin || p.y < -margin || p.x > local.width + margin || p.y > local.height + margin) return;

            var old = GUI.color;

            if (accent.HasValue)
            {
                Color c = accent.Value;
                // A pulsing pin's glow and ring grow and brighten with a sine wave that runs 0 to
                // 1 at four radians a second.
                float beat = pulse ? Mathf.Sin(Time.unscaledTime * 4f) * 0.5f + 0.5f : 0f;
                GUI.color = new Color(c.r, c.g, c.b, 0.45f + beat * 0.2f);
                GUI.DrawTexture(Centered(p, size * 2.4f + beat * 6f), ValheimStyle.Glow);
                GUI.color = new Color(c.r, c.g, c.b, 0.95f);
                GUI.DrawTexture(Centered(p, size + 10f + beat * 3f), ValheimStyle.Ring);
            }

            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(Centered(p + new Vector2(1.5f, 2.5f), size + 2f), ValheimStyle.Glow);
            GUI.color = Color.white;
            // If the portal sprite cannot be drawn, a black disc with a coloured disc inside
            // stands in, using the accent colour or a fixed violet.
            if (!ValheimStyle.DrawSprite(Centered(p, size), ValheimStyle.PortalIcon))
            {
                GUI.color = Color.black;
                GUI.DrawTexture(Centered(p, size * 0.7f), ValheimStyle.Disc);
                GUI.color = accent ?? new Color(0.72f, 0.50f, 1f);
                GUI.DrawTexture(Centered(p, size * 0.55f), ValheimStyle.Disc);
            }
            GUI.color = old;

            if (!string.IsNullOrEmpty(label))
            {
                // The label sits to the right of the icon with a fixed 260-pixel width.
                ValheimStyle.OutlineLabel(
                    new Rect(p.x + size / 2f + 7f, p.y - 11f, 260f, PortalIconSize),
                    label, ValheimStyle.MapLabel, labelColor);
            }
        }

        private static void DrawPlayerArrow(Rect local, Rect uv, Transform player)
        {
            Vector2 p = WorldToLocal(local, uv, player.position);
            Matrix4x4 saved = GUI.matrix;
            // Rotates the GUI matrix by the player's yaw around the arrow's centre, and restores
            // the saved matrix afterwards so later drawing is not rotated.
            GUIUtility.RotateAroundPivot(player.rotation.eulerAngles.y, p);
            if (!ValheimStyle.DrawSprite(Centered(p, 26f), MinimapData.PlayerMarker))
                GUI.DrawTexture(Centered(p, PortalIconSize), ValheimStyle.Arrow);
            GUI.matrix = saved;
        }

        private static void DrawDottedLine(Vector2 a, Vector2 b, Color color, float alpha, float phase)
        {
            Vector2 delta = b - a;
            float length = delta.magnitude;
            // No dots are drawn when the ends are closer than one icon size, since the 16-pixel
            // gaps at each end would leave nothing.
            if (length < PortalIconSize) return;
            Vector2 dir = delta / length;
            const float spacing = 11f;
            var old = GUI.color;
            // Dots start 16 pixels from each end so they do not cover the pins; Mathf.Repeat keeps
            // the phase offset within one 11-pixel spacing so the dots seem to creep along the
            // line.
            for (float t = 16f + Mathf.Repeat(phase, spacing); t < length - 16f; t += spacing)
            {
                Vector2 pos = a + dir * t;
                // Dark casing so the dots show over paper, fog and path colours alike.
                GUI.color = new Color(0f, 0f, 0f, 0.6f * alpha);
                GUI.DrawTexture(Centered(pos + new Vector2(1f, 1.5f), 6f), ValheimStyle.Disc);
                GUI.color = new Color(color.r, color.g, color.b, alpha);
                GUI.DrawTexture(Centered(pos, 5f), ValheimStyle.Disc);
            }
            GUI.color = old;
        }

        /// <summary>
        /// The compass always points up, since the map view is never rotated.
        /// </summary>
        private static void DrawCompass(Rect r)
        {
            var old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.50f);
            GUI.DrawTexture(new Rect(r.x - 6f, r.y - 4f, r.width + 12f, r.height + 12f), ValheimStyle.Glow);
            GUI.color = new Color(0.12f, 0.09f, 0.06f, 0.92f);
            GUI.DrawTexture(r, ValheimStyle.Disc);
            GUI.color = ValheimStyle.GoldDim;
            GUI.DrawTexture(r, ValheimStyle.Ring);
            GUI.color = ValheimStyle.Gold;
            GUI.DrawTexture(new Rect(r.center.x - 5f, r.y + 3f, 10f, 10f), ValheimStyle.Arrow);
            GUI.color = old;

            ValheimStyle.OutlineLabel(new Rect(r.x, r.y + 8f, r.width, r.height - 6f), "N",
                ValheimStyle.CompassLetter, ValheimStyle.Gold);
        }

        private void DrawMapButtons(Rect local, float aspect, Rect zoomIn, Rect zoomOut, Rect center)
        {
            if (GUI.Button(zoomIn, "+", ValheimStyle.MapButton))
                ZoomAt(local, aspect, local.center, ZoomStep);
            if (GUI.Button(zoomOut, "-", ValheimStyle.MapButton))
                ZoomAt(local, aspect, local.center, 2f / 3f);

            if (GUI.Button(center, GUIContent.none, ValheimStyle.MapButton))
            {
                // Recentres on the player without changing the zoom; ClampView may then shift the
                // centre near the map edge.
                if (Player.m_localPlayer != null)
                    _mapCenter = MinimapData.WorldToUV(Player.m_localPlayer.transform.position);
            }
            GUI.DrawTexture(new Rect(center.x + 8f, center.y + 7f, center.width - 16f, center.height - 16f),
                ValheimStyle.Arrow);
        }

        private void DrawLegend(Rect local)
        {
            // The plaque width is measured first: 20 pixels of padding, then 18 plus the text
            // width plus 14 per entry, plus 30 for the player icon entry.
            float w = 20f;
            string[] labels = { Lang.T("legend_selected"), Lang.T("legend_linked"), Lang.T("main_short"), Lang.T("current_portal") };
            Color[] colors = { ValheimStyle.Selected, ValheimStyle.Linked, MainColor, CurrentColor };
            Vector2[] sizes = new Vector2[labels.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                sizes[i] = ValheimStyle.LegendText.CalcSize(new GUIContent(labels[i]));
                w += 18f + sizes[i].x + 14f;
            }
            w += 30f; // "me" icon
            // The plaque sits 12 pixels in from the bottom-left corner of the map.
            var board = new Rect(12f, local.height - 28f - 12f, w, 28f);
            GUI.Box(board, GUIContent.none, ValheimStyle.Plaque);

            var old = GUI.color;
            float x = board.x + 10f;
            for (int i = 0; i < labels.Length; i++)
            {
                Color c = colors[i];
                GUI.color = new Color(c.r, c.g, c.b, 0.50f);
                GUI.DrawTexture(new Rect(x - 3f, board.y + 5f, 18f, 18f), ValheimStyle.Glow);
                GUI.color = c;
                GUI.DrawTexture(new Rect(x, board.y + 8f, 12f, 12f), ValheimStyle.Ring);
                GUI.color = old;
                GUI.Label(new Rect(x + 17f, board.y, sizes[i].x + 4f, 28f), labels[i], ValheimStyle.LegendText);
                x += 18f + sizes[i].x + 14f;
            }
            GUI.DrawTexture(new Rect(x, board.y + 6f, 16f, 16f), ValheimStyle.Arrow);
            GUI.Label(new Rect(x + 18f, board.y, 30f, 28f), Lang.T("legend_me"), ValheimStyle.LegendText);
        }

        private void DrawCursorCoordinates(Rect local, Rect uv)
        {
            Vector2 mouse = Event.current.mousePosition;
            // The coordinates are only shown while the mouse is over the map area.
            if (!local.Contains(mouse)) return;

            // The mouse position goes from map pixels to UV and then to world space; the world X
            // and Z are shown rounded to whole units.
            Vector3 world = MinimapData.UVToWorld(LocalToUV(local, uv, mouse));
            string text = $"X {world.x:0}   Z {world.z:0}";
            Vector2 size = ValheimStyle.LegendText.CalcSize(new GUIContent(text));
            // The plaque hugs the bottom-right corner, sized to the measured text.
            var board = new Rect(local.width - size.x - 34f, local.height - 40f, size.x + 22f, 28f);
            GUI.Box(board, GUIContent.none, ValheimStyle.Plaque);
            GUI.Label(new Rect(board.x + 11f, board.y, size.x + 4f, board.height), text, ValheimStyle.LegendText);
        }

        private void DrawTooltip(Rect local, int i)
        {
            PortalInfo p = _portals[i];
            string title = _labels[i];
            // The second line gives distance and portal type, for example 850m followed by the
            // wood portal name.
            string detail = FormatDistance(DistanceTo(p)) + "   ·   " + PrefabDisplayName(p.Prefab);

            Vector2 ts = ValheimStyle.TooltipTitle.CalcSize(new GUIContent(title));
            Vector2 ds = ValheimStyle.TooltipBody.CalcSize(new GUIContent(detail));
            float w = Mathf.Max(ts.x, ds.x) + 24f;
            float h = 50f;

            Vector2 m = Event.current.mousePosition;
            // The tooltip sits below and right of the cursor but is pulled back so it stays 8
            // pixels inside the right and bottom edges.
            float tx = Mathf.Min(m.x + 18f, local.width - w - 8f);
            float ty = Mathf.Min(m.y + 16f, local.height - h - 8f);
            var box = new Rect(tx, ty, w, h);
            GUI.Box(box, GUIContent.none, ValheimStyle.Plaque);
            ValheimStyle.DrawDivider(box.x + 8f, box.y + 26f, box.width - 16f);
            ValheimStyle.ShadowLabel(new Rect(box.x + 12f, box.y + 3f, w, 22f), title, ValheimStyle.TooltipTitle, ValheimStyle.Gold);
            ValheimStyle.ShadowLabel(new Rect(box.x + 12f, box.y + 27f, w, 20f), detail, ValheimStyle.TooltipBody, ValheimStyle.TextDim);
        }

        /// <summary>
        /// The three known prefab names map to translated names; any other name is shown as it is.
        /// </summary>
        private static string PrefabDisplayName(string prefab)
        {
            switch (prefab)
            {
                case "portal_wood": return Lang.T("portal_wood");
                case "portal_stone": return Lang.T("portal_stone");
                case "portal": return Lang.T("portal_ancient");
                default: return prefab;
            }
        }

        // ---------------------------------------------------------------- map

        private Rect ViewUV(float aspect)
        {
            // Builds the view from the live _mapCenter and _zoom that input edits, not from the
            // draw snapshot.
            return ViewUV(_mapCenter, _zoom, aspect);
        }

        /// <summary>
        /// The view is 1/zoom high and aspect times that wide, centred on the given point: centre
        /// (0.5, 0.5), zoom 4 and aspect 2 give the rectangle (0.25, 0.375, 0.5, 0.25).
        /// </summary>
        private static Rect ViewUV(Vector2 center, float zoom, float aspect)
        {
            float vh = 1f / zoom;
            float vw = vh * aspect;
            return new Rect(center.x - vw / 2f, center.y - vh / 2f, vw, vh);
        }

        /// <summary>
        /// Keeps the view inside the map: at zoom 4 and aspect 1.5 the view is 0.375 by 0.25, so
        /// the centre x is held to 0.1875 to 0.8125 and y to 0.125 to 0.875.
        /// </summary>
        private void ClampView(float aspect)
        {
            _zoom = Mathf.Clamp(_zoom, MinZoom, MaxZoom);
            float vh = 1f / _zoom;
            float vw = vh * aspect;
            // When the view is at least as wide or high as the map, that axis is centred at 0.5
            // instead of clamped.
            _mapCenter.x = vw >= 1f ? 0.5f : Mathf.Clamp(_mapCenter.x, vw / 2f, 1f - vw / 2f);
            _mapCenter.y = vh >= 1f ? 0.5f : Mathf.Clamp(_mapCenter.y, vh / 2f, 1f - vh / 2f);
        }

        /// <summary>
        /// GUI y grows downward and UV y upward, so y is flipped: in a 400 by 200 area showing
        /// (0.25, 0.375, 0.5, 0.25), the centre pixel (200, 100) maps to UV (0.5, 0.5).
        /// </summary>
        private static Vector2 LocalToUV(Rect local, Rect uv, Vector2 p)
        {
            return new Vector2(uv.x + p.x / local.width * uv.width,
                               uv.y + (local.height - p.y) / local.height * uv.height);
        }

        /// <summary>
        /// Exact inverse of LocalToUV, including the y flip.
        /// </summary>
        private static Vector2 UVToLocal(Rect local, Rect uv, Vector2 p)
        {
            return new Vector2((p.x - uv.x) / uv.width * local.width,
                               local.height - (p.y - uv.y) / uv.height * local.height);
        }

        private static Vector2 WorldToLocal(Rect local, Rect uv, Vector3 world)
        {
            return UVToLocal(local, uv, MinimapData.WorldToUV(world));
        }

        /// <summary>
        /// Keeps the map point under the anchor fixed while zooming: its UV is read before the
        /// zoom, then the centre is moved so that point lands at the same pixel fraction of the
        /// new, smaller or larger view.
        /// </summary>
        private void ZoomAt(Rect local, float aspect, Vector2 anchorLocal, float factor)
        {
            Vector2 anchorUV = LocalToUV(local, ViewUV(aspect), anchorLocal);
            _zoom = Mathf.Clamp(_zoom * factor, MinZoom, MaxZoom);
            Rect uv = ViewUV(aspect);
            // With the anchor at the area's centre both fractions are 0.5 and the new centre is
            // just the anchor's UV.
            _mapCenter = new Vector2(
                anchorUV.x - (anchorLocal.x / local.width - 0.5f) * uv.width,
                anchorUV.y - (((local.height - anchorLocal.y) / local.height) - 0.5f) * uv.height);
        }

        /// <summary>
        /// Expects a point in map-local coordinates, the same space the control rectangles were
        /// stored in.
        /// </summary>
        private bool OverMapControl(Vector2 p)
        {
            foreach (Rect r in _mapControls)
                if (r.Contains(p)) return true;
            return false;
        }

        private void HandleMapInput(Rect local, float aspect)
        {
            Event e = Event.current;
            bool onMap = local.Contains(e.mousePosition) && !OverMapControl(e.mousePosition);

            switch (e.type)
            {
                // Scrolling down (positive delta) zooms out by 0.8, scrolling up zooms in by 1.25,
                // around the cursor.
                case EventType.ScrollWheel when onMap:
                    ZoomAt(local, aspect, e.mousePosition, e.delta.y > 0f ? 0.8f : 1.25f);
                    e.Use();
                    break;

                // A left click on a pin selects it without moving the map; a click anywhere else
                // starts a drag.
                case EventType.MouseDown when onMap && e.button == 0:
                    int hit = HitTest(local, ViewUV(aspect), e.mousePosition);
                    if (hit >= 0) _selected = hit;
                    else _dragging = true;
                    e.Use();
                    break;

                case EventType.MouseDrag when _dragging:
                    Rect uv = ViewUV(aspect);
                    // The centre moves against the mouse so the map follows the cursor; y is added
                    // because UV y points up while GUI y points down.
                    _mapCenter.x -= e.delta.x / local.width * uv.width;
                    _mapCenter.y += e.delta.y / local.height * uv.height;
                    e.Use();
                    break;

                // The drag only ends on a mouse-up that reaches this handler.
                case EventType.MouseUp when _dragging:
                    _dragging = false;
                    e.Use();
                    break;
            }
        }

        private int CurrentHover(Rect local, Rect uv)
        {
            Vector2 mouse = Event.current.mousePosition;
            // No hover while dragging, outside the map, or over a map button, so no tooltip or
            // enlarged pin shows then.
            if (_dragging || !local.Contains(mouse) || OverMapControl(mouse)) return -1;
            return HitTest(local, uv, mouse);
        }

        /// <summary>
        /// Finds the filtered portal whose pin is nearest the mouse within 14 pixels, comparing
        /// squared distances; on equal distances the later portal in the list wins; returns -1 when
        /// none is close enough.
        /// </summary>
        private int HitTest(Rect local, Rect uv, Vector2 mouse)
        {
            int best = -1;
            float bestDist = MarkerHitRadius * MarkerHitRadius;
            foreach (int i in _visible)
            {
                Vector2 p = WorldToLocal(local, uv, _portals[i].Position);
                float d = (p - mouse).sqrMagnitude;
                if (d <= bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Square of the given side length centred on the point.
        /// </summary>
        private static Rect Centered(Vector2 p, float size)
        {
            return new Rect(p.x - size / 2f, p.y - size / 2f, size, size);
        }

        /// <summary>Is this portal the one we are currently linked to?</summary>
        private static bool IsLinkTarget(PortalInfo portal, PortalLink link)
        {
            // Matches on the link tag and a position within 1 unit, since the squared distance
            // must be below 1, so same-tag portals elsewhere are not treated as linked.
            return PortalNetwork.LinkTag(portal.Tag) == PortalNetwork.LinkTag(link.Tag)
                && (portal.Position - link.Position).sqrMagnitude < 1f;
        }
    }
}
