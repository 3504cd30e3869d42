using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ViewRanger.UI;

namespace ViewRanger.ViewRange
{
    /// <summary>
    /// Reads and applies the plan view range for <see cref="ViewPlan"/> views, translating between
    /// Revit's "offset from an associated level" representation and the <i>absolute</i> elevation
    /// used by the V/Range dialog.
    /// </summary>
    public class ViewRangeService
    {
        private const string LogPrefix = "[ViewRanger][ViewRangeService]";

        /// <summary>
        /// The plan-view types V/Range can edit. Everything else is filtered out of the view selector.
        /// </summary>
        private static readonly ViewType[] ViewRangeCapableTypes = new[]
        {
            ViewType.FloorPlan,
            ViewType.CeilingPlan,
            ViewType.EngineeringPlan,
            ViewType.AreaPlan
        };

        #region Reading

        /// <summary>
        /// Reads the view range of <paramref name="viewPlan"/>, resolving each plane's associated
        /// level into an absolute elevation.
        /// </summary>
        public ViewRangeEdit ReadViewRange(Document doc, ViewPlan viewPlan)
        {
            if (doc == null || viewPlan == null)
            {
                ViewRangerLog.Error($"{LogPrefix} ReadViewRange called with null document or view.");
                return null;
            }

            ViewRangerLog.Debug($"{LogPrefix} Reading view range for view '{viewPlan.Name}'.");

            PlanViewRange planViewRange = viewPlan.GetViewRange();

            ViewRangeEdit edit = new ViewRangeEdit();

            edit.Top        = ReadPlane(doc, viewPlan, planViewRange, PlanViewPlane.TopClipPlane);
            edit.Cut        = ReadPlane(doc, viewPlan, planViewRange, PlanViewPlane.CutPlane);
            edit.Bottom     = ReadPlane(doc, viewPlan, planViewRange, PlanViewPlane.BottomClipPlane);
            edit.ViewDepth  = ReadPlane(doc, viewPlan, planViewRange, PlanViewPlane.ViewDepthPlane);

            edit.Orientation = GetOrientation(viewPlan);

            ViewRangerLog.Info($"{LogPrefix} Read view range for '{viewPlan.Name}': " +
                               $"Top={edit.Top.AbsoluteElevation:F3}, Cut={edit.Cut.AbsoluteElevation:F3}, " +
                               $"Bottom={edit.Bottom.AbsoluteElevation:F3}, Depth={edit.ViewDepth.AbsoluteElevation:F3}.");

            return edit;
        }

        #endregion

        #region Writing

        /// <summary>
        /// Shifts the view range of many views by one shared delta, one shared transaction.
        /// Views whose range cannot be read, whose edited range would be <i>inconsistent</i>, that no
        /// plane delta moves or that refuse the write are collected in <paramref name="failures"/>
        /// instead of failing the whole batch.
        /// </summary>
        /// <returns>The number of views updated.</returns>
        public int ApplyViewRangeDeltaToMany(Document doc, IEnumerable<ViewPlan> targetViews,
                                             ViewRangeDelta delta, string transactionName,
                                             out IList<string> failures)
        {
            failures = new List<string>();

            if (doc == null || targetViews == null || delta == null)
            {
                ViewRangerLog.Error($"{LogPrefix} ApplyViewRangeDeltaToMany called with null argument.");
                return 0;
            }

            List<ViewPlan> views = targetViews.Where(v => v != null).ToList();
            if (views.Count == 0)
            {
                ViewRangerLog.Info($"{LogPrefix} ApplyViewRangeDeltaToMany received no target views.");
                return 0;
            }

            int updated = 0;
            string name = string.IsNullOrWhiteSpace(transactionName) ? "Apply View Range" : transactionName;

            ViewRangerLog.Debug($"{LogPrefix} ApplyViewRangeDeltaToMany: {views.Count} target(s); delta " +
                                $"Top={delta.TopDelta:F4}, Cut={delta.CutDelta:F4}, Bottom={delta.BottomDelta:F4}, " +
                                $"ViewDepth={delta.ViewDepthDelta:F4}.");

            using (Transaction transaction = new Transaction(doc, name))
            {
                transaction.Start();

                foreach (ViewPlan viewPlan in views)
                {
                    try
                    {
                        if (ApplyDeltaToView(doc, viewPlan, delta, out string reason))
                            updated++;
                        else
                            failures.Add($"{viewPlan.Name}: {reason}");
                    }
                    catch (Exception ex)
                    {
                        // e.g. a view range locked by the view's template: that view alone fails.
                        failures.Add($"{viewPlan.Name}: {ex.Message}");
                    }
                }

                if (updated > 0)
                {
                    transaction.Commit();
                    ViewRangerLog.Debug($"{LogPrefix} Committed transaction; {updated} view(s) updated.");
                }
                else
                {
                    transaction.RollBack();
                    ViewRangerLog.Debug($"{LogPrefix} No views updated; transaction rolled back.");
                }
            }

            ViewRangerLog.Info($"{LogPrefix} ApplyViewRangeDeltaToMany updated {updated} of {views.Count} views.");

            return updated;
        }

