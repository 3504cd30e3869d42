/*
 * Shows the language picker modally and, only when it reports a change, stores the language
 * TextLibrary.SelectedLanguage now holds in the settings kept under the user's local application
 * data folder.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ViewRanger.UI;

namespace ViewRanger.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class ChooseLanguage_Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            ChooseLanguage chooseLanguage = new ChooseLanguage();
            // ShowDialog blocks until the picker closes, so WasChanged reflects the final choice.
            chooseLanguage.ShowDialog();
            if (chooseLanguage.WasChanged)
            {
                string userAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                ViewRangerSettingsStorage viewRangerSettingsStorage = new ViewRangerSettingsStorage();
                // Loading before saving keeps the other stored settings, so only the language
                // changes.
                viewRangerSettingsStorage.Load(userAppDataPath);
                viewRangerSettingsStorage.SavedLanguage = TextLibrary.SelectedLanguage;
                viewRangerSettingsStorage.Save(userAppDataPath);
            }

            return Result.Succeeded;
        }
    }
}
