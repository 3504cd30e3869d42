using Autodesk.Revit.DB;
using ViewRanger.UI;

namespace ViewRanger.ViewRange
{
    public class ViewRangeDelta
    {
        public double TopDelta { get; set; }
        public double CutDelta { get; set; }
        public double BottomDelta { get; set; }
        public double ViewDepthDelta { get; set; }

        /// <summary>
        /// Computes the change in absolute elevation between two view-range edits, plane by plane.
        /// Returns a zero delta when either edit is null.
        /// </summary>
        public static ViewRangeDelta Between(ViewRangeEdit original, ViewRangeEdit proposed)
        {
            if (original == null || proposed == null)
            {
                return new ViewRangeDelta();
            }

            return new ViewRangeDelta
            {
                TopDelta = proposed.Top.AbsoluteElevation - original.Top.AbsoluteElevation,
                CutDelta = proposed.Cut.AbsoluteElevation - original.Cut.AbsoluteElevation,
                BottomDelta = proposed.Bottom.AbsoluteElevation - original.Bottom.AbsoluteElevation,
                ViewDepthDelta = proposed.ViewDepth.AbsoluteElevation - original.ViewDepth.AbsoluteElevation
            };
        }

        /// <summary>
        /// Shifts a copy of <paramref name="edit"/> by this delta. The original is left
        /// untouched. Because both <see cref="PlaneEdit.AbsoluteElevation"/> and
        /// <see cref="PlaneEdit.Offset"/> move by the same amount, the result keeps each
        /// plane's own level reference.
        /// </summary>
        public ViewRangeEdit ApplyTo(ViewRangeEdit edit)
        {
            if (edit == null)
            {
                return new ViewRangeEdit();
            }

            ViewRangeEdit target = edit.Clone();
            ShiftPlane(target.Top, TopDelta);
            ShiftPlane(target.Cut, CutDelta);
            ShiftPlane(target.Bottom, BottomDelta);
            ShiftPlane(target.ViewDepth, ViewDepthDelta);
            return target;
        }

        private static void ShiftPlane(PlaneEdit plane, double delta)
        {
            if (plane == null)
            {
                return;
            }

            plane.AbsoluteElevation += delta;
            plane.Offset += delta;
        }
    }

    public class PlaneEdit
    {
        public ElementId LevelId { get; set; }
        public double Offset { get; set; }
        public double AbsoluteElevation { get; set; }

        public PlaneEdit()
        {
            LevelId = ElementId.InvalidElementId;
            Offset = 0.0;
            AbsoluteElevation = 0.0;
        }

        public void UpdateFromAbsoluteElevation(double absoluteElevation, double associatedLevelElevation)
        {
            AbsoluteElevation = absoluteElevation;
            Offset = absoluteElevation - associatedLevelElevation;
        }

        public void UpdateFromOffset(double offset, double associatedLevelElevation)
        {
            Offset = offset;
            AbsoluteElevation = associatedLevelElevation + offset;
        }

        public PlaneEdit Clone()
        {
            return new PlaneEdit
            {
                LevelId = LevelId,
                Offset = Offset,
                AbsoluteElevation = AbsoluteElevation
            };
        }
    }

    public class ViewRangeEdit
    {
        public PlaneEdit Top { get; set; }
        public PlaneEdit Cut { get; set; }
        public PlaneEdit Bottom { get; set; }
        public PlaneEdit ViewDepth { get; set; }

        /// <summary>
        /// Reference viewing direction. In the default looking-down (plan) orientation the
        /// classic from-above plan stack applies (Top &gt;= Cut &gt;= Bottom &gt;= ViewDepth).
        /// In looking-up (RCP) orientation the checks become Top &gt;= Cut and ViewDepth &gt;= Top.
        /// </summary>
        public ViewRangeOrientation Orientation { get; set; }

        public ViewRangeEdit()
        {
            Top = new PlaneEdit();
            Cut = new PlaneEdit();
            Bottom = new PlaneEdit();
            ViewDepth = new PlaneEdit();
            Orientation = ViewRangeOrientation.LookingDown;
        }

