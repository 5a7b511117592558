/*
 * Lists the call log newest first. The list is loaded from the controller's DbContext when the
 * control is created and reloaded in full on each new log entry.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using BraraFen.Connect;
using BraraFen.Connect.Models;
using BraraFen.Interfaces;

namespace BraraFen.UserControlls
{
    /// <summary>
    /// Interaction logic for CallLogList.xaml
    /// </summary>
    public partial class CallLogList : UserControl
    {
        private ObservableCollection<CallLog> Log { get; set; }
        public CallLogList()
        {
            InitializeComponent();
            // Assignment replaces any handler already set, so only the most recently created
            // CallLogList is updated.
            this.controler.OnLogEntry = UpdateLog;
            lock (_lock)
            {
                this.Log = new ObservableCollection<CallLog>(controler.DbContext.CallLogs.OrderByDescending(x => x.Time).ToList());
                this.Dispatcher.Invoke(() => this.DataContext = this.Log);
            }
            
        }

        private readonly object _lock = new object();
        private IControler controler = ControlerMaper.Controler;
        private void UpdateLog(object sender, CallLog e)
        {
            lock (_lock)
            {
                this.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // Rebuilds the whole collection from the Connect controller's DbContext and
                    // resets the DataContext instead of inserting only the new entry.
                    this.Log = new ObservableCollection<CallLog>(ConnectController.GetInstance().DbContext.CallLogs.OrderByDescending(x => x.Time).ToList());

                    this.Dispatcher.Invoke(() => this.DataContext = this.Log);
                }));
            }
        }
    }
}
