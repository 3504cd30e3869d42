using System.Linq;
using Autodesk.Revit.DB;
using ViewRanger.UI;
using ViewRanger.ViewRange;
using Xunit;

namespace ViewRanger.Tests
{
    public class ProjectLengthUnitsTests
    {
        private static ProjectLengthUnits For(UnitSystem system) =>
            ProjectLengthUnits.FromDocument(new Document("Model", new Units(system)));

        [Fact]
        public void SnapMenusFollowTheProjectUnitsAndTheirDefaults()
        {
            // Snap labels are localised, so English is set for the labels to match.
            TextLibrary.SetLanguage(ViewRangerLanguage.ENGLISH);
            var metric = For(UnitSystem.Metric).CreateSnapIncrements();
            var imperial = For(UnitSystem.Imperial).CreateSnapIncrements();

            Assert.Equal("No snap", metric[0].Label);
            Assert.Equal(0.0, metric[0].FeetValue);
            Assert.Equal("10 mm", metric.Single(option => option.IsDefault).Label);
            // The largest metric snap is 1000 mm, which is 1000 / 304.8 ≈ 3.2808 ft.
            Assert.Equal(1000 / 304.8, metric.Last().FeetValue, 9);
            Assert.Equal("3\" (1/4')", imperial.Single(option => option.IsDefault).Label);
            // 1/192 ft is 1/16 inch, since a foot has 12 × 16 = 192 sixteenths.
            Assert.Equal(1.0 / 192.0, imperial[1].FeetValue, 12);
        }

        [Fact]
        public void RulerStepIsARoundNumberInTheDisplayUnit()
        {
            ProjectLengthUnits millimeters = For(UnitSystem.Metric);

            // 10 ft is 3048 mm; over 8 ticks that is 381 mm, rounded to 500 mm.
            Assert.Equal(500 / 304.8, millimeters.ComputeRulerStepFeet(10.0, 8), 9);
            // A zero span gives a zero step.
            Assert.Equal(0.0, millimeters.ComputeRulerStepFeet(0.0, 8));
        }

        [Fact]
        public void FormatsAndParsesLengthsInTheProjectUnit()
        {
            ProjectLengthUnits millimeters = For(UnitSystem.Metric);

            // 1 ft is shown as 304.8 mm, and parsing that text must return 1 ft to nine digits.
            string text = millimeters.FormatLength(1.0, forEditing: true);

            Assert.Equal("304.8 mm", text);
            Assert.True(millimeters.TryParseLength(text, out double feet));
            Assert.Equal(1.0, feet, 9);
            Assert.False(millimeters.TryParseLength("tall", out _));
            Assert.False(millimeters.TryParseLength(" ", out _));
        }

        [Fact]
        public void NullDocumentFallsBackToImperialFeet()
        {
            ProjectLengthUnits units = ProjectLengthUnits.FromDocument(null);

            Assert.False(units.IsMetric);
            Assert.Equal(UnitTypeId.Feet.TypeId, units.DisplayUnitName);
            // Feet are both the display and the internal unit here, so conversion leaves 2.5
            // unchanged.
            Assert.Equal(2.5, units.InternalToDisplay(2.5));
        }

    }
}
