using System;
using VideoOS.Platform.Client;

namespace BraraFen.Client
{
    /// <summary>
    /// The plug-in's side panel in the client. It is registered with its id and
    /// name only; it adds no content of its own.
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
