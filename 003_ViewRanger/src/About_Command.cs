/*
 * Revit external command that hands a fixed web address to the Windows shell, which opens it in
 * the user's default browser. If the launch throws, the error is logged and copied into Revit's
 * message, and the command returns Failed instead of throwing.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace ViewRanger
{
    /// <summary>
    /// Revit external command that opens the Solletro website in the default browser.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class About_Command : IExternalCommand
    {
        private const string WebUrl = "https://www.solletro.example";

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                // UseShellExecute must be true for a web address to open; without it Process.Start
                // tries to run the string as a program and throws.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = WebUrl,
                    UseShellExecute = true
                });
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                ViewRangerLog.Error("[ViewRanger][About] Unable to open landing page: " + ex.Message);
                message = "Unable to open the Solletro landing page. " + ex.Message;
                return Result.Failed;
            }
        }
    }
}
