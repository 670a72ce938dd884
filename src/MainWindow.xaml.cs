/*
 * Sets up the main window of the tool and ties its controls to the shared GlobalVars settings
 * object. The constructor runs a single-instance check, puts the assembly version in the title,
 * and maps keyboard shortcuts to help and licensing handlers. It then binds the credential,
 * refresh, frozen-column and column-visibility settings to controls and menu items, and points the
 * device grid at the discovered-device collection. Discovery, collection-change, property-change
 * and system clock-change events are routed to handlers. A clock change re-runs license
 * validation, guarded by a machine-wide named mutex so only one run happens at a time.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Automation;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Management;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace NVXTool
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// Named system mutex, created without initial ownership, so any process opening the same
		/// name shares it; it lets SystemEvents_TimeChanged skip validation while another holder is
		/// inside it.
		/// </summary>
		private Mutex LicenseMutex = new Mutex(false, "LicenseMutex");

		/// <summary>
		/// Unnamed mutex, so it is visible only inside this process.
		/// </summary>
		private Mutex DuplicateMacMutex = new Mutex();

		/// <summary>
		/// Command for the help topics shortcut; the constructor gives it the F1 gesture and binds
		/// it to HelpTopics_OnClick.
		/// </summary>
		private RoutedCommand HelpTopicsShortcut = new RoutedCommand();

		/// <summary>
		/// Command for the licensing shortcut; the constructor gives it Ctrl+Shift+L and binds it
		/// to MenuHelpLicensing_OnClick.
		/// </summary>
		private RoutedCommand LicensingShortcut = new RoutedCommand();

		/// <summary>
		/// Holds the process-wide GlobalVars singleton, the shared state that the bindings below
		/// read and write.
		/// </summary>
		private GlobalVars _GV = GlobalVars.Instance;

		/// <summary>
		/// Order matters here: InitializeComponent must run first, because every later step refers
		/// to named controls and grid columns created from the XAML.
		/// </summary>
		public MainWindow()
		{
			InitializeComponent();

			// The single-instance check is skipped under a debugger. A zero timeout makes the wait
			// return at once, reporting false when the handle is already owned, rather than
			// blocking.
			if (!Debugger.IsAttached)
				if (!ApplicationMutex.WaitOne(TimeSpan.Zero, true))
				{
					MessageBox.Show("Only a single instance of the application may be running", "Application already running", MessageBoxButton.OK, MessageBoxImage.Hand);
					// Shutdown asks the application to exit, but control returns here and the rest
					// of the constructor still runs.
					Application.Current.Shutdown();
				}

			var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			BuildVersion = $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
			Title = $"DM NVX Tool v{BuildVersion}";
			GV.ApplicationVersion = version;
			GV.InDebugMode = Debugger.IsAttached;

			// Gestures are added to the commands and the commands are bound on the window, so the
			// keys work wherever focus is inside this window.
			HelpTopicsShortcut.InputGestures.Add(new KeyGesture(Key.F1));
			CommandBindings.Add(new CommandBinding(HelpTopicsShortcut, HelpTopics_OnClick));

			LicensingShortcut.InputGestures.Add(new KeyGesture(Key.L, ModifierKeys.Control | ModifierKeys.Shift));
			CommandBindings.Add(new CommandBinding(LicensingShortcut, MenuHelpLicensing_OnClick));

			// Auto discovery
			AutoDiscovery.OnDeviceDiscovered += AutoDiscovery_OnDeviceDiscovered;

			// WPF does not allow data binding to PasswordBox.Password, so the value is copied into
			// GV once here and then mirrored by hand on every PasswordChanged event.
			GV.Password = PasswordBox.Password;
			GV.PropertyChanged += GV_PropertyChanged;
			PasswordBox.PasswordChanged += (s, e) => GV.Password = PasswordBox.Password;

			// The username box binds two ways to GV.Username, so edits in either place show up in
			// the other.
			BindingOperations.SetBinding(UsernameTextbox, TextBox.TextProperty, BindingHelper.CreateTwoWayBinding(GV, "Username"));
			BindingOperations.SetBinding(AutoRefreshCheckbox, CheckBox.IsCheckedProperty, BindingHelper.CreateTwoWayBinding(GV, "EnableAutoRefresh"));
			// The interval box is enabled only while auto refresh is on, because its IsEnabled
			// follows GV.EnableAutoRefresh one way.
			BindingOperations.SetBinding(RefreshIntervalTextbox, TextBox.IsEnabledProperty, BindingHelper.CreateOneWayBinding(GV, "EnableAutoRefresh"));
			BindingOperations.SetBinding(RefreshIntervalTextbox, TextBox.TextProperty, BindingHelper.CreateTwoWayBinding(GV, "AutoRefreshInterval"));
			// The rule is attached after the binding exists, since it is added to that binding's
			// own rule list. Input outside 20–999, for example 15, fails validation, the box shows
			// an error and WPF does not write the value to GV.AutoRefreshInterval.
			BindingOperations.GetBinding(RefreshIntervalTextbox, TextBox.TextProperty).ValidationRules.Add(new RangeValidationRule { MinValue = 20, MaxValue = 999 });
			RefreshIntervalTextbox.ToolTip = "Valid range 20-999 seconds";


			// GV.FrozenColumns drives how many leading grid columns stay fixed while scrolling
			// horizontally.
			BindingOperations.SetBinding(DiscoveredDevicesGrid, DataGrid.FrozenColumnCountProperty, BindingHelper.CreateOneWayBinding(GV, "FrozenColumns"));
			// All nine menu items read the same FrozenColumns value through the same converter
			// type; only the converter parameter, 0 through 8, tells them apart, so each item's
			// check mark depends on how the value compares with its own number.
			BindingOperations.SetBinding(MenuViewFrozenColumns0, MenuItem.IsCheckedProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "FrozenColumns", new IntegerToBooleanConverter(), 0));
			BindingOperations.SetBinding(MenuViewFrozenColumns1, MenuItem.IsCheckedProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "FrozenColumns", new IntegerToBooleanConverter(), 1));
			BindingOperations.SetBinding(MenuViewFrozenColumns2, MenuItem.IsCheckedProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "FrozenColumns", new IntegerToBooleanConverter(), 2));
			BindingOperations.SetBinding(MenuViewFrozenColumns3, MenuItem.IsCheckedProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "FrozenColumns", new IntegerToBooleanConverter(), 3));
			BindingOperations.SetBinding(MenuViewFrozenColumns4, MenuItem.IsCheckedProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "FrozenColumns", new IntegerToBooleanConverter(), 4));
			BindingOperations.SetBinding(MenuViewFrozenColumns5, MenuItem.IsCheckedProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "FrozenColumns", new IntegerToBooleanConverter(), 5));
			BindingOperations.SetBinding(MenuViewFrozenColumns6, MenuItem.IsCheckedProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "FrozenColumns", new IntegerToBooleanConverter(), 6));
			BindingOperations.SetBinding(MenuViewFrozenColumns7, MenuItem.IsCheckedProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "FrozenColumns", new IntegerToBooleanConverter(), 7));
			BindingOperations.SetBinding(MenuViewFrozenColumns8, MenuItem.IsCheckedProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "FrozenColumns", new IntegerToBooleanConverter(), 8));

			// Column visibility is bound one way from a GV flag, and the matching menu item below
			// binds two ways to that same flag. Ticking the menu item therefore writes GV, and the
			// column follows through the converter.
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[2], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnModelName", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(MenuViewModelName, MenuItem.IsCheckedProperty, BindingHelper.CreateTwoWayBinding(GV, "ShowColumnModelName"));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[3], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnHostname", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(MenuViewHostname, MenuItem.IsCheckedProperty, BindingHelper.CreateTwoWayBinding(GV, "ShowColumnHostname"));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[4], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnFirmware", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(MenuViewFirmware, MenuItem.IsCheckedProperty, BindingHelper.CreateTwoWayBinding(GV, "ShowColumnFirmware"));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[5], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnFriendlyName", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(MenuViewFriendlyName, MenuItem.IsCheckedProperty, BindingHelper.CreateTwoWayBinding(GV, "ShowColumnFriendlyName"));

			// Each group below starts at a fixed grid column index, so these numbers depend on the
			// column order in the XAML; inserting, removing or reordering columns there means
			// updating the start indexes. Stream controls cover columns 8 through 12.
			int scc = 8;
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[scc + 0], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnStreamControls", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[scc + 1], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnStreamControls", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[scc + 2], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnStreamControls", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[scc + 3], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnStreamControls", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[scc + 4], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnStreamControls", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(MenuViewStreamControl, MenuItem.IsCheckedProperty, BindingHelper.CreateTwoWayBinding(GV, "ShowColumnStreamControls"));

			// AV routing covers columns 14 through 18; column 13, between the groups, has no
			// visibility binding here.
			int sccAv = 14;
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccAv + 0], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnAvRouting", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccAv + 1], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnAvRouting", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccAv + 2], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnAvRouting", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccAv + 3], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnAvRouting", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccAv + 4], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnAvRouting", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(MenuViewAvRouting, MenuItem.IsCheckedProperty, BindingHelper.CreateTwoWayBinding(GV, "ShowColumnAvRouting"));

			// EDID/HDCP is the largest group, eight columns, 20 through 27 (20 + 7 = 27).
			int sccEdidHdcp = 20;
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccEdidHdcp + 0], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnEdidHdcp", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccEdidHdcp + 1], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnEdidHdcp", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccEdidHdcp + 2], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnEdidHdcp", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccEdidHdcp + 3], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnEdidHdcp", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccEdidHdcp + 4], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnEdidHdcp", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccEdidHdcp + 5], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnEdidHdcp", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccEdidHdcp + 6], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnEdidHdcp", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccEdidHdcp + 7], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnEdidHdcp", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(MenuViewEdidHdcp, MenuItem.IsCheckedProperty, BindingHelper.CreateTwoWayBinding(GV, "ShowColumnEdidHdcp"));

			// IGMP covers only columns 29 and 30; columns 28, 31 and 32 are not bound here.
			int sccIgmp = 29;
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccIgmp + 0], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnIgmp", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccIgmp + 1], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnIgmp", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(MenuViewIgmp, MenuItem.IsCheckedProperty, BindingHelper.CreateTwoWayBinding(GV, "ShowColumnIgmp"));

			// Multicast covers columns 33 through 37.
			int sccMulticast = 33;
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccMulticast + 0], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnMulticast", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccMulticast + 1], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnMulticast", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccMulticast + 2], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnMulticast", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccMulticast + 3], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnMulticast", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccMulticast + 4], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnMulticast", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(MenuViewMulticast, MenuItem.IsCheckedProperty, BindingHelper.CreateTwoWayBinding(GV, "ShowColumnMulticast"));

			// Secondary audio covers seven columns, 38 through 44, ending just before the USB
			// group at 45.
			int sccSecAudio = 38;
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccSecAudio + 0], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnSecondaryAudio", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccSecAudio + 1], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnSecondaryAudio", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccSecAudio + 2], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnSecondaryAudio", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccSecAudio + 3], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnSecondaryAudio", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccSecAudio + 4], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnSecondaryAudio", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccSecAudio + 5], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnSecondaryAudio", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccSecAudio + 6], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnSecondaryAudio", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(MenuViewSecondaryAudio, MenuItem.IsCheckedProperty, BindingHelper.CreateTwoWayBinding(GV, "ShowColumnSecondaryAudio"));

			// USB covers columns 45 through 48, directly after secondary audio.
			int sccUsb = 45;
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccUsb + 0], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnUsb", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccUsb + 1], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnUsb", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccUsb + 2], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnUsb", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccUsb + 3], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnUsb", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(MenuViewUsb, MenuItem.IsCheckedProperty, BindingHelper.CreateTwoWayBinding(GV, "ShowColumnUsb"));

			// UUID is a single column, 49, so no offset is added.
			int sccUuid = 49;
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccUuid], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowColumnUuid", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(MenuViewUuid, MenuItem.IsCheckedProperty, BindingHelper.CreateTwoWayBinding(GV, "ShowColumnUuid"));

			// Chassis info covers columns 51 through 53. This is the highest index used, so the
			// grid must define at least 54 columns or the indexer throws when the window is built.
			int sccChassis = 51;
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccChassis + 0], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowChassisInfo", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccChassis + 1], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowChassisInfo", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(DiscoveredDevicesGrid.Columns[sccChassis + 2], DataGridColumn.VisibilityProperty, BindingHelper.CreateOneWayBindingWithConverter(GV, "ShowChassisInfo", new BooleanToVisibleConverter()));
			BindingOperations.SetBinding(MenuViewChassis, MenuItem.IsCheckedProperty, BindingHelper.CreateTwoWayBinding(GV, "ShowChassisInfo"));

			
			// The grid shows the shared collection directly, so devices added to
			// GV.DiscoveredNvxDevices from anywhere appear in the grid, and the handler hooked
			// below runs on every change.
			DiscoveredDevicesGrid.ItemsSource = GV.DiscoveredNvxDevices;
			GV.DiscoveredNvxDevices.CollectionChanged += DiscoveredNvxDevices_CollectionChanged;


			//------
			//
			// For clock change detection
			//
			SystemEvents.TimeChanged += new EventHandler(SystemEvents_TimeChanged);
			// The clock-change handler is subscribed just above. The start time is taken from the
			// local clock after that subscription, and the analytics setup that follows runs on a
			// thread pool task that the constructor does not wait for, so the window can finish
			// building while it runs.
			ApplicationStartTime = DateTime.Now;


			//------
			//
			//	Prepare for Statistics and Analytics
			//
			//------
			Task.Run(() => AnalyticsEngine.Instance.Initialize());
		}

		/// <summary>
		/// A clock change triggers license validation. The zero-timeout wait means a change that
		/// arrives while the mutex is held by another thread or process skips validation rather
		/// than queueing behind it.
		/// </summary>
		private void SystemEvents_TimeChanged(object sender, EventArgs e)
		{
			//
			// Detect clock changes
			//
			if (LicenseMutex.WaitOne(TimeSpan.Zero))
			{
				// ValidateLicense runs only while the mutex is held, and the release follows right
				// after it.
				ValidateLicense();
				// A Mutex must be released by the thread that acquired it, so the release stays in
				// the same handler call as the wait.
				LicenseMutex.ReleaseMutex();
			}
		}

		#region INotifyPropertyChanged
		/// <summary>
		/// Raised by RaisePropertyChanged so that bindings to properties of the window itself pick
		/// up changes.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// CallerMemberName fills in the calling member's name when no argument is passed, so a
		/// property setter can call this with no arguments. Nothing is raised when no handler is
		/// attached.
		/// </summary>
		protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string PropertyName = null)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
			}
		}
		#endregion
	}
}
