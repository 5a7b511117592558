using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace BraraFen.UserControlls
{
    /// <summary>
    /// The settings view shown in the settings window it is given. Only its surface is declared
    /// so far; the handlers are not written yet and throw NotImplementedException.
    /// </summary>
    public partial class ConfigurationWindow : UserControl
    {
        private readonly Window _window;

        public ConfigurationWindow(Window window)
        {
            _window = window;
        }

        public void HandleClosing(object sender, CancelEventArgs e) => throw new NotImplementedException();

        public void HandleConnectionChange(object sender, bool isConnected) => throw new NotImplementedException();
    }
}
