/*
 * Lets the user edit a list of device IP addresses and hostnames that the caller passes in and
 * keeps, with every change made straight to that shared collection and shown through the bound
 * list box. Typed text is expanded by StaticUtils.ExpandRange, each entry is checked as an IP or a
 * hostname, and new entries are merged without duplicates. A text file can replace the list with
 * the dotted quads found in it, and the list can be saved one entry per line. Each handler that
 * changes the list ends by calling UpdateTimeEstimate, which turns the entry count into an
 * estimated discovery time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

// ReSharper disable all

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for DevicesAddManually.xaml
    /// </summary>
    public partial class DevicesAddManually
    {
        private static readonly Regex IpRegex  = new Regex(@"(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})", RegexOptions.Compiled);
        private  static readonly Regex HostnameRegex = new Regex(@"^([a-zA-Z0-9][a-zA-Z0-9-]*[a-zA-Z0-9])(.[a-zA-Z0-9][a-zA-Z0-9-]*[a-zA-Z0-9])*$", RegexOptions.Compiled);
        /// <summary>
        /// This is the caller's collection itself, not a copy: every add, remove and clear here is
        /// seen by the caller at once, and the window has no cancel path.
        /// </summary>
        private ObservableCollection<string> ManualDevices;

        public DevicesAddManually(ObservableCollection<string> ManualDevices)
        {
            InitializeComponent();
            this.ManualDevices           = ManualDevices;
            // Binding to the ObservableCollection lets the list box follow later adds, removes and
            // clears without any manual refresh.
            this.DeviceListbox.ItemsSource = this.ManualDevices;
            this.UpdateTimeEstimate();
        }

        private void RemoveDeviceButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Selected items are copied first because removing them from the bound collection also
            // drops them from SelectedItems, which would change the collection while it is being
            // enumerated.
            var removeDevices = new List<string>();
            foreach (string DeviceIp in this.DeviceListbox.SelectedItems)
            {
                removeDevices.Add(DeviceIp);
            }

            foreach (string RemoveDevice in removeDevices)
            {
                this.ManualDevices.Remove(RemoveDevice);
            }

            this.UpdateTimeEstimate();
        }

        private void AddDeviceButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The text may expand to several entries. Each one is kept if neither the list nor the
            // batch holds it yet, and the batch is added only after all entries are checked.
            var            expandedRange = StaticUtils.ExpandRange(this.AddIpTextbox.Text);
            int            successCount  = 0;
            List<string>   toAdd         = new List<string>();
            foreach (string AddIp in expandedRange)
            {
                // An entry that parses as an IP is compared and stored in its IPAddress.ToString
                // form, and the continue keeps it from also being tried as a hostname, even when
                // it turned out to be a duplicate.
                if (IPAddress.TryParse(AddIp, out var Ip))
                {
                    if (this.ManualDevices.Concat(toAdd).Where(d => d == Ip.ToString()).Count() == 0)
                    {
                        toAdd.Add(Ip.ToString());
                        successCount++;
                    }
                    continue;
                }

                if (StaticUtils.ValidateHostname(AddIp))
                {
                    // Hostnames match case-insensitively, so Rack1 entered after rack1 is skipped,
                    // but each new hostname is stored exactly as typed.
                    if (this.ManualDevices.Concat(toAdd).Where(d => String.Equals(d, AddIp, StringComparison.InvariantCultureIgnoreCase))
                            .Count() == 0)
                    {
                        toAdd.Add(AddIp);
                        successCount++;
                    }
                }
            }

            // successCount counts new entries only, so this message also appears when every entry
            // was valid but already present; the text box keeps the input in that case.
            if (successCount == 0)
            {
                MessageBox.Show("You must enter a valid IP address or hostname", "Invalid Input");
                return;
            }
            foreach (string AddIp in toAdd)
                this.ManualDevices.Add(AddIp);

            // Cleared only after a successful batch, so rejected text stays in the box for
            // editing.
            this.AddIpTextbox.Text = String.Empty;
            this.UpdateTimeEstimate();
        }

        private void AddIp_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Repeats the add-button logic for the Enter key; every other key passes through
            // untouched.
            if (e.Key == Key.Return)
            {
                var expandedRange = StaticUtils.ExpandRange(this.AddIpTextbox.Text);
                int successCount = 0;
                List<string> toAdd = new List<string>();
                foreach (string AddIp in expandedRange)
                {
                    if (IPAddress.TryParse(AddIp, out var Ip))
                    {
                        if (this.ManualDevices.Concat(toAdd).Where(d => d == Ip.ToString()).Count() == 0)
                        {
                            toAdd.Add(Ip.ToString());
                            successCount++;
                        }
                        continue;
                    }

                    if (StaticUtils.ValidateHostname(AddIp))
                    {
                        if (this.ManualDevices.Concat(toAdd).Where(d => String.Equals(d, AddIp, StringComparison.InvariantCultureIgnoreCase))
                                .Count() == 0)
                        {
                            toAdd.Add(AddIp);
                            successCount++;
                        }
                    }
                }

                if (successCount == 0)
                {
                    MessageBox.Show("You must enter a valid IP address or hostname", "Invalid Input");
                    return;
                }
                foreach (string AddIp in toAdd)
                    this.ManualDevices.Add(AddIp);

                this.AddIpTextbox.Text = String.Empty;
                this.UpdateTimeEstimate();
            }
        }

        private void ImportListButton_OnClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter      = "Text Files (*.txt)|*.txt",
                Multiselect = false,
                Title       = "Load Manual IP List"
            };
            bool? result = dialog.ShowDialog();

            if (result == true)
            {
                // Clearing before the read makes an import replace the list rather than merge into
                // it, and a read error leaves the list empty.
                this.ManualDevices.Clear();
                String filename = dialog.FileName;
                try
                {
                    string text = System.IO.File.ReadAllText(filename);
                    // Only dotted IPv4 quads are picked up, so hostnames in the file, including
                    // ones written by the export below, are not imported.
                    foreach (Match IpMatch in IpRegex.Matches(text))
                    {
                        // Repeats within the file are dropped by comparing canonical IPAddress
                        // text against what has been added so far.
                        if (IPAddress.TryParse(IpMatch.Value, out var Ip) && this.ManualDevices.Where(d => d == Ip.ToString()).Count() == 0)
                        {
                            this.ManualDevices.Add(Ip.ToString());
                            this.AddIpTextbox.Text = String.Empty;
                        }
                    }
                }
                catch (Exception exception)
                {
                    MessageBox.Show(exception.Message + "\r\n\r\n" + exception.StackTrace, exception.GetType().ToString());
                }
                // Runs after success or failure alike, since the list was already cleared before
                // the read.
                this.UpdateTimeEstimate();
            }
        }

        private void ExportListButton_OnClick(object sender, RoutedEventArgs e)
        {
            string ipAddresses = String.Empty;

            // Each entry is followed by CRLF, the last one included; an empty list writes an empty
            // file. The text is built before the dialog opens.
            foreach (string Device in this.ManualDevices)
            {
                ipAddresses += Device.ToString() + "\r\n";
            }

            var dialog = new SaveFileDialog
            {
                Filter = "Text Files (*.txt)|*.txt",
                Title  = "Save Manual IP List",
            };

            // Show save file dialog box
            bool? result = dialog.ShowDialog();

            // Process save file dialog box results
            if (result == true)
            {
                // Save document
                string filename = dialog.FileName;
                try
                {
                    System.IO.File.WriteAllText(filename, ipAddresses);
                }
                catch (Exception Ex)
                {
                    MessageBox.Show(Ex.Message, "Unable to save the list");
                }
            }
        }

        private void DoneButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Nothing needs applying here: all edits already live in the shared collection.
            this.Close();
        }

        private void ClearListButton_OnClick(object sender, RoutedEventArgs e)
        {
            this.ManualDevices.Clear();
            this.UpdateTimeEstimate();
        }

        private void UpdateTimeEstimate()
        {
            // Milliseconds are entries times adapters times 20, plus 20%. With 100 entries and 2
            // adapters: 100 × 2 × 20 = 4000, × 1.2 = 4800 ms, shown as 4 sec. With 3000 entries
            // and 2 adapters: 144000 ms, shown as 2 min 24 sec.
            TimeSpan EstimatedTimeSpan = TimeSpan.FromMilliseconds(((this.ManualDevices.Count() * AutoDiscovery.NumberOfAdapters) * 20) * 1.2);

            // The %d, %h, %m and %s specifiers each print a single component of the TimeSpan
            // (hours 0 to 23, minutes and seconds 0 to 59), so each branch shows the largest unit
            // and the one below it, truncated rather than rounded.
            if(EstimatedTimeSpan > TimeSpan.FromDays(1))
            {
                this.TimeEstimateTextBlock.Text = String.Format("Est. Discovery Time: {0:%d} day {1:%h} hr {2:%m} min",
                                                                EstimatedTimeSpan, EstimatedTimeSpan, EstimatedTimeSpan);
            }
            else if (EstimatedTimeSpan > TimeSpan.FromHours(1))
            {
                this.TimeEstimateTextBlock.Text = String.Format("Est. Discovery Time: {0:%h} hr {1:%m} min",
                                                                EstimatedTimeSpan, EstimatedTimeSpan);
            }
            else if (EstimatedTimeSpan > TimeSpan.FromMinutes(1))
            {
                this.TimeEstimateTextBlock.Text = String.Format("Est. Discovery Time: {0:%m} min {1:%s} sec",
                                                                EstimatedTimeSpan, EstimatedTimeSpan);
            }
            else
            {
                this.TimeEstimateTextBlock.Text = String.Format("Est. Discovery Time: {0:%s} sec", EstimatedTimeSpan);
            }
        }
    }
}
