using System;
using VideoOS.Platform.Client;
using BraraFen.UserControlls;

namespace BraraFen.Client
{
    /// <summary>
    /// The view item operators place in their views: it shows the main panel.
    /// </summary>
    public class BraraFenViewItemPlugin : ViewItemPlugin
    {
        public override Guid Id => BraraFenDefinition.BraraFenViewItemPlugin;

        public override string Name => "Selrevel Call Handler";

        public override System.Windows.Controls.UserControl GenerateWpfUserControl()
        {
            return new MainView();
        }

        public override void Init()
        {
        }

        public override void Close()
        {
        }
    }
}
