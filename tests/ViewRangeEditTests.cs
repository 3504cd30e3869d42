/*
 * Exercises ViewRangeEdit validation and ViewRangeDelta, using a helper that builds edits from
 * four plain numbers. The validation cases cover both orientations. For looking down, the planes
 * must run top, cut, bottom, view depth from high to low. For looking up, the bottom may sit above
 * the cut, and the view depth must be at or above the top. The delta test traces a difference
 * between two edits onto a third edit.
 */
using Autodesk.Revit.DB;
using ViewRanger.UI;
using ViewRanger.ViewRange;
using Xunit;

namespace ViewRanger.Tests
{
    public class ViewRangeEditTests
    {
        /// <summary>
        /// Each plane gets the same number as both its absolute elevation and its offset, so a test
        /// can assert on either field and see the same value.
        /// </summary>
        private static ViewRangeEdit Edit(double top, double cut, double bottom, double viewDepth,
                                          ViewRangeOrientation orientation = ViewRangeOrientation.LookingDown) => new ViewRangeEdit
        {
            Top = new PlaneEdit { AbsoluteElevation = top, Offset = top },
            Cut = new PlaneEdit { AbsoluteElevation = cut, Offset = cut },
            Bottom = new PlaneEdit { AbsoluteElevation = bottom, Offset = bottom },
            ViewDepth = new PlaneEdit { AbsoluteElevation = viewDepth, Offset = viewDepth },
            Orientation = orientation
        };

        /// <summary>
        /// An empty expected string marks a valid range. In the looking-up row (9, 7, 8, 10), the
        /// bottom at 8 above the cut at 7 still passes.
        /// </summary>
        [Theory]
        [InlineData(8, 4, 0, -1, ViewRangeOrientation.LookingDown, "")]
        [InlineData(3, 4, 0, -1, ViewRangeOrientation.LookingDown, "The top plane must be at or above the cut plane.")]
        [InlineData(8, 4, 5, -1, ViewRangeOrientation.LookingDown, "The cut plane must be at or above the bottom plane.")]
        [InlineData(8, 4, 0, 1, ViewRangeOrientation.LookingDown, "The view depth plane must be at or below the bottom plane.")]
        [InlineData(9, 7, 8, 10, ViewRangeOrientation.LookingUp, "")]
        [InlineData(6, 7, 0, 10, ViewRangeOrientation.LookingUp, "In a reflected ceiling plan, the top plane must be at or above the cut plane.")]
        [InlineData(9, 7, 0, 8, ViewRangeOrientation.LookingUp, "In a reflected ceiling plan, the view depth plane must be at or above the top plane.")]
        public void ValidationNamesTheBrokenRule(double top, double cut, double bottom, double viewDepth,
                                                 ViewRangeOrientation orientation, string expected)
        {
            // The messages come from TextLibrary, so the language is fixed before the strings are
            // compared word for word.
            TextLibrary.SetLanguage(ViewRangerLanguage.ENGLISH);

            bool valid = Edit(top, cut, bottom, viewDepth, orientation).IsValid(out string message);

            // Validity must match an empty message exactly, so a valid edit reports "" rather than
            // leaving text behind.
            Assert.Equal(expected == "", valid);
            Assert.Equal(expected, message);
        }

        [Fact]
        public void MissingPlaneIsInvalid()
        {
            ViewRangeEdit edit = Edit(8, 4, 0, -1);
            // Removing any single plane is enough to fail validation, ahead of every ordering
            // rule.
            edit.Cut = null;

            Assert.False(edit.IsValid(out string message));
            Assert.Equal("One or more view-range planes are missing.", message);
        }

        [Fact]
        public void DeltaBetweenTwoEditsAppliesToACopyKeepingEachPlanesLevel()
        {
            ViewRangeEdit original = Edit(8, 4, 0, -1);
            ViewRangeEdit proposed = Edit(9, 4, -0.5, -1);
            ViewRangeEdit other = Edit(18, 14, 10, 9);
            other.Top.LevelId = new ElementId(7);

            // Each delta is proposed minus original. Top is 9 − 8 = 1 and bottom is −0.5 − 0 =
            // −0.5, while cut and view depth stay at 0.
            ViewRangeDelta delta = ViewRangeDelta.Between(original, proposed);
            ViewRangeEdit shifted = delta.ApplyTo(other);

            Assert.Equal(new[] { 1.0, 0, -0.5, 0 }, new[] { delta.TopDelta, delta.CutDelta, delta.BottomDelta, delta.ViewDepthDelta });
            // The deltas land on the other edit: top offset 18 + 1 = 19 and bottom elevation 10 −
            // 0.5 = 9.5. Cut and view depth come out unchanged at 14 and 9.
            Assert.Equal(new[] { 19.0, 14, 9.5, 9 }, new[] { shifted.Top.Offset, shifted.Cut.Offset, shifted.Bottom.AbsoluteElevation, shifted.ViewDepth.AbsoluteElevation });
            Assert.Equal(new ElementId(7), shifted.Top.LevelId);
            // The source edit still reads 18 afterwards, so ApplyTo returns a new edit instead of
            // altering its argument.
            Assert.Equal(18.0, other.Top.AbsoluteElevation);
            // A null original yields zero deltas rather than an exception.
            Assert.Equal(0.0, ViewRangeDelta.Between(null, proposed).TopDelta);
        }
    }
}
