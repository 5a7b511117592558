using System;
using VideoOS.Platform.Client;

namespace BraraFen.Client
{
    /// <summary>
    /// The plug-in's button on the workspace toolbar. It is registered with its id and
    /// name only; it adds no content of its own.
    /// </summary>
    public class BraraFenWorkSpaceToolbarPlugin : WorkSpaceToolbarPlugin
    {
        public override Guid Id => BraraFenDefinition.BraraFenWorkSpaceToolbarPluginId;

        public override string Name => "Selrevel Call Handler";

        public override void Init()
        {
        }

        public override void Close()
        {
        }
    }
}
