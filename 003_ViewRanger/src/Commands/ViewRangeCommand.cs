using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ViewRanger.UI;
using ViewRanger.ViewRange;

namespace ViewRanger.Commands
{
    /// <summary>
    /// Opens the V — Range modeless editor. Every Revit modification goes through a shared
    /// <see cref="ViewRangeApplyEventHandler"/> external event, so the editor can keep running
    /// while the user navigates between Revit windows between steps.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ViewRangeCommand : IExternalCommand
    {
        private const string DialogTitle = "View Ranger";
        private const string LogPrefix = "[ViewRanger][Command]";

        #region Singleton state

        /// <summary>
        /// The one editor this add-in ever opens. Static so re-running the command while the editor
        /// is open can find and activate the existing window instead of opening a second one.
        /// </summary>
        private static ViewRangeApplyEventHandler _applyHandler;
        private static ExternalEvent _applyEvent;
        private static ViewRangerDialog _dialog;

        #endregion

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            ViewRangerLog.Normal($"{LogPrefix} Execute entered.");

            UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            if (uiDocument == null)
            {
                message = "No active document.";
                ViewRangerLog.Info($"{LogPrefix} No active document; command cancelled.");
                return Result.Cancelled;
            }

            Document doc = uiDocument.Document;

            ViewRangeService viewRangeService = new ViewRangeService();

            ViewPlan startingView = ResolveStartingView(uiDocument, viewRangeService);

            if (startingView == null)
            {
                ViewRangerLog.Info($"{LogPrefix} No view-range capable plan view found; command cancelled.");

                TaskDialog.Show(DialogTitle,
                                "This model has no plan views with an editable view range.");

                return Result.Cancelled;
            }

            ViewRangerLog.Normal($"{LogPrefix} ViewRangeCommand invoked. " +
                                 $"Document='{doc.Title}', starting view='{startingView.Name}'.");

            try
            {
                EnsureApplyEvent();

                // Re-running the command while the editor is open just brings it forward
                // (singleton rule — one editor, one set of handlers).
                if (_dialog != null)
                {
                    ViewRangerLog.Info($"{LogPrefix} Editor already open; activating existing window.");
                    _dialog.Activate();
                    return Result.Succeeded;
                }

                // The handler works on the document the command was started in, and the queue is
                // cleared so nothing carries over from a previous session.
                _applyHandler.Document = doc;
                _applyHandler.ClearQueue();

                _dialog = new ViewRangerDialog(doc, startingView,
                                               commandData.Application.MainWindowHandle,
                                               _applyHandler, _applyEvent);
                _dialog.Closed += (s, e) =>
                {
                    ViewRangerLog.Debug($"{LogPrefix} Editor Closed event; clearing dialog reference.");
                    _dialog = null;
                };

                _dialog.Show();
                ViewRangerLog.Normal($"{LogPrefix} Modeless editor shown for '{startingView.Name}'.");

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                ViewRangerLog.Error(ex, $"{LogPrefix} Unhandled failure while launching the editor.");
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// The view in focus when the command runs when that view is a plan with an editable view
        /// range; otherwise the first editable view in the model.
        /// </summary>
        private ViewPlan ResolveStartingView(UIDocument uiDocument, ViewRangeService viewRangeService)
        {
            if (uiDocument.ActiveView is ViewPlan activePlan && ViewRangeService.IsViewRangeCapable(activePlan))
                return activePlan;

            return viewRangeService.GetViewRangeCapableViews(uiDocument.Document).FirstOrDefault();
        }

        private static void EnsureApplyEvent()
        {
            if (_applyHandler == null)
            {
                _applyHandler = new ViewRangeApplyEventHandler();
                _applyEvent = ExternalEvent.Create(_applyHandler);
            }
        }
    }
}
