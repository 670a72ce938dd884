/*
 * Lets the user edit a device's IP table in a WPF window and send the changes to it. The
 * constructor copies the device's entries into LocalIpTable, which the grid shows. Remove and Add
 * clicks mark rows with a Status of "REMOVE" or "ADD" instead of contacting the device. Apply
 * sends one JSON request per marked row, removals before additions, and then re-queries the device
 * to rebuild the local list. Closing while any row is still marked asks for confirmation first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for IpTableSetup.xaml
    /// </summary>
    public partial class IpTableSetup : Window, INotifyPropertyChanged
    {
        #region Private Variables
        /// <summary>
        /// The device, and the credentials passed to its HTTP calls in Apply, in closing and in
        /// UpdateLocalIpTable.
        /// </summary>
        private NvxDevice Device;
        private string Username;
        private string Password;
        /// <summary>
        /// The three new-entry text boxes whose validation errors block IpEntryAdd_OnClick.
        /// </summary>
        private List<TextBox> ValidationList;
        #endregion

        #region Public Properties

        #region New IP Table Entry Properties
        private string _NewIpId;
        public string NewIpId
        {
            get
            {
                return _NewIpId;
            }
            set
            {
                // Notifying lets the two-way binding on NewIpIdTxt show values set from code, such
                // as those copied in by IpEntryRemove_OnClick.
                _NewIpId = value; RaisePropertyChanged();
            }
        }

        private string _NewIpAddress;
        public string NewIpAddress
        {
            get
            {
                return _NewIpAddress;
            }
            set
            {
                _NewIpAddress = value; RaisePropertyChanged();
            }
        }

        private string _NewProgramId;
        public string NewProgramId
        {
            get
            {
                return _NewProgramId;
            }
            set
            {
                _NewProgramId = value; RaisePropertyChanged();
            }
        }
        #endregion

        #region IP Table
        /// <summary>
        /// The grid is given this instance directly in the constructor, so the constructor and
        /// UpdateLocalIpTable clear and refill it in place rather than assigning a new collection.
        /// </summary>
        private ObservableCollection<IpTableEntry> _LocalIpTable = new ObservableCollection<IpTableEntry>();
        public ObservableCollection<IpTableEntry> LocalIpTable
        {
            get
            {
                return _LocalIpTable;
            }
            set
            {
                _LocalIpTable = value;
                RaisePropertyChanged();
            }
        }
        #endregion

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills PropertyName with the calling property's name when the argument
        /// is left out.
        /// </summary>
        protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string PropertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }

        #region Constructor

        public IpTableSetup(NvxDevice Device, string Username, string Password)
        {
            InitializeComponent();

            this.Device = Device;
            this.Username = Username;
            this.Password = Password;
            LocalIpTable.Clear();
            // Each device entry is wrapped in a new IpTableEntry, so status changes made in this
            // window are applied to those wrappers.
            foreach (IpTableEntry entry in Device.IpTable)
            {
                LocalIpTable.Add(new IpTableEntry(entry));
            }
            IpTableGrid.ItemsSource = LocalIpTable;

            //Set up bindings
            MaxEntriesLabel.SetBinding(ContentProperty, BindingHelper.CreateTwoWayBinding(Device, "IpTableMax"));
            NewIpIdTxt.SetBinding(TextBox.TextProperty, BindingHelper.CreateTwoWayBinding(this, "NewIpId"));
            NewIpAddressTxt.SetBinding(TextBox.TextProperty, BindingHelper.CreateTwoWayBinding(this, "NewIpAddress"));
            NewProgramIdTxt.SetBinding(TextBox.TextProperty, BindingHelper.CreateTwoWayBinding(this, "NewProgramId"));

            // GetBinding returns the binding set just above, so the rule is checked whenever the
            // box's text is pushed to NewIpId.
            BindingOperations.GetBinding(NewIpIdTxt, TextBox.TextProperty).ValidationRules.Add(
                new IpIdValidationRule());
            BindingOperations.GetBinding(NewIpAddressTxt, TextBox.TextProperty).ValidationRules.Add(
                new IpHostnameValidationRule());
            BindingOperations.GetBinding(NewProgramIdTxt, TextBox.TextProperty).ValidationRules.Add(
                new ProgramInstanceValidationRule());
            ValidationList = new List<TextBox>()
            {
                NewIpIdTxt,
                NewIpAddressTxt,
                NewProgramIdTxt,
            };
        }
        #endregion

        #region User Input
        private void IpEntryRemove_OnClick(object sender, RoutedEventArgs e)
        {
            IpTableEntry Entry = (sender as Button).DataContext as IpTableEntry;
            // A row still marked "ADD" has never been sent, so it is dropped outright. Any other
            // row is only marked for removal, and its values are copied into the input boxes. The
            // comparison ignores letter case.
            if (Entry.Status.ToUpper() == "ADD")
            {
                LocalIpTable.Remove(Entry);
            }
            else
            {
                Entry.Status = "REMOVE";
                NewIpId = Entry.IpId;
                NewIpAddress = Entry.Address;
                NewProgramId = Entry.ProgramInstanceId;
            }
        }

        private void IpEntryAdd_OnClick(object sender, RoutedEventArgs e)
        {
            //Do not allow new IP entries if there are any errors on the form
            if (ValidationList.Where(a => Validation.GetHasError(a)).ToList().Count > 0)
            {
                MessageBox.Show("Please correct the errors highlighted in red.", "Errors", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            int NewIpId;
            // The IP ID is read as hexadecimal. For example, "1A" parses to 26 and the entry is
            // added, while "G1" fails to parse and the click silently does nothing. The parsed
            // value is not used further, and the entry keeps the raw text.
            if (int.TryParse(NewIpIdTxt.Text, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out NewIpId))
            {
                //Add the new table entry
                IpTableEntry Entry = new IpTableEntry(NewIpIdTxt.Text, NewIpAddressTxt.Text, NewProgramIdTxt.Text, "ADD");
                LocalIpTable.Add(Entry);
            }
        }

        private async void Apply_OnClick(object sender, RoutedEventArgs e)
        {
            //Remove any modified entries
            List<IpTableEntry> Removed = LocalIpTable.Where(a => a.Status.ToUpper() == "REMOVE").ToList();
            List<IpTableEntry> Added = LocalIpTable.Where(a => a.Status.ToUpper() == "ADD").ToList();

            foreach (IpTableEntry Entry in Removed)
            {
                // Each entry gets its own request, shaped as Device.IpTable.RemoveEntries holding
                // a single object.
                dynamic json = new Newtonsoft.Json.Linq.JObject();
                json.Device = new Newtonsoft.Json.Linq.JObject();
                json.Device.IpTable = new Newtonsoft.Json.Linq.JObject();

                //Correctly formatted JSON requests for IP Table entries
                json.Device.IpTable.RemoveEntries = new Newtonsoft.Json.Linq.JArray();
                json.Device.IpTable.RemoveEntries.Add(new Newtonsoft.Json.Linq.JObject());
                json.Device.IpTable.RemoveEntries[0].Address = Entry.Address;
                json.Device.IpTable.RemoveEntries[0].IpId = Entry.IpId;
                // ProgramInstanceId is left out of the request when it is blank or whitespace.
                // Only Address and IpId are sent in that case.
                if (!String.IsNullOrWhiteSpace(Entry.ProgramInstanceId))
                {
                    json.Device.IpTable.RemoveEntries[0].ProgramInstanceId = Entry.ProgramInstanceId;
                }

                // Requests are awaited one at a time, in list order.
                await Device.HttpSetObject(Username, Password, json);
            }

            //Add any new entries
            foreach (IpTableEntry Entry in Added)
            {
                dynamic json = new Newtonsoft.Json.Linq.JObject();
                json.Device = new Newtonsoft.Json.Linq.JObject();
                json.Device.IpTable = new Newtonsoft.Json.Linq.JObject();

                //Correctly formatted JSON requests for IP Table entries
                json.Device.IpTable.AddEntries = new Newtonsoft.Json.Linq.JArray();
                json.Device.IpTable.AddEntries.Add(new Newtonsoft.Json.Linq.JObject());
                json.Device.IpTable.AddEntries[0].Address = Entry.Address;
                json.Device.IpTable.AddEntries[0].IpId = Entry.IpId;
                if (!String.IsNullOrWhiteSpace(Entry.ProgramInstanceId))
                {
                    json.Device.IpTable.AddEntries[0].ProgramInstanceId = Entry.ProgramInstanceId;
                }

                await Device.HttpSetObject(Username, Password, json);
            }

            // UpdateLocalIpTable is async void and is not awaited, so Apply returns before the
            // refreshed table arrives. The refresh replaces all local rows, including any marks.
            UpdateLocalIpTable();
        }

        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void IpTableSetup_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Prompt user if any changes have not been saved
            if (LocalIpTable.Where(a => a.Status.ToUpper() == "REMOVE" || a.Status.ToUpper() == "ADD").ToList().Count > 0)
            {
                //Exit without saving?
                if (MessageBox.Show("You have modified the IP table but not sent it to the device.  Are you sure you want to close this window?", "Changes not sent", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // On confirmation, the device's own table is re-queried without waiting, and
                    // the window then closes.
                    Device.QueryIpTable(Username, Password).ContinueWith(t =>
                    {
                        // do nothing
                    });
                }
                else
                {
                    // Cancelling the event keeps the window open with its marked rows intact.
                    e.Cancel = true;
                    return;
                }
            }
        }
        #endregion

        #region API Management
        /// <summary>
        /// Query the device for the IP table.  Update the local table to match
        /// </summary>
        private async void UpdateLocalIpTable()
        {
            // The device object's IpTable is refreshed first. The local rows are then rebuilt as
            // copies of it, which discards every "ADD" and "REMOVE" mark.
            await Device.QueryIpTable(Username, Password);
            LocalIpTable.Clear();
            foreach (IpTableEntry entry in Device.IpTable)
            {
                LocalIpTable.Add(new IpTableEntry(entry));
            }
        }
        #endregion
    }
}
