using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ViewRanger.ViewRange
{
    /// <summary>
    /// Encapsulates a request to apply a View Range configuration to one or more views.
    /// </summary>
    public class ApplyRequest
    {
        /// <summary>The view-range delta to apply.</summary>
        public ViewRangeDelta Delta { get; }

        /// <summary>IDs of every target view that should receive this delta.</summary>
        public IReadOnlyList<ElementId> TargetViewIds { get; }

        /// <summary>Name of the source view.</summary>
        public string SourceViewName { get; }

        /// <summary>Creates a new apply request.</summary>
        public ApplyRequest(ViewRangeDelta delta, IReadOnlyList<ElementId> targetViewIds, string sourceViewName)
        {
            Delta = delta;
            TargetViewIds = targetViewIds ?? new List<ElementId>();
            SourceViewName = sourceViewName ?? string.Empty;
        }
    }
}