        /// <summary>
        /// Deep copy of the edit. Missing planes are replaced by new default planes.
        /// </summary>
        public ViewRangeEdit Clone()
        {
            return new ViewRangeEdit
            {
                Top = Top?.Clone() ?? new PlaneEdit(),
                Cut = Cut?.Clone() ?? new PlaneEdit(),
                Bottom = Bottom?.Clone() ?? new PlaneEdit(),
                ViewDepth = ViewDepth?.Clone() ?? new PlaneEdit(),
                Orientation = Orientation
            };
        }

        /// <summary>
        /// Re-pulls the view-depth plane into the visible band, in the direction appropriate
        /// to the current viewing orientation:
        /// <list type="bullet">
        /// <item><description>
        ///   Looking down (plan): invariant <c>VD &lt;= Bot</c>. If the plane sits above
        ///   the range bottom, move it down to Bot.
        /// </description></item>
        /// <item><description>
        ///   Looking up (RCP): invariant <c>VD &gt;= Top</c>. If the plane sits below
        ///   the range top, move it up to Top.
        /// </description></item>
        /// </list>
        /// Returns true if VD moved. No-op when VD is already inside the band.
        /// </summary>
        public bool ClampViewDepthToBand()
        {
            if (ViewDepth == null)
            {
                return false;
            }

            if (Orientation == ViewRangeOrientation.LookingUp)
            {
                if (Top == null)
                {
                    return false;
                }

                if (ViewDepth.AbsoluteElevation < Top.AbsoluteElevation)
                {
                    ShiftPlaneTo(ViewDepth, Top.AbsoluteElevation);
                    return true;
                }

                return false;
            }

            if (Bottom == null)
            {
                return false;
            }

            if (ViewDepth.AbsoluteElevation > Bottom.AbsoluteElevation)
            {
                ShiftPlaneTo(ViewDepth, Bottom.AbsoluteElevation);
                return true;
            }

            return false;
        }

        private static void ShiftPlaneTo(PlaneEdit plane, double targetAbsoluteElevation)
        {
            double delta = targetAbsoluteElevation - plane.AbsoluteElevation;
            plane.AbsoluteElevation = targetAbsoluteElevation;
            plane.Offset += delta;
        }

        public bool IsValid(out string validationMessage)
        {
            if (Top == null || Cut == null || Bottom == null || ViewDepth == null)
            {
                validationMessage = Localization.Get("Validation_PlanesMissing", "One or more view-range planes are missing.");
                return false;
            }

            if (Orientation == ViewRangeOrientation.LookingUp)
            {
                return IsValidLookingUp(out validationMessage);
            }

            return IsValidLookingDown(out validationMessage);
        }

        /// <summary>
        /// Looking-down (plan) chain: the classic from-above stack, Top &gt;= Cut &gt;= Bottom &gt;= ViewDepth.
        /// </summary>
        private bool IsValidLookingDown(out string validationMessage)
        {
            if (Top.AbsoluteElevation < Cut.AbsoluteElevation)
            {
                validationMessage = Localization.Get("Validation_TopAboveCut", "The top plane must be at or above the cut plane.");
                return false;
            }

            if (Cut.AbsoluteElevation < Bottom.AbsoluteElevation)
            {
                validationMessage = Localization.Get("Validation_CutAboveBottom", "The cut plane must be at or above the bottom plane.");
                return false;
            }

            if (ViewDepth.AbsoluteElevation > Bottom.AbsoluteElevation)
            {
                validationMessage = Localization.Get("Validation_ViewDepthBelowBottom", "The view depth plane must be at or below the bottom plane.");
                return false;
            }

            validationMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Looking-up (RCP) checks: Top at or above Cut, and ViewDepth at or above Top.
        /// </summary>
        private bool IsValidLookingUp(out string validationMessage)
        {
            if (Top.AbsoluteElevation < Cut.AbsoluteElevation)
            {
                validationMessage = Localization.Get("Validation_Rcp_TopAboveCut", "In a reflected ceiling plan, the top plane must be at or above the cut plane.");
                return false;
            }

            if (ViewDepth.AbsoluteElevation < Top.AbsoluteElevation)
            {
                validationMessage = Localization.Get("Validation_Rcp_ViewDepthAboveTop", "In a reflected ceiling plan, the view depth plane must be at or above the top plane.");
                return false;
            }

            validationMessage = string.Empty;
            return true;
        }
    }
}
