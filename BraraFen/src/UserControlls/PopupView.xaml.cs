/*
 * Code-behind for a WPF user control that adds no logic beyond loading its XAML layout.
 */
using System.Net.NetworkInformation;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Timer = System.Timers.Timer;


namespace BraraFen.UserControlls
{
    /// <summary>
    /// Interaction logic for PopupView.xaml
    /// </summary>
    public partial class PopupView : UserControl
    {
        public PopupView()
        {
            // Must run before any use of elements named in the XAML.
            InitializeComponent();
        }

    }    
}
