using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ViewRanger.ViewRange
{
    public class ViewRangeApplyEventHandler : IExternalEventHandler
    {
        private const string LogPrefix = "[ViewRanger][ApplyHandler]";
        private const string TransactionName = "ViewRanger: Apply View Range";

        private readonly ViewRangeService _service = new ViewRangeService();
        private readonly ConcurrentQueue<ApplyRequest> _queue = new ConcurrentQueue<ApplyRequest>();

        public event Action Applied;

        /// <summary>
        /// Document the handler binds to at Execute time. If this is null at Execute
        /// time, the handler falls back to the active UI document.
        /// </summary>
        public Document Document { get; set; }

        /// <summary>
        /// Queues a single self-contained apply request: one source view's deltas
        /// plus the list of target views. Requests may be queued before earlier ones
        /// have been drained; the handler applies them in order.
        /// </summary>
        public void Enqueue(ApplyRequest request)
        {
            if (request == null)
            {
                return;
            }

            _queue.Enqueue(request);
            ViewRangerLog.Debug(System.FormattableString.Invariant(
                $"{LogPrefix} Enqueued request. Source='{request.SourceViewName}', Targets={request.TargetViewIds.Count}, QueueDepth={_queue.Count}."));
        }

        /// <summary>
        /// Clears any pending requests so a stale queued request cannot be applied later.
        /// </summary>
        public void ClearQueue()
        {
            int cleared = 0;
            while (_queue.TryDequeue(out _))
            {
                cleared++;
            }

            if (cleared > 0)
            {
                ViewRangerLog.Debug(System.FormattableString.Invariant(
                    $"{LogPrefix} Cleared {cleared} stale queued request(s)."));
            }
        }

        public void Execute(UIApplication app)
        {
            ViewRangerLog.Normal($"{LogPrefix} External event Execute invoked on Revit idle.");

            Document document = Document ?? (app != null ? app.ActiveUIDocument?.Document : null);

            if (document == null)
            {
                ViewRangerLog.Error($"{LogPrefix} Execute called with no document; discarding queue.");
                ClearQueue();
                return;
            }

            int requestsProcessed = 0;
            int viewsChanged = 0;
            List<string> aggregatedSkipped = new List<string>();

            while (_queue.TryDequeue(out ApplyRequest request))
            {
                requestsProcessed++;

                List<ViewPlan> views = ResolveViews(document, request.TargetViewIds);
                ViewRangerLog.Info(
                    $"{LogPrefix} Processing request {requestsProcessed} from '{request.SourceViewName}': {views.Count} target view(s), delta Top={request.Delta.TopDelta:F4}, Cut={request.Delta.CutDelta:F4}, Bottom={request.Delta.BottomDelta:F4}, ViewDepth={request.Delta.ViewDepthDelta:F4}.");

                int changedThisRequest = _service.ApplyViewRangeDeltaToMany(
                    document,
                    views,
                    request.Delta,
                    TransactionName,
                    out IList<string> skipped);

                viewsChanged += changedThisRequest;
                if (skipped != null)
                {
                    if (skipped.Count > 0)
                    {
                        ViewRangerLog.Info($"{LogPrefix} Request {requestsProcessed} left {skipped.Count} view(s) unchanged: " + string.Join("; ", skipped));
                        aggregatedSkipped.AddRange(skipped);
                    }
                }
            }

            if (requestsProcessed == 0)
            {
                ViewRangerLog.Debug($"{LogPrefix} Execute ran with an empty queue.");
                return;
            }

            ViewRangerLog.Info(System.FormattableString.Invariant(
                $"{LogPrefix} Completed {requestsProcessed} request(s): {viewsChanged} view(s) updated, {aggregatedSkipped.Count} skipped."));
            Applied?.Invoke();
        }

        public string GetName()
        {
            return "ViewRanger Apply View Range Handler";
        }

        /// <summary>
        /// Resolves caller-provided element ids back into ViewPlan instances, dropping
        /// (and logging) any that no longer resolve to a plan view in the document
        /// rather than failing the whole batch over it.
        /// </summary>
        private List<ViewPlan> ResolveViews(Document doc, IReadOnlyList<ElementId> ids)
        {
            List<ViewPlan> views = new List<ViewPlan>();
            if (ids == null)
            {
                return views;
            }

            foreach (ElementId id in ids)
            {
                ViewPlan view = doc.GetElement(id) as ViewPlan;
                if (view != null)
                {
                    views.Add(view);
                }
                else
                {
                    ViewRangerLog.Debug($"{LogPrefix} Target view id {id} could not be resolved; skipping.");
                }
            }

            return views;
        }
    }
}
