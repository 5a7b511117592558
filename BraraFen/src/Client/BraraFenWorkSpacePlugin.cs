using System;
using System.Collections.Generic;
using VideoOS.Platform.Client;

namespace BraraFen.Client
{
    /// <summary>
    /// The plug-in's workspace in the client: the plug-in's layout, its one cell filled by the
    /// workspace view item.
    /// </summary>
    public class BraraFenWorkSpacePlugin : WorkSpacePlugin
    {
        public override Guid Id => BraraFenDefinition.BraraFenWorkSpacePluginId;

        public override string Name => "Selrevel Call Handler";

        public override ViewLayout ViewLayout => new BraraFenViewLayout();

        public override List<Guid> ViewItemPluginIds => new List<Guid> { BraraFenDefinition.BraraFenWorkSpaceViewItemPluginId };

        public override void Init()
        {
        }

        public override void Close()
        {
        }
    }
}
