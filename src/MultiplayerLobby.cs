/*
 * Builds and drives a full-screen co-op lobby modal in UI Toolkit over the main menu, reading all
 * live data from CoopSession, StructureCatalog and the Steam friends API. Open builds the element
 * tree once: a header, a tab strip, a two-column body and a footer. It then subscribes Refresh to
 * session, roster and contract events and schedules a 2-second friends poll and a per-update input
 * poll; Close undoes all of this and drops every reference. Three stops (session, contract, start)
 * share the left column while the right column switches between the friends pane and the contract
 * detail. Refresh repaints from session state but rebuilds the friend and contract lists only when
 * their signatures change, so pad focus survives. All state is static, so only one lobby exists at
 * a time, and every size goes through P or PF, scaled from the host height captured at Open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalveVan.UI;
using Steamworks;
using UnityEngine;
using UnityEngine.UIElements;

namespace RalveVan.Coop
{
    /// <summary>
    /// Most update methods start by checking that the element they write to still exists. Because
    /// Close nulls those references, a late event or poll after Close does nothing.
    /// </summary>
    public static class MultiplayerLobby
    {
        /// <summary>
        /// Panel size in reference pixels for a 1080-high screen. P scales it, so with a host
        /// height of 1440 the panel becomes about 2293 by 1333.
        /// </summary>
        const float PanelW = 1720f, PanelH = 1000f;
        /// <summary>
        /// The order of these names is the stop order. Indices 0 to 2 address StopNames, _tabs and
        /// _chipLabels alike, and ShowStop wraps over the first two of them for a client or all
        /// three for the host.
        /// </summary>
        static readonly string[] StopNames = { "SESSION", "CONTRACT", "START" };
        const int StopSession = 0, StopContract = 1, StopStart = 2;

        static VisualElement _modal, _panel, _hints;
        static Label _status;
        static VisualElement _tabStrip, _crewHost, _friendsHost, _contractsHost;
        static VisualElement _detailHost, _detailFriends, _detailContract;
        static ScrollView _detailScroll;
        static VisualElement _startBtn;
        static Label _startLabel, _launchMap, _launchInfo;
        static VisualElement _leaveBtn;
        static Label _leaveLabel;
        static VisualElement _inviteOthersRow;
        static VisualElement _mapThumbHost;
        static Label _mapName, _mapDesc, _mapStatus;
        static VisualElement _layersRow, _layersDots;
        /// <summary>
        /// Contract cards are keyed by contract id and friend rows by Steam id. Both are cleared on
        /// every rebuild of their list and on Open and Close, and they are what lets focus be found
        /// again after a rebuild.
        /// </summary>
        static readonly Dictionary<string, ContractCard> _contractRows = new Dictionary<string, ContractCard>();
        static readonly Dictionary<ulong, VisualElement> _friendRows = new Dictionary<ulong, VisualElement>();
        /// <summary>
        /// Avatar textures are never cleared, so they outlive Close. The thumbnail cache in _thumbs
        /// is cleared on Open and Close.
        /// </summary>
        static readonly Dictionary<ulong, Texture2D> _avatars = new Dictionary<ulong, Texture2D>();
        static readonly Dictionary<string, VisualElement> _thumbs = new Dictionary<string, VisualElement>();
        static List<(CSteamID Id, string Name, string State, int Rank)> _friendsCache
            = new List<(CSteamID, string, string, int)>();
        /// <summary>
        /// Fixed three-slot arrays. _chipLabels and _tabs are indexed by the stop constants;
        /// _statChips and _statLabels are indexed by stat position: 0 cells, 1 starting money, 2
        /// glyphs.
        /// </summary>
        static readonly Label[] _chipLabels = new Label[3];
        static readonly VisualElement[] _tabs = new VisualElement[3];
        static readonly VisualElement[] _statChips = new VisualElement[3];
        static readonly Label[] _statLabels = new Label[3];
        /// <summary>
        /// _pump runs RefreshFriendsOnly every 2000 ms and _tick runs PollInput on every scheduler
        /// update. Both are scheduled on _modal and both are paused and dropped in Close.
        /// </summary>
        static IVisualElementScheduledItem _pump, _tick;
        /// <summary>
        /// Guards the three CoopSession subscriptions so a repeated Open never adds the handlers
        /// twice. Close removes them and clears the flag.
        /// </summary>
        static bool _subscribed;
        /// <summary>
        /// Index of the current stop. Close leaves it untouched, so a reopened lobby returns to the
        /// stop shown last, re-wrapped by ShowStop for the current role.
        /// </summary>
        static int _stop;
        /// <summary>
        /// Signatures of the last rebuilt friend and contract lists; a null signature forces the
        /// next rebuild. _detailContractId is the contract the detail pane was last asked to show,
        /// and null there means the host's selection.
        /// </summary>
        static string _friendsSignature, _contractsSignature, _detailContractId;
        /// <summary>
        /// Unscaled time until which a ShowStatus message keeps the footer. The regular status text
        /// only replaces it once this time has passed.
        /// </summary>
        static float _statusUntil;
        /// <summary>
        /// _padDefault is the element carrying the pad-default class, the current stop's entry.
        /// _padFocus is the last element that PadNav entered through Pad.
        /// </summary>
        static VisualElement _padDefault, _padFocus;
        /// <summary>
        /// Reference-to-screen factor, set once per Open. Elements built during that Open keep
        /// their sizes even if the screen height changes later.
        /// </summary>
        static float _scale = 1f;

        /// <summary>
        /// True only while the modal exists and is attached to a panel. A modal that other code
        /// removed from the tree reads as closed.
        /// </summary>
        public static bool IsOpen => _modal != null && _modal.panel != null;

        // Once a coop session exists — either side — the lobby opens over the
        // last menu root.
        public static void TryAutoOpen()
        {
            if (IsOpen) return;
            if (CoopSession.Mode == SessionMode.Off) return;
            // Needs a menu root that is still attached to a panel; without one nothing opens and a
            // later call can try again.
            var menu = MainMenuBuildUiPatch.LastMenuRoot;
            if (menu == null || menu.panel == null) return;
            Open(menu);
        }

        public static void Open(VisualElement host)
        {
            if (host == null) return;
            // A second Open while the lobby is visible only repaints it.
            if (IsOpen) { Refresh(); return; }
            // The modal is identified by name, so anything still mounted from
            // the previous menu instance is reused rather than stacked.
            _modal = host.Q<VisualElement>("coop-lobby");
            if (_modal != null) { Refresh(); return; }

            // Uses the height of the whole panel tree when the host is attached, and otherwise the
            // host's own layout height, which is NaN before the first layout pass.
            var height = host.panel != null ? host.panel.visualTree.layout.height : host.layout.height;
            // For example, a height of 1440 gives _scale 1.333 and 720 gives 0.667. A NaN height
            // or one under 10 falls back to 1, so an unlaid host builds at reference size.
            _scale = float.IsNaN(height) || height < 10f ? 1f : height / 1080f;

            _modal = new VisualElement { name = "coop-lobby" };
            _modal.style.position = Position.Absolute;
            _modal.style.left = 0; _modal.style.top = 0;
            _modal.style.right = 0; _modal.style.bottom = 0;
            _modal.style.alignItems = Align.Center;
            _modal.style.justifyContent = Justify.Center;
            _modal.style.backgroundColor = (Color)new Color32(3, 3, 6, 180);
            ConsoleBlur.Behind(_modal);
            _modal.AddToClassList("pad-modal");

            // Lists from an earlier Open are dropped so EnsureContracts and RebuildFriends build
            // into the new hosts. The friends signature needs no reset here, because its early-out
            // also requires children in the freshly created, empty host.
            _contractsSignature = null;
            _contractRows.Clear(); _friendRows.Clear(); _thumbs.Clear();
            _friendsCache = new List<(CSteamID, string, string, int)>();
            _detailContractId = null;

            _panel = new VisualElement();
            _panel.style.width = P(PanelW);
            _panel.style.height = P(PanelH);
            _panel.style.flexDirection = FlexDirection.Column;
            _panel.style.flexShrink = 0;
            PaintPanel(_panel);
            _modal.Add(_panel);
            host.Add(_modal);
            PadNav.SetModalBack(_modal, Close);

            // Order matters: each Build method appends to _panel, so the header, tab strip, body
            // and footer stack from top to bottom. BuildBody creates the tabs and detail panes
            // that ShowStop toggles, so it must run before ShowStop.
            BuildHeader();
            BuildTabs();
            BuildBody();
            BuildFooter();

            if (!_subscribed)
            {
                // Session and roster changes repaint everything. The contract handler ignores the
                // id it is given and also calls Refresh.
                CoopSession.SessionChanged += Refresh;
                CoopSession.RosterChanged += Refresh;
                CoopSession.ContractChanged += OnContractChanged;
                _subscribed = true;
            }

            // Opening the lobby without a session starts hosting one.
            if (CoopSession.Mode == SessionMode.Off && SteamReady()) CoopSession.HostSteam();

            // Applies the current stop before the first Refresh so only one tab and one detail
            // pane are displayed. Focus is not requested here because the contract and friend rows
            // do not exist yet.
            ShowStop(_stop, false);

            // The friends list is polled: a friend coming online raises no
            // event here.
            _pump = _modal.schedule.Execute(RefreshFriendsOnly).Every(2000);
            // Every(0) repeats on each scheduler update, so PollInput reads pad and keyboard state
            // once per panel update.
            _tick = _modal.schedule.Execute(PollInput).Every(0);
            // Refresh builds the crew, friends and contract rows. Only after that can StopEntry
            // find a row, so the focus request for pad users comes last.
            Refresh();
            if (PadNav.Active || In.PadLatched) FocusLater(StopEntry());
        }

        // Poll target: status line, invite row and friends list only.
        static void RefreshFriendsOnly()
        {
            // Nothing to update if the lobby is not built.
            if (_modal == null || _panel == null) return;
            var steam = SteamReady();
            // An active ShowStatus message wins over the regular status text until _statusUntil
            // passes.
            if (_status != null && Time.unscaledTime >= _statusUntil)
            {
                StatusText(steam, out var s, out var c);
                _status.text = s;
                _status.style.color = c;
            }
            // The invite row is live only when Steam is up and a session is running.
            if (_inviteOthersRow != null) SetRowEnabled(_inviteOthersRow, steam && CoopSession.Mode != SessionMode.Off);
            RebuildFriends(steam);
        }

        public static void Close()
        {
            // Each pause is wrapped on its own, so a failure there cannot stop the rest of Close
            // from running.
            try { _pump?.Pause(); } catch { }
            try { _tick?.Pause(); } catch { }
            _pump = null; _tick = null;
            if (_subscribed)
            {
                CoopSession.SessionChanged -= Refresh;
                CoopSession.RosterChanged -= Refresh;
                CoopSession.ContractChanged -= OnContractChanged;
                _subscribed = false;
            }
            // Removing the modal detaches every child built in Open. The references below are
            // nulled so the guards in Refresh and the other update methods see no lobby.
            if (_modal != null) { _modal.RemoveFromHierarchy(); _modal = null; }
            _panel = null; _tabStrip = null;
            _contractsHost = _friendsHost = _crewHost = _detailContract = _detailFriends = _detailHost = null;
            _detailScroll = null;
            _inviteOthersRow = _leaveBtn = _startBtn = _launchInfo = _launchMap = null;
            _leaveLabel = _startLabel = null;
            _mapThumbHost = null; _mapStatus = _mapDesc = _mapName = null;
            _layersDots = _layersRow = null;
            for (var i = 0; i < _chipLabels.Length; i++) _chipLabels[i] = null;
            // _tabs, _statChips and _statLabels all have length 3, so one loop clears all of them.
            for (var i = 0; i < _tabs.Length; i++) { _tabs[i] = null; _statChips[i] = null; _statLabels[i] = null; }
            _hints = null; _status = null;
            _friendsSignature = null;
            _contractsSignature = null;
            _contractRows.Clear(); _friendRows.Clear(); _thumbs.Clear();
            _friendsCache = new List<(CSteamID, string, string, int)>();
            _detailContractId = null;
            // Clears any pending ShowStatus hold so the next lobby shows its regular status at
            // once.
            _statusUntil = 0f;
        }

        /// <summary>
        /// The detail pane reads CoopSession.SelectedContractId itself, so the changed id is not
        /// needed.
        /// </summary>
        static void OnContractChanged(string id) { Refresh(); }

        // ---------- header ----------

        static void BuildHeader()
        {
            var header = new VisualElement();
            header.style.flexDirection = FlexDirection.Row;
            header.style.alignItems = Align.Center;
            header.style.marginBottom = P(8f);
            header.style.flexShrink = 0;
            header.Add(MetaUi.Text("MULTIPLAYER", MetaUi.Face.UI, 44f, MetaUi.OrangeTxt, 1f));
            var gap = new VisualElement { style = { flexGrow = 1 } };
            header.Add(gap);
            // The flexible gap before this label pushes the build label to the right edge of the
            // header.
            var meta = MetaUi.Text(CoopPlugin.BuildLabel,
                MetaUi.Face.UI, 16f, MenuStyles.Dim, 1.5f);
            meta.style.unityTextAlign = TextAnchor.MiddleRight;
            header.Add(meta);
            _panel.Add(header);

            var rule = new VisualElement();
            rule.style.height = P(2f);
            // Fade replaces the alpha instead of multiplying it, so the rule is the orange hue at
            // 35% opacity.
            rule.style.backgroundColor = Fade(MetaUi.Orange, 0.35f);
            rule.style.marginTop = P(2f);
            rule.style.marginBottom = P(12f);
            rule.style.flexShrink = 0;
            _panel.Add(rule);
        }

        // ---------- tabs ----------

        static void BuildTabs()
        {
            _tabStrip = new VisualElement();
            _tabStrip.style.flexDirection = FlexDirection.Row;
            _tabStrip.style.alignItems = Align.Center;
            _tabStrip.style.minHeight = P(44f);
            _tabStrip.style.flexShrink = 0;
            _tabStrip.style.marginBottom = P(12f);
            _panel.Add(_tabStrip);

            // The bumper hint sits at the left of the strip, followed by the chips, which are
            // added in stop order so their order on screen matches StopNames.
            _tabStrip.Add(HintPair("lb", "rb", "SECTION"));
            var sep = new VisualElement();
            sep.style.width = P(18f);
            _tabStrip.Add(sep);

            // Each chip label is stored at its stop index. PaintChip and PaintChips later reach
            // the chip's box through the label's parent.
            _chipLabels[StopSession] = TabChip(StopSession, StopNames[StopSession]);
            _chipLabels[StopContract] = TabChip(StopContract, StopNames[StopContract]);
            _chipLabels[StopStart] = TabChip(StopStart, StopNames[StopStart]);

            var flex = new VisualElement { style = { flexGrow = 1 } };
            _tabStrip.Add(flex);
            var close = MetaUi.Text("A · SELECT   B · CLOSE", MetaUi.Face.Mono, 13f, MenuStyles.Dim2, 1.2f);
            close.style.unityTextAlign = TextAnchor.MiddleRight;
            PadNav.PadOnly(close);
            _tabStrip.Add(close);
        }

        /// <summary>
        /// Returns the label, not the box. The label must stay a direct child of its box, because
        /// PaintChip colours the box through label.parent and hides the start chip the same way.
        /// </summary>
        static Label TabChip(int index, string name)
        {
            // The box carries the slab and the click; the label only holds
            // the text.
            var box = new VisualElement();
            box.style.flexDirection = FlexDirection.Row;
            box.style.alignItems = Align.Center;
            box.style.justifyContent = Justify.Center;
            box.style.minHeight = P(40f);
            box.style.minWidth = P(170f);
            box.style.marginRight = P(10f);
            box.style.paddingLeft = P(18f);
            box.style.paddingRight = P(18f);
            box.style.paddingTop = P(4f);
            box.style.paddingBottom = P(4f);
            box.style.backgroundColor = MetaUi.Hex(0x12121A);
            // The start chip is framed green and the others orange, the same tints PaintChip uses
            // when a chip is lit.
            MetaUi.Slab(box, index == StopStart ? MetaUi.Green : MetaUi.Orange, true, PF(8f), PF(1.5f));

            var label = MetaUi.Text(name, MetaUi.Face.UI, 18f, MenuStyles.Dim, 1.5f);
            label.style.unityTextAlign = TextAnchor.MiddleCenter;
            box.Add(label);
            // Clicking a chip jumps to its stop and focuses the stop's entry. For a client the
            // start chip is hidden, and index 2 would wrap to stop 0 anyway.
            box.AddManipulator(new Clickable(() => ShowStop(index, focus: true)));
            _tabStrip.Add(box);
            return label;
        }

        // ---------- two-column body ----------

        static void BuildBody()
        {
            var body = new VisualElement();
            body.style.flexDirection = FlexDirection.Row;
            body.style.flexGrow = 1;
            body.style.minHeight = 0;
            _panel.Add(body);

            var tabular = new VisualElement();
            // The left column is a fixed 60% of the body; the detail column takes the rest through
            // flexGrow.
            tabular.style.width = Length.Percent(60f);
            tabular.style.flexShrink = 0;
            tabular.style.minHeight = 0;
            tabular.style.marginRight = P(22f);
            body.Add(tabular);

            // All three tabs go into the same column. ShowStop hides all but the current one, so
            // they take turns in the same space instead of standing side by side.
            _tabs[StopSession] = BuildCrewTab();
            _tabs[StopContract] = BuildContractTab();
            _tabs[StopStart] = BuildLaunchTab();
            for (var i = 0; i < _tabs.Length; i++) tabular.Add(_tabs[i]);

            _detailHost = new VisualElement();
            _detailHost.style.flexGrow = 1;
            _detailHost.style.minWidth = 0;
            _detailHost.style.minHeight = 0;
            _detailHost.style.paddingLeft = P(26f);
            _detailHost.style.borderLeftWidth = PF(1f);
            _detailHost.style.borderLeftColor = Fade(MetaUi.Orange, 0.22f);
            body.Add(_detailHost);

            // Both detail panes live in _detailHost, and ShowStop displays exactly one of them.
            _detailFriends = BuildFriendsPane();
            _detailContract = DetailPane();
            BuildContractDetail(_detailContract);
            _detailHost.Add(_detailFriends);
            _detailHost.Add(_detailContract);
        }

        static VisualElement DetailPane()
        {
            var w = new VisualElement();
            w.style.flexDirection = FlexDirection.Column;
            w.style.flexGrow = 1;
            w.style.minHeight = 0;
            return w;
        }

        // Who is in this session.
        static VisualElement BuildCrewTab()
        {
            var section = Section();
            section.Add(MetaUi.Text("CREW", MetaUi.Face.Display, 20f, MetaUi.OrangeTxt, 1.5f));
            var sub = MetaUi.Text("WHO IS IN THIS SESSION", MetaUi.Face.Mono, 12f, MenuStyles.Dim2, 1f);
            sub.style.marginBottom = P(14f);
            section.Add(sub);

            _crewHost = new VisualElement();
            section.Add(_crewHost);
            section.Add(new VisualElement { style = { flexGrow = 1 } });

            // Leave is bound twice, as a mouse click through MakeRow and as the pad submit.
            // Refresh relabels the row END SESSION for the host.
            _leaveBtn = MakeRow("LEAVE SESSION", Leave, MenuStyles.Crimson);
            // The row's first Label is the text label MakeRow created from the given text.
            _leaveLabel = _leaveBtn.Q<Label>();
            Pad(_leaveBtn, Leave, null);
            section.Add(_leaveBtn);
            return section;
        }

        // Online friends and the invite. Its own pane, because the crew list
        // and the friends list answer different questions.
        static VisualElement BuildFriendsPane()
        {
            var section = DetailPane();
            section.Add(MetaUi.Text("FRIENDS", MetaUi.Face.Display, 20f, MetaUi.OrangeTxt, 1.5f));
            var note = MetaUi.Text("ONLINE NOW · INVITE STRAIGHT INTO THIS SESSION",
                MetaUi.Face.Mono, 12f, MenuStyles.Dim2, 1f, wrap: true);
            note.style.marginBottom = P(12f);
            section.Add(note);

            // The invite row sits inside this scroll view together with the friend rows, so it
            // scrolls with the list.
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.style.flexGrow = 1;
            scroll.style.minHeight = 0;
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            MetaUi.AccentScroll(scroll, Fade(MetaUi.Orange, 0.20f), MetaUi.Orange, MetaUi.OrangeTxt);
            scroll.contentContainer.style.paddingRight = P(10f);
            scroll.contentContainer.style.paddingBottom = P(6f);
            section.Add(scroll);

            // Refresh and RefreshFriendsOnly disable and fade this row while Steam or the session
            // is missing.
            _inviteOthersRow = MakeRow("INVITE OTHERS…", InviteOthers, MetaUi.OrangeTxt);
            Pad(_inviteOthersRow, InviteOthers);
            scroll.Add(_inviteOthersRow);

            _friendsHost = new VisualElement();
            scroll.Add(_friendsHost);
            return section;
        }

        // ---------- launch tab ----------

        static VisualElement BuildLaunchTab()
        {
            var section = Section();
            section.Add(MetaUi.Text("LAUNCH", MetaUi.Face.Display, 20f, MetaUi.OrangeTxt, 1.5f));
            var sub = MetaUi.Text("SEND THE CREW IN", MetaUi.Face.Mono, 12f, MenuStyles.Dim2, 1f);
            sub.style.marginBottom = P(18f);
            section.Add(sub);

            // What is about to happen.
            _launchMap = MetaUi.Text("", MetaUi.Face.Display, 34f, MenuStyles.Light, 0.5f);
            _launchMap.style.whiteSpace = WhiteSpace.Normal;
            section.Add(_launchMap);
            _launchInfo = MetaUi.Text("", MetaUi.Face.Mono, 15f, MenuStyles.Dim, 0.3f, wrap: true);
            _launchInfo.style.whiteSpace = WhiteSpace.Normal;
            _launchInfo.style.marginTop = P(8f);
            section.Add(_launchInfo);

            section.Add(new VisualElement { style = { flexGrow = 1 } });

            // Only the opacity marks the start button as unavailable, so it stays clickable.
            // StartSession repeats the mismatch and selection checks, and
            // GameFlow.TryStartHostGame reports any other refusal.
            _startBtn = MakeRow("START SESSION", StartSession, MetaUi.Green);
            _startLabel = _startBtn.Q<Label>();
            // This font size is set directly and not through P, so it does not follow _scale.
            _startLabel.style.fontSize = 24f;
            _startBtn.style.minHeight = P(88f);
            _startBtn.style.marginTop = P(12f);
            Pad(_startBtn, StartSession);
            section.Add(_startBtn);
            return section;
        }

        // ---------- contract tab ----------

        static VisualElement BuildContractTab()
        {
            var section = Section();
            section.Add(MetaUi.Text("CONTRACT", MetaUi.Face.Display, 20f, MetaUi.OrangeTxt, 1.5f));
            var sub = MetaUi.Text("PICK THE MAP THIS SESSION WILL RUN · A SELECTS",
                MetaUi.Face.Mono, 12f, MenuStyles.Dim2, 1f);
            sub.style.marginBottom = P(12f);
            section.Add(sub);

            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.style.flexGrow = 1;
            scroll.style.minHeight = 0;
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            MetaUi.AccentScroll(scroll, Fade(MetaUi.Orange, 0.20f), MetaUi.Orange, MetaUi.OrangeTxt);
            scroll.contentContainer.style.paddingRight = P(14f);
            scroll.contentContainer.style.paddingBottom = P(6f);
            section.Add(scroll);

            // A row direction with wrapping, combined with the 48% card width in
            // BuildContractCard, lays the cards out two per line.
            _contractsHost = new VisualElement();
            _contractsHost.style.flexDirection = FlexDirection.Row;
            _contractsHost.style.flexWrap = Wrap.Wrap;
            _contractsHost.style.alignItems = Align.Stretch;
            scroll.Add(_contractsHost);
            return section;
        }

        // ---------- chrome ----------

        static void PaintPanel(VisualElement panel)
        {
            // Padding scales through P like every other size. The notch and stroke go through PF
            // because SlabFrame takes plain floats.
            panel.style.paddingLeft = P(30f); panel.style.paddingRight = P(30f);
            panel.style.paddingTop = P(22f); panel.style.paddingBottom = P(22f);
            new SlabFrame
            {
                Notch = PF(30f), Stroke = PF(3f),
                StrokeColor = MetaUi.Orange, FillColor = MetaUi.Hex(0x0A0A0E), TintColor = Color.clear,
            }.Behind(panel);
        }

        /// <summary>
        /// Builds a clickable row whose colour family tints both the frame and the label. With
        /// empty text no label is added, so the caller fills the row itself, as the friend rows do.
        /// </summary>
        static VisualElement MakeRow(string text, Action action, Color family)
        {
            var row = new VisualElement();
            row.style.minHeight = P(62f);
            row.style.flexShrink = 0;
            // A row with centred items keeps the label vertically centred in
            // the row's height.
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.paddingLeft = P(16f); row.style.paddingRight = P(16f);
            row.style.paddingTop = P(8f); row.style.paddingBottom = P(8f);
            row.style.marginBottom = P(8f);
            row.style.backgroundColor = MetaUi.Hex(0x14141C);
            MetaUi.Slab(row, family, false, PF(9f), PF(1.5f));
            if (!string.IsNullOrEmpty(text))
            {
                var label = MetaUi.Text(text, MetaUi.Face.UI, 18f, family, 1f);
                label.style.flexGrow = 1;
                label.style.minWidth = 0;
                Elide(label);
                row.Add(label);
            }
            // The Clickable covers pointer input only; pad submit is wired separately through Pad.
            row.AddManipulator(new Clickable(action));
            return row;
        }

        /// <summary>
        /// Common frame for the three stop tabs. flexGrow with minHeight 0 lets a section fill the
        /// column, and lets the scroll views inside it shrink instead of pushing the panel taller.
        /// </summary>
        static VisualElement Section()
        {
            var section = new VisualElement();
            section.style.flexDirection = FlexDirection.Column;
            section.style.flexGrow = 1;
            section.style.minHeight = 0;
            section.style.paddingLeft = P(20f); section.style.paddingRight = P(18f);
            section.style.paddingTop = P(16f); section.style.paddingBottom = P(16f);
            MetaUi.Slab(section, MetaUi.Orange, true, PF(16f), PF(1.5f));
            return section;
        }

        static void BuildFooter()
        {
            var footer = new VisualElement();
            footer.style.flexDirection = FlexDirection.Row;
            footer.style.alignItems = Align.Center;
            footer.style.marginTop = P(14f);
            footer.style.flexShrink = 0;
            _panel.Add(footer);

            // The status text takes the remaining width and wraps, while the hints keep their
            // natural width beside it.
            _status = MetaUi.Text("", MetaUi.Face.Mono, 15f, MenuStyles.Dim, 1f);
            _status.style.flexGrow = 1;
            _status.style.whiteSpace = WhiteSpace.Normal;
            _status.style.minWidth = 0;

            // The hint strip ignores picking, so it never takes clicks.
            _hints = new VisualElement { pickingMode = PickingMode.Ignore };
            _hints.style.flexDirection = FlexDirection.Row;
            _hints.style.alignItems = Align.Center;
            _hints.style.flexShrink = 0;
            _hints.Add(Hint("dpad_all", "NAVIGATE"));
            _hints.Add(Hint("button_a", "SELECT"));
            _hints.Add(HintPair("lb", "rb", "SECTION"));
            _hints.Add(Hint("button_b", "CLOSE"));
            PadNav.PadOnly(_hints);

            footer.Add(_status);
            footer.Add(_hints);
        }

        static void BuildContractDetail(VisualElement pane)
        {
            // Both scrollers are hidden. The pane moves through the right stick in PollInput and
            // jumps back to the top when a different contract is shown.
            _detailScroll = new ScrollView(ScrollViewMode.Vertical);
            _detailScroll.style.flexGrow = 1;
            _detailScroll.style.minHeight = 0;
            _detailScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            _detailScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            MetaUi.AccentScroll(_detailScroll, Fade(MetaUi.Orange, 0.20f), MetaUi.Orange, MetaUi.OrangeTxt);
            _detailScroll.contentContainer.style.paddingRight = P(10f);
            _detailScroll.contentContainer.style.paddingBottom = P(10f);
            pane.Add(_detailScroll);

            var content = _detailScroll.contentContainer;
            content.style.flexDirection = FlexDirection.Column;

            // The minimum height reserves the thumbnail's space even when no thumbnail is added,
            // so the text below stays in place.
            _mapThumbHost = new VisualElement();
            _mapThumbHost.style.flexDirection = FlexDirection.Row;
            _mapThumbHost.style.alignItems = Align.Center;
            _mapThumbHost.style.justifyContent = Justify.Center;
            _mapThumbHost.style.minHeight = P(240f);
            _mapThumbHost.style.marginBottom = P(16f);
            MetaUi.Slab(_mapThumbHost, MetaUi.Orange, true, PF(12f), PF(1.2f));
            content.Add(_mapThumbHost);

            _mapName = MetaUi.Text("", MetaUi.Face.Display, 30f, MetaUi.OrangeTxt);
            content.Add(_mapName);
            _mapDesc = MetaUi.Text("", MetaUi.Face.Mono, 17f, MenuStyles.Light, 0.3f, true);
            _mapDesc.style.whiteSpace = WhiteSpace.Normal;
            _mapDesc.style.marginTop = P(10f);
            _mapDesc.style.marginBottom = P(16f);
            content.Add(_mapDesc);

            var stats = new VisualElement();
            stats.style.flexDirection = FlexDirection.Row;
            stats.style.flexWrap = Wrap.Wrap;
            stats.style.alignItems = Align.Center;
            content.Add(stats);
            // Stat chips: cell count, starting money and glyph count of the
            // shown contract.
            for (var i = 0; i < _statChips.Length; i++) _statChips[i] = StatChip(stats, out _statLabels[i]);

            _layersRow = new VisualElement();
            _layersRow.style.flexDirection = FlexDirection.Row;
            _layersRow.style.alignItems = Align.Center;
            _layersRow.style.marginTop = P(14f);
            var layersTitle = MetaUi.Text("LAYERS", MetaUi.Face.Mono, 12f, MenuStyles.Dim2, 1.5f);
            layersTitle.style.marginRight = P(12f);
            _layersRow.Add(layersTitle);
            _layersDots = new VisualElement();
            _layersDots.style.flexDirection = FlexDirection.Row;
            _layersDots.style.alignItems = Align.Center;
            _layersRow.Add(_layersDots);
            content.Add(_layersRow);

            _mapStatus = MetaUi.Text("", MetaUi.Face.Mono, 12f, MetaUi.OrangeTxt, 1.5f);
            _mapStatus.style.marginTop = P(16f);
            content.Add(_mapStatus);
        }

        static void UpdateContractDetail(string id)
        {
            // Returns when the detail pane has not been built or has been dropped by Close.
            if (_mapName == null) return;
            // On focus, the highlighted contract; the host's selection when
            // nothing lands focus yet.
            var shown = id ?? CoopSession.SelectedContractId;
            // The comparison uses the requested id, not the shown one. For example, moving focus
            // from card a to card b resets the scroll, a repaint for b keeps it, and going from b
            // back to null also counts as a change.
            var contractChanged = _detailContractId != id;
            _detailContractId = id;
            // Resolve is skipped for a null or empty id, and an id it cannot resolve is shown as
            // no contract.
            var map = string.IsNullOrEmpty(shown) ? null : StructureCatalog.Resolve(shown);

            _mapThumbHost.Clear();
            if (map == null)
            {
                _mapName.text = "NO CONTRACT SELECTED";
                _mapDesc.text = CoopSession.IsHost
                    ? "Pick a contract from the list. Every player in the session will run it."
                    : "Waiting for the host to pick a contract.";
                _mapDesc.style.color = MenuStyles.Dim;
                // Every stat chip and the layer row are hidden so nothing from the previous
                // contract stays visible.
                for (var i = 0; i < _statChips.Length; i++) _statChips[i].style.display = DisplayStyle.None;
                _layersRow.style.display = DisplayStyle.None;
                _mapStatus.text = "";
                return;
            }

            // Thumbnails are cached by contract id. A null thumbnail is not stored, so it is
            // requested again the next time that contract is shown.
            if (!_thumbs.TryGetValue(shown, out var thumb))
            {
                thumb = StructureSilhouette.ThumbLazy(map, PF(230f));
                if (thumb != null) _thumbs[shown] = thumb;
            }
            if (thumb != null) _mapThumbHost.Add(thumb);

            _mapName.text = map.DisplayName.ToUpperInvariant();
            _mapDesc.text = map.DisplayDescription;
            _mapDesc.style.color = MenuStyles.Light;

            // The cell count is always shown. Money and glyphs pass null when their value is zero
            // or less, which hides their chip; a startingMoney of 250 reads "$250 START".
            SetStat(0, $"{map.cellCount} CELLS");
            SetStat(1, map.startingMoney > 0 ? $"${map.startingMoney} START" : null);
            SetStat(2, map.glyphCount > 0 ? $"{map.glyphCount} GLYPHS" : null);

            // One small square per band, coloured by the band's layer. The row is hidden when
            // bands is null or empty.
            _layersDots.Clear();
            var hasBands = map.bands != null && map.bands.Length > 0;
            _layersRow.style.display = hasBands ? DisplayStyle.Flex : DisplayStyle.None;
            if (hasBands)
            {
                foreach (var band in map.bands)
                {
                    var dot = new VisualElement();
                    dot.style.width = P(14f);
                    dot.style.height = P(14f);
                    dot.style.marginRight = P(6f);
                    dot.style.backgroundColor = StructureSilhouette.LayerColour(band.layer);
                    _layersDots.Add(dot);
                }
            }

            // The status line checks in order: the shown contract is the session's pick, else the
            // host is prompted to pick it, else the client is told the host decides.
            if (CoopSession.SelectedContractId == shown)
            {
                _mapStatus.text = "SELECTED FOR THIS SESSION";
                _mapStatus.style.color = MetaUi.Green;
            }
            else if (CoopSession.IsHost)
            {
                _mapStatus.text = "PRESS A TO SELECT";
                _mapStatus.style.color = MetaUi.OrangeTxt;
            }
            else
            {
                _mapStatus.text = "THE HOST PICKS THE CONTRACT";
                _mapStatus.style.color = MenuStyles.Dim2;
            }

            if (contractChanged) _detailScroll.scrollOffset = Vector2.zero;
        }

        static void SetStat(int index, string text)
        {
            // An out-of-range index is ignored. Null or empty text hides the chip and leaves its
            // old text in place.
            if (index < 0 || index >= _statChips.Length) return;
            var show = !string.IsNullOrEmpty(text);
            _statChips[index].style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (show) _statLabels[index].text = text;
        }

        static void UpdateLaunch()
        {
            if (_startBtn == null) return;
            var map = SelectedName();
            // CanStart only drives the button's opacity here and has no effect on whether it can
            // be clicked.
            _startBtn.style.opacity = CanStart(SteamReady()) ? 1f : 0.55f;

            if (_launchMap != null)
            {
                _launchMap.text = string.IsNullOrEmpty(map) ? "NO CONTRACT SELECTED" : map;
                _launchMap.style.color = string.IsNullOrEmpty(map) ? MenuStyles.Dim : MenuStyles.Light;
            }
            if (_launchInfo != null)
            {
                // The player count has a floor of 1, so an empty roster still reads 1/4.
                var players = Mathf.Max(1, CoopSession.Players.Count);
                if (CoopSession.HasVersionMismatch)
                {
                    _launchInfo.text = MismatchText();
                    _launchInfo.style.color = MenuStyles.Crimson;
                }
                else if (string.IsNullOrEmpty(map))
                {
                    _launchInfo.text = "Pick a contract first — the CONTRACT section has the map list.";
                    _launchInfo.style.color = MenuStyles.Dim;
                }
                else
                {
                    _launchInfo.text = $"{players}/4 crew ready. Everyone runs this map on the host's save.";
                    _launchInfo.style.color = MenuStyles.Dim;
                }
            }
        }

        // ---------- controller + keyboard ----------

        static void PollInput()
        {
            if (_modal == null || _panel == null) return;
            // Escape closes the lobby from any stop, before the bumpers are read.
            if (In.KeyDown(KeyCode.Escape)) { Close(); return; }

            // LB on stop 0 passes -1, and RB on the last stop passes one past the end; ShowStop
            // wraps both.
            if (In.PadLBDown) ShowStop(_stop - 1, focus: true);
            else if (In.PadRBDown) ShowStop(_stop + 1, focus: true);

            // The stick scrolls only the contract detail, which is hidden on the session stop.
            if (_detailScroll != null && _stop != StopSession)
            {
                const float speed = 900f;
                var ry = In.PadRightStick.y;
                if (Mathf.Abs(ry) > 0.2f)
                    _detailScroll.scrollOffset += new Vector2(0f, -ry * speed * Time.unscaledDeltaTime);
            }
        }

        static void ShowStop(int index, bool focus)
        {
            // A client has nothing to start, so it is offered one stop less.
            var count = CoopSession.IsHost ? StopNames.Length : StopNames.Length - 1;
            _stop = ((index % count) + count) % count;

            // Only the tab at the current stop is displayed.
            for (var i = 0; i < _tabs.Length; i++)
                if (_tabs[i] != null) _tabs[i].style.display = i == _stop ? DisplayStyle.Flex : DisplayStyle.None;

            // The session stop shows the friends pane beside it, the other
            // stops the contract detail.
            var crew = _stop == StopSession;
            if (_detailFriends != null) _detailFriends.style.display = crew ? DisplayStyle.Flex : DisplayStyle.None;
            if (_detailContract != null) _detailContract.style.display = crew ? DisplayStyle.None : DisplayStyle.Flex;

            PaintChips();
            // The contract detail is refreshed only when it is the pane on screen.
            if (!crew) UpdateContractDetail(_detailContractId);
            UpdateLaunch();

            // The stop's entry always becomes the pad default. Focus moves only when asked, as on
            // a bumper press or chip click, never from Refresh.
            var entry = StopEntry();
            SetDefault(entry);
            if (focus) FocusLater(entry);
        }

        static VisualElement StopEntry()
        {
            // Each stop falls back to the next element that exists. Before any list is built this
            // can return null, which SetDefault and FocusLater both accept.
            if (_stop == StopSession) return _inviteOthersRow ?? FirstFriendRow() ?? _leaveBtn;
            if (_stop == StopStart) return _startBtn ?? FirstContractRow();
            return FirstContractRow() ?? _startBtn;
        }

        // One colour, one box: the section the stop is on is lit orange,
        // green when it is the one that sends the crew in.
        static void PaintChips()
        {
            for (var i = 0; i < _chipLabels.Length; i++) PaintChip(_chipLabels[i], i);
            // The start chip is hidden for clients, matching the smaller stop count in ShowStop.
            if (_chipLabels[StopStart] != null && _chipLabels[StopStart].parent != null)
                _chipLabels[StopStart].parent.style.display = CoopSession.IsHost ? DisplayStyle.Flex : DisplayStyle.None;
            if (_chipLabels[StopSession] != null)
            {
                // With no session the chip reads 1/4; otherwise the roster size, with a floor of
                // 1.
                var crew = CoopSession.Mode == SessionMode.Off ? 1 : Mathf.Max(1, CoopSession.Players.Count);
                _chipLabels[StopSession].text = $"SESSION  {crew}/4";
            }
            // The chip keeps its plain name until contract cards exist, and after that shows their
            // count, for example "CONTRACT  6".
            if (_chipLabels[StopContract] != null && _contractRows.Count > 0)
                _chipLabels[StopContract].text = $"CONTRACT  {_contractRows.Count}";
        }

        static void PaintChip(Label label, int index)
        {
            if (label == null) return;
            var on = index == _stop;
            // A lit chip gets dark text on a filled box; an unlit chip gets dim text on the dark
            // box.
            label.style.color = on ? MetaUi.Hex(0x101014) : MenuStyles.Dim;
            var box = label.parent;
            if (box == null) return;
            box.style.backgroundColor = on
                ? (index == StopStart ? MetaUi.Green : MetaUi.Orange)
                : MetaUi.Hex(0x12121A);
            // Takes the first SlabFrame inside the box; without one, only the colours above
            // change.
            var slab = box.Q<SlabFrame>();
            if (slab != null) MetaUi.PaintSlab(slab, index == StopStart ? MetaUi.Green : MetaUi.Orange,
                !on, on ? 1f : 0.6f);
        }

        // ---------- population ----------

        // Called on every roster, contract and session event and from Open.
        // The two lists are rebuilt only when their own signature (the
        // entries they show) changes, so navigation or any event that does
        // not change the players or contracts themselves leaves every
        // focusable element's identity intact.
        static void Refresh()
        {
            // Event handlers may fire while the lobby is closed, so Refresh returns when nothing
            // is built.
            if (_modal == null || _panel == null) return;
            var steam = SteamReady();
            // The same status rule as the poll: a ShowStatus message keeps the footer until
            // _statusUntil passes.
            if (_status != null && Time.unscaledTime >= _statusUntil)
            {
                StatusText(steam, out var s, out var c);
                _status.text = s;
                _status.style.color = c;
            }
            if (_inviteOthersRow != null) SetRowEnabled(_inviteOthersRow, steam && CoopSession.Mode != SessionMode.Off);
            if (_leaveLabel != null) _leaveLabel.text = CoopSession.IsHost ? "END SESSION" : "LEAVE SESSION";

            // The crew list is rebuilt every time, while friends and contracts are rebuilt only
            // when their signature changes. Painting runs every time, so selection colours and
            // chip counts follow the session.
            RebuildCrew();
            RebuildFriends(steam);
            EnsureContracts();
            PaintContracts();
            PaintChips();

            // A client does not get the start stop.
            if (_stop == StopStart && !CoopSession.IsHost) ShowStop(StopContract, focus: false);
            else if (_stop != StopSession) UpdateContractDetail(_detailContractId);
            UpdateLaunch();
            // The default entry is updated last, because the rebuilds above may have replaced the
            // rows it points to.
            SetDefault(StopEntry());
        }

        static void StatusText(bool steam, out string text, out Color color)
        {
            // Cases are checked in order and the first one wins: Steam missing, build mismatch, no
            // session yet, hosting, then client.
            var players = CoopSession.Mode == SessionMode.Off ? 1 : Mathf.Max(1, CoopSession.Players.Count);
            if (!steam) { text = "STEAM UNAVAILABLE — LAUNCH THE GAME THROUGH STEAM TO GO ONLINE."; color = MenuStyles.Crimson; return; }
            if (CoopSession.HasVersionMismatch) { text = MismatchText(); color = MenuStyles.Crimson; return; }
            if (CoopSession.Mode == SessionMode.Off) { text = "STARTING LOBBY…"; color = MenuStyles.Dim; return; }
            if (CoopSession.IsHost) { text = $"HOSTING · {players}/4 · INVITE FRIENDS TO JOIN"; color = MetaUi.TealLt; return; }
            text = $"IN LOBBY · {players}/4 · HOST CONTROLS THE CONTRACT"; color = MenuStyles.Dim;
        }

        static string MismatchText()
        {
            // The host has no single peer build to name. A client shows the host's build, or ?
            // when it is unknown, next to its own tag.
            var them = CoopSession.IsHost
                ? "a client is on a different build."
                : $"host {CoopSession.HostBuild ?? "?"}, you {CoopPlugin.BuildTag}.";
            return $"BUILD MISMATCH — {them} Both players must install the same build.";
        }

        // Always four rows — an empty seat is part of what the crew list says.
        // Rebuilt on every refresh: there is nothing here to focus, so there
        // is nothing to disturb.
        static void RebuildCrew()
        {
            if (_crewHost == null) return;
            _crewHost.Clear();
            // With a session of two players, slots 0 and 1 show their names and slots 2 and 3 read
            // OPEN SLOT. A roster longer than four shows only its first four entries.
            var roster = CoopSession.Players;
            var solo = CoopSession.Mode == SessionMode.Off;
            // Outside a session every seat shows as open, whatever Players holds.
            var filled = solo ? 0 : roster.Count;

            for (var slot = 0; slot < 4; slot++)
            {
                var riding = slot < filled;
                var row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.Center;
                row.style.minHeight = P(84f);
                row.style.marginBottom = P(10f);
                row.style.paddingLeft = P(14f);
                row.style.paddingRight = P(16f);
                row.style.paddingTop = P(8f);
                row.style.paddingBottom = P(8f);
                MetaUi.Slab(row, riding ? MetaUi.Orange : MenuStyles.Dim2, !riding, PF(10f), PF(1.5f));

                // Empty seats pass id 0 with filled false, so no avatar is fetched for them.
                var avatar = Avatar(riding ? roster[slot].id : 0, riding, PF(56f));
                avatar.style.marginRight = P(16f);
                row.Add(avatar);

                var info = new VisualElement { style = { flexGrow = 1, minWidth = 0 } };
                var name = MetaUi.Text(riding ? roster[slot].name : "OPEN SLOT", MetaUi.Face.UI, 22f,
                    riding ? MenuStyles.Light : MenuStyles.Dim2);
                Elide(name);
                info.Add(name);
                var state = riding
                    ? (roster[slot].id == CoopSession.LocalPeer.Value ? "YOU"
                        : roster[slot].slot == 0 ? "HOST" : "CREW")
                    : "WAITING FOR A FRIEND";
                info.Add(MetaUi.Text(state, MetaUi.Face.Mono, 12f,
                    riding && roster[slot].slot == 0 ? MetaUi.OrangeTxt : MenuStyles.Dim2, 1.2f));
                row.Add(info);
                _crewHost.Add(row);
            }
        }

        static void RebuildFriends(bool steam)
        {
            if (_friendsHost == null) return;

            if (!steam)
            {
                // The Steam-down note is built once, and later polls leave it in place.
                if (_friendsSignature == "!steam" && _friendsHost.childCount > 0) return;
                _friendsSignature = "!steam";
                _friendsCache = new List<(CSteamID, string, string, int)>();
                _friendsHost.Clear();
                _friendRows.Clear();
                _friendsHost.Add(EmptyNote("Steam is not running."));
                PaintChips();
                return;
            }

            List<(CSteamID Id, string Name, string State, int Rank)> friends;
            // An exception from the Steam calls is logged and treated as an empty list, which
            // shows the no-friends note.
            try { friends = OnlineFriends(); }
            catch (Exception e)
            {
                CoopPlugin.Log.LogWarning($"[lobby] friends list failed: {e.Message}");
                friends = new List<(CSteamID, string, string, int)>();
            }
            _friendsCache = friends;

            // Lobby state, ids, states and names, not only the ids: a friend
            // whose state changes has to repaint.
            var sig = SteamLobby.HasLobby.ToString() + "|" + string.Join("|",
                friends.Select(f => f.Id.m_SteamID + ":" + f.State + ":" + f.Name));
            if (sig == _friendsSignature && _friendsHost.childCount > 0) return;
            _friendsSignature = sig;

            // A rebuild destroys the elements, so the friend the cursor was on
            // is re-keyed by Steam id and re-found afterwards.
            var focusedId = 0UL;
            // Only focus inside the friends host is looked up; a focusedId of 0 means none was
            // found.
            if (_padFocus != null && _friendsHost.Contains(_padFocus))
                foreach (var kv in _friendRows) if (kv.Value == _padFocus) { focusedId = kv.Key; break; }
            _friendsHost.Clear();
            _friendRows.Clear();

            if (friends.Count == 0)
            {
                _friendsHost.Add(EmptyNote("No friends online right now."));
                PaintChips();
                return;
            }
            foreach (var f in friends)
            {
                // The empty text keeps MakeRow from adding a label. Each lambda captures that
                // iteration's f, so every row invites its own friend.
                var row = MakeRow("", () => InviteFriend(f.Id), MenuStyles.Dim2);
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.Center;

                var avatar = Avatar(f.Id.m_SteamID, true, PF(44f));
                avatar.style.marginRight = P(14f);
                row.Add(avatar);

                var info = new VisualElement { style = { flexGrow = 1, minWidth = 0 } };
                var name = MetaUi.Text(f.Name, MetaUi.Face.UI, 19f, MenuStyles.Light);
                Elide(name);
                info.Add(name);
                info.Add(MetaUi.Text(f.State, MetaUi.Face.Mono, 12f,
                    f.State == "IN GAME" ? MetaUi.TealLt : MenuStyles.Dim2, 1f));
                row.Add(info);

                var action = MetaUi.Text("INVITE", MetaUi.Face.UI, 14f, MetaUi.OrangeTxt, 1.5f);
                action.style.flexShrink = 0;
                row.Add(action);
                // Keyed by Steam id, so a repeated id would leave only its last row in
                // _friendRows.
                var id = f.Id.m_SteamID;
                Pad(row, () => InviteFriend(f.Id));
                _friendRows[id] = row;
                _friendsHost.Add(row);
            }
            PaintChips();
            // Focus follows the friend if they are still listed; otherwise this method does not
            // move the cursor.
            if (focusedId != 0 && _friendRows.TryGetValue(focusedId, out var stays)) FocusLater(stays);
        }

        static void EnsureContracts()
        {
            if (_contractsHost == null) return;
            // With no catalog instance, the list stays empty and the empty note is shown.
            var catalog = StructureCatalog.I;
            var all = catalog != null ? catalog.Contracts : null;
            var list = new List<StructureDef>();
            // Null entries are dropped before the signature is built, so they never produce a
            // card.
            if (all != null) foreach (var s in all) if (s != null) list.Add(s);

            // Ids a, b and c give "a|b|c", so a reorder also rebuilds the cards. An empty list
            // makes no cards, so the count check fails and its note is rebuilt on every Refresh.
            var sig = string.Join("|", list.Select(d => d.id));
            if (sig == _contractsSignature && _contractRows.Count > 0) return;
            string focused = null;
            if (_padFocus != null && _contractsHost.Contains(_padFocus))
                foreach (var kv in _contractRows)
                    if (kv.Value.row == _padFocus) { focused = kv.Key; break; }

            _contractsSignature = sig;
            _contractRows.Clear();
            _contractsHost.Clear();

            // No cards means nothing to refocus, so the method ends after the note.
            if (list.Count == 0) { _contractsHost.Add(EmptyNote("No contracts available.")); return; }
            foreach (var structure in list) BuildContractCard(structure);
            // A rebuild destroys the card the cursor was on — re-anchor rather
            // than orphan it.
            if (focused != null && _contractRows.TryGetValue(focused, out var again))
                FocusLater(again.row);
        }

        // Two columns: each card takes just under half the list's width.
        static void BuildContractCard(StructureDef structure)
        {
            // The id is captured by the click, submit and enter lambdas below.
            var id = structure.id;
            var card = new VisualElement();
            card.style.flexDirection = FlexDirection.Row;
            card.style.alignItems = Align.Center;
            card.style.width = Length.Percent(48f);
            card.style.marginRight = Length.Percent(1.5f);
            card.style.marginBottom = P(10f);
            card.style.minHeight = P(104f);
            card.style.paddingLeft = P(12f); card.style.paddingRight = P(12f);
            card.style.paddingTop = P(8f); card.style.paddingBottom = P(8f);
            card.style.backgroundColor = MetaUi.Hex(0x14141C);
            MetaUi.Slab(card, MetaUi.Orange, false, PF(9f), PF(1.5f));
            // The selection card takes focus but the contract is the host's —
            // A picks it, a client browses and sees the status line say so.
            card.AddManipulator(new Clickable(() => PickContract(id)));

            // The thumbnail is optional; without one the text block starts at the card's edge.
            var thumb = StructureSilhouette.ThumbLazy(structure, PF(62f));
            if (thumb != null) { thumb.style.marginRight = P(12f); card.Add(thumb); }

            var info = new VisualElement { style = { flexGrow = 1, minWidth = 0 } };
            var name = MetaUi.Text(structure.DisplayName.ToUpperInvariant(), MetaUi.Face.UI, 17f,
                MenuStyles.Light);
            Elide(name);
            info.Add(name);
            var countText = $"{structure.cellCount} CELLS";
            var cells = MetaUi.Text(countText, MetaUi.Face.Mono, 12f, MenuStyles.Dim2, 1f);
            info.Add(cells);
            card.Add(info);

            // countText is kept so PaintContracts can restore the cell count after showing
            // SELECTED.
            _contractRows[id] = new ContractCard
            {
                row = card, name = name, cells = cells,
                slab = card.Q<SlabFrame>(), countText = countText,
            };
            _contractsHost.Add(card);
            // The enter action previews the card in the detail pane as the pad cursor moves over
            // it, while A or a click picks it.
            Pad(card, () => PickContract(id), () => UpdateContractDetail(id));
        }

        static void PaintContracts()
        {
            // The selected card wears the selection colour.
            var chosen = CoopSession.SelectedContractId;
            foreach (var kv in _contractRows)
            {
                var card = kv.Value;
                if (card.row == null) continue;
                var on = kv.Key == chosen;
                var tint = on ? MetaUi.Green : MetaUi.Orange;
                if (card.slab != null)
                {
                    MetaUi.PaintSlab(card.slab, tint, false, on ? 1f : 0.8f);
                    card.slab.Stroke = on ? PF(2f) : PF(1.4f);
                }
                // For a client, unselected names are dimmed, since only the host can pick.
                card.name.style.color = on ? MetaUi.Green
                    : CoopSession.IsHost ? MenuStyles.Light : MenuStyles.Dim;
                card.cells.text = on ? "SELECTED" : card.countText;
                card.cells.style.color = on ? MetaUi.Green : MenuStyles.Dim2;
            }
        }

        static void PickContract(string id)
        {
            // A client only gets a 2.5-second note; nothing else changes.
            if (!CoopSession.IsHost) { ShowStatus("HOST CONTROLS THE CONTRACT.", MenuStyles.Dim, 2.5f); return; }
            if (!SteamReady()) { ShowStatus("STEAM UNAVAILABLE — CANNOT SELECT A CONTRACT.", MenuStyles.Crimson, 3f); return; }
            CoopSession.SetContract(id, true);
            // _detailContractId is set before the update, so UpdateContractDetail sees no change
            // and keeps the current scroll position.
            _detailContractId = id;
            UpdateContractDetail(id);
        }

        // The invite overlay needs a Steam lobby, so without one the player
        // is told to wait rather than getting nothing.
        static void InviteOthers()
        {
            try
            {
                // HasLobby is checked inside the try, so a throwing call still lands in the catch.
                if (!SteamLobby.HasLobby)
                { ShowStatus("STEAM LOBBY IS NOT READY YET — GIVE IT A MOMENT.", MenuStyles.Crimson, 3f); return; }
                SteamLobby.OpenInviteDialog();
            }
            catch (Exception e)
            {
                CoopPlugin.Log.LogWarning($"[lobby] invite overlay failed: {e.Message}");
                ShowStatus("COULD NOT OPEN THE INVITE OVERLAY.", MenuStyles.Crimson, 3f);
            }
        }

        // The direct invite goes to whoever was clicked — no dialog, no picking
        // a name.
        static void InviteFriend(CSteamID friend)
        {
            try
            {
                if (!SteamLobby.HasLobby)
                { ShowStatus("STEAM LOBBY IS NOT READY YET — GIVE IT A MOMENT.", MenuStyles.Crimson, 3f); return; }
                // The lobby's connect string travels with the invite, and InviteUserToGame reports
                // whether Steam accepted the request.
                var connect = SteamLobby.ConnectString();
                var accepted = SteamFriends.InviteUserToGame(friend, connect);
                CoopPlugin.Log.LogInfo($"[lobby] invited {friend.m_SteamID} ok={accepted} connect='{connect}'");
                ShowStatus(accepted ? "INVITE SENT." : "INVITE FAILED — TRY INVITE OTHERS.",
                    accepted ? MetaUi.TealLt : MenuStyles.Crimson, 3f);
                // A full refresh runs after the invite, and any status just set survives it
                // through _statusUntil.
                Refresh();
            }
            catch (Exception e)
            {
                CoopPlugin.Log.LogWarning($"[lobby] direct invite failed: {e.Message}");
                ShowStatus("INVITE FAILED — TRY INVITE OTHERS.", MenuStyles.Crimson, 3f);
            }
        }

        static void StartSession()
        {
            // Checks run in order: build mismatch, no selection, then GameFlow's own refusal,
            // whose reason is upper-cased into the status.
            if (CoopSession.HasVersionMismatch) { ShowStatus(MismatchText(), MenuStyles.Crimson, 4f); return; }
            if (string.IsNullOrEmpty(CoopSession.SelectedContractId))
            { ShowStatus("SELECT A CONTRACT BEFORE STARTING.", MenuStyles.Crimson, 3.5f); return; }
            // A successful start closes the lobby; a refusal leaves it open with the reason shown.
            if (GameFlow.TryStartHostGame(out var why)) { Close(); return; }
            ShowStatus("CANNOT START · " + why.ToUpperInvariant(), MenuStyles.Crimson, 4f);
        }

        // Works for both sides.
        static void Leave()
        {
            // The session is left before Close, and the same call serves the host, whose row reads
            // END SESSION.
            CoopSession.Leave();
            Close();
        }

        // ---------- helpers ----------

        static bool CanStart(bool steam)
            => steam && CoopSession.IsHost && !string.IsNullOrEmpty(CoopSession.SelectedContractId)
               && !CoopSession.HasVersionMismatch;

        static string SelectedName()
        {
            // Returns null when nothing is selected, when the id cannot be resolved, or when the
            // contract has no display name.
            var d = string.IsNullOrEmpty(CoopSession.SelectedContractId)
                ? null : StructureCatalog.Resolve(CoopSession.SelectedContractId);
            return d == null ? null : d.DisplayName?.ToUpperInvariant();
        }

        static VisualElement StatChip(VisualElement host, out Label label)
        {
            // Adds the chip to host and returns it, handing its label out for SetStat to fill.
            var chip = new VisualElement();
            chip.style.paddingLeft = P(10f); chip.style.paddingRight = P(10f);
            chip.style.paddingTop = P(5f); chip.style.paddingBottom = P(5f);
            chip.style.marginRight = P(8f);
            chip.style.marginBottom = P(8f);
            MetaUi.Slab(chip, MetaUi.Orange, true, PF(5f), PF(1f));
            label = MetaUi.Text("", MetaUi.Face.Mono, 12f, MenuStyles.Dim, 1.3f);
            chip.Add(label);
            host.Add(chip);
            return chip;
        }

        static Label EmptyNote(string text)
        {
            // Placeholder text used in place of an empty list.
            var l = MetaUi.Text(text, MetaUi.Face.Mono, 15f, MenuStyles.Dim2, 0.3f, wrap: true);
            l.style.marginTop = P(6f);
            return l;
        }

        // A long name is clipped with an ellipsis instead of widening its row.
        static void Elide(Label label)
        {
            label.style.overflow = Overflow.Hidden;
            label.style.textOverflow = TextOverflow.Ellipsis;
            label.style.minWidth = 0;
            label.style.flexShrink = 1;
        }

        static bool SteamReady()
        {
            // Runs on every refresh and poll. Any exception from Steam initialisation counts as
            // not ready.
            try { SteamBridge.EnsureInit(); return SteamBridge.Initialized; }
            catch { return false; }
        }

        static List<(CSteamID Id, string Name, string State, int Rank)> OnlineFriends()
        {
            var list = new List<(CSteamID Id, string Name, string State, int Rank)>();
            // Only immediate friends are counted, and offline ones are skipped below.
            var count = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);
            for (var i = 0; i < count; i++)
            {
                var friend = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate);
                var state = SteamFriends.GetFriendPersonaState(friend);
                if (state == EPersonaState.k_EPersonaStateOffline) continue;
                var name = SteamFriends.GetFriendPersonaName(friend);
                // An empty persona name falls back to the id's string form.
                if (string.IsNullOrEmpty(name)) name = friend.ToString();
                var gamePlayed = SteamFriends.GetFriendGamePlayed(friend, out var gameInfo);
                // IN GAME means any valid game id, not this game in particular.
                var inGame = gamePlayed && gameInfo.m_gameID.IsValid();
                var stateText = inGame ? "IN GAME" : StateName(state);
                // Rank 0 is in a game, 1 is online, and 2 is away, busy, snooze or any other
                // state. An online friend is therefore listed before an away one.
                var rank = inGame ? 0 : state == EPersonaState.k_EPersonaStateOnline ? 1 : 2;
                list.Add((friend, name, stateText, rank));
            }
            // Sorted by rank, then by name, so friends in a game lead the list.
            return list
                .OrderBy(f => f.Rank).ThenBy(f => f.Name)
                .ToList();
        }

        static string StateName(EPersonaState s)
        {
            switch (s)
            {
                case EPersonaState.k_EPersonaStateOnline: return "ONLINE";
                case EPersonaState.k_EPersonaStateAway: return "AWAY";
                case EPersonaState.k_EPersonaStateBusy: return "BUSY";
                case EPersonaState.k_EPersonaStateSnooze: return "SNOOZE";
                // Any other state reads ONLINE.
                default: return "ONLINE";
            }
        }

        static VisualElement Avatar(ulong steamId, bool filled, float size)
        {
            var holder = new VisualElement();
            // size comes in already scaled, since callers pass PF values.
            holder.style.width = size;
            holder.style.height = size;
            holder.style.flexShrink = 0;
            holder.style.backgroundColor = MetaUi.Hex(0x1A1A22);
            holder.style.borderLeftWidth = holder.style.borderRightWidth = 1f;
            holder.style.borderTopWidth = holder.style.borderBottomWidth = 1f;
            var border = filled ? Fade(MetaUi.Orange, 0.7f) : Fade(MenuStyles.Dim2, 0.5f);
            holder.style.borderLeftColor = holder.style.borderRightColor = border;
            holder.style.borderTopColor = holder.style.borderBottomColor = border;
            // An empty seat or an id of 0 gets a bordered box with no image.
            if (filled && steamId != 0)
            {
                var tex = GetAvatar(steamId);
                if (tex != null)
                {
                    holder.style.backgroundImage = new StyleBackground(tex);
                    holder.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
                }
            }
            return holder;
        }

        // Steam's image is top-down RGBA and a Texture2D is bottom-up, so the
        // rows are flipped on the way through. Cached per id — an avatar is a
        // round trip, and the lobby repaints every time the roster changes.
        static Texture2D GetAvatar(ulong id)
        {
            // A cached entry may be null, a failure that is deliberately not retried.
            if (_avatars.TryGetValue(id, out var hit)) return hit;
            Texture2D tex = null;
            try
            {
                var handle = SteamFriends.GetMediumFriendAvatar(new CSteamID(id));
                // A zero handle, a failed size lookup or a zero width or height leaves tex null.
                if (handle > 0 && SteamUtils.GetImageSize(handle, out var w, out var h) && w > 0 && h > 0)
                {
                    // Four bytes per pixel, so a 64 by 64 avatar takes 16384 bytes.
                    var raw = new byte[w * h * 4];
                    if (SteamUtils.GetImageRGBA(handle, raw, raw.Length))
                    {
                        var row = (int)w * 4;
                        var flipped = new byte[raw.Length];
                        for (var y = 0u; y < h; y++)
                            Buffer.BlockCopy(raw, (int)y * row, flipped, (int)(h - 1 - y) * row, row);
                        tex = new Texture2D((int)w, (int)h, TextureFormat.RGBA32, false);
                        // The buffer already matches the RGBA32 layout of a w by h texture, so it
                        // loads as is.
                        tex.LoadRawTextureData(flipped);
                        tex.Apply();
                    }
                }
            }
            catch (Exception e)
            {
                CoopPlugin.Log.LogDebug($"[lobby] avatar failed: {e.Message}");
            }
            _avatars[id] = tex; // null results are cached too, so a failure is not retried every repaint.
            return tex;
        }

        // pad-ring for the focus ring, and one PadNav binding for A and for
        // focus, which remembers the element and runs the enter action.
        static void Pad(VisualElement el, Action submit, Action enter = null)
        {
            // A null element is ignored.
            if (el == null) return;
            el.AddToClassList("pad-ring");
            // The enter callback records _padFocus before running the optional enter action;
            // RebuildFriends and EnsureContracts use it to restore focus after a rebuild.
            PadNav.Register(el, submit, () => { _padFocus = el; enter?.Invoke(); });
        }

        static void SetDefault(VisualElement el)
        {
            // Setting the same element again does nothing; otherwise the pad-default class moves
            // from the old element to the new one.
            if (_padDefault == el) return;
            _padDefault?.RemoveFromClassList("pad-default");
            _padDefault = el;
            _padDefault?.AddToClassList("pad-default");
        }

        static void FocusLater(VisualElement el)
        {
            // Skips elements that are null or not attached to a panel.
            if (el == null || el.panel == null) return;
            el.schedule.Execute(() =>
            {
                // The 16 ms delay lets layout run first. The focus is dropped if the pad is no
                // longer in use, or if the element was detached or has not been laid out by then.
                if (!(PadNav.Active || In.PadLatched)) return;
                if (el.panel == null || el.worldBound.width < 2f) return;
                PadNav.FocusOn(el);
            }).ExecuteLater(16);
        }

        // First contract card — the host's pick leads, so the cursor lands on
        // the chosen map and A confirms it.
        static VisualElement FirstContractRow()
        {
            var first = CoopSession.SelectedContractId;
            // The host's pick leads; otherwise the first card in the dictionary's enumeration
            // order, or null when no card exists.
            if (first != null && _contractRows.TryGetValue(first, out var card) && card.row != null) return card.row;
            foreach (var kv in _contractRows)
                if (kv.Value.row != null) return kv.Value.row;
            return null;
        }

        static VisualElement FirstFriendRow()
        {
            // Returns the first row the dictionary enumerates, or null when there are no friend
            // rows.
            foreach (var kv in _friendRows) return kv.Value;
            return null;
        }

        static void ShowStatus(string text, Color color, float seconds = 3f)
        {
            if (_status == null) return;
            _status.text = text; _status.style.color = color;
            // A message shown at time 10 for 3 seconds holds until 13; before then the poll and
            // Refresh leave the footer alone.
            _statusUntil = Time.unscaledTime + seconds;
        }

        static void SetRowEnabled(VisualElement row, bool on)
        {
            if (row == null) return;
            // The row is both disabled and faded to 0.45, so it looks and acts inactive.
            row.SetEnabled(on);
            row.style.opacity = on ? 1f : 0.45f;
        }

        static VisualElement Hint(string glyph, string word)
        {
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginRight = P(18f);
            AddGlyph(row, glyph);
            AddHintWord(row, word);
            return row;
        }

        static VisualElement HintPair(string glyphA, string glyphB, string word)
        {
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginRight = P(18f);
            AddGlyph(row, glyphA);
            AddGlyph(row, glyphB);
            AddHintWord(row, word);
            return row;
        }

        // A missing glyph texture adds nothing rather than a broken image.
        static void AddGlyph(VisualElement row, string glyph)
        {
            // The glyph key is passed to PadNav; a null texture means no image is added.
            var tex = PadNav.Glyph(glyph);
            if (tex == null) return;
            var img = new Image { image = tex, pickingMode = PickingMode.Ignore };
            img.style.width = P(22f); img.style.height = P(22f);
            img.style.flexShrink = 0;
            img.style.marginLeft = P(2f);
            row.Add(img);
        }

        static void AddHintWord(VisualElement row, string word)
        {
            if (string.IsNullOrEmpty(word)) return;
            var l = MetaUi.Text(word, MetaUi.Face.Mono, 12f, MenuStyles.Dim, 1.2f);
            l.style.marginLeft = P(6f);
            row.Add(l);
        }

        /// <summary>
        /// P returns a pixel Length and PF a plain float for APIs that take floats. With _scale
        /// 1.5, P(8) is 12 pixels.
        /// </summary>
        static Length P(float v) => v * _scale;
        static float PF(float v) => v * _scale;
        /// <summary>
        /// Keeps the colour's RGB and replaces its alpha with a.
        /// </summary>
        static Color Fade(Color c, float a) => new Color(c.r, c.g, c.b, a);

        /// <summary>
        /// References to the parts of a built card, so PaintContracts can recolour and relabel it
        /// without rebuilding.
        /// </summary>
        struct ContractCard { public VisualElement row; public Label name, cells; public SlabFrame slab; public string countText; }
    }
}
