/*
 * Tests ViewRangeService against an in-memory Document holding levels at 0 and 10, two floor plans
 * and a reflected ceiling plan. Reading turns each plane into its level elevation plus its offset.
 * Listing filters and sorts the views. Applying adds one relative delta to many views inside a
 * single transaction, skips each view that fails and records the reason, and rolls back when
 * nothing changed. The last two tests drive the same apply path through ViewRangeApplyEventHandler
 * and ExternalEvent.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ViewRanger.ViewRange;
using Xunit;

namespace ViewRanger.Tests
{
    public class ViewRangeServiceTests
    {
        /// <summary>
        /// A fresh fixture is built for each test, so edits made by one test never reach another.
        /// </summary>
        private readonly ViewRangeService _service = new ViewRangeService();
        private readonly Document _doc = new Document("Model", new Units(UnitSystem.Imperial));
        private readonly Level _level1, _level2;
        private readonly ViewPlan _plan1, _plan2, _ceiling2;

        public ViewRangeServiceTests()
        {
            // Level 2 and its plan are added before Level 1, so the order asserted by the listing
            // test cannot come from insertion order alone.
            _level2 = _doc.AddLevel("Level 2", 10.0);
            _level1 = _doc.AddLevel("Level 1", 0.0);
            _plan2 = _doc.AddViewPlan("Level 2", ViewType.FloorPlan, _level2, TestSupport.Range(_level2, 12, 4, 0, -1));
            _plan1 = _doc.AddViewPlan("Level 1", ViewType.FloorPlan, _level1, TestSupport.Range(_level1, 8, 4, 0, 0));
            // Its view depth of 10 sits above its top of 9, which the looking-up rules allow.
            _ceiling2 = _doc.AddViewPlan("Level 2 RCP", ViewType.CeilingPlan, _level2, TestSupport.Range(_level2, 9, 7, 0, 10));
        }

        private int Apply(ViewRangeDelta delta, out IList<string> failures, params ViewPlan[] views) =>
            _service.ApplyViewRangeDeltaToMany(_doc, views, delta, "Test", out failures);

        [Fact]
        public void ReadsEachPlaneAsItsLevelElevationPlusOffset()
        {
            // The top is tied to Level 2 with offset 0, so it reads as 10 + 0 = 10 while the other
            // planes read against Level 1 at 0.
            PlanViewRange range = TestSupport.Range(_level1, 0, 4, 0, -2);
            range.SetLevelId(PlanViewPlane.TopClipPlane, _level2.Id);
            ViewPlan view = _doc.AddViewPlan("Mixed", ViewType.FloorPlan, _level1, range);

            ViewRangeEdit edit = _service.ReadViewRange(_doc, view);

            Assert.Equal(new[] { 10.0, 4.0, 0.0, -2.0 },
                new[] { edit.Top, edit.Cut, edit.Bottom, edit.ViewDepth }.Select(plane => plane.AbsoluteElevation));
            Assert.Equal(ViewRangeOrientation.LookingDown, edit.Orientation);
            Assert.Equal(ViewRangeOrientation.LookingUp, _service.ReadViewRange(_doc, _ceiling2).Orientation);
        }

        [Fact]
        public void ListsOnlyNonTemplateViewRangePlansByLevelElevationThenName()
        {
            // The area plan is kept in the list, while the template and the section are left out.
            // Level 1 at elevation 0 comes first, then the Level 2 views in name order.
            _doc.AddViewPlan("A Level 2", ViewType.AreaPlan, _level2, TestSupport.Range(_level2, 8, 4, 0, 0));
            _doc.AddViewPlan("Template", ViewType.FloorPlan, _level1, TestSupport.Range(_level1, 8, 4, 0, 0), isTemplate: true);
            _doc.AddViewPlan("Section", ViewType.Section, _level1, TestSupport.Range(_level1, 8, 4, 0, 0));

            Assert.Equal(new[] { "Level 1", "A Level 2", "Level 2", "Level 2 RCP" },
                _service.GetViewRangeCapableViews(_doc).Select(view => view.Name));
        }

        [Fact]
        public void AppliesOneRelativeDeltaToViewsOnDifferentLevelsInOneTransaction()
        {
            // The same deltas shift offsets on both levels: Level 1 goes 8 → 8.5 and 4 → 5.5, and
            // Level 2 goes 12 → 12.5 and 4 → 5.5. The cut plane stays tied to Level 2.
            int updated = Apply(new ViewRangeDelta { CutDelta = 1.5, TopDelta = 0.5 }, out IList<string> failures, _plan1, _plan2);

            Assert.Equal(2, updated);
            Assert.Empty(failures);
            Assert.True(_doc.IsModified);
            Assert.Equal(new[] { 8.5, 5.5, 0, 0 }, TestSupport.Offsets(_plan1));
            Assert.Equal(new[] { 12.5, 5.5, 0, -1 }, TestSupport.Offsets(_plan2));
            Assert.Equal(_level2.Id, _plan2.GetViewRange().GetLevelId(PlanViewPlane.CutPlane));
        }

        [Fact]
        public void ASpecialLevelAssociationIsReadFromThatLevelAndKept()
        {
            // LevelBelow from Level 2 resolves to Level 1 at 0, so view depth reads 0 + 2 = 2.
            // LevelAbove from Level 1 resolves to Level 2 at 10, so the top reads 10 − 1 = 9.
            PlanViewRange range = TestSupport.Range(_level2, 8, 4, 0, 2);
            range.SetLevelId(PlanViewPlane.ViewDepthPlane, PlanViewRange.LevelBelow);
            ViewPlan below = _doc.AddViewPlan("Below", ViewType.FloorPlan, _level2, range);
            range = TestSupport.Range(_level1, -1, 4, 0, 0);
            range.SetLevelId(PlanViewPlane.TopClipPlane, PlanViewRange.LevelAbove);
            range.SetLevelId(PlanViewPlane.ViewDepthPlane, PlanViewRange.Unlimited);
            ViewPlan above = _doc.AddViewPlan("Above", ViewType.FloorPlan, _level1, range);

            Assert.Equal(2.0, _service.ReadViewRange(_doc, below).ViewDepth.AbsoluteElevation);
            Assert.Equal(9.0, _service.ReadViewRange(_doc, above).Top.AbsoluteElevation);
            // The offsets move (top −1 → −0.5, view depth 0 → −1), but the LevelAbove and
            // Unlimited associations stay in place.
            Assert.Equal(1, Apply(new ViewRangeDelta { TopDelta = 0.5, ViewDepthDelta = -1 }, out _, above));
            Assert.Equal(new[] { -0.5, 4, 0, -1 }, TestSupport.Offsets(above));
            Assert.Equal(PlanViewRange.LevelAbove, above.GetViewRange().GetLevelId(PlanViewPlane.TopClipPlane));
            Assert.Equal(PlanViewRange.Unlimited, above.GetViewRange().GetLevelId(PlanViewPlane.ViewDepthPlane));
        }

        [Fact]
        public void LeavesEachViewItCannotChangeUnchangedWithItsReason()
        {
            // The locked view takes its settings from this template, so it is refused before any
            // validation.
            ViewPlan template = _doc.AddViewPlan("Plan Template", ViewType.FloorPlan, _level1, TestSupport.Range(_level1, 12, 4, 0, 0), isTemplate: true);
            ViewPlan locked = _doc.AddViewPlan("Locked", ViewType.FloorPlan, _level1, TestSupport.Range(_level1, 12, 4, 0, 0), viewTemplate: template);

            // Cut + 5 makes Level 1's cut 9, above its top of 8, so it fails. Level 2's cut of 9
            // stays under its top of 12 and succeeds. Failures follow the input order and carry
            // the view name as a prefix.
            int updated = Apply(new ViewRangeDelta { CutDelta = 5 }, out IList<string> failures, _plan1, locked, _plan2);

            Assert.Equal(1, updated);
            Assert.Equal(new[]
            {
                "Level 1: The top plane must be at or above the cut plane.",
                "Locked: The view range is controlled by the view template 'Plan Template'."
            }, failures);
            Assert.Equal(new[] { 8.0, 4, 0, 0 }, TestSupport.Offsets(_plan1));
            Assert.Equal(9.0, TestSupport.Offsets(_plan2)[1]);
        }

        [Fact]
        public void RollsTheTransactionBackWhenNoViewChanged()
        {
            // With no view updated the transaction is undone, leaving the document unmodified and
            // no longer open for changes.
            int updated = Apply(new ViewRangeDelta { CutDelta = 5 }, out IList<string> failures, _plan1);

            Assert.Equal(0, updated);
            Assert.Single(failures);
            Assert.False(_doc.IsModified);
            Assert.False(_doc.IsModifiable);
        }

        [Fact]
        public void CarriesTheViewDepthAlongWithTheBand()
        {
            // Level 1's view depth rises from 0 to −2 with the bottom even though the view depth
            // delta is zero. The ceiling plan's view depth goes from 10 to 11, following its top
            // from 9 to 11.
            Apply(new ViewRangeDelta { BottomDelta = -2 }, out _, _plan1);
            Apply(new ViewRangeDelta { TopDelta = 2 }, out _, _ceiling2);

            Assert.Equal(new[] { 8.0, 4, -2, -2 }, TestSupport.Offsets(_plan1));
            Assert.Equal(new[] { 11.0, 7, 0, 11 }, TestSupport.Offsets(_ceiling2));
        }

        [Fact]
        public void ReflectedCeilingPlanKeepsItsOwnRules()
        {
            // The cut moving from 7 to 10 passes the top at 9 and is refused. Raising the bottom
            // from 0 to 8 is accepted.
            Apply(new ViewRangeDelta { CutDelta = 3 }, out IList<string> failures, _ceiling2);
            // Looking up, a Bottom above the Cut is no fault.
            int updated = Apply(new ViewRangeDelta { BottomDelta = 8 }, out _, _ceiling2);

            Assert.Equal(new[] { "Level 2 RCP: In a reflected ceiling plan, the top plane must be at or above the cut plane." }, failures);
            Assert.Equal(1, updated);
        }

        [Fact]
        public void ApplyHandlerAppliesAQueuedRequestWhenTheEventIsRaised()
        {
            // Setting Document before the raise lets the queued request resolve its view ids and
            // apply.
            ViewRangeApplyEventHandler handler = new ViewRangeApplyEventHandler { Document = _doc };
            bool applied = false;
            handler.Applied += () => applied = true;

            handler.Enqueue(new ApplyRequest(new ViewRangeDelta { TopDelta = 1 }, new[] { _plan1.Id, _plan2.Id }, "Level 1"));
            ExternalEvent.Create(handler).Raise();

            Assert.True(applied);
            // The request reaches both plans: 8 + 1 = 9 and 12 + 1 = 13.
            Assert.Equal(9.0, TestSupport.Offsets(_plan1)[0]);
            Assert.Equal(13.0, TestSupport.Offsets(_plan2)[0]);
        }

        [Fact]
        public void ApplyHandlerWithNoDocumentDiscardsTheQueue()
        {
            // The first raise finds no Document and drops the queued request. The second raise
            // then has nothing to apply, so Level 1's top stays at 8 and Applied never fires.
            ViewRangeApplyEventHandler handler = new ViewRangeApplyEventHandler();
            ExternalEvent applyEvent = ExternalEvent.Create(handler);
            bool applied = false;
            handler.Applied += () => applied = true;
            new UIApplication(null);

            handler.Enqueue(new ApplyRequest(new ViewRangeDelta { TopDelta = 1 }, new[] { _plan1.Id }, "Level 1"));
            applyEvent.Raise();
            handler.Document = _doc;
            applyEvent.Raise();

            Assert.False(applied);
            Assert.Equal(8.0, TestSupport.Offsets(_plan1)[0]);
        }
    }
}
