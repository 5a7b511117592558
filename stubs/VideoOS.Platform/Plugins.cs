// Stand-in for the video management client's SDK (assembly VideoOS.Platform): the plug-in base
// classes the host loads, with the members the plug-in's classes override and the host calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Background;
using VideoOS.Platform.Client;

namespace VideoOS.Platform.Client
{
    public abstract class PluginDefinition
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract string Manufacturer { get; }
        public abstract string VersionString { get; }
        public abstract Image Icon { get; }
        public abstract Guid SharedNodeId { get; }
        public abstract void Init();
        public abstract void Close();
        public abstract List<string> PluginDefinedMessageIds { get; }
        public abstract List<SecurityAction> SecurityActions { get; set; }
        public abstract List<ItemNode> ItemNodes { get; }
        public abstract System.Windows.Forms.UserControl GenerateUserControl();
        public abstract bool UserControlFillEntirePanel { get; }
        public abstract List<ViewItemPlugin> ViewItemPlugins { get; }
        public abstract Collection<SettingsPanelPlugin> SettingsPanelPlugins { get; }
        public abstract List<SidePanelPlugin> SidePanelPlugins { get; }
        public abstract List<WorkSpacePlugin> WorkSpacePlugins { get; }
        public abstract List<ViewItemToolbarPlugin> ViewItemToolbarPlugins { get; }
        public abstract List<WorkSpaceToolbarPlugin> WorkSpaceToolbarPlugins { get; }
        public abstract List<ViewLayout> ViewLayouts { get; }
        public abstract List<BackgroundPlugin> BackgroundPlugins { get; }
    }

    /// <summary>
    /// What every client plug-in has: an id, a name, and the host's start and stop calls.
    /// </summary>
    public abstract class ClientPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract void Init();
        public abstract void Close();
    }

    /// <summary>
    /// A kind of view item; the host asks it for a new control for each view item it shows.
    /// </summary>
    public abstract class ViewItemPlugin : ClientPlugin
    {
        public abstract System.Windows.Controls.UserControl GenerateWpfUserControl();
    }

    public abstract class SidePanelPlugin : ClientPlugin { }

    /// <summary>
    /// A workspace tab of the client. The host lays out its view by ViewLayout and fills each cell
    /// with a view item of the plug-in whose id stands at the same place in ViewItemPluginIds.
    /// </summary>
    public abstract class WorkSpacePlugin : ClientPlugin
    {
        public abstract ViewLayout ViewLayout { get; }
        public abstract List<Guid> ViewItemPluginIds { get; }
    }

    public abstract class SettingsPanelPlugin : ClientPlugin { }

    public abstract class ViewItemToolbarPlugin : ClientPlugin { }

    public abstract class WorkSpaceToolbarPlugin : ClientPlugin { }

    public abstract class ViewLayout
    {
        public abstract Guid Id { get; }
        public abstract string DisplayName { get; }

        /// <summary>
        /// The cells of the layout on a 1000 x 1000 grid.
        /// </summary>
        public abstract Rectangle[] Rectangles { get; }
    }

    /// <summary>
    /// Shows live video of one camera. No video server is reachable here, so connecting only
    /// records which camera the control shows.
    /// </summary>
    public class ImageViewerWpfControl : System.Windows.Controls.UserControl
    {
        private FQID _initializedCamera;
        private FQID _connectedCamera;

        public FQID CameraFQID { get; set; }

        public void Initialize()
        {
            _initializedCamera = CameraFQID;
        }

        public void Connect()
        {
            _connectedCamera = _initializedCamera;
        }

        public void Disconnect()
        {
            _connectedCamera = null;
        }
    }
}

namespace VideoOS.Platform.Background
{
    public abstract class BackgroundPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract void Init();
        public abstract void Close();
    }
}
