/*
 * Code-behind for a WPF user control that only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraraFen.UserControlls
{
    /// <summary>
    /// Interaction logic for ProgramableGroup.xaml
    /// </summary>
    public partial class ProgramableGroup : UserControl
    {
        public ProgramableGroup()
        {
            // Fields for named XAML elements stay null until this runs.
            InitializeComponent();
        }
    }
}
