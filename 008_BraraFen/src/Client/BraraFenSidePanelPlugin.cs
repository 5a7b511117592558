using System;
using VideoOS.Platform.Client;

namespace BraraFen.Client
{
    /// <summary>
    /// The plug-in's side panel in the client. Only its identity is declared so far.
    /// </summary>
    public class BraraFenSidePanelPlugin : SidePanelPlugin
    {
        public override Guid Id => BraraFenDefinition.BraraFenSidePanel;

        public override string Name => "Selrevel Call Handler";

        public override void Init()
        {
        }

        public override void Close()
        {
        }
    }
}
