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
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            ChooseLanguage objChooseLanguage = new ChooseLanguage();
            objChooseLanguage.ShowDialog();
            if (objChooseLanguage.WasChanged)
            {
                string Path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                ViewRangerSettingsStorage viewRangerSettingsStorage = new ViewRangerSettingsStorage();
                viewRangerSettingsStorage.Load(Path);
                viewRangerSettingsStorage.SavedLanguage = TextLibrary.SelectedLanguage;
                viewRangerSettingsStorage.Save(Path);
            }

            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
