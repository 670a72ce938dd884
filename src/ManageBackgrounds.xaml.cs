/*
 * This window lists discovered receivers that support background images and shows one aggregate
 * view of 20 background slots across the devices selected in the grid. Selecting devices rebuilds
 * the slot summary at once and starts a timer that refreshes it every five seconds on the UI
 * thread. The upload and remove buttons on a slot apply that action to each selected device in
 * turn. The selected tab switches between the file view and the settings view, which controls the
 * visibility of grid columns 4 to 7 and whether the row context menu is attached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;

namespace NVXTool
{
    public partial class ManageBackgrounds : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Shared singleton that supplies the discovered device list and the username and password
        /// used for every device request here.
        /// </summary>
        private GlobalVars GV = GlobalVars.Instance;

		#region our observable collections
		/// <summary>
		/// Bound in the constructor to the Visibility of DeviceGrid columns 4 to 7, so those
		/// columns appear only on the settings tab.
		/// </summary>
		private Visibility _SettingsVisibility = Visibility.Collapsed;
        public Visibility SettingsVisibility
        {
            get => _SettingsVisibility;
            set
            {
                _SettingsVisibility = value;
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// Tab 0 shows the file view and tab 1 the settings view; any other value collapses both.
        /// </summary>
        public int SelectedTab
        {
            get => _SelectedTab;
            set
            {
                _SelectedTab = value;
                RaisePropertyChanged();

                FileVisibility = SelectedTab == 0 ? Visibility.Visible : Visibility.Collapsed;
                SettingsVisibility = SelectedTab == 1 ? Visibility.Visible : Visibility.Collapsed;

                if (SelectedTab == 0)
                {
                    // The context menu is re-fetched from resources and given this window as its
                    // DataContext, so its bindings resolve against the window rather than a row;
                    // on other tabs it is removed.
                    DeviceGrid.ContextMenu = Resources["DeviceRowContextMenu"] as ContextMenu;
                    DeviceGrid.ContextMenu.DataContext = this;
                }
                else
                    DeviceGrid.ContextMenu = null;
            }
        }
        private int _SelectedTab;
        public Visibility FileVisibility
        {
            get => _FileVisibility;
            set
            {
                _FileVisibility = value;
                RaisePropertyChanged();
            }
        }
        private Visibility _FileVisibility;

        public ObservableCollection<NvxDevice> DeviceList
        {
            get => _DeviceList;
            set
            {
                _DeviceList = value;
                RaisePropertyChanged();
            }
        }
        private ObservableCollection<NvxDevice> _DeviceList = new ObservableCollection<NvxDevice>();

        public ObservableCollection<AggregateBackgrounds> BackgroundList
        {
	        get => _BackgroundList;
            set
            {
                _BackgroundList = value; 
                RaisePropertyChanged();
            }
        }
        private ObservableCollection<AggregateBackgrounds> _BackgroundList = new ObservableCollection<AggregateBackgrounds>();

        public bool? AggregateVideoTimeoutDisable
        {
	        get => _AggregateVideoTimeoutDisable;
            set
            {
                _AggregateVideoTimeoutDisable = value; 
                RaisePropertyChanged();
            }
        }
        private bool? _AggregateVideoTimeoutDisable;

        /// <summary>
        /// Gets or sets the aggregate video timeout.
        /// </summary>
        /// <value>The aggregate video timeout.</value>
        public int AggregateVideoTimeout
        {
	        get => _AggregateVideoTimeout;
            set
            {
	            // Assigning the current value again raises no PropertyChanged.
	            if (AggregateVideoTimeout == value)
                    return;
	            _AggregateVideoTimeout = value;
                RaisePropertyChanged();
            }
        }
        private int _AggregateVideoTimeout;

        public List<string> ImageNameItems
        {
	        get => _ImageNameItems;
            set
            {
                _ImageNameItems = value;
                RaisePropertyChanged();
            }
        }
        private List<string> _ImageNameItems;

        /// <summary>
        /// Gets or sets the aggregate settings.
        /// </summary>
        /// <value>The aggregate settings.</value>
        public NvxBackgroundSettings AggregateSettings
        {
	        get => _AggregateSettings;
            set
            {
                _AggregateSettings = value;
                RaisePropertyChanged();
            }
        }
        private NvxBackgroundSettings _AggregateSettings = new NvxBackgroundSettings();

        #endregion

        public bool SingleItemSelected
        {
	        get => _SingleItemSelected;
            set
            {
                _SingleItemSelected = value; 
                RaisePropertyChanged();
            }
        }
        private bool _SingleItemSelected;

        public bool HaveClipboard
        {
	        get => _HaveClipboard;
            set
            {
                _HaveClipboard = value; 
                RaisePropertyChanged();
            }
        }
        private bool _HaveClipboard;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this with no
        /// argument.
        /// </summary>
        protected virtual void RaisePropertyChanged([CallerMemberName] string PropertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(PropertyName));
        }

        /// <summary>
        /// Created stopped (Infinite due time and period) and started only by
        /// DeviceGrid_SelectionChanged; its callback runs on a thread-pool thread.
        /// </summary>
        private Timer RefreshTimer;
        /// <summary>
        /// Captured from the thread that builds the window, which is the UI thread.
        /// </summary>
        SynchronizationContext uiContext;
        List<NvxDevice> SelectedDevices = new List<NvxDevice>();

        private NvxDevice ClipboardReference;
        private SelectionChangedArgsPair? AspectRatioModeArgs;
        private SelectionChangedArgsPair? BackgroundSourceModeArgs;
        private SelectionChangedArgsPair? LocalImageArgs;
        private SelectionChangedArgsPair? AggregateAspectRatioModeArgs;
        private SelectionChangedArgsPair? AggregateBackgroundSourceModeArgs;
        private SelectionChangedArgsPair? AggregateLocalImageArgs;

        public ManageBackgrounds()
        {
            InitializeComponent();

            RefreshTimer = new Timer(RefreshAll, null, Timeout.Infinite, Timeout.Infinite);
            uiContext = SynchronizationContext.Current;

            // The new ObservableCollection copies the filtered devices once, so devices discovered
            // later do not appear in this window.
            DeviceList = new ObservableCollection<NvxDevice>(GV.DiscoveredNvxDevices.Where(d => d.NvxMode == eNvxMode.Receiver && d.SupportsBackgroundImage == true));
            DeviceGrid.ItemsSource = DeviceList;

            DeviceGrid.ContextMenu = Resources["DeviceRowContextMenu"] as ContextMenu;
            DeviceGrid.ContextMenu.DataContext = this;

            // Slots are numbered 1 to 20, and UpdateAggregateList uses Index directly as the key
            // into each device's LocalImages, so those keys must exist on every device.
            for (int i = 1; i <= 20; i++)
                BackgroundList.Add(new AggregateBackgrounds() { Index = i });
            BackgroundGrid.ItemsSource = BackgroundList;

            // Indexing Columns[4] to [7] requires the grid to define at least eight columns.
            BindingOperations.SetBinding(DeviceGrid.Columns[4], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBinding(this, "SettingsVisibility"));
            BindingOperations.SetBinding(DeviceGrid.Columns[5], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBinding(this, "SettingsVisibility"));
            BindingOperations.SetBinding(DeviceGrid.Columns[6], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBinding(this, "SettingsVisibility"));
            BindingOperations.SetBinding(DeviceGrid.Columns[7], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBinding(this, "SettingsVisibility"));
        }

        /// <summary>
        /// Timer callback; Dispatcher.Invoke marshals the updates onto the UI thread and blocks the
        /// timer thread until they finish.
        /// </summary>
        void RefreshAll(object O)
        {
            Dispatcher.Invoke(() =>
            {
                UpdateAggregateList();
                UpdateAggregateValues();
            });
        }

        #region DeviceGrid
        private void DeviceGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
	        // A new list replaces the old one, so a loop still enumerating the previous selection
	        // is not disturbed.
	        SelectedDevices = DeviceGrid.SelectedItems.Cast<NvxDevice>().ToList();

            SingleItemSelected = SelectedDevices.Count == 1;

            // Each selection change restarts the timer, with the first tick after 1 s and then one
            // every 5 s. The summary is also updated at once, because the handler already runs on
            // the UI thread.
            RefreshTimer.Change(1000, 5000);
            Dispatcher.Invoke(() =>
            {
                UpdateAggregateList();
                UpdateAggregateValues();
            });
        }

        private void Preview_Closing(object sender, ToolTipEventArgs e)
        {
        }

        private void Preview_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is Viewbox vb)
            {
                if (vb.DataContext is NvxDevice Dev)
                {
                    // Regenerates the preview from the device's current background settings each
                    // time the pointer enters.
                    Dev.UpdateBackgroundPreview(Dev.BackgroundSettings.HostBackgroundImage, Dev.BackgroundSettings.PreviewNameOrPath);
                }
            }
        }

        private void Preview_Closed(object sender, RoutedEventArgs e)
        {
        }

        #endregion

        #region Backgrounds
        /// <summary>
        /// For each slot, the first selected device supplies the hash and name. A later device with
        /// a different hash turns the slot into an empty hash named "Multiple". A device with the
        /// same hash but a different name appends one asterisk. Example for slot 3: A (h1, "logo")
        /// gives "logo"; B (h1, "logo2") gives "logo*"; C (h2) gives "Multiple". When no device is
        /// selected, the loop body never runs and the slots keep their previous values.
        /// </summary>
        private void UpdateAggregateList()
        {
            foreach (AggregateBackgrounds Bg in BackgroundList)
            {
	            var first = true;

                foreach (NvxDevice dev in SelectedDevices)
                {
	                if (first)
	                {
		                Bg.Hash = dev.ImageManagement.LocalImages[Bg.Index]
			                .ImageHash; //Hash will be the same across devices
		                Bg.Name = dev.ImageManagement.LocalImages[Bg.Index].Name;
	                }
	                else if (Bg.Hash != dev.ImageManagement.LocalImages[Bg.Index].ImageHash)
	                {
		                // Once the hash is empty, every later device with a non-empty hash also
		                // differs from it, so the slot stays "Multiple".
		                Bg.Hash = "";
		                Bg.Name = "Multiple";
	                }
	                else if (Bg.Name != dev.ImageManagement.LocalImages[Bg.Index].Name &&
	                         !Bg.Name.EndsWith("*")) //Has this device got a different name to the previous? If so show asterisk
	                {
		                Bg.Name += "*";
	                }

	                first = false;
                }
            }
        }

        /// <summary>
        /// Clears this slot index on each selected device in turn, awaiting each request before
        /// starting the next.
        /// </summary>
        private async void Remove_OnClick(object sender, RoutedEventArgs e)
        {
	        if (sender is Button Btn)
		        if (Btn.DataContext is AggregateBackgrounds Bg)
		        {
			        foreach (NvxDevice dev in SelectedDevices)
			        {
				        await dev.ClearBackgroundImage(GV.Username, GV.Password, Bg.Index);
			        }
		        }
        }

        /// <summary>
        /// Asks for a single JPEG or PNG file and uploads that same path into this slot on each
        /// selected device, one after another.
        /// </summary>
        private async void Upload_OnClick(object sender, RoutedEventArgs e)
        {
	        if (sender is Button Btn)
		        if (Btn.DataContext is AggregateBackgrounds Bg)
		        {
				        var OpenDlg = new Microsoft.Win32.OpenFileDialog
				        {
					        Filter = "Background Images (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png",
					        Multiselect = false,
					        Title = "Open Background Image File"
				        };

				        // ShowDialog returns false or null when the dialog is cancelled, and in
				        // that case nothing is uploaded.
				        if (OpenDlg.ShowDialog() == true)
				        {
					        foreach (NvxDevice dev in SelectedDevices)
					        {
						        await dev.UploadBackgroundImage(GV.Username, GV.Password, Bg.Index, OpenDlg.FileName);
					        }
				        }
		        }
        }

        #endregion
    }
}
