/*
 * Registers the plugin's parts with the VideoOS platform. The static constructor fixes the ids and
 * the tree icon once per process. Init fills the plugin lists: user-interface plugins only inside
 * the Smart Client, the background plugin in every environment. The overridden properties hand
 * those same list objects to the platform. Close empties the lists Init filled and disposes the
 * shared controller held by ControlerMaper, whose platform name and version also feed Name and
 * VersionString.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;
using VideoOS.Platform;
using VideoOS.Platform.Admin;
using VideoOS.Platform.Client;
using BraraFen.Connect;
using BraraFen.ZenreMex;
using BraraFen.Interfaces;
using Message = VideoOS.Platform.Messaging.Message;
using BraraFen.Client;
using BraraFen.Background;

namespace BraraFen
{
    /// <summary>
    /// Plugin definition for the call handler plugin.
    /// </summary>
    public class BraraFenDefinition : PluginDefinition
    {
        /// <summary>
        /// Each list is created empty with the object and filled by Init; the properties at the end
        /// of the class return these same instances, not copies.
        /// </summary>
        private List<VideoOS.Platform.Background.BackgroundPlugin> _backgroundPlugins = new List<VideoOS.Platform.Background.BackgroundPlugin>();
        private System.Collections.ObjectModel.Collection<SettingsPanelPlugin> _settingsPanelPlugins = new System.Collections.ObjectModel.Collection<SettingsPanelPlugin>();
        private List<ViewItemPlugin> _viewItemPlugins = new List<ViewItemPlugin>();
        private List<ItemNode> _itemNodes = new List<ItemNode>();
        private List<SidePanelPlugin> _sidePanelPlugins = new List<SidePanelPlugin>();
        /// <summary>
        /// Nothing in this class adds to the message ids, security actions or item nodes, so their
        /// properties return empty lists.
        /// </summary>
        private List<string> _messageIdStrings = new List<string>();
        private List<SecurityAction> _securityActions = new List<SecurityAction>();
        private List<WorkSpacePlugin> _workSpacePlugins = new List<WorkSpacePlugin>();
        private List<ViewItemToolbarPlugin> _viewItemToolbarPlugins = new List<ViewItemToolbarPlugin>();
        private List<WorkSpaceToolbarPlugin> _workSpaceToolbarPlugins = new List<WorkSpaceToolbarPlugin>();

        /// <summary>
        /// Unlike the other lists, the view layout is added when the object is constructed and
        /// Close never clears it, so it is offered in every environment.
        /// </summary>
        private List<ViewLayout> _viewLayouts = new List<ViewLayout>()
        {
            new BraraFenViewLayout(),
        };
        /// <summary>
        /// Both images are loaded from the same resource in the static constructor and shared by
        /// all instances.
        /// </summary>
        private static Image _treeNodeImage;
        private static Image _topTreeNodeImage;

        /// <summary>
        /// The fixed ids stay the same on every run, so anything stored against them keeps matching
        /// after a restart.
        /// </summary>
        internal static Guid BraraFenPluginId;
        internal static Guid BraraFenKind;
        internal static Guid BraraFenSidePanel;
        internal static Guid BraraFenViewItemPlugin;
        internal static Guid BraraFenSettingsPanel;
        internal static Guid BraraFenBackgroundPlugin;
        internal static Guid BraraFenWorkSpacePluginId;
        internal static Guid BraraFenWorkSpaceViewItemPluginId;
        internal static Guid BraraFenTabPluginId;
        internal static Guid BraraFenViewLayoutId;

        /// <summary>
        /// These two ids come from Guid.NewGuid in the static constructor, so unlike the ids above
        /// they differ every time the process starts.
        /// </summary>
        internal static Guid BraraFenWorkSpaceToolbarPluginId;
        internal static Guid BraraFenViewItemToolbarPluginId;

        /// <summary>
        /// Returned by GenerateUserControl; no code in this class assigns it, so that method
        /// returns null.
        /// </summary>
        private System.Windows.Forms.UserControl _treeNodeInofUserControl;

        /// <summary>
        /// Initializes static members of the <see cref="BraraFenDefinition"/> class.
        /// </summary>
        static BraraFenDefinition()
        {
            BraraFenPluginId = new Guid("b4c6b0ef-7e34-408f-ba46-d13d9b9a216e");
            BraraFenKind = new Guid("c06a71c5-a3d2-45dc-b2ce-71b7a988b844");
            BraraFenSidePanel = new Guid("64dea25a-33cf-4b51-9031-7c09dcfe3518");
            BraraFenViewItemPlugin = new Guid("7b87825b-be17-4d04-9d85-33a789757171");
            BraraFenSettingsPanel = new Guid("2ed5c157-a7fd-4544-8949-98c1e7edb454");
            BraraFenBackgroundPlugin = new Guid("5fefce0e-fbd0-4c9f-b476-32b9efafe10d");
            BraraFenWorkSpacePluginId = new Guid("dc405c72-883f-4893-886d-0af18be0450d");
            BraraFenWorkSpaceViewItemPluginId = new Guid("9d3d3cff-9c6b-4e36-971e-d422ebda419f");
            BraraFenTabPluginId = new Guid("6e8ff1c9-186a-4dfb-8167-72ce0eff0633");
            BraraFenViewLayoutId = new Guid("784e56c9-8268-4170-bb1f-a53b94b55c3a");
            BraraFenWorkSpaceToolbarPluginId = Guid.NewGuid();
            BraraFenViewItemToolbarPluginId = Guid.NewGuid();
            _treeNodeImage = Properties.Resources.SelrevelLogo;
            _topTreeNodeImage = Properties.Resources.SelrevelLogo;
        }

        /// <summary>
        /// Gives other classes in the plugin read-only access to the tree icon.
        /// </summary>
        internal static System.Drawing.Image TreeNodeImage
        {
            get { return _treeNodeImage; }
        }

        /// <summary>
        /// Called when this object is created.in Init() make sure each kind of plugin collection is not empty
        /// </summary>
        public override void Init()
        {
            // Toolbars, panels, view items, settings and the workspace are created only when
            // running in the Smart Client; any other environment gets only the background plugin
            // added below.
            if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.SmartClient)
            {

                _workSpacePlugins.Add(new BraraFenWorkSpacePlugin());
                _sidePanelPlugins.Add(new BraraFenSidePanelPlugin());
                _viewItemPlugins.Add(new BraraFenViewItemPlugin());
                // Both view item plugins go into the same list.
                _viewItemPlugins.Add(new BraraFenWorkSpaceViewItemPlugin());
                _viewItemToolbarPlugins.Add(new BraraFenViewItemToolbarPlugin());
                _workSpaceToolbarPlugins.Add(new BraraFenWorkSpaceToolbarPlugin());
                _settingsPanelPlugins.Add(new BraraFenSettingsPanelPlugin());
            }
            _backgroundPlugins.Add(new BraraFenBackgroundPlugin());
        }
        /// <summary>
        /// Clears every list Init fills, so a later Init starts from empty lists instead of adding
        /// a second copy of each plugin; the view layouts are left in place.
        /// </summary>
        public override void Close()
        {
            _itemNodes.Clear();
            _sidePanelPlugins.Clear();
            _viewItemPlugins.Clear();
            _settingsPanelPlugins.Clear();
            _backgroundPlugins.Clear();
            _workSpacePlugins.Clear();
            _viewItemToolbarPlugins.Clear();
            _workSpaceToolbarPlugins.Clear();
            // Disposing drops the cached controller, so the next read of ControlerMaper.Controler
            // resolves one again from the stored controller name.
            ControlerMaper.Dispose();
        }

        public override System.Collections.Generic.List<string> PluginDefinedMessageIds { get { return _messageIdStrings; } }

        /// <summary>
        /// The setter discards any value, so the list can only be changed through the returned
        /// instance.
        /// </summary>
        public override System.Collections.Generic.List<VideoOS.Platform.Admin.SecurityAction> SecurityActions { get { return _securityActions; } set { } }

        public override System.Guid Id { get { return BraraFenPluginId; } }

        public override System.Guid SharedNodeId { get { return System.Guid.Empty; } }

        /// <summary>
        /// ControlerMaper.Platform is computed once when that class initializes; e.g. a controller
        /// reporting 'ALPHA COM' makes the name end in 'ICX-AlphaCom', while 'IC-EDGE' is appended
        /// as is.
        /// </summary>
        public override string Name { get { return "Selrevel Call Handler " + ControlerMaper.Platform; }}

        public override string Manufacturer {get { return "Selrevel"; }}
        
        /// <summary>
        /// Comes from a static string field on ControlerMaper; reading it also triggers that
        /// class's static initialization, which resolves the controller.
        /// </summary>
        public override string VersionString { get { return ControlerMaper.Version; } }

        public override System.Drawing.Image Icon {get { return _topTreeNodeImage; }}

        public override System.Collections.Generic.List<VideoOS.Platform.Admin.ItemNode> ItemNodes { get { return _itemNodes; } }

        public override System.Windows.Forms.UserControl GenerateUserControl() { return _treeNodeInofUserControl; }

        public override bool UserControlFillEntirePanel { get { return false; } }

        public override List<ViewItemPlugin> ViewItemPlugins { get{ return _viewItemPlugins; } }

        public override System.Collections.ObjectModel.Collection<SettingsPanelPlugin> SettingsPanelPlugins { get { return _settingsPanelPlugins; } }

        public override System.Collections.Generic.List<SidePanelPlugin> SidePanelPlugins { get { return _sidePanelPlugins; } }

        public override System.Collections.Generic.List<WorkSpacePlugin> WorkSpacePlugins { get { return _workSpacePlugins; } }

        public override System.Collections.Generic.List<ViewItemToolbarPlugin> ViewItemToolbarPlugins { get { return _viewItemToolbarPlugins; }}

        public override System.Collections.Generic.List<WorkSpaceToolbarPlugin> WorkSpaceToolbarPlugins { get { return _workSpaceToolbarPlugins; } }
        public override List<ViewLayout> ViewLayouts { get { return _viewLayouts; } }

        public override System.Collections.Generic.List<VideoOS.Platform.Background.BackgroundPlugin> BackgroundPlugins { get { return _backgroundPlugins; } }
    }
}
