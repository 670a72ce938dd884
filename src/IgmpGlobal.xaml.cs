/*
 * Dialog window that shows how many discovered units use IGMP v2 and v3 and can switch every unit
 * of one version to the other. The caller supplies the counts, the device list and the
 * credentials, since the window never assigns them itself. The two set buttons stay disabled until
 * the checkbox is ticked. Each set action sends an HTTP change to each matching device, records
 * one analytics event with the attempted count, and then closes the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace NVXTool
{
    public partial class IgmpGlobal : Window, INotifyPropertyChanged
    {
        private int _NumberOfV2Units;
        public int NumberOfV2Units
        {
            get => _NumberOfV2Units;
            set
            {
                _NumberOfV2Units = value;
                RaisePropertyChanged(nameof(NumberOfV2Units));
            }
        }

        private int _NumberOfV3Units;
        public int NumberOfV3Units
        {
            get => _NumberOfV3Units;
            set
            {
                _NumberOfV3Units = value;
                RaisePropertyChanged(nameof(NumberOfV3Units));
            }
        }

        private bool _SettingEnable;
        public bool SettingEnable
        {
            get => _SettingEnable;
            set
            {
                _SettingEnable = value;
                RaisePropertyChanged(nameof(SettingEnable));
            }
        }

        public ObservableCollection<NvxDevice> DiscoveredNvxDevices { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling member's name when no argument is given; the
        /// setters here pass nameof explicitly.
        /// </summary>
        protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }

        public IgmpGlobal()
        {
            InitializeComponent();

            // The bindings are one-way, so anything typed into these boxes is never written back
            // to the counts.
            IgmpV2Txt.SetBinding(TextBox .TextProperty, BindingHelper.CreateOneWayBinding( this, nameof(NumberOfV2Units)));
            IgmpV3Txt.SetBinding(TextBox.TextProperty, BindingHelper.CreateOneWayBinding(this, nameof(NumberOfV3Units)));

            // Both buttons follow the same flag, so a single checkbox enables or disables the two
            // actions together.
            SetV2_Button.SetBinding(IsEnabledProperty, BindingHelper.CreateOneWayBinding(this, nameof(SettingEnable)));
            SetV3_Button.SetBinding(IsEnabledProperty, BindingHelper.CreateOneWayBinding(this, nameof(SettingEnable)));
        }

        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void SetV2_OnClick(object sender, RoutedEventArgs e)
        {
            // Only units currently reporting v3 are sent the change, so units already on v2 get no
            // request. DiscoveredNvxDevices must be assigned before this runs.
            var v3Units = DiscoveredNvxDevices.Where(a=>a.IgmpVersion == eNvxIgmpVersion.v3);
            foreach (var d in v3Units)
            {
                d.HttpSetIgmp(Username, Password, eNvxIgmpVersion.v2);
            }
            var attributes = new Dictionary<string, string>
            {
                { "Setting", "v2" }
            };
            var measurements = new Dictionary<string, double>
            {
                { "Attempted", v3Units.Count() }
            };
            // The event is written once per click whatever the outcome; for example, three v3
            // units give Attempted = 3.
            AnalyticsEngine.Instance.WriteEvent("General", "GlobalIgmp", attributes, measurements, false);
            this.Close();
        }

        private void SetV3_OnClick(object sender, RoutedEventArgs e)
        {
            // Mirror of the v2 handler: only units currently on v2 are moved to v3.
            var v2Units = DiscoveredNvxDevices.Where(a => a.IgmpVersion == eNvxIgmpVersion.v2);
            foreach (var d in v2Units)
            {
                d.HttpSetIgmp(Username, Password, eNvxIgmpVersion.v3);
            }
            var attributes = new Dictionary<string, string>
            {
                { "Setting", "v3" }
            };
            var measurements = new Dictionary<string, double>
            {
                { "Attempted", v2Units.Count() }
            };
            AnalyticsEngine.Instance.WriteEvent("General", "GlobalIgmp", attributes, measurements, false);
            this.Close();
        }

        private void EnableCheckbox_OnClick(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing with true turns both unchecked and
            // indeterminate into false.
            SettingEnable = EnableCheckbox.IsChecked == true;
        }
    }
}
