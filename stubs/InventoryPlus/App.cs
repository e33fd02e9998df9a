// Stand-in for the InventoryPlus host: composes the plug-ins in its Plugin folder and prints their events.
// App holds the WPF Application instead of deriving from it, so that Mono (which has no WPF) can still load
// the type when PoleDisplayBridge looks it up by reflection.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Windows;
using InventoryPlusPlugIn;

namespace InventoryPlus
{
    /// <summary>
    /// The host application.
    /// </summary>
    public class App
    {
        /// <summary>
        /// Every plug-in that the host composed.
        /// </summary>
        public static List<IVisualPlugin> Plugins { get; private set; } = new List<IVisualPlugin>();

        [STAThread]
        public static void Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugin");
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

            var container = new CompositionContainer(new DirectoryCatalog(folder));
            Plugins = container.GetExportedValues<IVisualPlugin>().ToList();
            foreach (var plugin in Plugins)
            {
                Console.WriteLine("Loaded plug-in: " + plugin.Name);
                plugin.RaisePluginEvent += (s, e) =>
                {
                    var p = e.param as IDictionary<string, object>;
                    if (p == null) return;
                    Console.WriteLine(string.Join(" ", new[] { "Weight", "Unit", "Status", "PLUCode", "ItemName", "TotalPrice" }
                        .Select(k => k + "=" + (p.TryGetValue(k, out object v) ? v : null))));
                };
            }

            app.Run();
        }
    }
}
