using System;
using VideoOS.Platform.Client;

namespace BraraFen.Client
{
    /// <summary>
    /// The plug-in's workspace in the client. Only its identity is declared so far.
    /// </summary>
    public class BraraFenWorkSpacePlugin : WorkSpacePlugin
    {
        public override Guid Id => BraraFenDefinition.BraraFenWorkSpacePluginId;

        public override string Name => "Selrevel Call Handler";

        public override void Init()
        {
        }

        public override void Close()
        {
        }
    }
}
