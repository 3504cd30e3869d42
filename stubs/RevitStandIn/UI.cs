/*
 * STAND-IN for the Revit API's UI part (Revit is the host CAD program and can't be had here). Not
 * Revit: only the members the add-in calls, plus what the host example reads back to report the
 * ribbon (RibbonTabNames, GetItems, ClassName). Images are plain objects, so no WPF is needed.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Keeps the ribbon in memory as tab names mapped to ordered panel lists, each panel holding
    /// its items in the order added, so tests can read back what the add-in built.
    /// </summary>
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);

        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);

        string GetName();
    }

    public class ExternalEvent
    {
        private readonly IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler)
        {
            _handler = handler;
        }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        /// <summary>Revit runs the handler at its next idle moment; this stand-in has no idle loop and runs it at once.</summary>
        public void Raise() => _handler.Execute(UIApplication.Current);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        public UIApplication(UIDocument activeUIDocument)
        {
            ActiveUIDocument = activeUIDocument;
            Current = this;
        }

        /// <summary>The session's application, which external events hand to their handlers.</summary>
        internal static UIApplication Current { get; private set; }

        public UIDocument ActiveUIDocument { get; }

        /// <summary>
        /// Always IntPtr.Zero in this stub, whereas Revit gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
    }

    public class UIDocument
    {
        public UIDocument(Document document, View activeView)
        {
            Document = document;
            ActiveView = activeView;
        }

        public Document Document { get; }

        public View ActiveView { get; }
    }

    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();

        public IEnumerable<string> RibbonTabNames => _tabs.Keys;

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName))
            {
                throw new ArgumentException("The ribbon tab '" + tabName + "' already exists.");
            }

            _tabs.Add(tabName, new List<RibbonPanel>());
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            if (!_tabs.TryGetValue(tabName, out List<RibbonPanel> panels))
            {
                throw new ArgumentException("The ribbon tab '" + tabName + "' does not exist.");
            }

            return new List<RibbonPanel>(panels);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            GetRibbonPanels(tabName);
            RibbonPanel panel = new RibbonPanel(panelName);
            _tabs[tabName].Add(panel);
            return panel;
        }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal RibbonPanel(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Any data other than PushButtonData becomes a SplitButton in this stub, whereas Revit
            // builds the item type that matches the data.
            RibbonItem item = itemData is PushButtonData pushButtonData
                ? new PushButton(pushButtonData)
                : new SplitButton(itemData);
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => _items;
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name, string text)
        {
            Text = text;
        }

        public string Text { get; }

        public string ToolTip { get; set; }

        public object LargeImage { get; set; }

        public object Image { get; set; }

        /// <summary>
        /// Does nothing in this stub, whereas Revit attaches the help to the item.
        /// </summary>
        public void SetContextualHelp(ContextualHelp contextualHelp)
        {
        }
    }

    public class PushButtonData : RibbonItemData
    {
        /// <summary>
        /// assemblyName is ignored in this stub, whereas Revit keeps it to load the command class.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className)
            : base(name, text)
        {
            ClassName = className;
        }

        public string ClassName { get; }
    }

    public class SplitButtonData : RibbonItemData
    {
        public SplitButtonData(string name, string text)
            : base(name, text)
        {
        }
    }

    public class RibbonItem
    {
        internal RibbonItem(RibbonItemData itemData)
        {
            ItemText = itemData.Text;
            ToolTip = itemData.ToolTip;
        }

        public string ItemText { get; set; }

        public string ToolTip { get; set; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData pushButtonData)
            : base(pushButtonData)
        {
            ClassName = pushButtonData.ClassName;
        }

        public string ClassName { get; }
    }

    public class SplitButton : RibbonItem
    {
        private readonly List<PushButton> _buttons = new List<PushButton>();

        internal SplitButton(RibbonItemData itemData)
            : base(itemData)
        {
        }

        public bool IsSynchronizedWithCurrentItem { get; set; }

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            PushButton button = new PushButton(buttonData);
            _buttons.Add(button);
            return button;
        }

        public IList<PushButton> GetItems() => _buttons;
    }

    public enum ContextualHelpType
    {
        Url
    }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath)
        {
        }
    }

    public static class TaskDialog
    {
        /// <summary>
        /// Only writes a console line in this stub, whereas Revit shows a modal dialog and returns
        /// the button that closed it.
        /// </summary>
        public static void Show(string title, string mainInstruction)
        {
            Console.WriteLine("[TaskDialog] " + title + ": " + mainInstruction);
        }
    }
}
