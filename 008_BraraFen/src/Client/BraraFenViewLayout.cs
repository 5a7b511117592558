using System;
using VideoOS.Platform.Client;

namespace BraraFen.Client
{
    /// <summary>
    /// The view layout the plug-in offers. Only its identity is declared so far.
    /// </summary>
    public class BraraFenViewLayout : ViewLayout
    {
        public override Guid Id => BraraFenDefinition.BraraFenViewLayoutId;

        public override string DisplayName => "Selrevel Call Handler";
    }
}
