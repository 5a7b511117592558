using System;
using VideoOS.Platform.Client;

namespace BraraFen.Client
{
    /// <summary>
    /// The view item operators place in their views. Only its identity is declared so far.
    /// </summary>
    public class BraraFenViewItemPlugin : ViewItemPlugin
    {
        public override Guid Id => BraraFenDefinition.BraraFenViewItemPlugin;

        public override string Name => "Selrevel Call Handler";

        public override void Init()
        {
        }

        public override void Close()
        {
        }
    }
}
