/*
 * Converts building elevations to overlay Y offsets measured down from the top, and back again,
 * using the stored top and bottom window. Both conversions read that shared pair and clamp to it,
 * so values outside the window land on an overlay edge.
 */
using Autodesk.Revit.DB;

namespace ViewRanger.UI;

public class ViewRangePreviewHost
{
    private const string LogPrefix = "[ViewRanger][Projection]";
    private const double MinimumSpanFeet = 1.0;

    public double WindowTopElevation { get; private set; }

    public double WindowBottomElevation { get; private set; }

    public void SetCalibrationWindow(double topElevation, double bottomElevation)
    {
        // A too-narrow or inverted window is rebuilt around its midpoint, e.g. top 10.2 and bottom
        // 10.0 become 10.6 and 9.6.
        if (topElevation - bottomElevation < MinimumSpanFeet)
        {
            var center = (topElevation + bottomElevation) / 2.0;
            topElevation = center + (MinimumSpanFeet / 2.0);
            bottomElevation = center - (MinimumSpanFeet / 2.0);
        }

        WindowTopElevation = topElevation;
        WindowBottomElevation = bottomElevation;
        ViewRangerLog.Debug($"{LogPrefix} Calibration window set. Top={WindowTopElevation:F3}, Bottom={WindowBottomElevation:F3}.");
    }

    public double ElevationToY(double elevation, double overlayWidth, double overlayHeight)
    {
        var span = WindowTopElevation - WindowBottomElevation;
        if (span <= 0 || overlayHeight <= 0)
        {
            return 0;
        }

        // Ratio is 0 at the top and 1 at the bottom; window 20 to 10 with height 200 puts
        // elevation 15 at Y 100.
        var ratio = (WindowTopElevation - elevation) / span;
        return Clamp(ratio, 0.0, 1.0) * overlayHeight;
    }

    public double YToElevation(double y, double overlayWidth, double overlayHeight)
    {
        var span = WindowTopElevation - WindowBottomElevation;
        if (span <= 0 || overlayHeight <= 0)
        {
            return WindowBottomElevation;
        }

        // Inverse of ElevationToY, so Y above or below the overlay returns the top or bottom
        // elevation.
        var ratio = Clamp(y / overlayHeight, 0.0, 1.0);
        return WindowTopElevation - (ratio * span);
    }

    private static double Clamp(double value, double minimum, double maximum)
    {
        if (value < minimum)
        {
            return minimum;
        }

        return value > maximum ? maximum : value;
    }
}
