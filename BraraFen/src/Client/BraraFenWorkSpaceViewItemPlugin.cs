using System;
using VideoOS.Platform.Client;
using BraraFen.UserControlls;

namespace BraraFen.Client
{
    /// <summary>
    /// The view item that fills the plug-in's workspace: it shows the main panel.
    /// </summary>
    public class BraraFenWorkSpaceViewItemPlugin : ViewItemPlugin
    {
        public override Guid Id => BraraFenDefinition.BraraFenWorkSpaceViewItemPluginId;

        public override string Name => "Selrevel Call Handler Workspace";

        public override System.Windows.Controls.UserControl GenerateWpfUserControl()
        {
            return new MainView();
        }

        public override void Init()
        {
        }

        public override void Close()
        {
        }
    }
}
