/*
 * Loads one plan view's four view-range plane elevations from the model and shows them in a
 * draggable schematic overlay. It then sends the change, measured against a baseline snapshot, to
 * every checked target view. The constructor fills the source and target lists, builds the
 * overlay, snap options and level datums, loads the first view and restores the saved window
 * placement. Overlay drags write into the working edit. Apply validates it, computes a per-plane
 * delta against the baseline, queues a request on the shared handler and raises the external
 * event. When the handler reports Applied, the view is reloaded from the model. Closing
 * unsubscribes from the handler and saves the window placement.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ViewRanger.ViewRange;

namespace ViewRanger.UI
{
    /// <summary>
    /// WPF editor window for a plan view's view range. Edits are applied to the model through an
    /// external event so the window stays non-blocking.
    /// </summary>
    public partial class ViewRangerDialog : Window
    {
        /// <summary>
        /// Prepended to every log line written by this window, so its entries can be told apart
        /// from other components.
        /// </summary>
        private const string LogPrefix = "[ViewRanger][Dialog]";

        /// <summary>
        /// Assigned as the banner hyperlink target in ApplyPromoLocalizedText, after being trimmed
        /// and parsed as an absolute Uri.
        /// </summary>
        private const string DefaultViewSyncProductUrl = "https://products.example/viewsync";

        /// <summary>
        /// Per-user local application data folder; settings storage is loaded from this path when
        /// the window opens, and loaded and saved again when it closes.
        /// </summary>
        private readonly string _userAppDataPath = Environment.GetFolderPath(
                                                       Environment.SpecialFolder.LocalApplicationData);

        private readonly Document _doc;
        private readonly ViewRangeService _service;
        private readonly ProjectLengthUnits _lengthUnits;
        /// <summary>
        /// Receives the calibration window from ComputeLevelWindow and is attached to the overlay,
        /// which draws within that vertical range.
        /// </summary>
        private readonly ViewRangePreviewHost _previewHost;
        /// <summary>
        /// Shared with other dialog instances; this window only adds requests and listens to its
        /// Applied event.
        /// </summary>
        private readonly ViewRangeApplyEventHandler _applyHandler;
        private readonly ExternalEvent _applyEvent;

        /// <summary>
        /// Created in InitializeOverlay, which must run before any call into the overlay (snap
        /// increment, level references, LoadView).
        /// </summary>
        private ViewRangeOverlay _overlay;
        private ViewPlan _currentView;
        /// <summary>
        /// Working copy that OnPlaneChanged mutates in place; stays null if no view was ever
        /// loaded.
        /// </summary>
        private ViewRangeEdit _currentEdit;

        /// <summary>
        /// Plane elevations as the model presently holds them for <see cref="_currentView"/> (after
        /// load or after the last successful Apply refresh). The dialog diffs
        /// <see cref="_currentEdit"/> against this snapshot at apply time, so a repeat Apply while
        /// nothing changed produces a zero delta and skips all views—views only move when a plane
        /// edit produces a non-zero relative delta.
        /// </summary>
        private ViewRangeEdit _sourceOriginalEdit;

        /// <summary>
        /// Order matters: the overlay must exist before its snap increment, levels and elevations
        /// are set. Handlers are attached only after both combos are filled, so the initial
        /// selections do not fire OnSourceViewChanged or OnSnapIncrementChanged.
        /// </summary>
        public ViewRangerDialog(
            Document doc,
            ViewPlan initialView,
            IntPtr ownerHandle,
            ViewRangeApplyEventHandler applyHandler,
            ExternalEvent applyEvent)
        {
            // Must run first so the named XAML controls exist before they are filled.
            InitializeComponent();

            _doc = doc;
            _service = new ViewRangeService();
            _lengthUnits = ProjectLengthUnits.FromDocument(doc);
            _previewHost = new ViewRangePreviewHost();
            _applyHandler = applyHandler;
            _applyEvent = applyEvent;
            // Paired with the removal in OnClosed, because the handler outlives this window.
            _applyHandler.Applied += OnApplyHandlerApplied;

            // A zero handle leaves the window unowned.
            if (ownerHandle != IntPtr.Zero)
            {
                // Setting the native owner keeps this WPF window above the host application's main
                // window and ties its minimizing to it.
                new WindowInteropHelper(this).Owner = ownerHandle;
            }

            InitializeSourceViews(initialView);
            InitializeTargetViews(initialView);
            InitializeOverlay();
            InitializeSnapIncrements();
            AttachEventHandlers();
            ApplyLocalizedText();
            _overlay.SetSnapIncrement(GetSelectedIncrementFeet());
            PublishLevelReferences();
            // With no initial view, this falls back to the combo's selection, which
            // InitializeSourceViews set to the first item. If the list is also empty, LoadView
            // returns at once and _currentEdit stays null.
            LoadView(initialView ?? (SourceViewCombo.SelectedItem as SourceViewItem)?.View);
            // Runs last, so the saved size is checked against MinWidth and MinHeight after the
            // content is built.
            ApplySavedWindowBounds();

            ViewRangerLog.Normal(
                $"{LogPrefix} Dialog constructed for '{initialView?.Name}'.");
        }

        // ================================================================
        // INITIALIZATION
        // ================================================================

        private void InitializeSourceViews(ViewPlan initialView)
        {
            // If the initial view is not among the capable views, it is put first so it can still
            // be edited. The target list built in InitializeTargetViews does not get this
            // insertion.
            var planViews = _service.GetViewRangeCapableViews(_doc).ToList();
            if (initialView != null && !planViews.Any(v => v.Id == initialView.Id))
            {
                planViews.Insert(0, initialView);
            }

            var sourceItems = planViews
                .Select(view => new SourceViewItem(view))
                .ToList();

            SourceViewCombo.ItemsSource = sourceItems;
            // Picks the row whose view Id matches the initial view. Otherwise it picks the first
            // row, and an empty list leaves the selection null.
            SourceViewCombo.SelectedItem = sourceItems.FirstOrDefault(
                item => item.View.Id == initialView?.Id)
                ?? sourceItems.FirstOrDefault();
        }

        private void InitializeTargetViews(ViewPlan initialView)
        {
            // Each item raises PropertyChanged on IsSelected, so checkboxes follow the changes
            // SyncTargetSelectionToSource makes in code.
            var items = new ObservableCollection<TargetViewItem>();
            foreach (var view in _service.GetViewRangeCapableViews(_doc))
            {
                // Only the initial view starts checked; every other row starts unchecked.
                items.Add(new TargetViewItem(view)
                {
                    IsSelected = initialView != null && view.Id == initialView.Id
                });
            }

            TargetViewsList.ItemsSource = items;
        }

        private void InitializeOverlay()
        {
            _overlay = new ViewRangeOverlay();
            _overlay.AttachPreviewHost(_previewHost);
            _overlay.SetLengthUnits(_lengthUnits);
            // Each drag or typed value comes back through OnPlaneChanged into _currentEdit.
            _overlay.PlaneChanged += OnPlaneChanged;
            PreviewArea.Children.Add(_overlay);
        }

        private void InitializeSnapIncrements()
        {
            // Each definition carries a label, a value in feet and a default flag, chosen from the
            // project's length units.
            var increments = _lengthUnits.CreateSnapIncrements();

            var snapOptions = increments
                .Select(definition => new SnapIncrementOption(definition.Label, definition.FeetValue))
                .ToList();

            SnapIncrementCombo.ItemsSource = snapOptions;
            // Prefers the definition flagged as default, else the first one. It is matched back to
            // its option by Label, so with duplicate labels the first match wins.
            var defaultDefinition = increments.FirstOrDefault(d => d.IsDefault)
                ?? increments.FirstOrDefault();
            SnapIncrementCombo.SelectedItem =
                (defaultDefinition != null
                    ? snapOptions.FirstOrDefault(o => o.Label == defaultDefinition.Label)
                    : null)
                ?? snapOptions.FirstOrDefault();

            ViewRangerLog.Debug(
                $"{LogPrefix} Snap increments loaded for '{_lengthUnits.DisplayUnitName}' " +
                $"(metric={_lengthUnits.IsMetric}, count={snapOptions.Count}).");
        }

        private void PublishLevelReferences()
        {
            // Only name and project elevation are kept, for the reference datum lines drawn by the
            // overlay.
            var levels = _service.GetLevels(_doc)
                .Select(level => new LevelReference(level.Name, level.ProjectElevation))
                .ToList();
            _overlay.SetLevelReferences(levels);
        }

        private void AttachEventHandlers()
        {
            // Attached after the constructor sets the initial selections, so filling the lists
            // does not trigger a reload.
            SourceViewCombo.SelectionChanged += OnSourceViewChanged;
            SnapIncrementCombo.SelectionChanged += OnSnapIncrementChanged;
        }

        private void ApplyLocalizedText()
        {
            // Localization.Get takes a resource key and the fallback text used when the key has no
            // entry.
            Title = Localization.Get("Dialog_Title", "View Ranger");
            SourceViewLabel.Text = Localization.Get("Dialog_SourceView", "Source view");
            ApplyToViewsGroup.Header = Localization.Get(
                "Dialog_ApplyToViews",
                "Apply relative offsets to selected views");
            SnapIncrementLabel.Text = Localization.Get(
                "Dialog_DragSnapIncrement",
                "Drag snap increment");
            ApplyButton.Content = Localization.Get("Dialog_Apply", "Apply");
            DoneButton.Content = Localization.Get("Dialog_Done", "Done");
            ApplyPromoLocalizedText();
            ApplyHelpToolTips();
        }

        /// <summary>
        /// The banner's only interactive element is the ViewSync product hyperlink, which
        /// opens the product information page in the user's browser.
        /// </summary>
        private void ApplyPromoLocalizedText()
        {
            // Each run is null-checked so the method tolerates layouts where a banner element is
            // absent.
            if (PromoLeadRun != null)
            {
                PromoLeadRun.Text = Localization.Get("Dialog_PromoLead", string.Empty);
            }

            if (PromoBodyRun != null)
            {
                PromoBodyRun.Text = Localization.Get(
                    "Dialog_PromoBody",
                    "For live plan, section, and 3D view synchronization while you work, try ");
            }

            if (PromoLinkRun != null)
            {
                PromoLinkRun.Text = Localization.Get("Dialog_PromoLink", "ViewSync");
            }

            if (PromoTrailRun != null)
            {
                PromoTrailRun.Text = Localization.Get("Dialog_PromoTrail", ".");
            }

            if (ViewSyncProductLink != null)
            {
                try
                {
                    // The string is trimmed and parsed as an absolute Uri; a parse failure is
                    // logged.
                    ViewSyncProductLink.NavigateUri = new Uri(DefaultViewSyncProductUrl.Trim(), UriKind.Absolute);
                }
                catch (Exception ex)
                {
                    ViewRangerLog.Error(
                        $"{LogPrefix} Invalid ViewSync product URL '{DefaultViewSyncProductUrl}': {ex.Message}");
                    ViewSyncProductLink.NavigateUri = new Uri(
                        DefaultViewSyncProductUrl,
                        UriKind.Absolute);
                }
            }
        }

        /// <summary>
        /// Shared tool tips on the dialog chrome (banner, source picker, target list,
        /// snap increment picker, preview, and action buttons).
        /// </summary>
        private void ApplyHelpToolTips()
        {
            HelpToolTips.Set(
                PromoBanner,
                Localization.Get(
                    "ToolTip_Dialog_Promo",
                    "ViewSync is the sister product for live synchronization of plan, section, " +
                    "and 3D views as you navigate the model. Click the ViewSync link to open " +
                    "the product information page."));

            HelpToolTips.Set(
                SourceViewLabel,
                Localization.Get(
                    "ToolTip_Dialog_SourceView",
                    "Choose the plan view whose view range you are editing. The schematic on the " +
                    "right shows that view's Top, Cut Plane, Bottom, and View Depth. Changing the " +
                    "source reloads those planes from the model."));
            HelpToolTips.Set(
                SourceViewCombo,
                Localization.Get(
                    "ToolTip_Dialog_SourceView",
                    "Choose the plan view whose view range you are editing. The schematic on the " +
                    "right shows that view's Top, Cut Plane, Bottom, and View Depth. Changing the " +
                    "source reloads those planes from the model."));

            // The same text serves both the group header and the list inside it.
            string targetHelp = Localization.Get(
                "ToolTip_Dialog_ApplyToViews",
                "Select every plan view that should receive this edit. View Ranger applies the same " +
                "relative plane offsets you made on the source view to each checked view, instead " +
                "of forcing absolute elevations from the source. That lets you adjust many levels in " +
                "one step—something Revit's built-in View Range dialog does one view at a time. " +
                "The source view is usually checked by default.");
            HelpToolTips.Set(ApplyToViewsGroup, targetHelp);
            HelpToolTips.Set(TargetViewsList, targetHelp);

            string snapHelp = Localization.Get(
                "ToolTip_Dialog_DragSnapIncrement",
                "When you drag a plane line in the schematic, elevations snap to this increment. " +
                "Choose No snap for free dragging. Typed values in the plane boxes still follow " +
                "the project's length units and accuracy.");
            HelpToolTips.Set(SnapIncrementLabel, snapHelp);
            HelpToolTips.Set(SnapIncrementCombo, snapHelp);

            HelpToolTips.Set(
                PreviewBorder,
                Localization.Get(
                    "ToolTip_Dialog_Schematic",
                    "Schematic elevation of the source view's view range. Drag a colored plane line " +
                    "or edit its value box. Ghost dashed lines show the model values before your " +
                    "current edits. Level datums are shown for reference. Changes are written to " +
                    "the model only when you click Apply."));

            HelpToolTips.Set(
                ApplyButton,
                Localization.Get(
                    "ToolTip_Dialog_Apply",
                    "Writes the current plane edits to every checked view using relative offsets " +
                    "from the source view. You can keep editing and apply again before closing. " +
                    "Invalid plane order is blocked with a warning."));

            HelpToolTips.Set(
                DoneButton,
                Localization.Get(
                    "ToolTip_Dialog_Done",
                    "Closes the editor. Apply any pending plane changes first if you want them " +
                    "saved to the model. Done does not automatically apply uncommitted edits."));
        }

        /// <summary>
        /// Handles the hyperlink's RequestNavigate. It marks the event handled so WPF performs no
        /// navigation of its own, then opens the address externally.
        /// </summary>
        private void OnViewSyncProductLinkNavigate(
            object sender,
            System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            e.Handled = true;
            // Prefers the Uri carried by the event and falls back to the link's NavigateUri.
            Uri uri = e.Uri ?? ViewSyncProductLink?.NavigateUri;
            if (uri == null)
            {
                ViewRangerLog.Error($"{LogPrefix} ViewSync product link has no URI.");
                return;
            }

            try
            {
                // UseShellExecute hands the address to the operating system's default handler for
                // its scheme, normally the browser. Failures are only logged.
                Process.Start(new ProcessStartInfo
                {
                    FileName = uri.AbsoluteUri,
                    UseShellExecute = true
                });
                ViewRangerLog.Normal(
                    $"{LogPrefix} Opened ViewSync product page: " + uri.AbsoluteUri);
            }
            catch (Exception ex)
            {
                ViewRangerLog.Error(
                    $"{LogPrefix} Unable to open ViewSync product page '{uri}': {ex.Message}");
            }
        }

        // ================================================================
        // VIEW LOADING
        // ================================================================

        private void LoadView(ViewPlan view)
        {
            // A null view is ignored, and the previously loaded state stays in place.
            if (view == null)
            {
                return;
            }

            _currentView = view;

            // A null read falls back to a default edit. Orientation is set before cloning so both
            // copies carry it.
            var parameters = _service.ReadViewRange(_doc, view) ?? new ViewRangeEdit();
            parameters.Orientation = ViewRangeService.GetOrientation(view);
            // Two independent clones: mutating the working edit must never move the baseline, or
            // the Apply delta would always be zero.
            _currentEdit = parameters.Clone();
            // Baseline = exactly what was just read from the model for this view.
            _sourceOriginalEdit = parameters.Clone();

            _overlay.SetOrientation(_currentEdit.Orientation);
            // Ghost lines show the values just read, so the user sees the model state behind the
            // current edits.
            _overlay.SetOriginalElevations(
                parameters.Top.AbsoluteElevation,
                parameters.Cut.AbsoluteElevation,
                parameters.Bottom.AbsoluteElevation,
                parameters.ViewDepth.AbsoluteElevation);

            ViewRangerLog.Debug(
                $"{LogPrefix} LoadView '{view.Name}' (id {view.Id}) ({_currentEdit.Orientation}): " +
                $"Top={_currentEdit.Top.AbsoluteElevation:F4}, Cut={_currentEdit.Cut.AbsoluteElevation:F4}, " +
                $"Bottom={_currentEdit.Bottom.AbsoluteElevation:F4}, ViewDepth={_currentEdit.ViewDepth.AbsoluteElevation:F4}.");

            // The window depends on the new plane elevations and the view's level, so it is
            // recomputed on every load.
            UpdateCalibrationWindow();
            RefreshOverlay();
        }

        private void UpdateCalibrationWindow()
        {
            // Recomputed from the working edit, so the schematic range follows the loaded planes.
            ComputeLevelWindow(out double windowTop, out double windowBottom);
            _previewHost.SetCalibrationWindow(windowTop, windowBottom);
            RefreshOverlay();
        }

        /// <summary>
        /// Level window for the overlay: level above (or story-height above) down to the lowest plane,
        /// with a margin that scales with the vertical extent but is never below <see cref="DefaultWindowMargin"/>.
        /// </summary>
        private void ComputeLevelWindow(out double top, out double bottom)
        {
            // The window spans all four planes and the view's level. For example: level 0, next
            // level 12, planes 10, 4, 0 and -2. Upper bound is max(12, 10) = 12 and lower bound is
            // min(0, -2) = -2, so the span is 14. The margin is max(14 × 0.15 = 2.1, 3) = 3,
            // giving a window from -5 to 15.
            double[] elevations =
            {
                _currentEdit.Top.AbsoluteElevation,
                _currentEdit.Cut.AbsoluteElevation,
                _currentEdit.Bottom.AbsoluteElevation,
                _currentEdit.ViewDepth.AbsoluteElevation
            };
            double maxPlane = elevations.Max();
            double minPlane = elevations.Min();

            double levelElevation = _service.GetLevelElevation(_currentView);
            // With no level above, one default story height above the view's level is used
            // instead.
            double planeUpperBound = _service.GetNextLevelElevationAbove(_doc, levelElevation)
                                     ?? (levelElevation + DefaultStoryHeightFeet);
            planeUpperBound = Math.Max(planeUpperBound, maxPlane);
            // Extends below the level when any plane sits lower, so no plane falls outside the
            // window.
            double planeLowerBound = Math.Min(levelElevation, minPlane);

            double planeSpan = planeUpperBound - planeLowerBound;
            double margin = Math.Max(planeSpan * WindowMarginFraction, DefaultWindowMargin);
            top = planeUpperBound + margin;
            bottom = planeLowerBound - margin;
        }

        /// <summary>
        /// Minimum margin, applied when 15% of the span is smaller; it is in the same units as the
        /// elevations.
        /// </summary>
        private const double DefaultWindowMargin = 3.0;
        /// <summary>
        /// Assumed story height when there is no level above.
        /// </summary>
        private const double DefaultStoryHeightFeet = 10.0;
        private const double WindowMarginFraction = 0.15;

        /// <summary>
        /// Pushes the four working elevations to the overlay; the ghost values set in LoadView are
        /// left as they are.
        /// </summary>
        private void RefreshOverlay()
        {
            _overlay.SetElevations(
                _currentEdit.Top.AbsoluteElevation,
                _currentEdit.Cut.AbsoluteElevation,
                _currentEdit.Bottom.AbsoluteElevation,
                _currentEdit.ViewDepth.AbsoluteElevation);
        }

        // ================================================================
        // EVENT HANDLERS
        // ================================================================

        private void OnSourceViewChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Null when the combo has no selection.
            var item = SourceViewCombo.SelectedItem as SourceViewItem;
            if (item == null)
            {
                return;
            }

            var newView = item.View;
            // Reselecting the same view is a no-op; reloading would discard unapplied edits.
            if (_currentView != null && newView.Id == _currentView.Id)
            {
                return;
            }

            // Captured before LoadView overwrites _currentView, so the old source row can be
            // unchecked.
            var previousViewId = _currentView?.Id;
            ViewRangerLog.Info(
                $"{LogPrefix} Source view changed to '{newView.Name}' (id {newView.Id}).");
            // Switching source discards any unapplied edits made on the previous source.
            LoadView(newView);
            SyncTargetSelectionToSource(previousViewId, newView.Id);
        }

        /// <summary>
        /// When the user drops a different plan in the combobox, move the "apply to" check so the
        /// previous source is unchecked and the new source is checked. Otherwise the freshly loaded
        /// view deltas would be copied onto the old source row.
        /// </summary>
        private void SyncTargetSelectionToSource(ElementId previousViewId, ElementId newViewId)
        {
            // Works only when the list is bound to TargetViewItem rows; any other source leaves
            // the checks untouched.
            if (!(TargetViewsList.ItemsSource is IEnumerable<TargetViewItem> targets))
            {
                return;
            }

            foreach (var target in targets)
            {
                if (target.View == null)
                {
                    continue;
                }

                // Only two rows can change. For example, with A and C checked and the source
                // switched from A to B: B is checked, A is unchecked, C stays checked.
                if (newViewId != null && target.View.Id == newViewId)
                {
                    target.IsSelected = true;
                    continue;
                }

                if (previousViewId != null && target.View.Id == previousViewId)
                {
                    target.IsSelected = false;
                }
            }
        }

        /// <summary>
        /// The baseline is untouched here, so the Apply delta grows with each edit until the next
        /// Apply or load.
        /// </summary>
        private void OnPlaneChanged(object sender, PlaneChangedEventArgs e)
        {
            // Returns the plane object itself, so setting its elevation mutates _currentEdit
            // directly.
            var plane = GetPlane(e.Kind);
            plane.AbsoluteElevation = e.NewElevation;
        }

        private void OnSnapIncrementChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Guards against calls made before the overlay exists.
            if (_overlay != null)
            {
                _overlay.SetSnapIncrement(GetSelectedIncrementFeet());
            }
        }

        private void OnApplyClicked(object sender, RoutedEventArgs e)
        {
            ViewRangerLog.Info(
                $"{LogPrefix} Apply clicked for source '{_currentView?.Name}'.");

            // Commit any in-progress keyboard entry before reading the edit so the on-screen
            // plane state matches what the user sees.
            _overlay.CommitFocusedValue();
            ViewRangerLog.Debug(
                $"{LogPrefix} On-screen edit after commit: Top={_currentEdit.Top.AbsoluteElevation:F4}, " +
                $"Cut={_currentEdit.Cut.AbsoluteElevation:F4}, Bottom={_currentEdit.Bottom.AbsoluteElevation:F4}, " +
                $"ViewDepth={_currentEdit.ViewDepth.AbsoluteElevation:F4}.");

            // Blocks Apply on an invalid plane set and shows the reason returned by IsValid.
            if (!_currentEdit.IsValid(out string invalidReason))
            {
                ViewRangerLog.Info($"{LogPrefix} Apply blocked by validation: {invalidReason}");
                MessageBox.Show(this, invalidReason,
                    Localization.Get("Dialog_Title", "View Ranger"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // An empty selection falls back to the source view (see CollectSelectedViews).
            var targets = CollectSelectedViews();
            var targetIds = targets.Select(view => view.Id).ToList();

            // The delta holds per-plane differences, not absolute elevations. With baseline Top 10
            // and current Top 11, TopDelta is +1.
            var delta = ViewRangeDelta.Between(_sourceOriginalEdit, _currentEdit);

            ViewRangerLog.Info(
                $"{LogPrefix} Apply from '{_currentView?.Name}' to {targetIds.Count} view(s) " +
                $"[{string.Join(", ", targets.Select(v => v.Name))}]. " +
                $"Baseline Top={_sourceOriginalEdit.Top.AbsoluteElevation:F4}, current Top={_currentEdit.Top.AbsoluteElevation:F4}; " +
                $"Delta Top={delta.TopDelta:F4}, Cut={delta.CutDelta:F4}, Bottom={delta.BottomDelta:F4}, " +
                $"ViewDepth={delta.ViewDepthDelta:F4}.");

            // A tolerance of 1e-9 treats floating-point residue as no change, so repeat clicks do
            // nothing.
            if (Math.Abs(delta.TopDelta) < 1e-9
                && Math.Abs(delta.CutDelta) < 1e-9
                && Math.Abs(delta.BottomDelta) < 1e-9
                && Math.Abs(delta.ViewDepthDelta) < 1e-9)
            {
                ViewRangerLog.Info(
                    $"{LogPrefix} Delta is zero; no plane changed since the last apply/load. " +
                    $"Nothing to apply.");
                return;
            }
            var request = new ApplyRequest(delta, targetIds, _currentView?.Name);
            // The request is queued before the event is raised, so it is already waiting when the
            // host runs the handler.
            _applyHandler.Enqueue(request);
            _applyEvent.Raise();
            ViewRangerLog.Debug($"{LogPrefix} External event raised; apply will run on Revit's next idle.");

            // Sync the baseline to what we just typed so a second click without edits is a no-op.
            _sourceOriginalEdit = _currentEdit.Clone();
        }

        /// <summary>
        /// Reloading after the commit resets the working edit, the baseline and the ghost lines to
        /// what the model now holds.
        /// </summary>
        private void OnApplyHandlerApplied()
        {
            ViewRangerLog.Debug($"{LogPrefix} Applied event received from apply handler.");
            if (_currentView == null)
            {
                ViewRangerLog.Info($"{LogPrefix} Applied event ignored; no current view to refresh.");
                return;
            }

            ViewRangerLog.Debug(
                $"{LogPrefix} Apply committed; refreshing '" + _currentView.Name + "' from the model.");
            LoadView(_currentView);
        }

        private void OnDoneClicked(object sender, RoutedEventArgs e)
        {
            ViewRangerLog.Normal($"{LogPrefix} Done clicked; closing editor.");
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Detaching here stops a closed window from reloading when a later dialog's Apply
            // completes.
            base.OnClosed(e);

            // The handler is shared across Opens, so it must outlive any individual dialog
            // instance. Detach our handler the moment we close to avoid double-firing if the
            // user reopens quickly.
            _applyHandler.Applied -= OnApplyHandlerApplied;
            ViewRangerLog.Normal($"{LogPrefix} Editor closed; unsubscribed from apply handler.");

            // Saved after unsubscribing, so placement is stored on every close, including Done.
            PersistWindowBounds();
        }

        private void ApplySavedWindowBounds()
        {
            // A fresh storage object is loaded on each call; with nothing saved, default placement
            // is kept.
            var storage = new ViewRangerSettingsStorage();
            storage.Load(_userAppDataPath);
            if (!storage.HasWindowBounds)
            {
                return;
            }

            double left = storage.WindowLeft.Value;
            double top = storage.WindowTop.Value;
            // Size is raised to the window minimums; position is not clamped but is checked by
            // IsPlacementOnScreen.
            double width = Math.Max(storage.WindowWidth.Value, MinWidth);
            double height = Math.Max(storage.WindowHeight.Value, MinHeight);

            if (!IsPlacementOnScreen(left, top, width, height))
            {
                ViewRangerLog.Info(
                    $"{LogPrefix} Saved window placement is off-screen; using default placement.");
                return;
            }

            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
            Width = width;
            Height = height;
            ViewRangerLog.Info(
                $"{LogPrefix} Restored window placement L={left:F0} T={top:F0} W={width:F0} H={height:F0}.");
        }

        private void PersistWindowBounds()
        {
            // RestoreBounds gives the normal-state rectangle even when the window closes maximized
            // or minimized. Left, Top, Width and Height are the fallback when it is empty or
            // zero-sized.
            Rect bounds = RestoreBounds;
            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
            {
                bounds = new Rect(Left, Top, Width, Height);
            }

            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                ViewRangerLog.Debug(
                    $"{LogPrefix} No valid window bounds to persist.");
                return;
            }

            // Loads the existing file first, so settings other than the four bounds survive the
            // Save.
            var storage = new ViewRangerSettingsStorage();
            storage.Load(_userAppDataPath);
            storage.WindowLeft = bounds.Left;
            storage.WindowTop = bounds.Top;
            storage.WindowWidth = bounds.Width;
            storage.WindowHeight = bounds.Height;
            storage.Save(_userAppDataPath);
        }

        /// <summary>
        /// A saved placement counts as on-screen when enough of it overlaps the virtual screen.
        /// </summary>
        private static bool IsPlacementOnScreen(double left, double top, double width, double height)
        {
            // Intersect turns bounds into the overlap with the virtual screen, which is empty when
            // there is none. For example, left -1000 and width 1100 on a screen starting at 0
            // overlap by 100 ≥ 80, so the placement counts as on-screen; a width of 1050 overlaps
            // by only 50 and is rejected.
            var bounds = new Rect(left, top, width, height);
            var virtualScreen = new Rect(
                SystemParameters.VirtualScreenLeft,
                SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth,
                SystemParameters.VirtualScreenHeight);
            bounds.Intersect(virtualScreen);
            if (bounds.IsEmpty)
            {
                return false;
            }

            return bounds.Width >= MinOnScreenOverlap
                   && bounds.Height >= MinOnScreenOverlap;
        }

        /// <summary>
        /// Minimum overlap, in WPF device-independent units, required in both width and height.
        /// </summary>
        private const double MinOnScreenOverlap = 80;

        /// <summary>
        /// Reads check state from the bound rows; Apply sends these views' Ids in its request.
        /// </summary>
        private IList<ViewPlan> CollectSelectedViews()
        {
            var selected = new List<ViewPlan>();
            if (TargetViewsList.ItemsSource is IEnumerable<TargetViewItem> targetItems)
            {
                selected.AddRange(
                    targetItems.Where(item => item.IsSelected).Select(item => item.View));
            }

            // Falls back to the source view when nothing is checked, so Apply always has at least
            // one target once a view is loaded.
            if (selected.Count == 0 && _currentView != null)
            {
                ViewRangerLog.Info(
                    $"{LogPrefix} No target views checked; defaulting to the current source view '{_currentView.Name}'.");
                selected.Add(_currentView);
            }

            ViewRangerLog.Debug(
                $"{LogPrefix} Selected target views: [" +
                string.Join(", ", selected.Where(view => view != null).Select(view => view.Name)) + "].");
            return selected;
        }

        /// <summary>
        /// Returns references into _currentEdit; any unrecognised kind maps to the Cut plane.
        /// </summary>
        private PlaneEdit GetPlane(ViewRangePlaneKind kind)
        {
            switch (kind)
            {
                case ViewRangePlaneKind.Top: return _currentEdit.Top;
                case ViewRangePlaneKind.Cut: return _currentEdit.Cut;
                case ViewRangePlaneKind.Bottom: return _currentEdit.Bottom;
                case ViewRangePlaneKind.ViewDepth: return _currentEdit.ViewDepth;
                default: return _currentEdit.Cut;
            }
        }

        private double GetSelectedIncrementFeet()
        {
            // Returns 0.0 when no option is selected.
            if (SnapIncrementCombo.SelectedItem is SnapIncrementOption option)
            {
                return option.FeetValue;
            }
            return 0.0;
        }

        /// <summary>
        /// Combo row pairing a view with its formatted label.
        /// </summary>
        private sealed class SourceViewItem
        {
            public ViewPlan View { get; }
            public string Label { get; }

            public SourceViewItem(ViewPlan view)
            {
                View = view;
                Label = ViewRangeService.FormatViewLabel(view);
            }
        }

        /// <summary>
        /// Public row type bound by the target list; IsSelected raises PropertyChanged only when
        /// the value actually changes.
        /// </summary>
        public class TargetViewItem : INotifyPropertyChanged
        {
            private bool _isSelected;

            public ViewPlan View { get; }
            public string DisplayLabel { get; }

            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    if (_isSelected != value)
                    {
                        _isSelected = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public TargetViewItem(ViewPlan view)
            {
                View = view;
                DisplayLabel = ViewRangeService.FormatViewLabel(view);
            }
        }

        /// <summary>
        /// Label is what InitializeSnapIncrements matches the default definition against; FeetValue
        /// goes to the overlay.
        /// </summary>
        private sealed class SnapIncrementOption
        {
            public string Label { get; }
            public double FeetValue { get; }

            public SnapIncrementOption(string label, double feetValue)
            {
                Label = label;
                FeetValue = feetValue;
            }
        }
    }
}
