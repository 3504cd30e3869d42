/*
 * STAND-IN for the Revit API's database part (Revit is the host CAD program and can't be had here).
 * Not Revit: only the members the add-in calls, doing their work on a plain in-memory model, plus
 * one way to build such a model for tests and the host example (Document, AddLevel, AddViewPlan).
 * Lengths are held in feet, Revit's internal unit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Element ids count up from one in the order elements are added, and levels and views are
    /// added without any transaction. SetViewRange is the only edit that asks for an open
    /// transaction. Rolling back restores view ranges alone, whereas a Revit transaction undoes
    /// every change made in it.
    /// </summary>
    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public static bool operator ==(ElementId left, ElementId right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(ElementId left, ElementId right) => !(left == right);

        public bool Equals(ElementId other) => !(other is null) && other.Value == Value;

        public override bool Equals(object obj) => Equals(obj as ElementId);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// This stub has no members, so nothing can be put into it or read from it, unlike Revit's
    /// ElementSet, which is a collection of elements.
    /// </summary>
    public class ElementSet
    {
    }

    public abstract class Element
    {
        public ElementId Id { get; internal set; }

        public string Name { get; internal set; }

        public Document Document { get; internal set; }
    }

    public class Level : Element
    {
        public double ProjectElevation { get; internal set; }
    }

    public enum ViewType
    {
        FloorPlan,
        CeilingPlan,
        EngineeringPlan,
        AreaPlan,
        Section
    }

    public class View : Element
    {
        public ViewType ViewType { get; internal set; }

        public bool IsTemplate { get; internal set; }
    }

    public class ViewPlan : View
    {
        internal PlanViewRange ViewRange;

        /// <summary>The view's template; here a template always controls the view range.</summary>
        internal ViewPlan ViewTemplate;

        public Level GenLevel { get; internal set; }

        public PlanViewRange GetViewRange() => ViewRange.Copy();

        public void SetViewRange(PlanViewRange newViewRange)
        {
            // This throws System.InvalidOperationException, whereas Revit reports a change outside
            // a transaction with its own ModificationOutsideTransactionException.
            if (!Document.IsModifiable)
            {
                throw new InvalidOperationException("The document can't be modified outside an open transaction.");
            }

            if (ViewTemplate != null)
            {
                throw new InvalidOperationException("The view range is controlled by the view template '" + ViewTemplate.Name + "'.");
            }

            ViewRange = newViewRange.Copy();
        }
    }

    public enum PlanViewPlane
    {
        TopClipPlane,
        CutPlane,
        BottomClipPlane,
        ViewDepthPlane
    }

    public class PlanViewRange
    {
        /// <summary>Special associations, which name no level element.</summary>
        public static ElementId LevelAbove { get; } = new ElementId(-3);

        public static ElementId LevelBelow { get; } = new ElementId(-4);

        public static ElementId Unlimited { get; } = new ElementId(-5);

        private ElementId[] _levelIds = Enumerable.Repeat(ElementId.InvalidElementId, 4).ToArray();
        private double[] _offsets = new double[4];

        public ElementId GetLevelId(PlanViewPlane planViewPlane) => _levelIds[(int)planViewPlane];

        public void SetLevelId(PlanViewPlane planViewPlane, ElementId levelId) => _levelIds[(int)planViewPlane] = levelId;

        public double GetOffset(PlanViewPlane planViewPlane) => _offsets[(int)planViewPlane];

        public void SetOffset(PlanViewPlane planViewPlane, double offset) => _offsets[(int)planViewPlane] = offset;

        internal PlanViewRange Copy() => new PlanViewRange
        {
            _levelIds = (ElementId[])_levelIds.Clone(),
            _offsets = (double[])_offsets.Clone()
        };
    }

    public class Document
    {
        private readonly List<Element> _elements = new List<Element>();
        private readonly Units _units;

        public Document(string title, Units units)
        {
            Title = title;
            _units = units;
        }

        public string Title { get; }

        /// <summary>True while a transaction is open.</summary>
        public bool IsModifiable { get; internal set; }

        /// <summary>True once a transaction has been committed.</summary>
        public bool IsModified { get; internal set; }

        internal IEnumerable<Element> Elements => _elements;

        public Units GetUnits() => _units;

        public Element GetElement(ElementId id) => _elements.FirstOrDefault(element => element.Id == id);

        public Level AddLevel(string name, double elevation) =>
            Add(new Level { Name = name, ProjectElevation = elevation });

        public ViewPlan AddViewPlan(string name, ViewType viewType, Level level, PlanViewRange viewRange, bool isTemplate = false,
                                    ViewPlan viewTemplate = null) =>
            Add(new ViewPlan { Name = name, ViewType = viewType, GenLevel = level, ViewRange = viewRange.Copy(), IsTemplate = isTemplate,
                               ViewTemplate = viewTemplate });

        private T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(_elements.Count + 1);
            element.Document = this;
            _elements.Add(element);
            return element;
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        public FilteredElementCollector(Document document)
        {
            _elements = document.Elements;
        }

        public FilteredElementCollector OfClass(Type type)
        {
            _elements = _elements.Where(type.IsInstanceOfType);
            return this;
        }

        public IEnumerator<Element> GetEnumerator() => _elements.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Opens the document for changes. RollBack, or Dispose without Commit, puts every view range
    /// back as it was at Start.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private Dictionary<ViewPlan, PlanViewRange> _viewRangesAtStart;

        public Transaction(Document document, string name)
        {
            _document = document;
        }

        /// <summary>
        /// Start and Commit return nothing in this stub, whereas Revit's return a
        /// TransactionStatus.
        /// </summary>
        public void Start()
        {
            if (_document.IsModifiable)
            {
                throw new InvalidOperationException("Another transaction is already open.");
            }

            _viewRangesAtStart = _document.Elements.OfType<ViewPlan>().ToDictionary(view => view, view => view.GetViewRange());
            _document.IsModifiable = true;
        }

        public void Commit()
        {
            End();
            _document.IsModified = true;
        }

        public void RollBack()
        {
            foreach (KeyValuePair<ViewPlan, PlanViewRange> entry in _viewRangesAtStart ?? throw NotStarted())
            {
                entry.Key.ViewRange = entry.Value;
            }

            End();
        }

        public void Dispose()
        {
            if (_viewRangesAtStart != null)
            {
                RollBack();
            }
        }

        private void End()
        {
            if (_viewRangesAtStart == null)
            {
                throw NotStarted();
            }

            _viewRangesAtStart = null;
            _document.IsModifiable = false;
        }

        private static InvalidOperationException NotStarted() => new InvalidOperationException("The transaction has not been started.");
    }

    public enum UnitSystem
    {
        Imperial,
        Metric
    }

    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId)
        {
            TypeId = typeId;
        }

        public string TypeId { get; }

        public bool Equals(ForgeTypeId other) => !(other is null) && other.TypeId == TypeId;

        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);

        public override int GetHashCode() => TypeId.GetHashCode();
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId MetersCentimeters { get; } = new ForgeTypeId("autodesk.unit.unit:metersCentimeters-1.0.1");
        public static ForgeTypeId Decimeters { get; } = new ForgeTypeId("autodesk.unit.unit:decimeters-1.0.1");
        public static ForgeTypeId Centimeters { get; } = new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.1");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
    }

    public class FormatOptions
    {
        private readonly ForgeTypeId _unitTypeId;

        public FormatOptions(ForgeTypeId unitTypeId)
        {
            _unitTypeId = unitTypeId;
        }

        public ForgeTypeId GetUnitTypeId() => _unitTypeId;
    }

    /// <summary>The project's units; this stand-in keeps the length format only.</summary>
    public class Units
    {
        private FormatOptions _lengthOptions;

        public Units(UnitSystem unitSystem)
        {
            _lengthOptions = new FormatOptions(unitSystem == UnitSystem.Metric ? UnitTypeId.Millimeters : UnitTypeId.Feet);
        }

        /// <summary>
        /// Any spec other than length gives null here, where Revit gives format options for every
        /// spec.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
            SpecTypeId.Length.Equals(specTypeId) ? _lengthOptions : null;

        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options)
        {
            if (SpecTypeId.Length.Equals(specTypeId))
            {
                _lengthOptions = options;
            }
        }
    }

    public static class UnitUtils
    {
        /// <summary>Each length unit with its size in feet and its symbol; longer symbols first for parsing.</summary>
        internal static readonly (ForgeTypeId Unit, double Feet, string Symbol)[] LengthUnits =
        {
            (UnitTypeId.Millimeters, 0.001 / 0.3048, " mm"),
            (UnitTypeId.Centimeters, 0.01 / 0.3048, " cm"),
            (UnitTypeId.Decimeters, 0.1 / 0.3048, " dm"),
            (UnitTypeId.Meters, 1.0 / 0.3048, " m"),
            (UnitTypeId.MetersCentimeters, 1.0 / 0.3048, " m"),
            (UnitTypeId.Feet, 1.0, "'")
        };

        /// <summary>
        /// Any unit other than the lengths in LengthUnits throws ArgumentException through Find,
        /// while Revit converts every unit, angles and areas included.
        /// </summary>
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * Find(unitTypeId).Feet;

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / Find(unitTypeId).Feet;

        internal static (ForgeTypeId Unit, double Feet, string Symbol) Find(ForgeTypeId unitTypeId)
        {
            foreach (var entry in LengthUnits)
            {
                if (entry.Unit.Equals(unitTypeId))
                {
                    return entry;
                }
            }

            throw new ArgumentException("Not a length unit: " + unitTypeId?.TypeId);
        }
    }

    public static class UnitFormatUtils
    {
        /// <summary>
        /// Formats a length in feet in the units' length unit with its symbol. For editing, digit
        /// grouping is left out so that the text parses back.
        /// </summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
        {
            var unit = UnitUtils.Find(units.GetFormatOptions(specTypeId).GetUnitTypeId());
            // This always rounds to at most three decimals and appends the symbol, where Revit
            // follows the accuracy and symbol set in the format options.
            return (value / unit.Feet).ToString(forEditing ? "0.###" : "#,##0.###", CultureInfo.InvariantCulture) + unit.Symbol;
        }

        /// <summary>
        /// Parses a length into feet: a trailing unit symbol names the unit, a bare number is in the
        /// units' length unit.
        /// </summary>
        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value)
        {
            var unit = UnitUtils.Find(units.GetFormatOptions(specTypeId).GetUnitTypeId());
            string text = stringToParse.Trim();
            // Only the symbols in LengthUnits are recognised, so inches and feet-and-inches such
            // as 5' 6" fail to parse here, though Revit parses them.
            foreach (var candidate in UnitUtils.LengthUnits)
            {
                if (text.EndsWith(candidate.Symbol.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    unit = candidate;
                    text = text.Substring(0, text.Length - candidate.Symbol.Trim().Length);
                    break;
                }
            }

            bool parsed = double.TryParse(text.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
            value *= unit.Feet;
            return parsed;
        }
    }
}