        /// <summary>
        /// Reads, shifts, validates and writes one view. Returns <c>false</c> (with the reason) when
        /// the view range cannot be read, the shifted range would be inconsistent or no plane moves —
        /// the view is then left exactly as it was.
        /// </summary>
        private bool ApplyDeltaToView(Document doc, ViewPlan viewPlan, ViewRangeDelta delta, out string failureReason)
        {
            ViewRangeEdit edit = ReadViewRange(doc, viewPlan);
            if (edit == null)
            {
                failureReason = "The view range could not be read.";
                return false;
            }

            ViewRangerLog.Debug($"{LogPrefix} '{viewPlan.Name}' ({edit.Orientation}) read: " +
                                $"Top={edit.Top.AbsoluteElevation:F4}, Cut={edit.Cut.AbsoluteElevation:F4}, " +
                                $"Bottom={edit.Bottom.AbsoluteElevation:F4}, ViewDepth={edit.ViewDepth.AbsoluteElevation:F4}.");

            bool topChanged        = ApplyPlaneDelta(edit.Top, delta.TopDelta);
            bool cutChanged        = ApplyPlaneDelta(edit.Cut, delta.CutDelta);
            bool bottomChanged     = ApplyPlaneDelta(edit.Bottom, delta.BottomDelta);
            bool viewDepthChanged  = ApplyPlaneDelta(edit.ViewDepth, delta.ViewDepthDelta);

            ViewRangerLog.Debug($"{LogPrefix} '{viewPlan.Name}' shifted: " +
                                $"Top={edit.Top.AbsoluteElevation:F4} (changed={topChanged}), " +
                                $"Cut={edit.Cut.AbsoluteElevation:F4} (changed={cutChanged}), " +
                                $"Bottom={edit.Bottom.AbsoluteElevation:F4} (changed={bottomChanged}), " +
                                $"ViewDepth={edit.ViewDepth.AbsoluteElevation:F4} (changed={viewDepthChanged}).");

            // Shifting the other planes may carry the View Depth along to keep it inside the band.
            if (edit.ClampViewDepthToBand())
            {
                viewDepthChanged = true;
                ViewRangerLog.Info($"{LogPrefix} '{viewPlan.Name}' view depth carried to stay within range; " +
                                   $"ViewDepth now {edit.ViewDepth.AbsoluteElevation:F4}.");
            }

            if (!edit.IsValid(out failureReason))
            {
                ViewRangerLog.Error($"{LogPrefix} Delta rejected for '{viewPlan.Name}': {failureReason}");
                return false;
            }

            if (!topChanged && !cutChanged && !bottomChanged && !viewDepthChanged)
            {
                ViewRangerLog.Debug($"{LogPrefix} '{viewPlan.Name}' unchanged (all plane deltas within tolerance).");
                failureReason = "All plane deltas are within tolerance; the view is unchanged.";
                return false;
            }

            PlanViewRange planViewRange = viewPlan.GetViewRange();

            if (topChanged)        WritePlane(planViewRange, viewPlan, PlanViewPlane.TopClipPlane, edit.Top);
            if (cutChanged)        WritePlane(planViewRange, viewPlan, PlanViewPlane.CutPlane, edit.Cut);
            if (bottomChanged)     WritePlane(planViewRange, viewPlan, PlanViewPlane.BottomClipPlane, edit.Bottom);
            if (viewDepthChanged)  WritePlane(planViewRange, viewPlan, PlanViewPlane.ViewDepthPlane, edit.ViewDepth);

            viewPlan.SetViewRange(planViewRange);

            // Confirmation that the model really accepted the edited values.
            PlanViewRange readBack = viewPlan.GetViewRange();
            ViewRangerLog.Info($"{LogPrefix} '{viewPlan.Name}' written; model now reports offsets " +
                               $"Top={readBack.GetOffset(PlanViewPlane.TopClipPlane):F4}, " +
                               $"Cut={readBack.GetOffset(PlanViewPlane.CutPlane):F4}, " +
                               $"Bottom={readBack.GetOffset(PlanViewPlane.BottomClipPlane):F4}, " +
                               $"ViewDepth={readBack.GetOffset(PlanViewPlane.ViewDepthPlane):F4}.");

            failureReason = string.Empty;
            return true;
        }

