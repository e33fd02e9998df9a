// Stand-in for the InventoryPlus host: the plug-in contract that the host hands to its plug-ins.
using System;
using System.Collections.Generic;

namespace InventoryPlusPlugIn
{
    /// <summary>
    /// The kinds of plug-in that the host knows.
    /// </summary>
    public enum PluginType
    {
        WeighingScale
    }

    /// <summary>
    /// What a plug-in hands to the host when it raises an event.
    /// </summary>
    public class PluginEventArgs : EventArgs
    {
        public PluginType pluginType { get; set; }
        public object param { get; set; }
    }

    /// <summary>
    /// A plug-in that the host composes with MEF and shows in its tabs.
    /// </summary>
    public interface IVisualPlugin
    {
        string Name { get; set; }
        string Connection { get; set; }
        byte[] image { get; }
        List<PluginType> Extention { get; }
        object param { get; set; }
        int Permission { get; }

        void Proc();
        void Func(object paramIn);
        object GetView();
        object GetView(object paramIn);

        event EventHandler<PluginEventArgs> RaisePluginEvent;
    }
}
