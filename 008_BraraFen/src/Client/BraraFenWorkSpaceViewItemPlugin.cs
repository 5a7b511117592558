using System;
using VideoOS.Platform.Client;

namespace BraraFen.Client
{
    /// <summary>
    /// The view item that fills the plug-in's workspace. Only its identity is declared so far.
    /// </summary>
    public class BraraFenWorkSpaceViewItemPlugin : ViewItemPlugin
    {
        public override Guid Id => BraraFenDefinition.BraraFenWorkSpaceViewItemPluginId;

        public override string Name => "Selrevel Call Handler Workspace";

        public override void Init()
        {
        }

        public override void Close()
        {
        }
    }
}