        private static bool ApplyPlaneDelta(PlaneEdit plane, double delta)
        {
            if (Math.Abs(delta) <= 1e-6) return false;

            plane.AbsoluteElevation += delta;
            plane.Offset += delta;
            return true;
        }

        #endregion

        #region View enumeration

        /// <summary>
        /// Returns the non-template plan views whose range the add-in can edit, ordered bottom-up by
        /// associated level elevation then by name.
        /// </summary>
        public IList<ViewPlan> GetViewRangeCapableViews(Document doc)
        {
            if (doc == null) return new List<ViewPlan>();

            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewPlan))
                .Cast<ViewPlan>()
                .Where(view => !view.IsTemplate && IsViewRangeCapable(view))
                .OrderBy(view => view.GenLevel != null ? view.GenLevel.ProjectElevation : double.MinValue)
                .ThenBy(view => view.Name)
                .ToList();
        }

        /// <summary>
        /// Returns all elevation levels of the model, bottom-up.
        /// </summary>
        public IList<Level> GetLevels(Document doc)
        {
            if (doc == null) return new List<Level>();

            return new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(level => level.ProjectElevation)
                .ToList();
        }

        /// <summary>
        /// The elevation of the level a plan view is hosted on, or 0 when the model cannot tell.
        /// </summary>
        public double GetLevelElevation(ViewPlan view)
        {
            return view?.GenLevel?.ProjectElevation ?? 0.0;
        }

        /// <summary>
        /// The elevation of the nearest level above <paramref name="elevation"/>, or null when there
        /// is none.
        /// </summary>
        public double? GetNextLevelElevationAbove(Document doc, double elevation)
        {
            foreach (Level level in GetLevels(doc))
            {
                if (level.ProjectElevation > elevation + 1e-6)
                    return level.ProjectElevation;
            }
            return null;
        }

        public static bool IsViewRangeCapable(View view)
        {
            if (view == null) return false;
            return ViewRangeCapableTypes.Contains(view.ViewType);
        }

        /// <summary>
        /// Reflected-ceiling plans look UP; every other plan view type looks DOWN.
        /// </summary>
        public static ViewRangeOrientation GetOrientation(View view)
        {
            if (view != null && view.ViewType == ViewType.CeilingPlan)
                return ViewRangeOrientation.LookingUp;

            return ViewRangeOrientation.LookingDown;
        }

        /// <summary>
        /// Human-readable plan view type for the view selector, e.g. "Floor Plan".
        /// </summary>
        public static string DescribeViewType(View view)
        {
            if (view == null) return Localization.Get("ViewType_Plan", "Plan");

            switch (view.ViewType)
            {
                case ViewType.FloorPlan:
                    return Localization.Get("ViewType_FloorPlan", "Floor Plan");
                case ViewType.CeilingPlan:
                    return Localization.Get("ViewType_CeilingPlan", "Reflected Ceiling Plan");
                case ViewType.EngineeringPlan:
                    return Localization.Get("ViewType_StructuralPlan", "Structural Plan");
                case ViewType.AreaPlan:
                    return Localization.Get("ViewType_AreaPlan", "Area Plan");
                default:
                    return Localization.Get("ViewType_Plan", "Plan");
            }
        }

        /// <summary>
        /// "Level 3 - Mechanical  (Reflected Ceiling Plan)" style label for the view selector.
        /// </summary>
        public static string FormatViewLabel(View view)
        {
            if (view == null) return string.Empty;

            return $"{view.Name}  ({DescribeViewType(view)})";
        }

        #endregion

        #region Private helpers

        /// <summary>
        /// Resolves one plane's associated level and offset into an absolute elevation.
        /// </summary>
        private PlaneEdit ReadPlane(Document doc, ViewPlan viewPlan, PlanViewRange planViewRange,
                                    PlanViewPlane plane)
        {
            ElementId levelId = planViewRange.GetLevelId(plane);
            double offset = planViewRange.GetOffset(plane);

            double levelElevation = ResolveLevelElevation(doc, viewPlan, levelId);

            return new PlaneEdit
            {
                LevelId = levelId,
                Offset = offset,
                AbsoluteElevation = levelElevation + offset
            };
        }

        /// <summary>
        /// Writes an edited plane back as offset-from-level: the level already associated with the
        /// plane is used, falling back to the view's own level when the plane has no association; with
        /// a special association (level above, level below, unlimited) or no level at all only the
        /// offset is set.
        /// </summary>
        private void WritePlane(PlanViewRange planViewRange, ViewPlan viewPlan, PlanViewPlane plane,
                                PlaneEdit planeEdit)
        {
            ElementId desiredLevelId = planeEdit.LevelId;
            Level level = viewPlan.Document.GetElement(desiredLevelId) as Level;

            if (level == null && desiredLevelId == ElementId.InvalidElementId)
            {
                level = viewPlan.GenLevel;
                if (level != null)
                    desiredLevelId = level.Id;
            }

            if (level == null)
            {
                // No concrete level: keep the existing association and adjust the offset against it.
                ViewRangerLog.Debug($"{LogPrefix} WritePlane {plane} on '{viewPlan.Name}': no concrete level; " +
                                    $"setting offset={planeEdit.Offset:F4} against the existing association.");
                planViewRange.SetOffset(plane, planeEdit.Offset);
                return;
            }

            double offsetFromLevel = planeEdit.AbsoluteElevation - level.ProjectElevation;

            ViewRangerLog.Debug($"{LogPrefix} WritePlane {plane} on '{viewPlan.Name}': level id={desiredLevelId} " +
                                $"('{level.Name}' elev={level.ProjectElevation:F4}), offset={offsetFromLevel:F4}, " +
                                $"target abs={planeEdit.AbsoluteElevation:F4}.");

            planViewRange.SetLevelId(plane, desiredLevelId);
            planViewRange.SetOffset(plane, offsetFromLevel);
        }

        private double ResolveLevelElevation(Document doc, ViewPlan viewPlan, ElementId levelId)
        {
            Level level = doc.GetElement(levelId) as Level;
            if (level != null)
                return level.ProjectElevation;

            if (viewPlan.GenLevel != null)
            {
                double ownElevation = viewPlan.GenLevel.ProjectElevation;
                if (levelId == PlanViewRange.LevelAbove)
                    return GetNextLevelElevationAbove(doc, ownElevation) ?? ownElevation;
                if (levelId == PlanViewRange.LevelBelow)
                    return GetLevels(doc).LastOrDefault(candidate => candidate.ProjectElevation < ownElevation - 1e-6)?.ProjectElevation
                           ?? ownElevation;
                return ownElevation;
            }

            return 0.0;
        }

        #endregion
    }
}
