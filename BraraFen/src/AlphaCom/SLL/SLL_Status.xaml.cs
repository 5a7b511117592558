/*
 * Shows the SLL connection status and opens a control window on request. The field initializer
 * connects when the panel is created, and every window it opens shares that one connection object.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraraFen.AlphaCom.SLL
{
    public partial class SLL_Status : UserControl
    {
        private AlphaNetSLL _alphaNetSLL = new AlphaNetSLL();

        public SLL_Status()
        {
            InitializeComponent();
            this.DataContext = _alphaNetSLL.SLLViewModel;
        }

        private void SLLControl_Button_Click(object sender, RoutedEventArgs e)
        {
            Window SLLEditorWindow = new Window();
            SLLEditorWindow.Content = new SLL_Control(_alphaNetSLL);
            SLLEditorWindow.Show();
        }
    }
}
