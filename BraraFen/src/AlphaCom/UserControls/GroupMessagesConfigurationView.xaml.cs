using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BraraFen.Connect.Models;

namespace BraraFen.AlphaCom.UserControls
{
    public partial class GroupMessagesConfigurationView : UserControl
    {
        ObservableCollection<GroupMessage> groupMessages;
        Interfaces.IControler _controler = ControlerMaper.Controler;
        public GroupMessagesConfigurationView()
        {
            InitializeComponent();
            UpdateListView();
        }

        private void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            // Add new record to GroupMessages listview
            if (string.IsNullOrEmpty(NameTextBox.Text) || string.IsNullOrEmpty(AlphaNetIDTextBox.Text))
            {
                // Only empty checks are made; whitespace-only values and duplicate names are
                // accepted.
                MessageBox.Show("Name and AlphaNetID must not be empty.");
                return;
            }
            GroupMessage newMessage = new GroupMessage() { Name = NameTextBox.Text, AlphaNetID = AlphaNetIDTextBox.Text };

            groupMessages.Add(newMessage);
            _controler.AddGroupMessage(newMessage);

            // Clear the TextBoxes
            NameTextBox.Clear();
            AlphaNetIDTextBox.Clear();
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no row is selected; the text boxes are copied without validation,
            // so empty values can be saved.
            if (GroupMessageListView.SelectedItem is GroupMessage selectedGroupMessage)
            {
                // Update the selected GroupMessage's properties with the TextBox values.
                selectedGroupMessage.Name = NameTextBox.Text;
                selectedGroupMessage.AlphaNetID = AlphaNetIDTextBox.Text;

                //save in database
                _controler.UpdateGroupMessage(selectedGroupMessage);

                // Update the ListView to reflect the changes.
                UpdateListView();
            }
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (GroupMessageListView.SelectedItem is GroupMessage selectedGroupMessage)
            {
                // Remove the selected GroupMessage from the list.
                groupMessages.Remove(selectedGroupMessage);
                // Removed from the local list and the database, then the list is reloaded from the
                // database anyway.
                _controler.RemoveGroupMessage(selectedGroupMessage);

                // Update the ListView to reflect the changes.
                UpdateListView();
            }
        }

        /// <summary>
        /// Replaces the collection with a fresh copy of the database table, so any selection in the
        /// list is lost.
        /// </summary>
        void UpdateListView()
        {
            // Update the ListView to display the items from the groupMessages collection.
            groupMessages = new ObservableCollection<GroupMessage>(_controler.DbContext.GroupMessages.ToList());
            GroupMessageListView.ItemsSource = groupMessages;
        }


        private void GroupMessageListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This event handler is called when an item is selected in the ListView.
            if (GroupMessageListView.SelectedItem is GroupMessage selectedGroupMessage)
            {
                // Update the TextBoxes with the selected GroupMessage's properties.
                NameTextBox.Text = selectedGroupMessage.Name;
                AlphaNetIDTextBox.Text = selectedGroupMessage.AlphaNetID;
            }
        }
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            // Clears the box only when it still holds its label text, acting as a placeholder.
            if (textBox.Text == "Name" || textBox.Text == "AlphaNetID")
            {
                textBox.Text = string.Empty;
            }
        }
        private void GroupMessageListView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            GroupMessageListView.ScrollIntoView(GroupMessageListView.SelectedItem);
            // Handling the wheel stops the list scrolling itself and keeps the selected item in
            // view.
            e.Handled = true; // Prevent the ListView from handling the mouse wheel event.
        }
    }
}
