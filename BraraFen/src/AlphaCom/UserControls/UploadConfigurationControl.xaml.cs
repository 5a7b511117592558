/*
 * Lets the user pick any file, shows its name, and, when the shared controller reports the "ALPHA
 * COM" platform, loads groups from that file on a background task without waiting for it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace BraraFen.AlphaCom.UserControls
{
    public partial class UploadConfigurationControl : UserControl
    {
        /// <summary>
        /// Full path of the last file chosen; stays null until a dialog is confirmed.
        /// </summary>
        private string selectedFilePath;

        public UploadConfigurationControl()
        {
            InitializeComponent();

        }

        private void BrowseFile_Click(object sender, RoutedEventArgs e)
        {
            // Open file dialog
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "All Files (*.*)|*.*"
            };

            // ShowDialog returns a nullable bool, so cancelling or closing the dialog leaves the
            // path and label unchanged.
            if (openFileDialog.ShowDialog() == true)
            {
                // Store the selected file path
                selectedFilePath = openFileDialog.FileName;

                // Update the label to show only the file name
                FileNameLabel.Text = Path.GetFileName(selectedFilePath);

                // The platform check guards the cast to AlphaComControler below.
                if (ControlerMaper.Controler.PlatformName == "ALPHA COM")
                {
                    try
                    {
                        // The task is discarded, so the click handler returns before the groups
                        // finish loading.
                        _ = Task.Run(async () =>
                        {
                            await ((AlphaComControler)ControlerMaper.Controler).LoadGroupsFromCsv(selectedFilePath);
                        });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Error loading groups data!");
                    }
                }
            }
        }


    }



}
