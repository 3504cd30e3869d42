/*
 * Checks how ViewRangePreviewHost stores its calibration window and converts between elevation and
 * overlay Y, clamping at both edges.
 */
using ViewRanger.UI;
using Xunit;

namespace ViewRanger.Tests
{
    public class ViewRangePreviewHostTests
    {
        /// <summary>
        /// 10.2 over 10.0 comes back as 10.6 over 9.6, one unit around the midpoint 10.1. The
        /// inverted pair 5 over 10 comes back as 8 over 7, one unit around 7.5.
        /// </summary>
        [Theory]
        [InlineData(10.2, 10.0, 10.6, 9.6)]
        [InlineData(5.0, 10.0, 8.0, 7.0)]
        public void ANarrowOrInvertedWindowIsRebuiltAroundItsMidpoint(double top, double bottom, double expectedTop, double expectedBottom)
        {
            ViewRangePreviewHost host = new ViewRangePreviewHost();

            host.SetCalibrationWindow(top, bottom);

            Assert.Equal(expectedTop, host.WindowTopElevation, 9);
            Assert.Equal(expectedBottom, host.WindowBottomElevation, 9);
        }

        [Fact]
        public void ConversionsClampToTheOverlayEdges()
        {
            ViewRangePreviewHost host = new ViewRangePreviewHost();
            host.SetCalibrationWindow(20.0, 10.0);

            // The window runs 20 to 10 over a height of 200, so elevation 15 lies halfway at Y
            // 100. Values outside the window pin to Y 0 or Y 200.
            Assert.Equal(100.0, host.ElevationToY(15.0, 300, 200), 9);
            Assert.Equal(0.0, host.ElevationToY(30.0, 300, 200));
            Assert.Equal(200.0, host.ElevationToY(0.0, 300, 200));
            Assert.Equal(15.0, host.YToElevation(100.0, 300, 200), 9);
            Assert.Equal(20.0, host.YToElevation(-50.0, 300, 200));
            Assert.Equal(10.0, host.YToElevation(250.0, 300, 200));
            // A zero height gives the bottom elevation instead of dividing by zero.
            Assert.Equal(10.0, host.YToElevation(50.0, 300, 0));
        }
    }
}
