/*
 * Draws an interactive side view of a plan's view range on a WPF canvas. It shows four horizontal
 * plane lines (Top, Cut, Bottom, View Depth), each with a drag handle, a label and an editable
 * value box, over shaded bands, dotted level lines, dashed ghost lines at the original elevations
 * and a left-hand elevation ruler. Every pixel position comes from the attached preview host's
 * ElevationToY, and drags map back through YToElevation, so nothing is drawn until a host is
 * attached and the canvas has a nonzero size. Setters store state and call Redraw, which rebuilds
 * the ruler and repositions all other visuals in place. User edits, typed or dragged, update the
 * stored elevation and raise PlaneChanged; the programmatic setters never raise it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ViewRanger.ViewRange;

namespace ViewRanger.UI;

    /// <summary>
    /// All plane and shading children are created once in the constructor and kept for the canvas's
    /// lifetime; only level and ruler visuals are removed and recreated.
    /// </summary>
    public class ViewRangeOverlay : Canvas
    {
        private const string LogPrefix = "[ViewRanger][Overlay]";
        /// <summary>
        /// The handle is a 12 px tall hit band centred on the 2 px plane line, so the user does not
        /// have to hit the line exactly.
        /// </summary>
        private const double HandleThickness = 12.0;
        private const double LineThickness = 2.0;
        private const double LabelLeftMargin = 6.0;
        private const double LabelRightMargin = 6.0;
        /// <summary>
        /// A plane label sits 24 px above its line. Labels of planes closer than 22 px alternate
        /// sides, and each further pair climbs another 22 px.
        /// </summary>
        private const double LabelVerticalOffset = 24.0;
        private const double ValueBoxWidth = 110.0;
        private const double LabelClusterThreshold = 22.0;
        private const double LabelClusterVerticalStep = 22.0;
        private const double LevelLineThickness = 1.0;
        private const double LevelLabelRightMargin = 6.0;
        private const double LevelLabelFontSize = 11.0;
        /// <summary>
        /// A level label within 16 px of the previous visible level's label shifts left by that
        /// label's width plus a 12 px gap.
        /// </summary>
        private const double LevelLabelClusterThreshold = 16.0;
        private const double LevelLabelGap = 12.0;
        /// <summary>
        /// Planes, levels and shading start at x = 72; the gutter to the left of that holds the
        /// ruler.
        /// </summary>
        private const double RulerGutterWidth = 72.0;
        private const double RulerTickLength = 6.0;
        private const double RulerFontSize = 11.0;
        private const double RulerLabelRightPadding = 3.0;
        /// <summary>
        /// This is the rough tick count the ruler step is aimed at; the real count varies with the
        /// rounded step and the window span.
        /// </summary>
        private const int RulerTargetTickCount = 8;
        private const double GhostLineThickness = 1.5;
        /// <summary>
        /// An original closer than this many feet to the current elevation counts as unmoved, so
        /// floating-point noise never shows a ghost line.
        /// </summary>
        private const double GhostDifferenceEpsilon = 0.0001;
        private const byte GhostAlpha = 136;
        private const byte HandleFillAlpha = 64;
        /// <summary>
        /// Stacking order, lowest first: shading, levels, ruler, ghost lines, plane lines, drag
        /// handles, labels. Labels sit above handles so value boxes stay clickable where they
        /// overlap a handle band.
        /// </summary>
        private const int ShadingZIndex = 0;
        private const int LevelZIndex = 1;
        private const int RulerZIndex = 2;
        private const int GhostZIndex = 3;
        private const int PlaneLineZIndex = 4;
        private const int HandleZIndex = 5;
        private const int LabelZIndex = 6;
        /// <summary>
        /// One frozen brush is shared by the axis, the ticks and the ruler labels, because the
        /// ruler is rebuilt often.
        /// </summary>
        private readonly SolidColorBrush _rulerBrush;
        /// <summary>
        /// Holds one entry per plane kind, filled by the four BuildPlane calls in the constructor.
        /// Every lookup by kind elsewhere relies on all four being present.
        /// </summary>
        private readonly Dictionary<ViewRangePlaneKind, PlaneVisual> _planes = new Dictionary<ViewRangePlaneKind, PlaneVisual>();
        /// <summary>
        /// Kept in the order the caller supplied; DrawLevelReferences stacks labels by comparing
        /// each level with the one before it in this order.
        /// </summary>
        private readonly List<LevelVisual> _levelVisuals = new List<LevelVisual>();
        /// <summary>
        /// Owns every ruler element so ClearRulerVisuals removes exactly those and no other
        /// children.
        /// </summary>
        private readonly List<UIElement> _rulerVisuals = new List<UIElement>();
        private Rectangle _primaryRangeFill;
        private Rectangle _depthRangeFill;
        private ViewRangePreviewHost _previewHost;
        private ProjectLengthUnits _lengthUnits;
        /// <summary>
        /// True only while the overlay writes a value box's text itself, so CommitValue ignores
        /// that moment.
        /// </summary>
        private bool _suppressValueEvents;
        /// <summary>
        /// A zero or negative value turns drag snapping off.
        /// </summary>
        private double _snapIncrementFeet;
        private ViewRangeOrientation _orientation;
        /// <summary>
        /// Holds the window elevations and canvas size used for the last ruler build; DrawRuler
        /// skips the rebuild while they match, and null forces one.
        /// </summary>
        private string _lastRulerKey;

        /// <summary>
        /// Raised when a plane's elevation changes, either by typing into its value box
        /// and pressing Enter or moving focus away, or on every step of a handle drag.
        /// </summary>
        public event EventHandler<PlaneChangedEventArgs> PlaneChanged;

        public ViewRangeOverlay()
        {
            // All brushes built in this class are frozen, which makes them immutable and lets WPF
            // share them without change tracking.
            SolidColorBrush overlayBackground = new SolidColorBrush(Color.FromRgb(37, 40, 46));
            overlayBackground.Freeze();
            Background = overlayBackground;
            // Clipping hides ticks, ghost lines and labels whose computed Y falls above or below
            // the canvas.
            ClipToBounds = true;

            _rulerBrush = new SolidColorBrush(Color.FromArgb(204, 184, 190, 198));
            _rulerBrush.Freeze();

            // These calls only add children; positions stay unset until Redraw runs with a host
            // and a real size.
            BuildRangeFills();
            // BuildPlane registers each plane in _planes with elevation 0 and no original until a
            // setter supplies values.
            BuildPlane(ViewRangePlaneKind.Top, Color.FromRgb(46, 134, 222),
                Localization.Get("Plane_Top", "Top"),
                Localization.Get("ToolTip_Plane_Top", "Top plane of the view range. For floor plans it is typically at or above the cut plane. Drag the blue line or type a project-unit value, then Apply to write it to the selected views."));
            BuildPlane(ViewRangePlaneKind.Cut, Color.FromRgb(39, 174, 96),
                Localization.Get("Plane_Cut", "Cut Plane"),
                Localization.Get("ToolTip_Plane_Cut", "Cut plane: the elevation where the plan is cut for display. Drag the green line or type a value. Floor plans keep Cut between Top and Bottom; reflected ceiling plans follow Revit's upward rules."));
            BuildPlane(ViewRangePlaneKind.Bottom, Color.FromRgb(230, 126, 34),
                Localization.Get("Plane_Bottom", "Bottom"),
                Localization.Get("ToolTip_Plane_Bottom", "Bottom plane of the primary view-range band. Drag the orange line or type a value. On floor plans, View Depth is at or below Bottom."));
            BuildPlane(ViewRangePlaneKind.ViewDepth, Color.FromRgb(142, 68, 173),
                Localization.Get("Plane_ViewDepth", "View Depth"),
                Localization.Get("ToolTip_Plane_ViewDepth", "View Depth controls how far beyond the primary band geometry is still considered. On floor plans it extends downward from Bottom; on reflected ceiling plans it extends upward from Top, matching Revit."));
        }

        /// <summary>
        /// Receives the host that maps elevations to this overlay's vertical pixels.
        /// </summary>
        public void AttachPreviewHost(ViewRangePreviewHost previewHost)
        {
            // Attaching the host does not redraw; the next setter call or size change lays
            // everything out.
            _previewHost = previewHost;
        }

        /// <summary>
        /// Sets the project's length units. Required so value boxes and ruler labels
        /// are shown and parsed in the document's own length unit (e.g. cm or inches).
        /// </summary>
        public void SetLengthUnits(ProjectLengthUnits lengthUnits)
        {
            // Clearing the ruler key forces ruler labels to be rebuilt in the new unit. The value
            // boxes are reformatted under suppression, so no PlaneChanged is raised.
            _lengthUnits = lengthUnits;
            _lastRulerKey = null;
            foreach (PlaneVisual plane in _planes.Values)
            {
                UpdateValueBoxText(plane, plane.Elevation);
            }
            Redraw();
        }

        /// <summary>
        /// Sets the snap spacing in feet applied while dragging a plane handle.
        /// </summary>
        public void SetSnapIncrement(double incrementFeet)
        {
            // Affects only later drags; current elevations and typed values are not snapped.
            _snapIncrementFeet = incrementFeet;
        }

        /// <summary>
        /// Sets whether the plan looks down or up. Looking up, the view-depth band is
        /// shaded from Top instead of from Bottom.
        /// </summary>
        public void SetOrientation(ViewRangeOrientation orientation)
        {
            // Only the depth band depends on orientation, so the ruler key is left alone and the
            // ticks are not rebuilt.
            _orientation = orientation;
            Redraw();
        }

        /// <summary>
        /// Lets a host commit an in-progress typed value before reading overlay values on
        /// Apply. Without this, clicking Apply can leave the <see cref="TextBox"/> holding
        /// edits that have not yet reached <see cref="PlaneChanged"/>.
        /// </summary>
        public void CommitFocusedValue()
        {
            // Commits the first box found with keyboard focus and stops; WPF gives keyboard focus
            // to at most one element.
            foreach (KeyValuePair<ViewRangePlaneKind, PlaneVisual> pair in _planes)
            {
                if (pair.Value.ValueBox.IsKeyboardFocused)
                {
                    ViewRangerLog.Debug($"{LogPrefix} CommitFocusedValue: committing focused {pair.Key} box.");
                    // CommitValue does nothing when the text still matches the formatted
                    // elevation, so calling this before every Apply only matters after a real
                    // edit.
                    CommitValue(pair.Key, pair.Value.ValueBox);
                    return;
                }
            }

            ViewRangerLog.Debug($"{LogPrefix} CommitFocusedValue: no value box has keyboard focus.");
        }

        /// <summary>
        /// Supplies the plan's levels for the dotted backdrop. Pass an empty or null
        /// list to clear them.
        /// </summary>
        public void SetLevelReferences(IEnumerable<LevelReference> levels)
        {
            // Old level elements are taken off the canvas before the list is cleared, so repeated
            // calls do not pile up lines.
            foreach (LevelVisual old in _levelVisuals)
            {
                Children.Remove(old.Line);
                Children.Remove(old.Label);
            }
            _levelVisuals.Clear();

            // With null input the method returns without a Redraw, after removing the old
            // elements. An empty list still reaches Redraw, which then has no levels to place.
            if (levels == null)
            {
                return;
            }

            // One frozen brush is shared by every level line and label created in this call.
            SolidColorBrush levelBrush = new SolidColorBrush(Color.FromArgb(153, 170, 170, 170));
            levelBrush.Freeze();

            foreach (LevelReference level in levels)
            {
                // Coordinates are left unset here; DrawLevelReferences places both the line and
                // the label on each Redraw.
                Line line = new Line
                {
                    Stroke = levelBrush,
                    StrokeThickness = LevelLineThickness,
                    StrokeDashArray = new DoubleCollection { 4, 3 },
                    IsHitTestVisible = false
                };
                Panel.SetZIndex(line, LevelZIndex);

                TextBlock label = new TextBlock
                {
                    Text = level.Name,
                    Foreground = levelBrush,
                    FontSize = LevelLabelFontSize,
                    IsHitTestVisible = false
                };
                Panel.SetZIndex(label, LevelZIndex);

                Children.Add(line);
                Children.Add(label);
                _levelVisuals.Add(new LevelVisual
                {
                    Line = line,
                    Label = label,
                    Elevation = level.Elevation
                });
            }

            Redraw();
        }

        /// <summary>
        /// Stores all four elevations without raising PlaneChanged, then redraws once instead of
        /// once per plane.
        /// </summary>
        public void SetElevations(double topElevation, double cutElevation, double bottomElevation, double viewDepthElevation)
        {
            SetPlaneElevation(ViewRangePlaneKind.Top, topElevation);
            SetPlaneElevation(ViewRangePlaneKind.Cut, cutElevation);
            SetPlaneElevation(ViewRangePlaneKind.Bottom, bottomElevation);
            SetPlaneElevation(ViewRangePlaneKind.ViewDepth, viewDepthElevation);
            Redraw();
        }

        /// <summary>
        /// Records the selection's original plane elevations so moves or captured restore
        /// values can be shown as ghost lines next to the new planes.
        /// </summary>
        public void SetOriginalElevations(double topElevation, double cutElevation, double bottomElevation, double viewDepthElevation)
        {
            // Marks each plane as having an original. Nothing in this class clears that flag, so a
            // ghost appears whenever the elevation later moves away from it.
            SetPlaneOriginal(ViewRangePlaneKind.Top, topElevation);
            SetPlaneOriginal(ViewRangePlaneKind.Cut, cutElevation);
            SetPlaneOriginal(ViewRangePlaneKind.Bottom, bottomElevation);
            SetPlaneOriginal(ViewRangePlaneKind.ViewDepth, viewDepthElevation);
            Redraw();
        }

        /// <summary>
        /// Behaves like one plane of SetElevations: no PlaneChanged is raised.
        /// </summary>
        public void SetElevation(ViewRangePlaneKind kind, double elevation)
        {
            SetPlaneElevation(kind, elevation);
            Redraw();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Pixel positions depend on ActualWidth and ActualHeight, so each resize repositions
            // everything; this is also where the first real layout gets drawn.
            Redraw();
        }

        private void SetPlaneElevation(ViewRangePlaneKind kind, double elevation)
        {
            // The dictionary indexer throws KeyNotFoundException for a kind that was not built in
            // the constructor.
            PlaneVisual plane = _planes[kind];
            plane.Elevation = elevation;
            // The text is written under suppression, so reformatting the box never triggers a
            // commit.
            UpdateValueBoxText(plane, elevation);
        }

        private void SetPlaneOriginal(ViewRangePlaneKind kind, double elevation)
        {
            PlaneVisual plane = _planes[kind];
            plane.OriginalElevation = elevation;
            plane.HasOriginal = true;
        }

        private void BuildRangeFills()
        {
            // The Top–Bottom band gets a faint white wash; the depth band further down uses a
            // light purple tint that matches the View Depth line.
            SolidColorBrush primaryBrush = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
            primaryBrush.Freeze();
            _primaryRangeFill = new Rectangle
            {
                Fill = primaryBrush,
                IsHitTestVisible = false
            };
            // The fills are not hit-testable, so clicks pass through them to the handles and
            // boxes.
            Panel.SetZIndex(_primaryRangeFill, ShadingZIndex);
            Children.Add(_primaryRangeFill);

            SolidColorBrush depthBrush = new SolidColorBrush(Color.FromArgb(24, 142, 68, 173));
            depthBrush.Freeze();
            _depthRangeFill = new Rectangle
            {
                Fill = depthBrush,
                IsHitTestVisible = false
            };
            Panel.SetZIndex(_depthRangeFill, ShadingZIndex);
            Children.Add(_depthRangeFill);
        }

        private void BuildPlane(ViewRangePlaneKind kind, Color color, string labelText, string helpToolTip)
        {
            SolidColorBrush solidBrush = new SolidColorBrush(color);
            solidBrush.Freeze();
            // The ghost uses the plane's colour at alpha 136 of 255, roughly half opacity, and is
            // dashed to set it apart from the solid line.
            SolidColorBrush ghostBrush = new SolidColorBrush(Color.FromArgb(GhostAlpha, color.R, color.G, color.B));
            ghostBrush.Freeze();

            Line ghostLine = new Line
            {
                Stroke = ghostBrush,
                StrokeThickness = GhostLineThickness,
                StrokeDashArray = new DoubleCollection { 5, 4 },
                IsHitTestVisible = false,
                Visibility = Visibility.Hidden
            };
            Panel.SetZIndex(ghostLine, GhostZIndex);

            // The solid line is not hit-testable; the Thumb laid over it takes the mouse.
            Line line = new Line
            {
                Stroke = solidBrush,
                StrokeThickness = LineThickness,
                IsHitTestVisible = false
            };
            Panel.SetZIndex(line, PlaneLineZIndex);

            TextBlock label = new TextBlock
            {
                Text = labelText,
                Foreground = solidBrush,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };

            // Starts empty; SetPlaneElevation and SetLengthUnits later fill it with formatted
            // text.
            TextBox valueBox = new TextBox
            {
                Width = ValueBoxWidth,
                Foreground = solidBrush,
                FontWeight = FontWeights.SemiBold,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // The lambdas capture kind and valueBox so the shared handlers know which plane is
            // being edited. Enter commits, and so does losing focus.
            valueBox.KeyDown += (object sender, KeyEventArgs args) => OnValueKeyDown(kind, valueBox, args);
            valueBox.LostFocus += (object sender, RoutedEventArgs args) => CommitValue(kind, valueBox);

            // A transparent background, unlike a null one, makes the whole panel hit-testable, so
            // the tooltip also shows over the gap between label and box.
            StackPanel labelPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Background = Brushes.Transparent
            };
            labelPanel.Children.Add(label);
            labelPanel.Children.Add(valueBox);
            Panel.SetZIndex(labelPanel, LabelZIndex);
            HelpToolTips.Set(labelPanel, helpToolTip);
            HelpToolTips.Set(valueBox, helpToolTip);

            SolidColorBrush handleBrush = new SolidColorBrush(Color.FromArgb(HandleFillAlpha,
                color.R, color.G, color.B));
            handleBrush.Freeze();

            // The handle's height is fixed; DrawPlanes sets its width to the content width and
            // centres it on the line.
            Thumb handle = new Thumb
            {
                Height = HandleThickness,
                Cursor = Cursors.SizeNS,
                Template = CreateDragHandleTemplate(handleBrush)
            };
            // Each drag step moves the plane and raises PlaneChanged; DragCompleted only logs.
            handle.DragDelta += (object sender, DragDeltaEventArgs args) => OnHandleDragDelta(kind, args);
            handle.DragCompleted += (object sender, DragCompletedEventArgs args) => OnHandleDragCompleted(kind);
            Panel.SetZIndex(handle, HandleZIndex);
            HelpToolTips.Set(handle, helpToolTip);

            // Adding order does not decide stacking here, because each element has an explicit
            // z-index.
            Children.Add(ghostLine);
            Children.Add(line);
            Children.Add(handle);
            Children.Add(labelPanel);

            // A plane starts at elevation 0 with HasOriginal false, so no ghost shows until
            // SetOriginalElevations runs.
            _planes[kind] = new PlaneVisual
            {
                Line = line,
                GhostLine = ghostLine,
                Handle = handle,
                LabelPanel = labelPanel,
                ValueBox = valueBox,
                Elevation = 0.0,
                OriginalElevation = 0.0,
                HasOriginal = false
            };
        }

        /// <summary>
        /// Builds a Thumb template that paints the drag handle's translucent fill.
        /// The thumb is flat because the overlay draws its own full-width line separately.
        /// </summary>
        private static ControlTemplate CreateDragHandleTemplate(System.Windows.Media.Brush fill)
        {
            // The template is a single Border painted with the fill, with no chrome or border
            // line.
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, fill);
            ControlTemplate template = new ControlTemplate(typeof(Thumb));
            template.VisualTree = border;
            return template;
        }

        private void OnValueKeyDown(ViewRangePlaneKind kind, TextBox box, KeyEventArgs args)
        {
            // Other keys pass through, so typing and editing in the TextBox work normally.
            if (args.Key != Key.Enter)
            {
                return;
            }

            CommitValue(kind, box);
            // Marking the event handled stops the Enter KeyDown from bubbling on to the overlay's
            // ancestors.
            args.Handled = true;
        }

        private void CommitValue(ViewRangePlaneKind kind, TextBox box)
        {
            // Skipped while the overlay itself is writing the box text.
            if (_suppressValueEvents)
            {
                return;
            }

            PlaneVisual plane = _planes[kind];
            // With no units, an elevation of 10.12345 shows as "10.1235"; without this check,
            // committing that text would move the plane to 10.1235.
            if (box.Text == FormatValueBoxText(plane.Elevation))
            {
                // Unedited: re-parsing the rounded text would move the plane.
                return;
            }

            // Unparsable text puts the current elevation's text back in the box; the elevation
            // stays unchanged and no event is raised.
            if (!TryParseElevation(box.Text, out double elevation))
            {
                ViewRangerLog.Info($"{LogPrefix} CommitValue {kind}: could not parse '{box.Text}'; restoring {plane.Elevation:F4} ft.");
                UpdateValueBoxText(plane, plane.Elevation);
                return;
            }

            // The elevation is stored and the box text normalised before Redraw and the event, so
            // PlaneChanged handlers already see the overlay moved.
            double previous = plane.Elevation;
            plane.Elevation = elevation;
            UpdateValueBoxText(plane, elevation);
            Redraw();
            ViewRangerLog.Debug($"{LogPrefix} CommitValue {kind}: {previous:F4} ft -> {elevation:F4} ft; raising PlaneChanged.");
            // Raised whenever the text differs and parses, even to the same value: "10.5" against
            // a displayed "10.5000" raises an event with 10.5.
            PlaneChanged?.Invoke(this, new PlaneChangedEventArgs(kind, elevation));
        }

        private bool TryParseElevation(string text, out double elevationFeet)
        {
            // With units set, parsing is left entirely to them, with no numeric fallback.
            if (_lengthUnits != null)
            {
                return _lengthUnits.TryParseLength(text, out elevationFeet);
            }

            // In a culture with a comma as decimal separator, "1.5" fails the first parse because
            // NumberStyles.Float allows no thousands separators, and the invariant parse then
            // reads 1.5.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out elevationFeet)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out elevationFeet))
            {
                return true;
            }

            // On failure the out value is reset to 0.
            elevationFeet = 0.0;
            return false;
        }

        private void UpdateValueBoxText(PlaneVisual plane, double elevation)
        {
            // The try/finally clears the flag again even if setting Text throws, so later commits
            // are not blocked.
            _suppressValueEvents = true;
            try
            {
                plane.ValueBox.Text = FormatValueBoxText(elevation);
            }
            finally
            {
                _suppressValueEvents = false;
            }
        }

        private string FormatValueBoxText(double elevation)
        {
            // Without units the text is the raw elevation to four decimals in the current culture,
            // for example 10.5 becomes "10.5000".
            return _lengthUnits != null
                ? _lengthUnits.FormatLength(elevation, forEditing: true)
                : elevation.ToString("F4", CultureInfo.CurrentCulture);
        }

        private void OnHandleDragDelta(ViewRangePlaneKind kind, DragDeltaEventArgs args)
        {
            // Before a host is attached or the canvas is laid out, drags are ignored.
            if (_previewHost == null || ActualHeight <= 0.0)
            {
                return;
            }

            PlaneVisual plane = _planes[kind];
            // Works in pixels: the line's current Y plus the Thumb's vertical change, clamped to
            // the canvas, is mapped back to an elevation and then snapped.
            double currentY = _previewHost.ElevationToY(plane.Elevation, ActualWidth, ActualHeight);
            double newY = ClampToOverlay(currentY + args.VerticalChange);
            double elevation = SnapElevation(_previewHost.YToElevation(newY, ActualWidth, ActualHeight));

            // The snapped elevation is stored, so on Redraw the line jumps to the snapped position
            // rather than following the mouse exactly.
            plane.Elevation = elevation;
            UpdateValueBoxText(plane, elevation);
            Redraw();
            // Raised on every drag step, even when snapping leaves the elevation where it was.
            PlaneChanged?.Invoke(this, new PlaneChangedEventArgs(kind, elevation));
        }

        private void OnHandleDragCompleted(ViewRangePlaneKind kind)
        {
            // The value was already stored and raised during DragDelta; this handler only logs the
            // final elevation.
            PlaneVisual plane = _planes[kind];
            ViewRangerLog.Debug($"{LogPrefix} Drag committed {kind} = {plane.Elevation:F4}.");
        }

        private double SnapElevation(double elevation)
        {
            // With a 0.5 ft increment, 10.37 gives 20.74, rounds to 21 and returns 10.5.
            // AwayFromZero sends 10.25 (20.5) to 10.5, where banker's rounding would give 10.0.
            if (_snapIncrementFeet <= 0.0)
            {
                return elevation;
            }

            return Math.Round(elevation / _snapIncrementFeet, MidpointRounding.AwayFromZero) * _snapIncrementFeet;
        }

        private void Redraw()
        {
            // This guard covers every drawing method below, since each of them calls the host.
            if (_previewHost == null || ActualWidth <= 0.0 || ActualHeight <= 0.0)
            {
                return;
            }

            // The content area runs from the ruler gutter to the right edge of the canvas.
            double contentLeft = RulerGutterWidth;
            double contentRight = ActualWidth;

            // Each step positions only its own visuals; stacking comes from z-indexes, not from
            // this order.
            DrawRuler();
            DrawRangeFills(contentLeft, contentRight);
            DrawLevelReferences(contentLeft, contentRight);
            DrawPlanes(contentLeft, contentRight);
        }

        private void DrawPlanes(double contentLeft, double contentRight)
        {
            foreach (PlaneVisual plane in _planes.Values)
            {
                // The line spans the content width at the pixel Y the host gives for this plane's
                // elevation.
                double y = _previewHost.ElevationToY(plane.Elevation, ActualWidth, ActualHeight);
                plane.Line.X1 = contentLeft;
                plane.Line.X2 = contentRight;
                plane.Line.Y1 = y;
                plane.Line.Y2 = y;

                // Clamped at zero because WPF rejects a negative Width, which a canvas narrower
                // than the 72 px gutter would otherwise produce.
                plane.Handle.Width = Math.Max(contentRight - contentLeft, 0.0);
                Canvas.SetLeft(plane.Handle, contentLeft);
                // The top is set at y minus 6, which centres the 12 px handle on the line.
                Canvas.SetTop(plane.Handle, y - HandleThickness / 2.0);

                DrawGhostLine(plane, contentLeft, contentRight);
            }

            // Labels are laid out after every line has moved, so clustering uses all the final Y
            // values.
            LayoutPlaneLabels(contentLeft);
        }

        private void LayoutPlaneLabels(double contentLeft)
        {
            // Planes are walked top to bottom on screen, so the cluster index counts runs of
            // neighbouring labels.
            List<PlaneVisual> ordered = OrderPlanesByElevationY();
            double previousY = double.NaN;
            int clusterIndex = 0;
            foreach (PlaneVisual plane in ordered)
            {
                double y = _previewHost.ElevationToY(plane.Elevation, ActualWidth, ActualHeight);
                // Each plane is compared only with the previous one, so a chain of close planes
                // keeps counting: Ys of 100, 110, 125 and 200 give indices 0, 1, 2 and 0.
                if (!double.IsNaN(previousY) && Math.Abs(y - previousY) < LabelClusterThreshold)
                {
                    clusterIndex += 1;
                }
                else
                {
                    clusterIndex = 0;
                }

                PositionPlaneLabel(plane, y, clusterIndex, contentLeft);
                previousY = y;
            }
        }

        private List<PlaneVisual> OrderPlanesByElevationY()
        {
            // Fixed starting order; planes with equal Y keep this order, because the sort shifts
            // only on a strictly greater Y.
            ViewRangePlaneKind[] kinds = new[]
            {
                ViewRangePlaneKind.Top,
                ViewRangePlaneKind.Cut,
                ViewRangePlaneKind.Bottom,
                ViewRangePlaneKind.ViewDepth
            };
            List<PlaneVisual> ordered = new List<PlaneVisual>();
            foreach (ViewRangePlaneKind kind in kinds)
            {
                ordered.Add(_planes[kind]);
            }

            // Insertion sort by ascending Y so higher elevations come first.
            for (int i = 1; i < ordered.Count; i++)
            {
                PlaneVisual item = ordered[i];
                // ElevationToY is recomputed for each comparison instead of being cached; with
                // four planes there are at most six comparisons.
                double key = _previewHost.ElevationToY(item.Elevation, ActualWidth, ActualHeight);
                int j = i - 1;
                while (j >= 0 && _previewHost.ElevationToY(ordered[j].Elevation, ActualWidth, ActualHeight) > key)
                {
                    ordered[j + 1] = ordered[j];
                    j -= 1;
                }
                ordered[j + 1] = item;
            }

            return ordered;
        }

        private void PositionPlaneLabel(PlaneVisual plane, double y, int clusterIndex, double contentLeft)
        {
            // Index 0 goes left, 24 px above the line; 1 goes right at the same height; 2 goes
            // left 46 px above; 3 goes right 46 px above.
            bool rightSide = clusterIndex % 2 == 1;
            int offsetIndex = clusterIndex / 2;
            double top = y - LabelVerticalOffset - offsetIndex * LabelClusterVerticalStep;

            Canvas.SetTop(plane.LabelPanel, top);
            if (rightSide)
            {
                // Left is cleared to NaN because Canvas uses Left over Right when both are set,
                // and a label that sat on the left earlier would otherwise stay there.
                Canvas.SetLeft(plane.LabelPanel, double.NaN);
                Canvas.SetRight(plane.LabelPanel, LabelRightMargin);
            }
            else
            {
                // Right is cleared the same way so that Left takes effect.
                Canvas.SetRight(plane.LabelPanel, double.NaN);
                Canvas.SetLeft(plane.LabelPanel, contentLeft + LabelLeftMargin);
            }
        }

        private void DrawGhostLine(PlaneVisual plane, double contentLeft, double contentRight)
        {
            // With an original of 10.0 and a current value of 10.00005, the 0.00005 difference is
            // below the 0.0001 epsilon and the ghost stays hidden.
            bool hasMoved = Math.Abs(plane.OriginalElevation - plane.Elevation) > GhostDifferenceEpsilon;
            if (!plane.HasOriginal || !hasMoved)
            {
                plane.GhostLine.Visibility = Visibility.Hidden;
                return;
            }

            // The ghost spans the same content width as the plane line, at the original
            // elevation's Y.
            double originalY = _previewHost.ElevationToY(plane.OriginalElevation, ActualWidth, ActualHeight);
            plane.GhostLine.Visibility = Visibility.Visible;
            plane.GhostLine.X1 = contentLeft;
            plane.GhostLine.X2 = contentRight;
            plane.GhostLine.Y1 = originalY;
            plane.GhostLine.Y2 = originalY;
        }

        private void DrawRangeFills(double contentLeft, double contentRight)
        {
            double width = Math.Max(contentRight - contentLeft, 0.0);
            // Only Top, Bottom and View Depth bound the shaded bands; Cut does not take part in
            // shading.
            double topY = _previewHost.ElevationToY(_planes[ViewRangePlaneKind.Top].Elevation, ActualWidth, ActualHeight);
            double bottomY = _previewHost.ElevationToY(_planes[ViewRangePlaneKind.Bottom].Elevation, ActualWidth, ActualHeight);
            double viewDepthY = _previewHost.ElevationToY(_planes[ViewRangePlaneKind.ViewDepth].Elevation, ActualWidth, ActualHeight);

            // Looking down, the depth band runs from Bottom to View Depth; looking up, it runs
            // from Top to View Depth.
            double primaryFarY = _orientation == ViewRangeOrientation.LookingUp ? topY : bottomY;
            PositionRangeFill(_primaryRangeFill, contentLeft, width, topY, bottomY);
            PositionRangeFill(_depthRangeFill, contentLeft, width, primaryFarY, viewDepthY);
        }

        private static void PositionRangeFill(Rectangle fill, double left, double width, double yA, double yB)
        {
            // The two Ys can come in either order: yA 300 and yB 180 give a top of 180 and a
            // height of 120.
            double topY = Math.Min(yA, yB);
            double height = Math.Abs(yA - yB);
            // Visibility is set on every call; nothing in this class hides the fills.
            fill.Visibility = Visibility.Visible;
            fill.Width = width;
            fill.Height = height;
            Canvas.SetLeft(fill, left);
            Canvas.SetTop(fill, topY);
        }

        private void DrawLevelReferences(double contentLeft, double contentRight)
        {
            // Tracks the last visible level's Y and label width so labels of close levels can be
            // stacked sideways.
            double previousY = double.NaN;
            double previousWidth = 0.0;
            double currentRightOffset = LevelLabelRightMargin;

            foreach (LevelVisual level in _levelVisuals)
            {
                double y = _previewHost.ElevationToY(level.Elevation, ActualWidth, ActualHeight);
                // A level outside the canvas height has its line and label hidden and leaves
                // previousY unchanged, so the next visible level is compared with the last visible
                // one.
                bool visible = y >= 0.0 && y <= ActualHeight;
                if (!visible)
                {
                    level.Line.Visibility = Visibility.Hidden;
                    level.Label.Visibility = Visibility.Hidden;
                    continue;
                }

                level.Line.Visibility = Visibility.Visible;
                level.Label.Visibility = Visibility.Visible;

                level.Line.X1 = contentLeft;
                level.Line.X2 = contentRight;
                level.Line.Y1 = y;
                level.Line.Y2 = y;

                // Measured with unlimited space to get the label's natural size, because stacking
                // and vertical placement both need it before layout runs.
                level.Label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double labelWidth = level.Label.DesiredSize.Width;
                double labelHeight = level.Label.DesiredSize.Height;

                if (!double.IsNaN(previousY) && Math.Abs(y - previousY) < LevelLabelClusterThreshold)
                {
                    // If the previous label was 50 px wide at offset 6 and this level is 10 px
                    // away, the offset becomes 6 + 50 + 12 = 68.
                    currentRightOffset += previousWidth + LevelLabelGap;
                }
                else
                {
                    currentRightOffset = LevelLabelRightMargin;
                }

                // Clamp the right offset so labels for stacked close-together levels
                // never march off the left edge of the backdrop.
                double maxOffset = Math.Max(ActualWidth - contentLeft - labelWidth - 6.0, 6.0);
                // With a 400 px canvas, the 72 px gutter and a 60 px label, the maximum offset is
                // 400 − 72 − 60 − 6 = 262; on very narrow canvases it never drops below 6.
                if (currentRightOffset > maxOffset)
                {
                    currentRightOffset = maxOffset;
                }

                // The label's bottom sits 1 px above its dotted line.
                Canvas.SetTop(level.Label, y - labelHeight - 1.0);
                Canvas.SetRight(level.Label, currentRightOffset);

                // This label's width is stored so that the next close level clears it.
                previousY = y;
                previousWidth = labelWidth;
            }
        }

        private void DrawRuler()
        {
            // The ruler covers the host's visible elevation window, independent of where the
            // planes sit.
            double windowTop = _previewHost.WindowTopElevation;
            double windowBottom = _previewHost.WindowBottomElevation;
            double span = windowTop - windowBottom;
            // An empty or inverted window returns before clearing anything and without updating
            // the key, so the previous ruler stays on screen.
            if (span <= 0.0)
            {
                return;
            }

            // Elevations are rounded to three decimals and sizes to one, so changes smaller than
            // that reuse the existing ruler instead of rebuilding it.
            string key = string.Format(CultureInfo.InvariantCulture, "{0:F3}|{1:F3}|{2:F1}|{3:F1}",
                windowTop, windowBottom, ActualWidth, ActualHeight);
            if (key == _lastRulerKey)
            {
                return;
            }
            _lastRulerKey = key;

            // A rebuild creates fresh axis, tick and label elements rather than moving the old
            // ones.
            ClearRulerVisuals();
            AddRulerAxis();

            double stepFeet;
            if (_lengthUnits != null)
            {
                // With units set, the step is chosen by the unit object; otherwise ComputeNiceStep
                // picks a 1, 2 or 5 multiple in feet.
                stepFeet = _lengthUnits.ComputeRulerStepFeet(span, RulerTargetTickCount);
            }
            else
            {
                stepFeet = ComputeNiceStep(span, RulerTargetTickCount);
            }

            // With a step of zero or less the axis is drawn without ticks; a zero step would never
            // advance the loop below.
            if (stepFeet <= 0.0)
            {
                return;
            }

            // With a window bottom of 7.2 and a step of 5, Ceiling(1.44) = 2 puts the first tick
            // at 10. With a top of 44, the bound of 46.5 admits 45, which lies just above the
            // window and is clipped.
            double firstTickElevation = Math.Ceiling(windowBottom / stepFeet) * stepFeet;
            for (double elevation = firstTickElevation; elevation <= windowTop + stepFeet * 0.5; elevation += stepFeet)
            {
                AddRulerTick(elevation);
            }
        }

        private void ClearRulerVisuals()
        {
            // Removes only the ruler elements; planes, levels and fills stay on the canvas.
            foreach (UIElement visual in _rulerVisuals)
            {
                Children.Remove(visual);
            }
            _rulerVisuals.Clear();
        }

        private void AddRulerAxis()
        {
            // The vertical axis runs the full canvas height along the gutter's right edge at x =
            // 72.
            Line axis = new Line
            {
                Stroke = _rulerBrush,
                StrokeThickness = 1.0,
                IsHitTestVisible = false,
                X1 = RulerGutterWidth,
                X2 = RulerGutterWidth,
                Y1 = 0.0,
                Y2 = ActualHeight
            };
            Panel.SetZIndex(axis, RulerZIndex);
            Children.Add(axis);
            _rulerVisuals.Add(axis);
        }

        private void AddRulerTick(double elevation)
        {
            double y = _previewHost.ElevationToY(elevation, ActualWidth, ActualHeight);
            // Each tick extends 6 px left from the axis at the elevation's Y.
            Line tick = new Line
            {
                Stroke = _rulerBrush,
                StrokeThickness = 1.0,
                IsHitTestVisible = false,
                X1 = RulerGutterWidth - RulerTickLength,
                X2 = RulerGutterWidth,
                Y1 = y,
                Y2 = y
            };
            Panel.SetZIndex(tick, RulerZIndex);
            Children.Add(tick);
            _rulerVisuals.Add(tick);

            TextBlock label = new TextBlock
            {
                Text = FormatRulerLabel(elevation),
                Foreground = _rulerBrush,
                FontSize = RulerFontSize,
                IsHitTestVisible = false
            };
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Panel.SetZIndex(label, RulerZIndex);

            // Right-align the label within the fixed ruler gutter.
            double labelLeft = RulerGutterWidth - RulerTickLength - RulerLabelRightPadding - label.DesiredSize.Width;
            // A 30 px label gets left = 72 − 6 − 3 − 30 = 33; a label wider than the space is
            // pinned at 0 and can run into the axis.
            Canvas.SetLeft(label, Math.Max(labelLeft, 0.0));
            // The label is centred vertically on its tick.
            Canvas.SetTop(label, y - label.DesiredSize.Height / 2.0);
            Children.Add(label);
            _rulerVisuals.Add(label);
        }

        private string FormatRulerLabel(double elevationFeet)
        {
            if (_lengthUnits != null)
            {
                // Uses the display form, not the editing form; without units the label shows at
                // most two decimals, so 12.5 reads "12.5" and 10 reads "10".
                return _lengthUnits.FormatLength(elevationFeet, forEditing: false);
            }

            return elevationFeet.ToString("0.##", CultureInfo.CurrentCulture);
        }

        private static double ComputeNiceStep(double span, int targetTicks)
        {
            // A zero or negative span, or no ticks, returns 0, which DrawRuler treats as "no
            // ticks".
            if (span <= 0.0 || targetTicks <= 0)
            {
                return 0.0;
            }

            // A span of 37 with 8 ticks gives a raw step of 4.625, exponent 1 and mantissa 4.625,
            // and returns 5. A span of 120 gives 15, exponent 10 and mantissa 1.5, and returns 20.
            double rawStep = span / targetTicks;
            double exponent = Math.Pow(10.0, Math.Floor(Math.Log10(rawStep)));
            double mantissa = rawStep / exponent;

            double niceMantissa;
            // The mantissa lies in [1, 10); these thresholds round it to 1, 2, 5 or 10 times the
            // power of ten.
            if (mantissa < 1.5)
            {
                niceMantissa = 1.0;
            }
            else if (mantissa < 3.0)
            {
                niceMantissa = 2.0;
            }
            else if (mantissa < 7.0)
            {
                niceMantissa = 5.0;
            }
            else
            {
                niceMantissa = 10.0;
            }

            return niceMantissa * exponent;
        }

        private double ClampToOverlay(double y)
        {
            // Keeps the drag target between Y 0 and ActualHeight, so a dragged plane cannot leave
            // the visible canvas.
            if (y < 0.0)
            {
                return 0.0;
            }

            double maxY = ActualHeight;
            if (y > maxY)
            {
                return maxY;
            }

            return y;
        }

        /// <summary>
        /// Groups each plane's visuals with its state: Elevation is the current value in feet, and
        /// OriginalElevation counts only while HasOriginal is true.
        /// </summary>
        private sealed class PlaneVisual
        {
            public Line Line { get; set; }
            public Line GhostLine { get; set; }
            public Thumb Handle { get; set; }
            public StackPanel LabelPanel { get; set; }
            public TextBox ValueBox { get; set; }
            public double Elevation { get; set; }
            public double OriginalElevation { get; set; }
            public bool HasOriginal { get; set; }
        }

        /// <summary>
        /// Groups one level's dotted line and label with the elevation DrawLevelReferences places
        /// them at.
        /// </summary>
        private sealed class LevelVisual
        {
            public Line Line { get; set; }
            public TextBlock Label { get; set; }
            public double Elevation { get; set; }
        }
    }
