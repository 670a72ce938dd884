/*
 * A WPF window that filters the given NVX devices into transmitter and receiver lists, builds an
 * ordered list of XIO subscriptions from chosen transmitters, and saves or loads that list as XML.
 * Files are read by parsing the XML, converting it to JSON with Newtonsoft and walking
 * Device/XioSubscription/Subscriptions; saving builds the same shape and converts it back. Order
 * lives in each subscription's Position, which the sorted view displays and which the add, remove
 * and move handlers keep numbered from 1. Per-device download, upload and clear actions call
 * NvxDevice methods with the Username and Password properties as they currently stand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for ManageSubscriptions.xaml
    /// </summary>
    public partial class ManageSubscriptions : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for a view over SubscriptionList sorted by Position, so the grid shows
        /// Position order rather than insertion order.
        /// </summary>
        ICollectionView _SubscriptionListView;

        /// <summary>
        /// Setters raise PropertyChanged through CallerMemberName, but the grids get their
        /// ItemsSource once in the constructor, so swapping in a new collection later does not
        /// change what those grids show.
        /// </summary>
        public ObservableCollection<NvxDevice> DeviceList
        {
            get { return _DeviceList; }
            set
            {
                _DeviceList = value;
                RaisePropertyChanged();
            }
        }

        public ObservableCollection<NvxDevice> TxList
        {
            get { return _TxList; }
            set
            {
                _TxList = value;
                RaisePropertyChanged();
            }
        }

        public ObservableCollection<NvxDevice> RxList
        {
            get { return _RxList; }
            set
            {
                _RxList = value;
                RaisePropertyChanged();
            }
        }

        public ObservableCollection<XioSubscription> SubscriptionList
        {
            get { return _SubscriptionList; }
            set
            {
                _SubscriptionList = value;
                RaisePropertyChanged();
            }
        }

        public ICollectionView SubscriptionListView
        {
            get { return _SubscriptionListView; }
            set
            {
                _SubscriptionListView = value;
                RaisePropertyChanged();
            }
        }

        public string Username { get; set; }

        public string Password { get; set; }

        private ObservableCollection<NvxDevice> _DeviceList = new ObservableCollection<NvxDevice>();

        private ObservableCollection<NvxDevice> _TxList = new ObservableCollection<NvxDevice>();

        private ObservableCollection<NvxDevice> _RxList = new ObservableCollection<NvxDevice>();

        private ObservableCollection<XioSubscription> _SubscriptionList = new ObservableCollection<XioSubscription>();

        /// <summary>
        /// Devices flagged FirmwareVersionNotSupported are dropped before the split; devices whose
        /// NvxMode is neither Transmitter nor Receiver appear in no grid.
        /// </summary>
        public ManageSubscriptions(List<NvxDevice> DeviceList)
        {
            InitializeComponent();

            this.DeviceList = new ObservableCollection<NvxDevice>(DeviceList.Where(d => d.FirmwareVersionNotSupported == false));
            this.TxList = new ObservableCollection<NvxDevice>(this.DeviceList.Where(x => x.NvxMode == eNvxMode.Transmitter));
            this.RxList = new ObservableCollection<NvxDevice>(this.DeviceList.Where(x => x.NvxMode == eNvxMode.Receiver));

            // The default view is sorted on the "Position" property; WPF does not re-sort when an
            // item's property changes, which is why the move handlers call Refresh after swapping
            // positions.
            SubscriptionListView = CollectionViewSource.GetDefaultView(SubscriptionList);
            SubscriptionListView.SortDescriptions.Add(new SortDescription("Position", ListSortDirection.Ascending));
            SubscriptionListView.Refresh();

            // The download and upload grids share the same RxList instance, so both always show
            // the same receivers.
            DownloadDeviceGrid.ItemsSource = RxList;
            UploadDeviceGrid.ItemsSource = RxList;
            TxDeviceGrid.ItemsSource = TxList;
            XioGrid.ItemsSource = SubscriptionListView;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }



        private void RxDeviceGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// The device comes from the clicked button's row DataContext; a hostname of "nvx-1" gives
        /// the default file name "nvx-1_subscription.xml".
        /// </summary>
        private async void DownloadSubscriptions_OnClick(object sender, RoutedEventArgs e)
        {
            var Device = (sender as Button).DataContext as NvxDevice;

            var sfd = new SaveFileDialog
            {
                Filter = "Subscriptions (*.xml)|*.xml",
                Title = "Save Subscriptions As",
                FileName = string.Format("{0}_subscription.xml", Device.Hostname)
            };
            bool? result = sfd.ShowDialog();
            if (result == true)
            {
                await Device.DownloadSubscriptions(Username, Password, sfd.FileName);
            }
        }

        private void UploadSubscriptions_OnClick(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog
            {
                Filter = "Crestron Subscription Files (*.xml)|*.xml",
                Multiselect = false,
                Title = "Open Subscription File",
            };
            bool? result = ofd.ShowDialog();
            if (result == true)
            {
                var file = ofd.FileName;
                JObject Json;
                try
                {
                    var xmlData = File.ReadAllText(file);
                    // A null XmlResolver keeps LoadXml from fetching any external DTD or entity
                    // named in the chosen file.
                    var xmlDoc = new XmlDocument { XmlResolver = null };
                    xmlDoc.LoadXml(xmlData);
                    
                    var jsonData = JsonConvert.SerializeXmlNode(xmlDoc);
                    Json = JObject.Parse(jsonData);

                    // The file is accepted only when Device.XioSubscription.Subscriptions converts
                    // to a JSON object; any other shape falls to the message in the else branch.
                    if ((Json["Device"]?["XioSubscription"]?["Subscriptions"] as JObject) != null)
                    {
                        //! remove version to keep device version
                        var Version = Json["Device"]?["XioSubscription"]?["Version"]?.Parent as JProperty;
                        Version?.Remove();

                        var subscriptions = Json["Device"]?["XioSubscription"]?["Subscriptions"] as JObject;
                        // The children are copied to a list first because Replace below changes
                        // the container while the loop walks it.
                        var jlist = subscriptions.Children().ToList();
                        foreach (var item in jlist)
                        {
                            var property = item as JProperty;
                            var subscription = new XioSubscription();
                            // Each entry is read into an XioSubscription, so only the fields that
                            // type maps survive into the replacement value.
                            JsonConvert.PopulateObject(property.Value.ToString(), subscription);

                            // Save writes keys as "Unique-" plus an id; removing the first 7
                            // characters strips that prefix, so "Unique-abc" becomes "abc". Keys
                            // without the prefix keep their original name and value.
                            if (property.Name.StartsWith("Unique-"))
                            {
                                var replace = new JProperty(property.Name.Remove(0, 7), JObject.FromObject(subscription));
                                property.Replace(replace);
                            }
                        }

                        // The same modified Json object is handed to every selected receiver.
                        var deviceList = UploadDeviceGrid.SelectedItems.Cast<NvxDevice>();
                        // Each async lambda becomes an async void delegate, so the loop ends once
                        // every upload has started; completion and errors raised after the first
                        // await are not observed by this handler or its catch.
                        Parallel.ForEach(deviceList, async (Device) => await Device.UploadSubscriptions(Username, Password, Json));
                    }
                    else
                    {
                        MessageBox.Show("Invalid Subscription File");
                    }
                }
                catch (Exception exception)
                {
                    MessageBox.Show(exception.Message, "Invalid Subscription File");
                }
            }
        }

        /// <summary>
        /// Transmitters with an empty Uuid are skipped, a Uuid already present as a UniqueId is not
        /// added again, and the list stops growing at 64 entries. A new entry takes Count + 1, so
        /// with 3 entries it gets Position 4 and sorts last.
        /// </summary>
        private void Add_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var Device in TxDeviceGrid.SelectedItems.Cast<NvxDevice>().Where(d => d.Uuid != Guid.Empty))
            {
                if (!SubscriptionList.Any(x => x.UniqueId == Device.Uuid.ToString()) && SubscriptionList.Count < 64)
                {
                    SubscriptionList.Add(new XioSubscription(Device, SubscriptionList.Count + 1, ""));
                }
            }
        }

        private void Remove_OnClick(object sender, RoutedEventArgs e)
        {
            // The selection is copied because removing items from the bound collection also
            // changes SelectedItems.
            foreach (var sub in XioGrid.SelectedItems.OfType<XioSubscription>().ToList())
            {
                SubscriptionList.Remove(sub);
            }

            // Remaining entries are renumbered in their current Position order, so positions 1, 2,
            // 4 become 1, 2, 3.
            var results = SubscriptionList.OrderBy(x => x.Position).ToList();
            var i = 1;
            foreach (var result in results)
            {
                result.Position = i;
                i++;
            }
        }

        private void Load_OnClick(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog
            {
                Filter = "Crestron Subscription Files (*.xml)|*.xml",
                Multiselect = false,
                Title = "Open Subscription File",
            };
            bool? result = ofd.ShowDialog();
            if (result == true)
            {
                var file = ofd.FileName;

                // The list is cleared before the file is read, so a file that fails to load leaves
                // the list empty.
                SubscriptionList.Clear();
                try
                {
                    var xmlData = File.ReadAllText(file);
                    var xmlDoc = new XmlDocument { XmlResolver = null };
                    xmlDoc.LoadXml(xmlData);
                    var jsonData = JsonConvert.SerializeXmlNode(xmlDoc);
                    var Json = JObject.Parse(jsonData);

                    if ((Json["Device"]?["XioSubscription"]?["Subscriptions"] is JObject subscriptions))
                    {
                        var FileVersion = new Version(Json["Device"]?["XioSubscription"]?["Version"]?.ToString() ?? "0.0.0.0");
                        if (FileVersion?.Equals(new Version("2.0.0")) == true)
                        {
                            // Property names are ignored here and each Position is taken from the
                            // file as written, with no renumbering.
                            var jlist = subscriptions.Children().ToList();
                            for (int i = 0; i < jlist.Count; i++)
                            {
                                var property = jlist[i] as JProperty;
                                var subscription = new XioSubscription();
                                JsonConvert.PopulateObject(property.Value.ToString(), subscription);
                                SubscriptionList.Add(subscription);
                            }
                        }
                        else
                        {
                            MessageBox.Show("Invalid Subscription File");
                        }
                    }
                    else
                    {
                        MessageBox.Show("Invalid Subscription File");
                    }
                }
                catch (Exception exception)
                {
                    MessageBox.Show(exception.Message, "Invalid Subscription File");
                }
            }
        }

        private void Save_OnClick(object sender, RoutedEventArgs e)
        {
            var sfd = new SaveFileDialog
            {
                Filter = "Subscriptions (*.xml)|*.xml",
                Title = "Save Subscriptions As"
            };
            bool? result = sfd.ShowDialog();
            if (result == true)
            {
                // A dynamic JObject lets the nested Device/XioSubscription/Subscriptions objects
                // be created by member access; subs keeps a typed handle to the innermost one.
                dynamic json = new JObject();

                json.Device = new JObject();
                json.Device.XioSubscription = new JObject();
                json.Device.XioSubscription.Subscriptions = new JObject();
                var subs = (JObject)json.Device.XioSubscription.Subscriptions;

                foreach (var sub in SubscriptionList)
                {
                    // Keys carry a "Unique-" prefix, which makes each resulting XML element name
                    // start with a letter even when the id or GUID starts with a digit; a blank
                    // UniqueId gets a fresh GUID so the entry still has its own key.
                    if (string.IsNullOrWhiteSpace(sub.UniqueId))
                    {
                        subs.Add(new JProperty($"Unique-{Guid.NewGuid()}", JObject.FromObject(sub)));
                    }
                    else
                    {
                        subs.Add(new JProperty($"Unique-{sub.UniqueId}", JObject.FromObject(sub)));
                    }
                }

                // Load accepts only this exact version string.
                json.Device.XioSubscription.Version = "2.0.0";
                // DeserializeXNode needs a single root property; Device becomes the root element.
                XNode node = JsonConvert.DeserializeXNode(json.ToString());
                File.WriteAllText(sfd.FileName, node.ToString());
            }
        }

        private void MoveUp_OnClick(object sender, RoutedEventArgs e)
        {
            // Selected items are walked in SelectedItems order; one swaps upward only when the
            // item one Position above exists and is not itself selected. With 2 and 3 selected in
            // that order and 1 unselected, 2 swaps with 1, then 3 swaps with the item now at 2,
            // leaving the block at 1 and 2.
            var selected = XioGrid.SelectedItems.Cast<XioSubscription>().ToList();
            foreach (var Sub in selected)
            {
                var subOneAbove = SubscriptionList.Where(x => x.Position == Sub.Position - 1).FirstOrDefault();
                if (subOneAbove != null && !selected.Contains(subOneAbove))
                {
                    XioSubscription.SwapPositions(Sub, subOneAbove);
                }
            }

            // Refresh re-sorts the view after Positions changed in place.
            SubscriptionListView.Refresh();
        }

        private void MoveDown_OnClick(object sender, RoutedEventArgs e)
        {
            var selected = XioGrid.SelectedItems.Cast<XioSubscription>().ToList();
            // Reversing the selection lets the lowest items move first when it was selected
            // top-down: with 3 and 4 of 5 selected, 4 swaps with 5, then 3 swaps with the item now
            // at 4.
            selected.Reverse();
            foreach (var Sub in selected)
            {
                var subOneBelow = SubscriptionList.Where(x => x.Position == Sub.Position + 1).FirstOrDefault();
                if (subOneBelow != null && !selected.Contains(subOneBelow))
                {
                    XioSubscription.SwapPositions(Sub, subOneBelow);
                }
            }

            SubscriptionListView.Refresh();
        }

        /// <summary>
        /// The type patterns make the click do nothing when the sender is not a Button or its row
        /// is not an NvxDevice.
        /// </summary>
        private async void ClearSubs_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button b)
            {
                if (b.DataContext is NvxDevice d)
                {
                    await d.ClearSubscriptions(Username, Password);
                }
            }
        }
    }
}
