/*
 * A WPF window for viewing and editing a device's Ethernet settings, with its controls bound
 * directly to the NvxDevice passed in. The constructor binds the current address, mask, gateway,
 * DNS and MAC values for display, and binds the static fields as two-way text boxes with
 * validation rules. Apply refuses to send while any validated box shows an error, and asks the
 * user to confirm when the gateway check fails. It then packs the edited values into nested JSON,
 * sends them with HttpSetObject, and calls Reboot on a true result. The closing handler calls
 * QueryEthernet with the stored credentials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NVXTool
{
    /// <summary>
    /// Interaction logic for EthernetSettings.xaml
    /// </summary>
    public partial class EthernetSettings : Window
    {
        /// <summary>
        /// Device is the shared object every binding reads and writes, so edits in the text boxes
        /// change it before Apply is pressed.
        /// </summary>
        private NvxDevice Device;
        /// <summary>
        /// Username and Password are kept only to pass on to the device's HTTP, reboot and query
        /// calls.
        /// </summary>
        private String Username;
        private String Password;

        /// <summary>
        /// Lists the boxes that have validation rules, so Apply can check them all in one pass.
        /// </summary>
        private List<TextBox> ValidationList;

        public EthernetSettings(NvxDevice Device, String Username, String Password)
        {
            InitializeComponent();

            this.Device = Device;
            this.Username = Username;
            this.Password = Password;

            // Set up Binding
            DhcpRadio.SetBinding(RadioButton.IsCheckedProperty, BindingHelper.CreateTwoWayBinding(Device, "IsDhcpEnabled"));

            // Address and mask show Device.Addresses, the current values, while the editable boxes
            // below bind Device.StaticAddresses.
            AddressLabel.SetBinding(Label.ContentProperty, BindingHelper.CreateTwoWayBinding(Device.Addresses, "Address"));
            MaskLabel.SetBinding(Label.ContentProperty, BindingHelper.CreateTwoWayBinding(Device.Addresses, "SubnetMask"));
            GwayLabel.SetBinding(Label.ContentProperty, BindingHelper.CreateTwoWayBinding(Device, "DefaultGateway"));
            HostnameTxt.SetBinding(TextBox.TextProperty, BindingHelper.CreateTwoWayBinding(Device, "Hostname"));

            // The converter gets index 0 or 1 as its parameter, so each label shows a single entry
            // of the DnsServers list.
            DnsLabel1.SetBinding(Label.ContentProperty, BindingHelper.CreateOneWayBindingWithConverter(Device, "DnsServers", new StringListElementConverter(), 0));
            DnsLabel2.SetBinding(Label.ContentProperty, BindingHelper.CreateOneWayBindingWithConverter(Device, "DnsServers", new StringListElementConverter(), 1));

            MacAddressTxt.SetBinding(TextBox.TextProperty, BindingHelper.CreateOneWayBinding(Device, "MacAddress"));

            // Static
            StaticRadio.SetBinding(RadioButton.IsCheckedProperty, BindingHelper.CreateOneWayBindingWithConverter(Device, "IsDhcpEnabled", new InverseBooleanConverter(), null));
            // The inverse converter disables the static-settings grid while IsDhcpEnabled is true.
            StaticPropGrid.SetBinding(Grid.IsEnabledProperty, BindingHelper.CreateOneWayBindingWithConverter(Device, "IsDhcpEnabled", new InverseBooleanConverter(), null));

            StaticAddressTxt.SetBinding(TextBox.TextProperty, BindingHelper.CreateTwoWayBinding(Device.StaticAddresses, "Address"));
            StaticMaskTxt.SetBinding(TextBox.TextProperty, BindingHelper.CreateTwoWayBinding(Device.StaticAddresses, "SubnetMask"));
            StaticGwayTxt.SetBinding(TextBox.TextProperty, BindingHelper.CreateTwoWayBinding(Device, "StaticDefaultGateway"));

            // The indexer path binds each box to one element of StaticDns.
            StaticDnsTxt1.SetBinding(TextBox.TextProperty, BindingHelper.CreateTwoWayBinding(Device, "StaticDns[0]"));
            StaticDnsTxt2.SetBinding(TextBox.TextProperty, BindingHelper.CreateTwoWayBinding(Device, "StaticDns[1]"));

            // Add IP Validation
            BindingOperations.GetBinding(this.StaticAddressTxt, TextBox.TextProperty).ValidationRules.Add(new IpValidationRule());
            // GetBinding returns the binding set above, so these rules must be added after the
            // SetBinding calls, or GetBinding yields null and the Add call throws.
            BindingOperations.GetBinding(this.StaticMaskTxt, TextBox.TextProperty).ValidationRules.Add(new SubnetMaskValidationRule());
            BindingOperations.GetBinding(this.StaticGwayTxt, TextBox.TextProperty).ValidationRules.Add(new IpValidationRule());
            BindingOperations.GetBinding(this.StaticDnsTxt1, TextBox.TextProperty).ValidationRules.Add(new IpValidationRule());
            BindingOperations.GetBinding(this.StaticDnsTxt2, TextBox.TextProperty).ValidationRules.Add(new IpValidationRule());
            BindingOperations.GetBinding(this.HostnameTxt, TextBox.TextProperty).ValidationRules.Add(new HostnameValidationRule());

            // Must stay in step with the rules above; a box left out here would not block Apply.
            ValidationList = new List<TextBox> { HostnameTxt, StaticAddressTxt, StaticMaskTxt, StaticGwayTxt, StaticDnsTxt1, StaticDnsTxt2 };
        }

        private async void Apply_OnClick(Object sender, RoutedEventArgs e)
        {
            // Validation.GetHasError is true while a box's rule has rejected its current text.
            if (ValidationList.Where(a => Validation.GetHasError(a)).ToList().Count > 0)
            {
                MessageBox.Show("Please correct the errors highlighted in red.", "Errors", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            else if (!StaticUtils.ValidateGateway(Device.StaticAddresses.Address, Device.StaticAddresses.SubnetMask, Device.StaticDefaultGateway)
                && MessageBox.Show("The IP Address / Subnet Mask specified makes the Gateway unreachable.  Would you like to continue?", "Invalid Gateway", MessageBoxButton.YesNo) == MessageBoxResult.No)
                return;
            // Builds one adapter object, e.g.
            // {"IPv4":{"IsDhcpEnabled":false,"StaticAddresses":[{...}],...}}.
            dynamic JsonData = new JObject();
            JsonData.IPv4 = new JObject();
            JsonData.IPv4.IsDhcpEnabled = Device.IsDhcpEnabled;
            // The single static address object is serialized from its properties and wrapped in a
            // one-element array.
            JsonData.IPv4.StaticAddresses = new JArray(JObject.FromObject(Device.StaticAddresses));
            JsonData.IPv4.StaticDefaultGateway = Device.StaticDefaultGateway;
            // The DNS entries are read straight from the two text boxes, not from
            // Device.StaticDns.
            JsonData.IPv4.StaticDns = new JArray(StaticDnsTxt1.Text, StaticDnsTxt2.Text);

            dynamic HostData = new JObject();
            HostData.Device = new JObject();
            HostData.Device.Ethernet = new JObject();
            // The adapter goes inside Device.Ethernet.Adapters, next to HostName, giving the
            // nested shape sent below.
            HostData.Device.Ethernet.Adapters = new JArray(JsonData);
            HostData.Device.Ethernet.HostName = Device.Hostname;

            var ResponseData = await Device.HttpSetObject(Username, Password, HostData);
            // HttpSetObject yields a bool; only true leads to a reboot, and the window closes
            // either way.
            if (ResponseData)
            {
                Device.Reboot(Username, Password);
                Close();
            }
            else
                Close();
        }

        private void Cancel_OnClick(Object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void EthernetSettings_OnClosing(Object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Runs on every close, including Cancel and after Apply, using the stored credentials.
            Device.QueryEthernet(Username, Password);
        }
    }
}
