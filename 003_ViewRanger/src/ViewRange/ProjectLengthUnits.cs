using Autodesk.Revit.DB;
using ViewRanger.UI;

namespace ViewRanger.ViewRange
{
    /// <summary>
    /// Project-aware length formatter and converter. Plane values are held in Revit
    /// internal feet; this class formats, parses and converts them using the length
    /// display unit of the project the instance was created for.
    /// </summary>
    /// <remarks>
    /// The display unit is captured from <c>Document.GetUnits()</c> when the instance is
    /// created and is kept in the captured <see cref="Units"/> instance afterwards.
    /// </remarks>
    public sealed class ProjectLengthUnits
    {
        private const string LogPrefix = "[ViewRanger][Units]";

        private const double MillimetersPerFoot = 304.8;
        private const double InchesPerFoot = 12.0;

        private readonly Units _units;
        private readonly ForgeTypeId _lengthUnitTypeId;
        private readonly bool _isMetric;
        private readonly string _displayUnitName;

        /// <summary>True when the project's length display unit is metric (mm/cm/dm/m).</summary>
        public bool IsMetric { get { return _isMetric; } }

        /// <summary>The type id of the project's length unit, e.g. "autodesk.unit.unit:meters-1.0.1".</summary>
        public string DisplayUnitName { get { return _displayUnitName; } }

        private ProjectLengthUnits(Units units, ForgeTypeId lengthUnitTypeId, bool isMetric, string displayUnitName)
        {
            _units = units ?? throw new System.ArgumentNullException("units");
            _lengthUnitTypeId = lengthUnitTypeId;
            _isMetric = isMetric;
            _displayUnitName = displayUnitName ?? string.Empty;
        }

        // ---------------------------------------------------------------------
        // construction
        // ---------------------------------------------------------------------

        /// <summary>
        /// Reads the project's Length display unit from <paramref name="document"/>.
        /// Falls back to a US imperial formatter when the document is null or its units
        /// cannot be read, so callers never have to handle a null result.
        /// </summary>
        public static ProjectLengthUnits FromDocument(Document document)
        {
            if (document == null)
            {
                ViewRangerLog.Info(LogPrefix + " FromDocument received a null document; using imperial feet fallback.");
                return CreateImperialFallback();
            }

            try
            {
                Units units = document.GetUnits();
                if (units == null)
                {
                    ViewRangerLog.Info(LogPrefix + " Document.GetUnits() returned null; using imperial feet fallback.");
                    return CreateImperialFallback();
                }

                ForgeTypeId lengthTypeId = GetLengthUnitTypeId(units);
                bool isMetric = IsMetricUnit(lengthTypeId);
                string typeIdText = lengthTypeId != null ? lengthTypeId.TypeId : "unknown";

                ViewRangerLog.Normal(System.FormattableString.Invariant(
                    $"{LogPrefix} Project length display unit is '{typeIdText}' (metric={isMetric})."));

                return new ProjectLengthUnits(units, lengthTypeId, isMetric, typeIdText);
            }
            catch (System.Exception exception)
            {
                ViewRangerLog.Info(System.FormattableString.Invariant(
                    $"{LogPrefix} Failed to read project units ({exception.GetType().Name}: {exception.Message}); using imperial feet fallback."));
                return CreateImperialFallback();
            }
        }

        /// <summary>
        /// Imperial formatter built from the default imperial unit system, using feet
        /// when no length unit can be read from it.
        /// </summary>
        private static ProjectLengthUnits CreateImperialFallback()
        {
            Units units = new Units(UnitSystem.Imperial);
            ForgeTypeId lengthTypeId = GetLengthUnitTypeId(units) ?? UnitTypeId.Feet;
            return new ProjectLengthUnits(units, lengthTypeId, false, lengthTypeId.TypeId);
        }

        // ---------------------------------------------------------------------
        // formatting / parsing
        // ---------------------------------------------------------------------

