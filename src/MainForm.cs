/*
 * Runs the settings window of an output-volume lock: an editor card for choosing an output device
 * and a 0–100 target, a status card mirroring the host's lock state, a preferences card, an
 * information lane and a tray icon with its menu. Device and volume edits stay a local draft until
 * the apply button sends them through RunOperation, which calls IAppHost, records the expected
 * outcome in pendingOperation and re-reads the host. Host Changed signals are coalesced onto the
 * UI thread by QueueRefresh. Each RefreshSnapshot reconciles the pending operation, rebuilds the
 * device list and recomputes every button through UpdateButtons. FitAvailableArea shrinks fonts
 * and spacing when the screen's working area is too small.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace DorteLor {
    public sealed class MainForm : Form {
        /// <summary>
        /// Source of every setting, status and device list shown here. Its Changed event is
        /// subscribed at the end of construction and removed in Dispose.
        /// </summary>
        private readonly IAppHost host;
        /// <summary>
        /// Invoked by OpenContact. The public constructor passes OfficialSite.Open, so only the
        /// internal constructor can substitute another action.
        /// </summary>
        private readonly Action openOfficialSite;
        private readonly LinkLabel contactLink = new LinkLabel();
        private readonly ComboBox deviceCombo = new DevicePicker();
        private readonly VolumeNumberBox targetInput = new VolumeNumberBox();
        private readonly VolumeSlider targetSlider = new VolumeSlider();
        private readonly CheckBox loginStartupCheck = new CheckBox();
        private readonly CheckBox startHiddenCheck = new CheckBox();
        private readonly CheckBox closeToTrayCheck = new CheckBox();
        private readonly Label draftHint = Theme.Label("");
        private readonly Label currentValue = Theme.Label("—", true);
        private readonly Label lockedTargetValue = Theme.Label("—", true);
        private readonly Label stateLabel = Theme.Label("待命", true);
        private readonly Label statusDeviceLabel = Theme.Label("尚未锁定输出设备");
        private readonly Label statusMessage = Theme.Label("选择输出设备和目标音量，再应用锁定。");
        private readonly Label muteLabel = Theme.Label("静音状态未知");
        private readonly Label correctionsLabel = Theme.Label("纠正次数 0");
        private readonly Label feedbackLabel = Theme.Label("");
        private readonly Label preferencesHint = Theme.Label("");
        private readonly Label noticeLabel = Theme.Label("");
        private readonly Label idleStatusHint = Theme.Label("点击应用，开始锁定");
        private readonly StatusLamp statusLamp = new StatusLamp();
        private readonly ToolTip tips = new ToolTip();
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly ContextMenuStrip trayMenu = new ContextMenuStrip();
        private readonly ToolStripMenuItem trayPause = new ToolStripMenuItem("暂停锁定");
        private readonly ToolStripMenuItem trayRestore = new ToolStripMenuItem("取消并恢复原音量");
        private readonly ToolStripMenuItem trayContact = new ToolStripMenuItem("联系我们");
        private readonly Button refreshButton;
        private readonly ActionButton applyButton;
        private readonly Button savePreferencesButton;
        /// <summary>
        /// Assigned in BuildStatus. UpdateStatusHierarchy reads them, so BuildStatus has to run
        /// before the first RefreshSnapshot.
        /// </summary>
        private Control currentMetric, targetMetric, metricGroup;
        /// <summary>
        /// Holds noticeLabel and feedbackLabel in the same fill-docked slot. UpdateInformationLane
        /// makes one visible and brings it to the front.
        /// </summary>
        private readonly Panel informationLane;
        /// <summary>
        /// Keeps the primary button disabled for a short time after a press. The constructor raises
        /// the interval to at least the system double-click time, so the second click of a
        /// double-click lands while the button is still disabled.
        /// </summary>
        private readonly System.Windows.Forms.Timer primaryCooldownTimer = new System.Windows.Forms.Timer { Interval = 600 };
        private bool primaryCoolingDown;
        /// <summary>
        /// Set by UpdateButtons whenever the draft equals the active lock and it can be restored.
        /// The apply click handler reads it to turn the primary button into a restore request.
        /// </summary>
        private bool primaryIsRestore;
        /// <summary>
        /// Full multi-line notice text. noticeLabel shows a one-line version, and clicking the
        /// label opens this text in a message box.
        /// </summary>
        private string noticeDetail = string.Empty;
        private readonly Icon applicationIcon;
        private readonly TableLayoutPanel root;
        /// <summary>
        /// Product of every shrink ratio FitAvailableArea has applied. Fitting stops before this
        /// would fall below 0.64 of the original presentation.
        /// </summary>
        private float compactScale = 1f;
        /// <summary>
        /// Fonts this form created itself: the large target font and every font made by
        /// FitPresentation. Dispose releases them after the controls are gone.
        /// </summary>
        private readonly List<Font> fittedFonts = new List<Font>();
        /// <summary>
        /// Re-entrancy guard. It is set while code writes the draft controls, so their change
        /// handlers do not treat programmatic updates as user edits.
        /// </summary>
        private bool updatingDraft;
        private bool preferencesDirty;
        /// <summary>
        /// Close behaviour comes from the host's saved settings, not from closeToTrayCheck. Ticking
        /// the box without saving does not change what the close button does.
        /// </summary>
        private bool effectiveCloseToTray;
        /// <summary>
        /// True while RunOperation is executing a host call. RunOperation and the buttons refuse a
        /// second operation during that time.
        /// </summary>
        private bool actionRunning;
        private bool openingContact;
        private bool quitScheduled;
        /// <summary>
        /// Written on the UI thread but read by QueueRefresh, which can run on whatever thread
        /// raises host.Changed.
        /// </summary>
        private volatile bool disposingForm;
        private volatile bool refreshPending;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so that at most one refresh callback is posted at a
        /// time.
        /// </summary>
        private int refreshQueued;
        /// <summary>
        /// QueueRefresh does nothing until the constructor has finished building controls and
        /// reading the initial draft.
        /// </summary>
        private bool constructed;
        /// <summary>
        /// Endpoint id of the device draft. It survives device-list rebuilds, and UpdateDevices
        /// reselects it or adds a placeholder entry for it.
        /// </summary>
        private string draftDeviceId;
        private string savedDeviceName;
        /// <summary>
        /// Concatenated id, name and active flag of the last device list. An unchanged list skips
        /// rebuilding the combo and so keeps the user's selection.
        /// </summary>
        private string devicesFingerprint;
        /// <summary>
        /// Field-by-field copy of host.Status taken in RefreshSnapshot. Every button and label rule
        /// reads this copy.
        /// </summary>
        private LockStatus currentStatus = new LockStatus();
        private bool previewMode;
        private bool legacyRunning;
        private bool snapshotAvailable;
        /// <summary>
        /// Endpoint id from the host's saved settings. It lets pause/resume work even when the live
        /// status has no endpoint.
        /// </summary>
        private string configuredEndpointId;
        /// <summary>
        /// One of "apply", "resume", "pause" or "restore" while an operation waits for the host to
        /// confirm it, otherwise null. RunOperation sets it, and ReconcilePendingOperation or the
        /// failure path clears it.
        /// </summary>
        private string pendingOperation;
        private string pendingEndpointId;
        private int pendingTarget;
        /// <summary>
        /// The object reference last returned by host.Status. pendingSourceStatus keeps the one
        /// seen when the operation started, and comparing the two by reference shows whether the
        /// host has published a new status since.
        /// </summary>
        private LockStatus currentSourceStatus;
        private LockStatus pendingSourceStatus;
        /// <summary>
        /// When true, OnFormClosing lets a user close proceed instead of hiding to the tray or
        /// posting a quit request.
        /// </summary>
        public bool AllowExit { get; set; }

        public MainForm(IAppHost host) : this(host, OfficialSite.Open) { }

        /// <summary>
        /// Builds the whole control tree, then wires the tray and events. It reads the saved draft
        /// and finally subscribes to the host and takes a first snapshot.
        /// </summary>
        internal MainForm(IAppHost host, Action openOfficialSite) {
            if (host == null) {
                throw new ArgumentNullException("host");
            }
            if (openOfficialSite == null) {
                throw new ArgumentNullException("openOfficialSite");
            }
            this.host = host;
            this.openOfficialSite = openOfficialSite;
            Text = "LANROBEX 音量锁";
            Font = Theme.Ui;
            ForeColor = Theme.Text;
            BackColor = Theme.Background;
            AutoScaleDimensions = new SizeF(96F, 96F);
            // Layout values below are written for 96 DPI and scaled by Windows Forms to the
            // monitor's DPI.
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(640, 480);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            // Pins the form to its starting size. FitAvailableArea clears this minimum while
            // shrinking and sets it again to the final size.
            MinimumSize = Size;
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;
            MaximizeBox = false;
            applicationIcon = Theme.CreateIcon();
            Icon = applicationIcon;
            refreshButton = new ActionButton { Text = "刷新设备" };
            applyButton = new ActionButton { Text = "应用并锁定", Font = Theme.Ui, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(14, 5, 14, 5), Cursor = Cursors.Hand };
            savePreferencesButton = new ActionButton { Text = "保存设置" };
            refreshButton.Name = "refreshDevicesButton"; 
            applyButton.Name = "applyButton"; 
            savePreferencesButton.Name = "savePreferencesButton";
            deviceCombo.Name = "deviceCombo"; targetInput.Name = "targetInput"; targetSlider.Name = "targetSlider";
            loginStartupCheck.Name = "loginStartupCheck"; startHiddenCheck.Name = "startHiddenCheck"; closeToTrayCheck.Name = "closeToTrayCheck";
            currentValue.Name = "currentValue"; lockedTargetValue.Name = "lockedTargetValue"; statusMessage.Name = "statusMessage";
            statusLamp.Name = "statusLamp"; feedbackLabel.Name = "feedbackLabel"; draftHint.Name = "draftHint"; noticeLabel.Name = "noticeLabel";
            Panel viewport = new Panel();
            viewport.Name = "contentViewport"; viewport.Dock = DockStyle.Fill; viewport.AutoScroll = false; viewport.BackColor = Theme.Background;
            // Five rows: editor, status, preferences, information lane, then the brand footer,
            // which takes the remaining height through the percent row.
            root = Table(1);
            root.Name = "contentLayout";
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding(16, 12, 16, 12);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < 4; i++) {
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // Fixed 20-pixel height with ellipsis keeps a long or multi-line notice to one line.
            // Full text lives in noticeDetail and the tooltip.
            noticeLabel.Dock = DockStyle.Fill; noticeLabel.AutoSize = false; noticeLabel.AutoEllipsis = true; noticeLabel.Height = 20;
            noticeLabel.TextAlign = ContentAlignment.MiddleLeft; noticeLabel.Padding = new Padding(7, 0, 7, 0); noticeLabel.Margin = new Padding(0, 0, 0, 4);
            noticeLabel.Font = Theme.Caption; noticeLabel.AccessibleName = "运行提示，可点击查看完整内容";
            root.Controls.Add(BuildEditor(), 0, 0);
            root.Controls.Add(BuildStatus(), 0, 1);
            Control preferences = BuildPreferences();
            root.Controls.Add(preferences, 0, 2);
            feedbackLabel.Dock = DockStyle.Fill; feedbackLabel.Font = Theme.Caption; feedbackLabel.AutoSize = false; feedbackLabel.AutoEllipsis = true;
            feedbackLabel.Height = 20; feedbackLabel.Margin = new Padding(2, 0, 2, 0);
            // One compact, transparent lane shows notices or feedback and avoids a
            // permanent blank box. Each label keeps its own accessibility.
            informationLane = new Panel(); informationLane.Name = "informationLane"; informationLane.Dock = DockStyle.Fill;
            informationLane.Height = 20; informationLane.Margin = new Padding(0);
            informationLane.Controls.Add(noticeLabel); informationLane.Controls.Add(feedbackLabel);
            root.Controls.Add(informationLane, 0, 3);
            root.Controls.Add(BuildBrandFooter(), 0, 4);
            // Tab order follows the visual cards. The footer panel is not a tab stop itself, but
            // its contact link keeps TabStop true.
            root.GetControlFromPosition(0, 0).TabIndex = 0; root.GetControlFromPosition(0, 1).TabIndex = 1; preferences.TabIndex = 2; root.GetControlFromPosition(0, 4).TabStop = false; root.GetControlFromPosition(0, 4).TabIndex = 3;
            viewport.Controls.Add(root); Controls.Add(viewport);
            // Never shorter than 600 ms. Example: a 500 ms double-click time gives 600, and a 900
            // ms setting gives 900.
            primaryCooldownTimer.Interval = Math.Max(600, SystemInformation.DoubleClickTime);
            ConfigureTray();
            WireEvents();
            // Runs with updatingDraft set, so loading saved values does not mark preferences dirty
            // or overwrite the device draft.
            ReadInitialDraft();
            // Set before subscribing to host.Changed, so a signal arriving immediately passes the
            // guard in QueueRefresh.
            constructed = true;
            host.Changed += HostChanged;
            // Can run before a window handle exists. OnHandleCreated queues a second refresh once
            // messages can be posted.
            RefreshSnapshot();
        }

        /// <summary>
        /// Shared base for every layout table: auto-sized, transparent, with no margin or padding,
        /// and adding rows when a cell beyond the last row is used.
        /// </summary>
        private static TableLayoutPanel Table(int columns) {
            return new TableLayoutPanel { ColumnCount = columns, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0), Padding = new Padding(0), BackColor = Color.Transparent, GrowStyle = TableLayoutPanelGrowStyle.AddRows };
        }

        /// <summary>
        /// Three columns of 50%, auto and 50% keep the mark, title and contact link centred
        /// whatever the form width.
        /// </summary>
        private Control BuildBrandFooter() {
            TableLayoutPanel footer = Table(3);
            footer.Name = "brandFooter";
            footer.Dock = DockStyle.Fill;
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            footer.Margin = new Padding(0, 12, 0, 0);
            TableLayoutPanel group = Table(3);
            group.Name = "brandGroup";
            group.AutoSize = true;
            group.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            group.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            group.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            group.Anchor = AnchorStyles.None;
            group.Margin = new Padding(0);
            LockMark mark = new LockMark();
            mark.Size = new Size(20, 20);
            mark.Anchor = AnchorStyles.None;
            mark.Margin = new Padding(0, 0, 8, 0);
            group.Controls.Add(mark, 0, 0);
            Label title = Theme.Label("LANROBEX 音量锁", true);
            title.Name = "headerTitle";
            title.Font = Theme.Heading; title.Margin = new Padding(0); title.Anchor = AnchorStyles.Left;
            group.Controls.Add(title, 1, 0);
            contactLink.Name = "contactLink";
            contactLink.Text = "联系我们";
            contactLink.Font = Theme.Ui;
            contactLink.AutoSize = false;
            contactLink.Size = new Size(72, 28);
            contactLink.Anchor = AnchorStyles.None;
            contactLink.Margin = new Padding(12, 0, 0, 0);
            contactLink.TextAlign = ContentAlignment.MiddleCenter;
            contactLink.LinkBehavior = LinkBehavior.HoverUnderline;
            // High-contrast mode uses the system hot-track colour instead of the theme purple. The
            // active and visited colours copy it, so the link never changes colour after a click.
            contactLink.LinkColor = SystemInformation.HighContrast ? SystemColors.HotTrack : Theme.Purple;
            contactLink.ActiveLinkColor = contactLink.LinkColor;
            contactLink.VisitedLinkColor = contactLink.LinkColor;
            contactLink.Cursor = Cursors.Hand;
            contactLink.TabStop = true;
            contactLink.TabIndex = 0;
            contactLink.AccessibleRole = AccessibleRole.Link;
            contactLink.AccessibleName = "联系我们，打开飞索洛官网";
            contactLink.AccessibleDescription = "在默认浏览器中打开官网，不改变音量锁定或设置。";
            tips.SetToolTip(contactLink, "在默认浏览器中打开飞索洛官网");
            group.Controls.Add(contactLink, 2, 0);
            footer.Controls.Add(group, 1, 0);
            return footer;
        }

        /// <summary>
        /// Builds the editor card. Rows are added out of creation order: target number, slider,
        /// draft hint, device row, then the centred apply button.
        /// </summary>
        private Control BuildEditor() {
            CardPanel card = new CardPanel { Emphasized = true };
            card.Name = "targetCard"; card.Dock = DockStyle.Fill; card.Padding = new Padding(14, 6, 14, 6); card.Margin = new Padding(0, 0, 0, 6);
            TableLayoutPanel body = Table(1);
            body.Dock = DockStyle.Top; body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Label deviceLabel = Theme.Label("输出设备");
            deviceLabel.Name = "deviceLabel";
            deviceLabel.Anchor = AnchorStyles.Left; deviceLabel.Margin = new Padding(0, 0, 8, 0);
            TableLayoutPanel deviceRow = Table(3);
            deviceRow.Name = "deviceRow";
            deviceRow.Dock = DockStyle.Fill;
            deviceRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            deviceRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            deviceRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            deviceRow.Margin = new Padding(0, 4, 0, 0);
            deviceCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            deviceCombo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            deviceCombo.Margin = new Padding(0);
            deviceCombo.IntegralHeight = false;
            deviceCombo.DropDownHeight = 220;
            deviceCombo.AccessibleName = "需要锁定的输出设备";
            deviceCombo.TabIndex = 0;
            // A fixed 38-pixel slot for the combo. The Layout handler stretches the combo to the
            // slot width and centres it vertically.
            Panel deviceSlot = new Panel();
            deviceSlot.Name = "deviceSlot";
            deviceSlot.Dock = DockStyle.Fill;
            deviceSlot.Height = 38;
            deviceSlot.Margin = new Padding(0, 0, 8, 0);
            deviceSlot.TabIndex = 0;
            deviceSlot.Controls.Add(deviceCombo);
            deviceSlot.Layout += delegate {
                if (deviceCombo.Width != deviceSlot.ClientSize.Width) {
                    deviceCombo.Width = deviceSlot.ClientSize.Width;
                }
                // Example: slot height 38 and combo height 24 give top 7. A combo taller than the
                // slot is pinned to 0 instead of going negative.
                int top = Math.Max(0, (deviceSlot.ClientSize.Height - deviceCombo.Height) / 2);
                if (deviceCombo.Top != top) {
                    deviceCombo.Top = top;
                }
            };
            // The combo's height can change when its font is scaled by FitPresentation. Re-running
            // the slot layout keeps it centred.
            deviceCombo.SizeChanged += delegate {
                if (!deviceSlot.IsDisposed) {
                    deviceSlot.PerformLayout();
                }
            };
            refreshButton.Margin = new Padding(0);
            refreshButton.Anchor = AnchorStyles.Right;
            refreshButton.TabIndex = 1;
            deviceRow.Controls.Add(deviceLabel, 0, 0);
            deviceRow.Controls.Add(deviceSlot, 1, 0);
            deviceRow.Controls.Add(refreshButton, 2, 0);
            TableLayoutPanel targetHero = Table(1);
            targetHero.Name = "targetHero";
            targetHero.Dock = DockStyle.Fill;
            targetHero.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The volume field is the main control. Give it a readable,
            // high-contrast presence; all other row spacing remains compact.
            targetHero.TabIndex = 0;
            targetHero.Margin = new Padding(0, 8, 0, 8);
            body.Controls.Add(targetHero, 0, 0);
            TableLayoutPanel targetActions = Table(1);
            targetActions.Name = "targetActions";
            targetActions.Dock = DockStyle.Fill;
            targetActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            targetActions.Padding = new Padding(40, 0, 40, 0);
            targetActions.Margin = new Padding(0);
            targetActions.TabIndex = 1;
            targetInput.Minimum = 0; targetInput.Maximum = 100; targetInput.DecimalPlaces = 0; targetInput.Increment = 1;
            targetInput.HeroAppearance = true;
            // This font is created here rather than taken from Theme, so it is tracked in
            // fittedFonts for disposal.
            targetInput.Font = new Font(Theme.Number.FontFamily, 34F, FontStyle.Bold, GraphicsUnit.Point); fittedFonts.Add(targetInput.Font); targetInput.ForeColor = Theme.Purple;
            targetInput.Width = 160; targetInput.TextAlign = HorizontalAlignment.Center; targetInput.Margin = new Padding(0, 0, 0, 2); targetInput.Anchor = AnchorStyles.None;
            targetInput.TabIndex = 0; targetInput.AccessibleName = "目标音量，0 到 100";
            tips.SetToolTip(targetInput, "直接输入音量；聚焦或悬停右侧可逐级微调。修改后需应用。");
            targetHero.Controls.Add(targetInput, 0, 0);
            targetSlider.Minimum = 0; targetSlider.Maximum = 100; targetSlider.SmallChange = 1; targetSlider.LargeChange = 5;
            targetSlider.AutoSize = false; targetSlider.Height = 36; targetSlider.BackColor = Theme.Surface; targetSlider.Dock = DockStyle.Fill; targetSlider.Margin = new Padding(0);
            targetSlider.TabIndex = 0; targetSlider.AccessibleName = "目标音量滑块，修改后须应用";
            draftHint.Font = Theme.Caption; draftHint.Dock = DockStyle.Fill; draftHint.AutoSize = false; draftHint.Height = 18;
            draftHint.AutoEllipsis = true;
            draftHint.TextAlign = ContentAlignment.MiddleCenter; draftHint.Margin = new Padding(0);
            targetActions.Controls.Add(targetSlider, 0, 0);
            // MinimumSize keeps the button at least 156×38 even with a short caption.
            // FitPresentation scales this minimum with everything else.
            applyButton.Anchor = AnchorStyles.None; applyButton.MinimumSize = new Size(156, 38); applyButton.Margin = new Padding(0);
            applyButton.TabIndex = 0;
            body.Controls.Add(targetActions, 0, 1);
            body.Controls.Add(draftHint, 0, 2);
            deviceRow.TabIndex = 2;
            body.Controls.Add(deviceRow, 0, 3);
            TableLayoutPanel applyRow = Table(3);
            applyRow.Name = "applyRow";
            applyRow.Dock = DockStyle.Fill;
            applyRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            applyRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            applyRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            applyRow.Margin = new Padding(0, 8, 0, 0);
            applyRow.TabIndex = 3;
            applyRow.Controls.Add(applyButton, 1, 0);
            body.Controls.Add(applyRow, 0, 4);
            tips.SetToolTip(applyButton, "只对当前选定的输出设备应用；其他输出设备和静音保持原样。");
            tips.SetToolTip(draftHint, "修改设备或数值只编辑草稿，点击“应用并锁定”后才生效；音量0不改变静音开关。");
            card.Controls.Add(body);
            return card;
        }

        /// <summary>
        /// Builds the status card. Row 0 holds the lamp, state and mute/correction details.
        /// statusDeviceLabel spans rows 0–1 on the right, row 1 holds the metrics area and row 2 a
        /// hidden status message.
        /// </summary>
        private Control BuildStatus() {
            CardPanel card = new CardPanel();
            card.Name = "statusCard";
            card.Dock = DockStyle.Fill; card.Padding = new Padding(14, 6, 14, 6); card.Margin = new Padding(0, 0, 0, 6);
            TableLayoutPanel body = Table(2);
            body.Name = "statusBody";
            body.Dock = DockStyle.Top;
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            TableLayoutPanel header = Table(2);
            header.Dock = DockStyle.Fill;
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.Margin = new Padding(0, 0, 0, 2);
            TableLayoutPanel state = Table(2);
            state.Name = "statusStateGroup";
            state.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            state.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            state.Anchor = AnchorStyles.Left;
            state.Margin = new Padding(0, 0, 10, 0);
            statusLamp.Anchor = AnchorStyles.None; stateLabel.Anchor = AnchorStyles.Left;
            state.Controls.Add(statusLamp, 0, 0); state.Controls.Add(stateLabel, 1, 0); header.Controls.Add(state, 0, 0);
            statusDeviceLabel.Dock = DockStyle.None; statusDeviceLabel.Anchor = AnchorStyles.Right;
            statusDeviceLabel.Margin = new Padding(8, 0, 0, 0);
            statusDeviceLabel.Width = 176; statusDeviceLabel.AutoSize = false; statusDeviceLabel.AutoEllipsis = true;
            statusDeviceLabel.TextAlign = ContentAlignment.MiddleRight; statusDeviceLabel.Font = Theme.Caption; statusDeviceLabel.Height = 20;
            body.Controls.Add(statusDeviceLabel, 1, 0);
            body.SetRowSpan(statusDeviceLabel, 2);
            body.Controls.Add(header, 0, 0);
            TableLayoutPanel lower = Table(1);
            lower.Dock = DockStyle.Fill; lower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            lower.Margin = new Padding(0, 2, 0, 2);
            // The metric table and the idle hint are both fill-docked children of this one
            // fixed-height panel. UpdateStatusHierarchy shows exactly one of them.
            Panel metricArea = new Panel(); metricArea.Dock = DockStyle.Fill; metricArea.Height = 38; metricArea.Margin = new Padding(0);
            TableLayoutPanel metrics = Table(2);
            metricGroup = metrics;
            metrics.Dock = DockStyle.Fill;
            metrics.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            currentMetric = Metric("当前音量", currentValue);
            currentMetric.Name = "currentMetric"; currentMetric.Margin = new Padding(0, 0, 24, 0); currentMetric.Anchor = AnchorStyles.Left;
            metrics.Controls.Add(currentMetric, 0, 0);
            targetMetric = Metric("锁定音量", lockedTargetValue);
            targetMetric.Name = "targetMetric"; targetMetric.Margin = new Padding(0, 0, 16, 0); targetMetric.Anchor = AnchorStyles.Left;
            metrics.Controls.Add(targetMetric, 1, 0);
            metricArea.Controls.Add(metrics);
            idleStatusHint.Name = "idleStatusHint"; idleStatusHint.Dock = DockStyle.Fill; idleStatusHint.AutoSize = false;
            idleStatusHint.AutoEllipsis = true; idleStatusHint.TextAlign = ContentAlignment.MiddleLeft; idleStatusHint.Font = Theme.Ui;
            metricArea.Controls.Add(idleStatusHint);
            lower.Controls.Add(metricArea, 0, 0);
            statusDeviceLabel.Name = "statusDeviceLabel";
            muteLabel.Name = "muteLabel"; correctionsLabel.Name = "correctionsLabel";
            muteLabel.Font = Theme.Caption;
            correctionsLabel.Font = Theme.Caption;
            TableLayoutPanel details = Table(2);
            details.Name = "statusDetailGroup";
            details.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            details.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            details.Dock = DockStyle.Fill; details.Margin = new Padding(0, 0, 0, 3);
            muteLabel.Margin = new Padding(0, 0, 10, 0); muteLabel.Anchor = AnchorStyles.Left;
            correctionsLabel.Anchor = AnchorStyles.Left;
            details.Controls.Add(muteLabel, 0, 0); details.Controls.Add(correctionsLabel, 1, 0);
            details.Anchor = AnchorStyles.Left;
            details.Margin = new Padding(0, 0, 8, 0); header.Controls.Add(details, 1, 0);
            tips.SetToolTip(muteLabel, "本工具只调整选定输出的音量，不改变静音开关。");
            body.Controls.Add(lower, 0, 1);
            statusMessage.Font = Theme.Caption;
            statusMessage.Dock = DockStyle.Fill;
            statusMessage.AutoSize = false;
            statusMessage.AutoEllipsis = true;
            statusMessage.Height = 20;
            statusMessage.Margin = new Padding(0);
            // Duplicate status prose is replaced by one compact neutral lane below
            // (and notices/faults remain in that lane). Keep an off-layout label for
            // its stable accessible value without stealing a row.
            statusMessage.Height = 1;
            // Though hidden, its text still feeds the state tooltip and stateLabel's accessible
            // description in RefreshSnapshot.
            statusMessage.Visible = false;
            body.Controls.Add(statusMessage, 0, 2);
            card.Controls.Add(body);
            return card;
        }

        /// <summary>
        /// Pairs a caption with a value label in two columns. The passed label is restyled in
        /// place, so the caller's field keeps pointing at the displayed control.
        /// </summary>
        private static Control Metric(string caption, Label value) {
            TableLayoutPanel panel = Table(2);
            panel.Dock = DockStyle.Fill;
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Label name = Theme.Label(caption); name.Font = Theme.Caption; name.Anchor = AnchorStyles.Left; name.Margin = new Padding(0, 0, 5, 0);
            value.Font = Theme.Metric; value.Anchor = AnchorStyles.Left; value.ForeColor = Theme.Text;
            panel.Controls.Add(name, 0, 0); panel.Controls.Add(value, 1, 0);
            return panel;
        }

        /// <summary>
        /// Builds the preferences card: heading with title and unsaved hint, three checkboxes in
        /// one row, and a save button spanning both rows on the right.
        /// </summary>
        private Control BuildPreferences() {
            CardPanel card = new CardPanel();
            card.Name = "preferencesCard";
            card.Dock = DockStyle.Fill; card.Padding = new Padding(14, 6, 14, 6); card.Margin = new Padding(0, 0, 0, 6);
            TableLayoutPanel body = Table(2);
            body.Name = "preferencesBody";
            body.Dock = DockStyle.Top;
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            TableLayoutPanel heading = Table(2);
            heading.Name = "preferencesHeading";
            heading.Dock = DockStyle.Fill; heading.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); heading.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Label title = Theme.Label("启动与窗口", true); title.Name = "preferencesTitle";
            title.Anchor = AnchorStyles.Left; title.Margin = new Padding(0, 0, 10, 0);
            preferencesHint.Font = Theme.Caption;
            preferencesHint.Dock = DockStyle.Fill;
            preferencesHint.AutoSize = false;
            preferencesHint.AutoEllipsis = true;
            preferencesHint.TextAlign = ContentAlignment.MiddleLeft;
            preferencesHint.Height = 20;
            preferencesHint.Margin = new Padding(0);
            savePreferencesButton.Margin = new Padding(8, 0, 0, 0); savePreferencesButton.Anchor = AnchorStyles.Right;
            heading.Controls.Add(title, 0, 0); heading.Controls.Add(preferencesHint, 1, 0); body.Controls.Add(heading, 0, 0);
            ConfigureCheck(loginStartupCheck, "登录后自动运行");
            ConfigureCheck(startHiddenCheck, "自启时隐藏到托盘");
            ConfigureCheck(closeToTrayCheck, "关闭窗口到托盘");
            TableLayoutPanel choices = Table(3);
            choices.Name = "preferencesChoices";
            for (int column = 0; column < 3; column++) {
                choices.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            }
            choices.Dock = DockStyle.Fill;
            choices.Margin = new Padding(0, 4, 0, 0);
            loginStartupCheck.Margin = new Padding(0, 0, 12, 2); startHiddenCheck.Margin = new Padding(0, 0, 12, 2); closeToTrayCheck.Margin = new Padding(0, 0, 0, 2);
            loginStartupCheck.Anchor = AnchorStyles.Left;
            startHiddenCheck.Anchor = AnchorStyles.Left;
            closeToTrayCheck.Anchor = AnchorStyles.Left;
            choices.Controls.Add(loginStartupCheck, 0, 0); choices.Controls.Add(startHiddenCheck, 1, 0); choices.Controls.Add(closeToTrayCheck, 2, 0);
            body.Controls.Add(choices, 0, 1);
            body.Controls.Add(savePreferencesButton, 1, 0);
            body.SetRowSpan(savePreferencesButton, 2);
            tips.SetToolTip(savePreferencesButton, "仅保存启动与窗口设置；不会应用当前设备与音量草稿。");
            // The hint is empty at build time. PreferencesEdited and a successful save both update
            // this tooltip to match the hint text.
            tips.SetToolTip(preferencesHint, preferencesHint.Text);
            tips.SetToolTip(loginStartupCheck, "仅在保存后设置当前用户登录 Windows 时自动运行；不创建服务或计划任务。");
            tips.SetToolTip(startHiddenCheck, "保存后用于下次自动启动；当前窗口不会立即隐藏。");
            tips.SetToolTip(closeToTrayCheck, "保存后，点右上角关闭只隐藏窗口。彻底退出请用托盘菜单。");
            card.Controls.Add(body);
            return card;
        }

        private static void ConfigureCheck(CheckBox check, string text) {
            check.Text = text; check.AutoSize = true; check.Margin = new Padding(0, 2, 0, 2); check.ForeColor = Theme.Text;
        }

        /// <summary>
        /// The tray icon is made visible during construction, so the menu is reachable even if the
        /// window is never shown. The cooldown timer's Tick is also wired here.
        /// </summary>
        private void ConfigureTray() {
            tray.Icon = applicationIcon; tray.Text = "LANROBEX 音量锁"; tray.Visible = true; tray.ContextMenuStrip = trayMenu;
            ToolStripMenuItem show = new ToolStripMenuItem("打开音量锁设置"); show.Click += delegate { ShowSettings(); };
            trayPause.Click += delegate { TogglePause(); };
            trayRestore.Click += delegate { RequestRestore(); };
            trayContact.Click += delegate { OpenContact(); };
            trayContact.AccessibleName = "联系我们，打开飞索洛官网";
            trayContact.ToolTipText = "在默认浏览器中打开飞索洛官网，不改变锁定状态。";
            ToolStripMenuItem quit = new ToolStripMenuItem("退出音量锁"); quit.Click += delegate { RequestQuit(); };
            trayMenu.Items.Add(show); trayMenu.Items.Add(trayPause); trayMenu.Items.Add(trayRestore); trayMenu.Items.Add(new ToolStripSeparator()); trayMenu.Items.Add(trayContact); trayMenu.Items.Add(quit);
            tray.DoubleClick += delegate { ShowSettings(); };
            primaryCooldownTimer.Tick += delegate { FinishPrimaryCooldown(); };
        }

        private void WireEvents() {
            contactLink.LinkClicked += delegate { OpenContact(); };
            // Clicking the notice only opens a dialog when there is notice text. An empty lane
            // does nothing.
            noticeLabel.Click += delegate {
                if (noticeDetail.Length > 0) {
                    MessageBox.Show(this, noticeDetail, "音量锁运行提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            // TextChanged fires while the user is still typing, before the value is committed. The
            // hint and buttons therefore follow the raw text, which TryReadDraftTarget parses.
            targetInput.TextChanged += delegate {
                if (updatingDraft) {
                    return;
                }
                UpdateDraftHint();
                UpdateButtons();
            };
            // Placeholder entries have no Device, so choosing one clears the device draft to null
            // and disables apply.
            deviceCombo.SelectedIndexChanged += delegate {
                if (updatingDraft) {
                    return;
                }
                DeviceChoice choice = deviceCombo.SelectedItem as DeviceChoice;
                draftDeviceId = choice == null || choice.Device == null ? null : choice.Device.Id;
                UpdateDraftHint();
                UpdateButtons();
                tips.SetToolTip(deviceCombo, choice == null ? "请选择输出设备" : choice.Text);
            };
            targetInput.ValueChanged += delegate {
                if (updatingDraft) {
                    return;
                }
                // The guard stops the slider's own ValueChanged handler from writing back into
                // targetInput. This handler then updates the hint and buttons once.
                updatingDraft = true; targetSlider.Value = decimal.ToInt32(targetInput.Value); updatingDraft = false;
                UpdateDraftHint(); UpdateButtons();
            };
            targetSlider.ValueChanged += delegate {
                if (updatingDraft) {
                    return;
                }
                // Mirror of the number-box sync. The slider's integer value is copied into the
                // number box under the same guard.
                updatingDraft = true; targetInput.Value = targetSlider.Value; updatingDraft = false;
                UpdateDraftHint(); UpdateButtons();
            };
            loginStartupCheck.CheckedChanged += PreferencesEdited;
            startHiddenCheck.CheckedChanged += PreferencesEdited;
            closeToTrayCheck.CheckedChanged += PreferencesEdited;
            refreshButton.Click += delegate {
                // No operation name is passed, so refreshing never sets pendingOperation. Only
                // actionRunning blocks other actions while it runs.
                RunOperation(delegate { host.RefreshDevices(); }, "已请求刷新");
            };
            applyButton.Click += delegate {
                // The same conditions that disable the button are checked again, since a click can
                // already be queued when the state changes.
                if (actionRunning || primaryCoolingDown || previewMode || !snapshotAvailable || pendingOperation != null) {
                    return;
                }
                // When the draft equals the active restorable lock, the primary button is a
                // restore button. The cooldown starts before the request so a repeat click is
                // ignored.
                if (primaryIsRestore) {
                    StartPrimaryCooldown();
                    RequestRestore();
                    return;
                }
                DeviceChoice choice = deviceCombo.SelectedItem as DeviceChoice;
                if (choice == null || choice.Device == null || string.IsNullOrWhiteSpace(choice.Device.Id)) {
                    ShowFeedback("请先明确选择一个输出设备。", true);
                    return;
                }
                if (previewMode || legacyRunning || !snapshotAvailable || pendingOperation != null) { return; }
                int target;
                // Validates the typed text rather than the control's value, because the value may
                // still hold the last committed number.
                if (!TryReadDraftTarget(out target)) {
                    ShowFeedback("请输入 0–100 的整数，再应用锁定。", true);
                    targetInput.Focus();
                    return;
                }
                // The text has just been validated, so committing the edit makes targetInput.Value
                // equal the number that was checked.
                targetInput.CommitEdit();
                target = decimal.ToInt32(targetInput.Value);
                // A private copy keeps the submitted device fixed even if UpdateDevices rebuilds
                // the combo during the host call.
                DeviceInfo selected = CopyDevice(choice.Device);
                // Re-applying an exact, confirmed lock does nothing: same endpoint, target reached
                // and lock enabled.
                if (currentStatus.State == LockState.Locked && currentStatus.Enabled &&
                    currentStatus.Current == target && currentStatus.Target == target &&
                    string.Equals(selected.Id, currentStatus.EndpointId, StringComparison.Ordinal)) {
                    return;
                }
                // Targets of 80 or more need explicit confirmation. The default button is the
                // second one (No), so pressing Enter cancels.
                if (target >= 80 && MessageBox.Show(this, "目标音量为 " + target.ToString() + "，可能明显提高耳机或扬声器响度。请先确认播放器和外部设备音量，避免听力风险。\n\n是否应用并锁定？", "确认较高音量", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) {
                    return;
                }
                StartPrimaryCooldown();
                // Records "apply" with the endpoint and target, so ReconcilePendingOperation can
                // tell when the host reports that exact lock.
                RunOperation(delegate { host.Apply(selected, target); }, "已提交锁定", "apply", selected.Id, target);
            };
            savePreferencesButton.Click += delegate {
                if (previewMode) { return; }
                bool saved = RunOperation(delegate {
                    host.SavePreferences(loginStartupCheck.Checked, startHiddenCheck.Checked, closeToTrayCheck.Checked);
                    // Do not optimistically adopt a persistence path assumed to succeed.
                    // The successful operation rebuilds from the host's effective snapshot.
                    effectiveCloseToTray = host.Settings.CloseToTray;
                }, "设置已保存");
                // A failed save leaves preferencesDirty set and the unsaved hint visible, so the
                // user can retry.
                if (saved) {
                    preferencesDirty = false;
                    preferencesHint.Text = "";
                    preferencesHint.ForeColor = Theme.Muted;
                    tips.SetToolTip(preferencesHint, preferencesHint.Text);
                    UpdateButtons();
                }
            };
        }

        /// <summary>
        /// Shared by all three checkboxes. The updatingDraft guard keeps ReadInitialDraft from
        /// marking freshly loaded values as unsaved.
        /// </summary>
        private void PreferencesEdited(object sender, EventArgs args) {
            if (updatingDraft) {
                return;
            }
            preferencesDirty = true; preferencesHint.Text = previewMode ? "仅预览" : "未保存"; preferencesHint.ForeColor = Theme.Purple;
            tips.SetToolTip(preferencesHint, preferencesHint.Text); UpdateButtons();
        }

        /// <summary>
        /// Accepts only whole numbers within 0–100 in the current culture. Examples: "75" passes,
        /// "101" and "-1" fail the range test, and "7.5" or an empty box fails parsing.
        /// </summary>
        private bool TryReadDraftTarget(out int target) {
            return int.TryParse(targetInput.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out target) && target >= 0 && target <= 100;
        }

        /// <summary>
        /// Loads saved settings into the draft and checkboxes. A missing settings object yields
        /// AppSettings defaults. A stored target of 150 is clamped to 100 and −5 to 0.
        /// </summary>
        private void ReadInitialDraft() {
            updatingDraft = true;
            try {
                try {
                    AppSettings saved = host.Settings ?? new AppSettings();
                    draftDeviceId = saved.EndpointId; savedDeviceName = saved.DeviceName;
                    targetInput.Value = Math.Max(0, Math.Min(100, saved.Target));
                    targetSlider.Value = decimal.ToInt32(targetInput.Value);
                    // The login-startup box reflects host.LoginStartup rather than the saved
                    // settings object.
                    loginStartupCheck.Checked = host.LoginStartup; startHiddenCheck.Checked = saved.StartHidden;
                    closeToTrayCheck.Checked = saved.CloseToTray; effectiveCloseToTray = saved.CloseToTray;
                } catch (Exception error) {
                    ShowFeedback("读取已保存设置失败：" + error.Message, true);
                }
            } finally {
                updatingDraft = false;
            }
        }

        /// <summary>
        /// Field-by-field copy of a device. Callers pass only non-null devices.
        /// </summary>
        private static DeviceInfo CopyDevice(DeviceInfo device) {
            return new DeviceInfo {
                Id = device.Id, Name = device.Name, Active = device.Active, Volume = device.Volume, Muted = device.Muted, Error = device.Error
            };
        }

        /// <summary>
        /// Rebuilds the device combo from the host list. Entries without an id are dropped, index 0
        /// is always a placeholder, and the draft device is reselected by exact ordinal id match.
        /// </summary>
        private void UpdateDevices(IList<DeviceInfo> devices) {
            List<DeviceInfo> copied = new List<DeviceInfo>();
            if (devices != null) {
                foreach (DeviceInfo device in devices) {
                    if (device != null && !string.IsNullOrWhiteSpace(device.Id)) {
                        copied.Add(CopyDevice(device));
                    }
                }
            }
            // The fingerprint leaves out volume, mute and error, so routine volume changes do not
            // rebuild the list or disturb an open drop-down.
            string fingerprint = "";
            foreach (DeviceInfo device in copied) {
                fingerprint += device.Id + "\n" + device.Name + "\n" + device.Active + "\n";
            }
            // devicesFingerprint starts null, so the first call always builds. With no devices the
            // fingerprint is "", and the placeholder item keeps the count above 0, so later empty
            // lists are skipped.
            if (fingerprint == devicesFingerprint && deviceCombo.Items.Count > 0) { return; }
            devicesFingerprint = fingerprint;
            DeviceChoice oldChoice = deviceCombo.SelectedItem as DeviceChoice;
            DeviceInfo oldDevice = oldChoice == null ? null : oldChoice.Device;
            // The guard keeps SelectedIndexChanged from replacing draftDeviceId while items are
            // cleared and re-added.
            updatingDraft = true; deviceCombo.BeginUpdate();
            try {
                deviceCombo.Items.Clear();
                deviceCombo.Items.Add(new DeviceChoice { Text = copied.Count == 0 ? "暂无输出设备，请连接后刷新" : "请选择需要锁定的输出设备" });
                int selected = 0;
                foreach (DeviceInfo device in copied) {
                    string name = string.IsNullOrWhiteSpace(device.Name) ? "未命名输出设备" : device.Name;
                    deviceCombo.Items.Add(new DeviceChoice { Device = device, Text = name + (device.Active ? "" : " · 未连接") });
                    if (string.Equals(device.Id, draftDeviceId, StringComparison.Ordinal)) {
                        selected = deviceCombo.Items.Count - 1;
                    }
                }
                if (!string.IsNullOrWhiteSpace(draftDeviceId) && selected == 0) {
                    DeviceInfo missing = new DeviceInfo {
                        Id = draftDeviceId,
                        Name = oldDevice == null ? (string.IsNullOrWhiteSpace(savedDeviceName) ? "已保存的输出设备" : savedDeviceName) : oldDevice.Name,
                        Active = false
                    };
                    deviceCombo.Items.Add(new DeviceChoice { Device = missing, Text = missing.Name + " · 未连接（保留草稿）" });
                    selected = deviceCombo.Items.Count - 1;
                }
                deviceCombo.SelectedIndex = selected;
                DeviceChoice selectedChoice = deviceCombo.SelectedItem as DeviceChoice;
                tips.SetToolTip(deviceCombo, selectedChoice == null ? "请选择输出设备" : selectedChoice.Text);
            } finally {
                deviceCombo.EndUpdate(); updatingDraft = false;
            }
        }

        /// <summary>
        /// May be raised on any thread. It only marks a refresh as pending and asks QueueRefresh to
        /// post one.
        /// </summary>
        private void HostChanged() {
            refreshPending = true;
            QueueRefresh();
        }

        /// <summary>
        /// Coalesces refresh requests. Example: three Changed signals before the UI thread runs
        /// produce one posted callback, because only the first swap of refreshQueued from 0 to 1
        /// posts.
        /// </summary>
        private void QueueRefresh() {
            // Without a handle BeginInvoke cannot post. OnHandleCreated queues a refresh once the
            // handle exists, so nothing is lost.
            if (disposingForm || IsDisposed || Disposing || !IsHandleCreated || !constructed) { return; }
            if (Interlocked.Exchange(ref refreshQueued, 1) != 0) {
                return;
            }
            try {
                BeginInvoke((MethodInvoker)delegate {
                    // Cleared before the snapshot is read, so a signal arriving during
                    // RefreshSnapshot can post its own callback.
                    Interlocked.Exchange(ref refreshQueued, 0);
                    if (disposingForm || IsDisposed || Disposing) { return; }
                    refreshPending = false;
                    RefreshSnapshot();
                    // A host change can arrive while this UI callback is already draining.
                    // Queue one follow-up so an apply/status/device publication after the
                    // read loop cannot remain permanently unpainted.
                    if (refreshPending) { QueueRefresh(); }
                });
            } catch (InvalidOperationException) {
                // Handle disappeared between the guard and BeginInvoke; allow the next signal.
                Interlocked.Exchange(ref refreshQueued, 0);
            }
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // The constructor's final refresh may run before this native message pump
            // is ready; catch up once a real handle exists.
            if (constructed) { QueueRefresh(); }
        }

        /// <summary>
        /// Takes a fresh snapshot and fits the window again after it is on screen. OnLoad has
        /// already fitted once.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            RefreshSnapshot();
            FitWorkingArea();
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            FitWorkingArea();
        }

        private void FitWorkingArea() {
            FitAvailableArea(Screen.FromControl(this).WorkingArea);
        }

        /// <summary>
        /// Shrinks the form to the monitor's working area minus a 24-pixel margin. The whole layout
        /// is scaled down in passes until root's preferred size fits.
        /// </summary>
        private void FitAvailableArea(Rectangle area) {
            if (area.Width <= 0 || area.Height <= 0) {
                return;
            }
            int availableWidth = Math.Max(1, area.Width - 24);
            int availableHeight = Math.Max(1, area.Height - 24);
            // Chrome is the border and title bar, so the client-size limits are the available
            // space minus that frame.
            int chromeWidth = Width - ClientSize.Width;
            int chromeHeight = Height - ClientSize.Height;
            int maxWidth = Math.Max(1, availableWidth - chromeWidth);
            int maxHeight = Math.Max(1, availableHeight - chromeHeight);
            // Clears the starting minimum size, which would otherwise stop ClientSize from
            // shrinking below 640×480.
            MinimumSize = Size.Empty;
            ClientSize = new Size(Math.Min(ClientSize.Width, maxWidth), Math.Min(ClientSize.Height, maxHeight));
            PerformLayout(); root.PerformLayout();
            // Each pass asks root for its preferred size at the current width. Example: maxHeight
            // 637 and preferred height 800 give ratio 0.796. Ratios are capped at 0.94 per pass.
            for (int pass = 0; pass < 6; pass++) {
                Size preferred = root.GetPreferredSize(new Size(ClientSize.Width, 0));
                if (preferred.Height <= maxHeight && preferred.Width <= maxWidth) {
                    break;
                }
                // Whole logical points keep Windows Forms from shrinking a font to its
                // float minimum and leaving near-zero controls. Scale all five rows so
                // required preferences stay in the same order instead of being hidden.
                float heightRatio = (float)maxHeight / Math.Max(1, preferred.Height);
                float widthRatio = (float)maxWidth / Math.Max(1, preferred.Width);
                float ratio = Math.Min(0.94F, Math.Min(heightRatio, widthRatio));
                // Stops when the next ratio would take compactScale under 0.64. Example: after 0.8
                // has been applied, a further 0.75 would give 0.6 and is refused.
                if (ratio <= 0F || compactScale * ratio < 0.64F) {
                    break;
                }
                FitPresentation(root, ratio);
                compactScale *= ratio;
                root.PerformLayout();
            }
            Size final = root.GetPreferredSize(new Size(ClientSize.Width, 0));
            // The final height is at least the current client height and the laid-out content
            // height, but never more than maxHeight.
            ClientSize = new Size(ClientSize.Width, Math.Min(maxHeight, Math.Max(ClientSize.Height, final.Height)));
            MinimumSize = Size;
            // Pulls the window back inside the working area. Example: area 0–1920, Width 656 and
            // Left 1500 give Left 1264.
            Location = new Point(Math.Max(area.Left, Math.Min(Left, area.Right - Width)), Math.Max(area.Top, Math.Min(Top, area.Bottom - Height)));
        }

        /// <summary>
        /// Records the whole subtree before anything changes. Each control then scales from its own
        /// values in this pass, not from a font its parent has just been given.
        /// </summary>
        private static void CapturePresentation(Control control, List<PresentationMeasure> measures) {
            measures.Add(new PresentationMeasure {
                Control = control, Font = control.Font, Padding = control.Padding, Margin = control.Margin,
                Minimum = control.MinimumSize, Size = control.Size
            });
            foreach (Control child in control.Controls) {
                CapturePresentation(child, measures);
            }
        }

        /// <summary>
        /// Scales every control under the given root by one ratio, inside one
        /// SuspendLayout/ResumeLayout pair so the layout runs only once.
        /// </summary>
        private void FitPresentation(Control control, float ratio) {
            List<PresentationMeasure> measures = new List<PresentationMeasure>();
            CapturePresentation(control, measures);
            control.SuspendLayout();
            try {
                foreach (PresentationMeasure item in measures) {
                    Control current = item.Control;
                    // A new point-sized font for each control, with a 6-point floor. Example: 9 pt
                    // at ratio 0.8 becomes 7.2 pt, and 7 pt at 0.8 stays at 6 pt.
                    Font font = new Font(item.Font.FontFamily, Math.Max(6F, item.Font.SizeInPoints * ratio), item.Font.Style, GraphicsUnit.Point);
                    fittedFonts.Add(font); current.Font = font;
                    current.Padding = ScalePadding(item.Padding, ratio);
                    current.Margin = ScalePadding(item.Margin, ratio);
                    current.MinimumSize = new Size((int)Math.Round(item.Minimum.Width * ratio), (int)Math.Round(item.Minimum.Height * ratio));
                    // Auto-sized controls and layout tables size themselves. Only fixed-size
                    // controls get a scaled width and height, each at least 1 pixel.
                    if (!current.AutoSize && !(current is TableLayoutPanel)) {
                        current.Width = Math.Max(1, (int)Math.Round(item.Size.Width * ratio));
                        current.Height = Math.Max(1, (int)Math.Round(item.Size.Height * ratio));
                    }
                }
            } finally { control.ResumeLayout(true); }
        }

        /// <summary>
        /// Scales and rounds each side separately. Example: Padding(14, 6, 14, 6) at 0.8 gives (11,
        /// 5, 11, 5).
        /// </summary>
        private static Padding ScalePadding(Padding padding, float ratio) {
            return new Padding((int)Math.Round(padding.Left * ratio), (int)Math.Round(padding.Top * ratio), (int)Math.Round(padding.Right * ratio), (int)Math.Round(padding.Bottom * ratio));
        }

        /// <summary>
        /// Reads every host property and repaints the status card, notice lane, draft hint and
        /// buttons. ReconcilePendingOperation runs before UpdateButtons, so a confirmed operation
        /// re-enables the controls in the same pass.
        /// </summary>
        private void RefreshSnapshot() {
            if (disposingForm || IsDisposed) { return; }
            try {
                previewMode = host.PreviewMode;
                // The title marks read-only preview mode, and every control path below also checks
                // previewMode.
                Text = previewMode ? "LANROBEX 音量锁 · 1.4.8 只读预览" : "LANROBEX 音量锁 · 1.4.8";
                legacyRunning = host.LegacyLockRunning;
                LockStatus source = host.Status ?? new LockStatus();
                currentSourceStatus = source;
                // A field copy is used for all comparisons. The original reference is kept in
                // currentSourceStatus only to detect newly published status objects.
                currentStatus = new LockStatus {
                    State=source.State, EndpointId=source.EndpointId, DeviceName=source.DeviceName,
                    Target=source.Target, Current=source.Current, Muted=source.Muted, Corrections=source.Corrections,
                    Message=source.Message, Enabled=source.Enabled, CanRestore=source.CanRestore
                };
                AppSettings snapshotSettings = host.Settings;
                if (snapshotSettings != null) {
                    effectiveCloseToTray = snapshotSettings.CloseToTray;
                    configuredEndpointId = snapshotSettings.EndpointId;
                }
                // Set only after status and settings were read without an exception. Every action
                // button requires it.
                snapshotAvailable = true;
                ReconcilePendingOperation();
                UpdateDevices(host.Devices);
                // A connecting state with a known current volume is shown as restoring when the
                // lock is disabled but restorable, otherwise as confirming. Every other state uses
                // StateName.
                stateLabel.Text = previewMode ? "界面预览" : currentStatus.State == LockState.Connecting && currentStatus.Current.HasValue ? (!currentStatus.Enabled && currentStatus.CanRestore ? "正在恢复" : "正在确认") : StateName(currentStatus.State);
                statusLamp.LampColor = previewMode ? Theme.Purple : StateColor(currentStatus.State);
                stateLabel.ForeColor = statusLamp.LampColor;
                statusDeviceLabel.Text = string.IsNullOrWhiteSpace(currentStatus.DeviceName) ? "尚未锁定输出设备" : currentStatus.DeviceName;
                tips.SetToolTip(statusDeviceLabel, statusDeviceLabel.Text);
                currentValue.Text = ValidVolume(currentStatus.Current) ? currentStatus.Current.Value.ToString() : "—";
                // A locked target is shown only when an endpoint is set and the target lies within
                // 0–100. Otherwise a dash is shown.
                lockedTargetValue.Text = !string.IsNullOrWhiteSpace(currentStatus.EndpointId) && ValidVolume(currentStatus.Target) ? currentStatus.Target.ToString() : "—";
                muteLabel.Text = currentStatus.Muted.HasValue ? (currentStatus.Muted.Value ? "静音中" : "未静音") : "静音状态未知";
                // Negative correction counts are shown as 0.
                correctionsLabel.Text = "已纠正 " + Math.Max(0L, currentStatus.Corrections).ToString() + " 次";
                UpdateStatusHierarchy();
                statusMessage.Text = string.IsNullOrWhiteSpace(currentStatus.Message) ? StateMessage(currentStatus.State) : currentStatus.Message;
                tips.SetToolTip(statusMessage, statusMessage.Text); tips.SetToolTip(stateLabel, statusMessage.Text);
                stateLabel.AccessibleDescription = statusMessage.Text;
                // Builds the notice from up to three lines: the preview note, the legacy-tool
                // warning and the host notice. A host notice that merely repeats the preview note
                // is skipped, and the status message fills in only in the Error state with nothing
                // else.
                string notice = previewMode ? "预览模式：可编辑草稿，不控制音量、不保存设置。" : "";
                if (legacyRunning) {
                    notice += (notice.Length > 0 ? "\n" : "") + "检测到旧版音量锁仍在运行。请先退出旧工具，再应用或继续锁定，避免互相纠正。";
                }
                string hostNotice = host.Notice; bool previewNotice = previewMode && hostNotice != null && hostNotice.StartsWith("预览模式", StringComparison.Ordinal);
                if (!string.IsNullOrWhiteSpace(hostNotice) && !previewNotice) { notice += (notice.Length > 0 ? "\n" : "") + hostNotice; }
                if (string.IsNullOrWhiteSpace(notice) && currentStatus.State == LockState.Error) { notice = statusMessage.Text; }
                noticeDetail = notice;
                // Every line-break form becomes a separator, so the one-line label never wraps.
                // noticeDetail keeps the original breaks.
                noticeLabel.Text = notice.Replace("\r\n", " · ").Replace("\n", " · ").Replace("\r", " · ");
                noticeLabel.AccessibleDescription = noticeDetail;
                tips.SetToolTip(noticeLabel, noticeDetail);
                noticeLabel.Cursor = notice.Length > 0 ? Cursors.Hand : Cursors.Default;
                // High-contrast mode uses system colours only. Otherwise amber is used for a
                // running legacy tool, red for errors, and a tinted background only when there is
                // a notice.
                noticeLabel.BackColor = SystemInformation.HighContrast ? SystemColors.Control : (notice.Length == 0 ? Theme.Background : (legacyRunning ? Theme.AmberSoft : (currentStatus.State == LockState.Error ? Theme.RedSoft : Theme.Background)));
                noticeLabel.ForeColor = SystemInformation.HighContrast ? SystemColors.ControlText : (legacyRunning ? Theme.Amber : (currentStatus.State == LockState.Error ? Theme.Red : (previewMode ? Theme.Purple : Theme.Muted)));
                UpdateInformationLane(); UpdateDraftHint(); UpdateButtons();
                string trayText = "LANROBEX 音量锁 · " + (previewMode ? "预览" : StateName(currentStatus.State));
                // Truncated to 63 characters before assignment, keeping the tray tooltip within
                // NotifyIcon's text length limit.
                tray.Text = trayText.Length > 63 ? trayText.Substring(0, 63) : trayText;
            } catch (Exception error) {
                // Never clear pendingOperation on a failed read. The next successful
                // snapshot must still be able to prove whether a native operation ended.
                snapshotAvailable = false;
                stateLabel.Text = "状态读取失败"; stateLabel.ForeColor = Theme.Red; statusLamp.LampColor = Theme.Red;
                currentValue.Text = "—"; lockedTargetValue.Text = "—";
                UpdateStatusHierarchy();
                ShowFeedback("状态暂不可用：" + error.Message, true);
                UpdateButtons();
            }
        }

        /// <summary>
        /// A volume is usable only when present and within 0–100. Null, −1 and 101 all count as
        /// unknown.
        /// </summary>
        private static bool ValidVolume(int? value) {
            return value.HasValue && value.Value >= 0 && value.Value <= 100;
        }

        /// <summary>
        /// The card counts as idle only when there is nothing to report: idle state, disabled,
        /// nothing restorable, no endpoint, no valid current volume, unknown mute and no
        /// corrections. The metrics then give way to a single hint.
        /// </summary>
        private void UpdateStatusHierarchy() {
            bool idle = snapshotAvailable && !previewMode && !legacyRunning &&
                currentStatus.State == LockState.Idle && !currentStatus.Enabled &&
                !currentStatus.CanRestore && string.IsNullOrWhiteSpace(currentStatus.EndpointId) &&
                !ValidVolume(currentStatus.Current) && !currentStatus.Muted.HasValue &&
                currentStatus.Corrections <= 0;
            currentMetric.Visible = !idle; targetMetric.Visible = !idle; metricGroup.Visible = !idle;
            idleStatusHint.Visible = idle;
            if (idle) { idleStatusHint.BringToFront(); }
            // Mute and correction captions are shown only when they carry information: a known
            // mute state or at least one correction.
            statusDeviceLabel.Visible = !idle; muteLabel.Visible = currentStatus.Muted.HasValue; correctionsLabel.Visible = currentStatus.Corrections > 0;
        }

        private static string StateName(LockState state) {
            switch (state) {
                case LockState.Connecting: return "正在连接";
                case LockState.Locked: return "锁定中";
                case LockState.Paused: return "已暂停锁定";
                case LockState.WaitingDevice: return "等待原设备连接";
                case LockState.Error: return "锁定异常";
                case LockState.Restored: return "已取消并恢复";
                default: return "待命";
            }
        }

        /// <summary>
        /// Idle, Paused, Restored and any other unlisted state all fall through to green.
        /// </summary>
        private static Color StateColor(LockState state) {
            if (state == LockState.Error) { return Theme.Red; }
            if (state == LockState.Connecting || state == LockState.WaitingDevice) { return Theme.Amber; }
            if (state == LockState.Locked) { return Theme.Cyan; }
            return Theme.Green;
        }

        private static string StateMessage(LockState state) {
            switch (state) {
                case LockState.Locked: return "系统音量被改变时，将纠正回已应用目标。其他设备保持原样。";
                case LockState.Paused: return "已暂停纠正音量；可在托盘菜单继续上次配置，或应用上方新草稿。";
                case LockState.Connecting: return "正在连接选定设备，请以实际锁定状态为准。";
                case LockState.WaitingDevice: return "只等待原设备，不会自动改锁其他设备。";
                case LockState.Error: return "请检查设备连接后重试；不会自动切换到其他设备。";
                case LockState.Restored: return "已取消本次锁定，已恢复锁定前记录的原音量；静音保持不变。";
                default: return "选好设备和目标音量后，点击“应用并锁定”。";
            }
        }

        /// <summary>
        /// Recomputes the caption under the slider. Example: draft device equals the status
        /// endpoint and both targets are 40, so the caption is empty and muted. Changing the draft
        /// to 45 shows the unapplied caption in purple.
        /// </summary>
        private void UpdateDraftHint() {
            if (previewMode) { draftHint.Text = "仅预览"; draftHint.ForeColor = Theme.Purple; return; }
            int displayed;
            if (!TryReadDraftTarget(out displayed)) {
                draftHint.Text = "请输入 0–100 的整数";
                draftHint.ForeColor = Theme.Purple;
                return;
            }
            bool matches = string.Equals(draftDeviceId, currentStatus.EndpointId, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(draftDeviceId) && displayed == currentStatus.Target;
            // A draft of 0 always shows the note that mute stays unchanged, even when it already
            // matches the lock.
            draftHint.Text = displayed == 0 ? "音量0 · 静音不变" : (matches ? "" : "尚未应用");
            draftHint.ForeColor = matches ? Theme.Muted : Theme.Purple;
        }

        /// <summary>
        /// Derives every action's caption, enabled state and accessible text from the draft,
        /// currentStatus and pendingOperation. It runs after each edit, snapshot, operation and
        /// cooldown change.
        /// </summary>
        private void UpdateButtons() {
            DeviceChoice choice = deviceCombo.SelectedItem as DeviceChoice;
            bool hasDevice = choice != null && choice.Device != null && !string.IsNullOrWhiteSpace(choice.Device.Id);
            bool hasRememberedEndpoint = !string.IsNullOrWhiteSpace(configuredEndpointId) || !string.IsNullOrWhiteSpace(currentStatus.EndpointId);
            bool canResume = !currentStatus.Enabled; bool localPending = pendingOperation != null;
            int target; bool validTarget = TryReadDraftTarget(out target);
            // same is true when the valid draft names the status endpoint and target. Example:
            // endpoint X at 50 and draft X at 50 give true, while draft X at 55 gives false.
            bool same = validTarget && hasDevice && string.Equals(choice.Device.Id, currentStatus.EndpointId, StringComparison.Ordinal) && target == currentStatus.Target;
            bool locked = same && currentStatus.Current == currentStatus.Target && currentStatus.State == LockState.Locked && currentStatus.Enabled;
            bool retriableFault = same && currentStatus.State == LockState.Error && currentStatus.Enabled;
            // The primary button becomes a restore button only for an unchanged draft with a
            // restorable session. A faulted but still enabled lock shows retry instead.
            primaryIsRestore = same && currentStatus.CanRestore && !retriableFault;
            bool restoreAvailable = currentStatus.CanRestore && !same;
            // The caption priority runs from a pending restore or apply, through retry, restore
            // and confirmed lock, to "apply new settings" when another session is restorable, then
            // the default apply.
            applyButton.Text = pendingOperation == "restore" ? "正在恢复…" : (pendingOperation == "apply" ? "正在应用…" : (retriableFault ? "重试锁定" : (primaryIsRestore ? "取消并恢复" : (locked && !previewMode ? "已锁定" : (restoreAvailable ? "应用新设置" : "应用并锁定")))));
            applyButton.SecondaryAction = primaryIsRestore || pendingOperation == "restore"; applyButton.CoralAction = primaryIsRestore || pendingOperation == "restore";
            // In restore mode the button needs only a restorable session. Otherwise it needs a
            // real device, a lock that is not already confirmed and no running legacy tool.
            applyButton.Enabled = !actionRunning && !primaryCoolingDown && !localPending && snapshotAvailable && !previewMode && (primaryIsRestore ? currentStatus.CanRestore : (hasDevice && !locked && !legacyRunning));
            applyButton.AccessibleName = primaryIsRestore ? "取消锁定并恢复原音量" : (retriableFault ? "重试所选输出音量锁定" : "应用并锁定所选输出音量");
            applyButton.AccessibleDescription = pendingOperation != null ? "已提交，等待实际状态确认；请勿重复操作。" : (previewMode ? "预览模式不控制实际音量。" : (primaryIsRestore ? "取消当前会话并恢复开始锁定前的原音量，静音不变。" : (retriableFault ? "对当前设备和目标重新尝试锁定；本次原音量仍保留，可从托盘取消并恢复。" : (locked ? "当前设备和目标已经锁定；修改设备或音量草稿后可重新应用。" : "应用当前选定设备和目标草稿；托盘仍可单独取消恢复当前会话，不采用新草稿。"))));
            tips.SetToolTip(applyButton, applyButton.AccessibleDescription);
            refreshButton.Enabled = !actionRunning;
            trayPause.Text = pendingOperation == "pause" ? "正在暂停…" : (pendingOperation == "resume" ? "正在继续…" : (canResume ? "继续锁定" : "暂停锁定"));
            // Pause/resume needs a remembered endpoint from settings or status. Resuming, but not
            // pausing, is blocked while a legacy tool runs.
            trayPause.Enabled = !actionRunning && !localPending && snapshotAvailable && hasRememberedEndpoint && !previewMode && (!canResume || !legacyRunning);
            trayPause.ToolTipText = canResume ? "继续上次已应用的设备与目标，不采用尚未应用的草稿。" : "停止纠正音量，保留已应用设备和目标，稍后可继续。";
            trayRestore.Text = pendingOperation == "restore" ? "正在恢复…" : "取消并恢复原音量";
            trayRestore.Enabled = !actionRunning && !localPending && snapshotAvailable && currentStatus.CanRestore && !previewMode;
            trayRestore.ToolTipText = "恢复当前会话开始前的原音量；不采用尚未应用的设备和数值草稿，静音不变。";
            // Saving needs unsaved checkbox edits and a readable snapshot, and is unavailable in
            // preview mode.
            savePreferencesButton.Enabled = !actionRunning && snapshotAvailable && preferencesDirty && !previewMode;
        }

        /// <summary>
        /// Restarts the timer on every call, so repeated presses extend the cooldown instead of
        /// stacking ticks.
        /// </summary>
        private void StartPrimaryCooldown() {
            primaryCoolingDown = true;
            primaryCooldownTimer.Stop();
            primaryCooldownTimer.Start();
            UpdateButtons();
        }

        /// <summary>
        /// Called on the timer tick. The button refresh is skipped once the form is being disposed.
        /// </summary>
        private void FinishPrimaryCooldown() {
            primaryCooldownTimer.Stop();
            primaryCoolingDown = false;
            if (!disposingForm && !IsDisposed) {
                UpdateButtons();
            }
        }

        /// <summary>
        /// Checks the same guards as the tray item, then records the current endpoint and target so
        /// reconciliation can match the Restored state reported for them.
        /// </summary>
        private void RequestRestore() {
            if (actionRunning || previewMode || !snapshotAvailable || pendingOperation != null || !currentStatus.CanRestore) {
                return;
            }
            RunOperation(delegate { host.Restore(); }, "已请求恢复", "restore", currentStatus.EndpointId, currentStatus.Target);
        }

        /// <summary>
        /// Pause and resume toggle from the host's enabled flag. Resume re-applies the saved
        /// endpoint and target, never the unapplied draft. It only does so when the saved settings
        /// were enabled. Otherwise Pause is called, which the host toggles.
        /// </summary>
        private void TogglePause() {
            AppSettings settings;
            if (previewMode || !snapshotAvailable || pendingOperation != null ||
                (legacyRunning && !currentStatus.Enabled) || string.IsNullOrWhiteSpace(configuredEndpointId) && string.IsNullOrWhiteSpace(currentStatus.EndpointId)) { return; }
            bool resume = !currentStatus.Enabled;
            try { settings = host.Settings; }
            catch (Exception error) { ShowFeedback("读取上次锁定配置失败：" + error.Message, true); return; }
            // Saved settings win over live status for both endpoint and target. The live status
            // fills in only when settings are null.
            string endpoint = settings == null ? currentStatus.EndpointId : settings.EndpointId;
            int target = settings == null ? currentStatus.Target : settings.Target;
            // Re-applying requires a resume request, saved settings that were enabled and no
            // legacy tool running.
            bool retrySaved = resume && settings != null && settings.Enabled && !legacyRunning;
            RunOperation(delegate {
                if (retrySaved) {
                    host.Apply(new DeviceInfo { Id = endpoint, Name = settings.DeviceName }, target);
                } else {
                    host.Pause();
                }
            }, resume ? "已请求继续" : "已请求暂停", resume ? "resume" : "pause", endpoint, target);
        }

        /// <summary>
        /// Decides whether the host has confirmed the pending operation. Each kind needs the status
        /// to report the same endpoint that was submitted.
        /// </summary>
        private void ReconcilePendingOperation() {
            if (pendingOperation == null) { return; }
            bool sameEndpoint = string.Equals(pendingEndpointId, currentStatus.EndpointId, StringComparison.Ordinal);
            // A fault counts only if the host published a new status object since the operation
            // started. An Error left over from before cannot settle the new request.
            bool freshFault = currentStatus.State == LockState.Error && !currentStatus.Enabled && !ReferenceEquals(pendingSourceStatus, currentSourceStatus);
            bool sourceChanged = !ReferenceEquals(pendingSourceStatus, currentSourceStatus);
            bool settled = false;
            if (pendingOperation == "apply" || pendingOperation == "resume") {
                // Example: apply to X at 50 settles once a new status object reports X, enabled
                // and target 50, or a fresh disabled fault on X.
                settled = sameEndpoint && (sourceChanged && currentStatus.Enabled && currentStatus.Target == pendingTarget || freshFault);
            } else if (pendingOperation == "pause") {
                // Pause needs no new status object. A disabled Paused, Restored or freshly faulted
                // state on the endpoint settles it.
                settled = sameEndpoint && !currentStatus.Enabled &&
                    (currentStatus.State == LockState.Paused || freshFault || currentStatus.State == LockState.Restored);
            } else if (pendingOperation == "restore") {
                settled = sameEndpoint && sourceChanged && !currentStatus.Enabled &&
                    (currentStatus.State == LockState.Restored || freshFault);
            }
            // Apply or resume that a running legacy tool left disabled is abandoned instead of
            // waiting forever.
            bool legacyObstruct = (pendingOperation == "apply" || pendingOperation == "resume") && legacyRunning && !currentStatus.Enabled;
            // Restore is the one operation whose outcome is announced here: success in muted text,
            // otherwise the host's message as an error.
            if (settled && pendingOperation == "restore") {
                ShowFeedback(currentStatus.State == LockState.Restored
                    ? "已恢复原音量"
                    : "恢复未完成：" + currentStatus.Message, currentStatus.State != LockState.Restored);
            }
            if (settled || legacyObstruct) { pendingOperation = null; }
        }

        /// <summary>
        /// Runs one host call at a time. With an operation name it records what to expect before
        /// calling, so a snapshot taken during or after the call can reconcile it. Returns true
        /// only when the action did not throw.
        /// </summary>
        private bool RunOperation(Action action, string success, string operation = null, string endpoint = null, int target = 0) {
            if (disposingForm || IsDisposed || actionRunning) { return false; }
            actionRunning = true;
            if (operation != null) {
                pendingOperation = operation; pendingEndpointId = endpoint; pendingTarget = target; pendingSourceStatus = currentSourceStatus;
            }
            UpdateButtons();
            try {
                action();
                ShowFeedback(success, false);
                // The snapshot after success may already settle the pending operation. Otherwise
                // it stays until a later host change confirms it.
                RefreshSnapshot();
                return true;
            } catch (Exception error) {
                // After a failure, a pending apply or resume is dropped. A pending pause or
                // restore is kept only if saved settings already show the lock disabled on the
                // submitted endpoint, so a later snapshot can still confirm it.
                if (operation != null) {
                    if (operation == "apply" || operation == "resume") {
                        pendingOperation = null;
                    }
                    try {
                        AppSettings settings = host.Settings;
                        bool expectedEnabled = operation == "apply" || operation == "resume";
                        if (settings == null || settings.Enabled != expectedEnabled ||
                            !string.Equals(settings.EndpointId, endpoint, StringComparison.Ordinal) ||
                            expectedEnabled && settings.Target != target) { pendingOperation = null; }
                    } catch { pendingOperation = null; }
                }
                ShowFeedback("操作未完成：" + error.Message, true);
                RefreshSnapshot();
                return false;
            } finally {
                // Cleared in finally, so a thrown host call cannot leave every action disabled.
                actionRunning = false;
                if (!disposingForm && !IsDisposed) {
                    UpdateButtons();
                }
            }
        }

        /// <summary>
        /// Shows a single feedback line, red for errors and muted otherwise, then lets
        /// UpdateInformationLane decide whether it or the notice is visible.
        /// </summary>
        private void ShowFeedback(string text, bool error) {
            feedbackLabel.Text = text;
            feedbackLabel.ForeColor = error ? Theme.Red : Theme.Muted;
            tips.SetToolTip(feedbackLabel, text);
            UpdateInformationLane();
        }

        /// <summary>
        /// Disables both contact entry points while the site is being opened, so repeated clicks
        /// cannot start it twice. Both are re-enabled afterwards unless the form is being disposed.
        /// </summary>
        private void OpenContact() {
            if (disposingForm || IsDisposed || openingContact) { return; }
            openingContact = true; contactLink.Enabled = trayContact.Enabled = false;
            try {
                openOfficialSite();
            } catch (Exception error) {
                if (!disposingForm && !IsDisposed) {
                    ShowFeedback("官网暂时无法打开：" + error.Message, true);
                }
            } finally {
                openingContact = false;
                if (!disposingForm && !IsDisposed) {
                    contactLink.Enabled = trayContact.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Shows the lane when either text exists. The notice wins whenever it exists, except a
        /// notice starting with the settings-saved text in a normal state. Example: a host notice
        /// plus new feedback keeps the notice in front and appends the feedback to its tooltip.
        /// </summary>
        private void UpdateInformationLane() {
            bool feedback = !string.IsNullOrWhiteSpace(feedbackLabel.Text);
            informationLane.Visible = feedback || !string.IsNullOrWhiteSpace(noticeDetail);
            bool preferNotice = !string.IsNullOrWhiteSpace(noticeDetail) && (previewMode || legacyRunning || currentStatus.State == LockState.Error || !noticeDetail.StartsWith("设置已保存", StringComparison.Ordinal));
            bool showNotice = preferNotice || !feedback;
            feedbackLabel.Visible = !showNotice;
            noticeLabel.Visible = showNotice;
            tips.SetToolTip(noticeLabel, noticeDetail + (feedback ? "\n" + feedbackLabel.Text : ""));
            if (showNotice) { noticeLabel.BringToFront(); } else { feedbackLabel.BringToFront(); }
        }

        // Other entrypoints may call this from worker threads. Late host signals may
        // still race shutdown; ignore only those expected disposal cases.
        public void ShowSettings() {
            if (disposingForm || IsDisposed) { return; }
            // Calls from other threads are re-posted to the UI thread. Without a handle there is
            // nothing to post to, so the call is dropped.
            if (InvokeRequired) {
                if (!IsHandleCreated) { return; }
                try { BeginInvoke((MethodInvoker)ShowSettings); } catch (InvalidOperationException) {}
                return;
            }
            // Shows the window, restores it from minimized, brings it forward and takes a fresh
            // snapshot.
            Show(); WindowState = FormWindowState.Normal; Activate(); RefreshSnapshot();
        }

        private void HideToTray() {
            // Hides the window and shows an 1800 ms balloon telling the user the lock is still
            // running.
            Hide(); tray.ShowBalloonTip(1800, "音量锁仍在运行", "双击托盘图标打开设置。退出请使用托盘菜单，不会自动恢复原音量。", ToolTipIcon.Info);
        }

        /// <summary>
        /// Asks the host to quit. On failure the quit flag is reset so another close can retry, and
        /// the window is reopened with the error.
        /// </summary>
        private void RequestQuit() {
            if (disposingForm || IsDisposed) { return; }
            try {
                host.Quit();
            } catch (Exception error) {
                quitScheduled = false;
                ShowSettings(); ShowFeedback("退出未完成：" + error.Message, true);
            }
        }

        /// <summary>
        /// A user close is cancelled unless AllowExit is set. It hides to the tray when saved
        /// settings say so, otherwise it posts one quit request. Other close reasons pass through
        /// unchanged.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (!AllowExit && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                if (effectiveCloseToTray) { HideToTray(); } else if (!quitScheduled) {
                    quitScheduled = true;
                    // Menus and nested message loops run before Close completes.
                    // Post the exit/UI handoff instead of destroying this form mid-dispatch.
                    try {
                        BeginInvoke((MethodInvoker)RequestQuit);
                    } catch (InvalidOperationException) {
                        quitScheduled = false;
                    }
                }
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// disposingForm is set first, so queued refreshes, timer ticks and late host signals
        /// return early. Icon is cleared before the icon object is disposed. Fitted fonts are
        /// disposed only after base disposal has released the controls using them.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && !disposingForm) {
                disposingForm = true;
                primaryCooldownTimer.Stop();
                primaryCooldownTimer.Dispose();
                host.Changed -= HostChanged;
                tray.Visible = false; tray.Dispose(); trayMenu.Dispose(); tips.Dispose();
                Icon = null; applicationIcon.Dispose();
            }
            base.Dispose(disposing);
            if (disposing) { foreach (Font font in fittedFonts) { font.Dispose(); } fittedFonts.Clear(); }
        }

        /// <summary>
        /// Combo item. ToString supplies the displayed text, and a null Device marks the
        /// placeholder entry.
        /// </summary>
        private sealed class DeviceChoice {
            internal DeviceInfo Device; internal string Text;
            public override string ToString() { return Text; }
        }

        /// <summary>
        /// Pre-scaling values of one control, captured by CapturePresentation so every control in a
        /// pass scales from the same starting point.
        /// </summary>
        private sealed class PresentationMeasure {
            internal Control Control;
            internal Font Font;
            internal Padding Padding;
            internal Padding Margin;
            internal Size Minimum;
            internal Size Size;
        }
    }
}
