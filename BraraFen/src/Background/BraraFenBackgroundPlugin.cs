using System;
using VideoOS.Platform.Background;

namespace BraraFen.Background
{
    /// <summary>
    /// The plug-in's part that runs in every environment. It is registered with its id and
    /// name only; it adds no content of its own.
    /// </summary>
    public class BraraFenBackgroundPlugin : BackgroundPlugin
    {
        public override Guid Id => BraraFenDefinition.BraraFenBackgroundPlugin;

        public override string Name => "Selrevel Call Handler Background";

        public override void Init()
        {
        }

        public override void Close()
        {
        }
    }
}