        /// <summary>
        /// Formats an internal-feet value using the project display unit. When
        /// <paramref name="forEditing"/> is true the string is meant for text boxes.
        /// Falls back to an invariant feet value if formatting fails.
        /// </summary>
        public string FormatLength(double internalFeet, bool forEditing)
        {
            try
            {
                return UnitFormatUtils.Format(_units, SpecTypeId.Length, internalFeet, forEditing);
            }
            catch (System.Exception exception)
            {
                ViewRangerLog.Debug(System.FormattableString.Invariant(
                    $"{LogPrefix} FormatLength failed ({exception.GetType().Name}: {exception.Message}); falling back to invariant feet."));
                return internalFeet.ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Parses a string into internal feet using the project display unit.
        /// </summary>
        public bool TryParseLength(string text, out double internalFeet)
        {
            internalFeet = 0.0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            try
            {
                if (UnitFormatUtils.TryParse(_units, SpecTypeId.Length, trimmed, out internalFeet))
                {
                    return true;
                }
            }
            catch (System.Exception exception)
            {
                ViewRangerLog.Debug(System.FormattableString.Invariant(
                    $"{LogPrefix} TryParseLength threw for '{trimmed}' ({exception.GetType().Name}: {exception.Message})."));
            }

            return false;
        }

        /// <summary>Converts a display-unit value (e.g. metres) into Revit internal feet.</summary>
        public double DisplayToInternal(double displayValue)
        {
            if (_lengthUnitTypeId == null)
            {
                return displayValue;
            }

            return UnitUtils.ConvertToInternalUnits(displayValue, _lengthUnitTypeId);
        }

        /// <summary>Converts a Revit internal-feet value into the project display unit.</summary>
        public double InternalToDisplay(double internalFeet)
        {
            if (_lengthUnitTypeId == null)
            {
                return internalFeet;
            }

            return UnitUtils.ConvertFromInternalUnits(internalFeet, _lengthUnitTypeId);
        }

        // ---------------------------------------------------------------------
        // snapping
        // ---------------------------------------------------------------------

        /// <summary>
        /// The snap increments offered for the open project. Imperial projects get a
        /// feet &amp; inches menu (default 3&quot; / 1/4 ft); metric projects get a
        /// millimetre/metre menu with 10 mm as the default.
        /// Everything is returned in internal feet.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<SnapIncrementDefinition> CreateSnapIncrements()
        {
            System.Collections.Generic.List<SnapIncrementDefinition> options =
                new System.Collections.Generic.List<SnapIncrementDefinition>
                {
                    new SnapIncrementDefinition(Localization.Get("Snap_NoSnap", "No snap"), 0.0, false)
                };

            if (_isMetric)
            {
                AddMetricSnap(options, "1 mm", 1.0, false);
                AddMetricSnap(options, "5 mm", 5.0, false);
                AddMetricSnap(options, "10 mm", 10.0, true);
                AddMetricSnap(options, "25 mm", 25.0, false);
                AddMetricSnap(options, "50 mm", 50.0, false);
                AddMetricSnap(options, "100 mm", 100.0, false);
                AddMetricSnap(options, "250 mm", 250.0, false);
                AddMetricSnap(options, "500 mm", 500.0, false);
                AddMetricSnap(options, "1 m", 1000.0, false);
            }
            else
            {
                options.Add(new SnapIncrementDefinition("1/16\"", 1.0 / 192.0, false));
                options.Add(new SnapIncrementDefinition("1/8\"", 1.0 / 96.0, false));
                options.Add(new SnapIncrementDefinition("1/4\"", 1.0 / 48.0, false));
                options.Add(new SnapIncrementDefinition("1/2\"", 1.0 / 24.0, false));
                options.Add(new SnapIncrementDefinition("1\"", 1.0 / InchesPerFoot, false));
                options.Add(new SnapIncrementDefinition("3\" (1/4')", 0.25, true));
                options.Add(new SnapIncrementDefinition("6\" (1/2')", 0.5, false));
                options.Add(new SnapIncrementDefinition("1'-0\"", 1.0, false));
            }

            return options;
        }

        private void AddMetricSnap(System.Collections.Generic.List<SnapIncrementDefinition> options, string label, double millimeters, bool isDefault)
        {
            double internalFeet = millimeters / MillimetersPerFoot;
            options.Add(new SnapIncrementDefinition(label, internalFeet, isDefault));
        }

        // ---------------------------------------------------------------------
        // ruler scale
        // ---------------------------------------------------------------------

        /// <summary>
        /// Picks a "nice" tick spacing (1, 2, 5 or 10 times a power of ten in the project
        /// display unit) for a ruler of the given span, so the graduations read as round
        /// numbers in that unit. The returning value is back in internal feet.
        /// </summary>
        public double ComputeRulerStepFeet(double spanInternalFeet, int targetTickCount)
        {
            if (spanInternalFeet <= 0.0 || targetTickCount <= 0)
            {
                return 0.0;
            }

            double spanDisplay = System.Math.Abs(InternalToDisplay(spanInternalFeet));
            if (spanDisplay <= 0.0)
            {
                return 0.0;
            }

            double stepDisplay = ComputeNiceStep(spanDisplay, targetTickCount);
            if (stepDisplay <= 0.0)
            {
                return 0.0;
            }

            return System.Math.Abs(DisplayToInternal(stepDisplay));
        }

        private static double ComputeNiceStep(double span, int targetTicks)
        {
            double raw = span / targetTicks;
            if (raw <= 0.0)
            {
                return 0.0;
            }

            double magnitude = System.Math.Pow(10.0, System.Math.Floor(System.Math.Log10(raw)));
            double normalized = raw / magnitude;

            double multiplier;
            if (normalized < 1.5)
            {
                multiplier = 1.0;
            }
            else if (normalized < 3.0)
            {
                multiplier = 2.0;
            }
            else if (normalized < 7.0)
            {
                multiplier = 5.0;
            }
            else
            {
                multiplier = 10.0;
            }

            return multiplier * magnitude;
        }

        // ---------------------------------------------------------------------
        // unit metadata helpers
        // ---------------------------------------------------------------------

        /// <summary>
        /// Returns the Length display unit id from the format options of
        /// <paramref name="units"/>, or null when they cannot be read.
        /// </summary>
        private static ForgeTypeId GetLengthUnitTypeId(Units units)
        {
            if (units == null)
            {
                return null;
            }

            FormatOptions formatOptions = units.GetFormatOptions(SpecTypeId.Length);
            if (formatOptions == null)
            {
                return null;
            }

            return formatOptions.GetUnitTypeId();
        }

        private static bool IsMetricUnit(ForgeTypeId unitTypeId)
        {
            if (unitTypeId == null)
            {
                return false;
            }

            return unitTypeId.Equals(UnitTypeId.Meters)
                || unitTypeId.Equals(UnitTypeId.Centimeters)
                || unitTypeId.Equals(UnitTypeId.Millimeters)
                || unitTypeId.Equals(UnitTypeId.MetersCentimeters)
                || unitTypeId.Equals(UnitTypeId.Decimeters);
        }
    }

    /// <summary>One entry in the snap-increment menu, with its value already converted into internal feet.</summary>
    public sealed class SnapIncrementDefinition
    {
        public string Label { get; }

        public double FeetValue { get; }

        public bool IsDefault { get; }

        public SnapIncrementDefinition(string label, double feetValue, bool isDefault)
        {
            Label = label ?? string.Empty;
            FeetValue = feetValue;
            IsDefault = isDefault;
        }
    }
}
