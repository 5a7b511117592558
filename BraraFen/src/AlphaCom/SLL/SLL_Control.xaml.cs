using System.Windows;
using System.Windows.Controls;

namespace BraraFen.AlphaCom.SLL
{
    /// <summary>
    /// Editor for sending raw commands over the SLL link it is given.
    /// </summary>
    public partial class SLL_Control : UserControl
    {
        private readonly AlphaNetSLL _alphaNetSLL;

        public SLL_Control(AlphaNetSLL alphaNetSLL)
        {
            InitializeComponent();
            _alphaNetSLL = alphaNetSLL;
        }

        /// <summary>
        /// The command is sent as typed; without a link AlphaNetSLL logs it and drops it.
        /// </summary>
        private void btnSendCommand_Click(object sender, RoutedEventArgs e)
        {
            _alphaNetSLL.SendCommand(CommandTextBox.Text);
        }
    }
}
