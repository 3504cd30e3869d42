/*
 * STAND-IN for Revit's add-in loading, a short host example (Revit is the host CAD program and can't
 * be had here). It does Revit's part and no more: reads the .addin manifest it is given, loads the
 * assembly, creates the application and calls OnStartup, prints the ribbon that was built, runs each
 * external command class named after the manifest as a ribbon click does, then calls OnShutdown.
 * Commands run against a small sample model with one floor plan open.
 * Usage: RevitHost.exe <path>/ViewRanger.addin [command class ...]
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: RevitHost.exe <manifest.addin> [command class ...]");
                return 2;
            }

            string manifestPath = Path.GetFullPath(args[0]);
            XElement addIn = XDocument.Load(manifestPath).Root.Elements("AddIn")
                .First(element => (string)element.Attribute("Type") == "Application");
            Assembly assembly = Assembly.LoadFrom(
                Path.Combine(Path.GetDirectoryName(manifestPath), addIn.Element("Assembly").Value));
            IExternalApplication application = (IExternalApplication)Activator.CreateInstance(
                assembly.GetType(addIn.Element("FullClassName").Value, true));

            UIControlledApplication controlledApplication = new UIControlledApplication();
            Run("OnStartup", () => application.OnStartup(controlledApplication));
            PrintRibbon(controlledApplication);

            UIApplication uiApplication = new UIApplication(OpenSampleModel());
            foreach (string className in args.Skip(1))
            {
                string message = string.Empty;
                Run(className, () =>
                {
                    IExternalCommand command = (IExternalCommand)Activator.CreateInstance(assembly.GetType(className, true));
                    return command.Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet());
                });
                if (!string.IsNullOrEmpty(message))
                {
                    Console.WriteLine("  message: " + message);
                }
            }

            Run("OnShutdown", () => application.OnShutdown(controlledApplication));
            return 0;
        }

        private static void Run(string step, Func<Result> action)
        {
            try
            {
                Console.WriteLine(step + ": " + action());
            }
            catch (Exception ex)
            {
                Console.WriteLine(step + " threw " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void PrintRibbon(UIControlledApplication application)
        {
            foreach (string tab in application.RibbonTabNames)
            {
                Console.WriteLine("Ribbon tab '" + tab + "'");
                foreach (RibbonPanel panel in application.GetRibbonPanels(tab))
                {
                    Console.WriteLine("  panel '" + panel.Name + "'");
                    foreach (RibbonItem item in panel.GetItems())
                    {
                        Console.WriteLine("    " + item.GetType().Name + " '" + item.ItemText + "'");
                        foreach (PushButton button in (item as SplitButton)?.GetItems() ?? new[] { item as PushButton })
                        {
                            Console.WriteLine("      '" + button.ItemText + "' -> " + button.ClassName + " (" + button.ToolTip + ")");
                        }
                    }
                }
            }
        }

        private static UIDocument OpenSampleModel()
        {
            Document document = new Document("Sample", new Units(UnitSystem.Metric));
            Level level = document.AddLevel("Level 1", 0.0);
            PlanViewRange range = new PlanViewRange();
            foreach (PlanViewPlane plane in Enum.GetValues(typeof(PlanViewPlane)))
            {
                range.SetLevelId(plane, level.Id);
            }

            range.SetOffset(PlanViewPlane.TopClipPlane, 7.5);
            range.SetOffset(PlanViewPlane.CutPlane, 4.0);
            ViewPlan floorPlan = document.AddViewPlan("Level 1", ViewType.FloorPlan, level, range);
            return new UIDocument(document, floorPlan);
        }
    }
}
