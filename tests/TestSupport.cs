/*
 * Shared setup for the test assembly. Before any test runs, a module initialiser points the
 * process's LocalApplicationData at a fresh temporary folder. Helpers hand out new temporary
 * folders, a free loopback port, and plan view ranges built from offsets above one level.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Xunit;

// Several tests change process-wide state (culture, static fields, the add-in's log and AppData).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declared here for target frameworks that lack it. C# honours the attribute by its full name,
    /// so this internal copy still makes IsolateAppData run when the module loads.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace ViewRanger.Tests
{
    internal static class TestSupport
    {
        /// <summary>LocalApplicationData for the whole test run: a fresh folder (Mono reads XDG_DATA_HOME).</summary>
        public static string AppData { get; private set; }

        [ModuleInitializer]
        internal static void IsolateAppData()
        {
            AppData = NewTempDirectory();
            // Must be set before any code asks for the folder, which is why this runs from the
            // module initialiser rather than from a test.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
        }

        public static string NewTempDirectory()
        {
            // The "N" format gives 32 hex digits without dashes, so each call gets a distinct
            // folder under one shared parent.
            string path = Path.Combine(Path.GetTempPath(), "viewranger-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port. The listener is stopped so the caller
            // can bind to that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A plan view range whose four planes are all offsets from one level.</summary>
        public static PlanViewRange Range(Level level, double top, double cut, double bottom, double viewDepth)
        {
            PlanViewRange range = new PlanViewRange();
            // Every plane refers to the same level, so the four offsets below are all measured
            // from it.
            foreach (PlanViewPlane plane in Enum.GetValues(typeof(PlanViewPlane)))
            {
                range.SetLevelId(plane, level.Id);
            }

            range.SetOffset(PlanViewPlane.TopClipPlane, top);
            range.SetOffset(PlanViewPlane.CutPlane, cut);
            range.SetOffset(PlanViewPlane.BottomClipPlane, bottom);
            range.SetOffset(PlanViewPlane.ViewDepthPlane, viewDepth);
            return range;
        }

        /// <summary>
        /// Returns the offsets in the same order as Range's arguments: top, cut, bottom, view
        /// depth.
        /// </summary>
        public static double[] Offsets(ViewPlan view)
        {
            PlanViewRange range = view.GetViewRange();
            return new[]
            {
                range.GetOffset(PlanViewPlane.TopClipPlane),
                range.GetOffset(PlanViewPlane.CutPlane),
                range.GetOffset(PlanViewPlane.BottomClipPlane),
                range.GetOffset(PlanViewPlane.ViewDepthPlane)
            };
        }
    }
}
