using System;
using System.Drawing;
using VideoOS.Platform.Client;

namespace BraraFen.Client
{
    /// <summary>
    /// The view layout the plug-in offers: one cell filling the view.
    /// </summary>
    public class BraraFenViewLayout : ViewLayout
    {
        public override Guid Id => BraraFenDefinition.BraraFenViewLayoutId;

        public override string DisplayName => "Selrevel Call Handler";

        public override Rectangle[] Rectangles => new[] { new Rectangle(0, 0, 1000, 1000) };
    }
}
