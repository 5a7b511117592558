// Example host: does the video management client's part for the plug-in and no more. It creates
// the plug-in definition, starts it, and shows the view item that fills the plug-in's workspace
// in a window. WPF runs only on Windows; elsewhere this builds but does not run.
using System;
using System.Windows;
using BraraFen;
using VideoOS.Platform.Client;

namespace HostExample
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };

            BraraFenDefinition definition = new BraraFenDefinition();
            definition.Init();
            definition.BackgroundPlugins.ForEach(plugin => plugin.Init());
            app.Exit += (sender, e) => definition.Close();

            WorkSpacePlugin workSpace = definition.WorkSpacePlugins[0];
            workSpace.Init();
            ViewItemPlugin viewItemPlugin = definition.ViewItemPlugins.Find(plugin => plugin.Id == workSpace.ViewItemPluginIds[0]);
            viewItemPlugin.Init();

            Window window = new Window
            {
                Title = definition.Name,
                Width = 800,
                Height = 600,
                Content = viewItemPlugin.GenerateWpfUserControl()
            };
            app.Run(window);
        }
    }
}
