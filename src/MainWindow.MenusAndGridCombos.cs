using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using MessageBox = System.Windows.MessageBox;

namespace NVXTool
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Updates the Firmware
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void MenuDevicesUpdateFirmware_OnClick(object sender, RoutedEventArgs e)
		{
			// One firmware window is kept and reused. It is rebuilt only when missing or closed,
			// because a closed WPF window cannot be shown again.
			if ((FirmwareWindow == null) || (FirmwareWindow.IsClosed))
			{
				// The device collection is passed once, at creation. A reused window keeps the
				// collection it got then.
				FirmwareWindow = new FirmwareUpload(GV.DiscoveredNvxDevices)
				{
					ShowInTaskbar = true, WindowStartupLocation = WindowStartupLocation.CenterOwner
				};
			}

			// A minimized window is restored first so it comes back into view.
			if (FirmwareWindow.WindowState == WindowState.Minimized)
			{
				FirmwareWindow.WindowState = WindowState.Normal;
			}

			FirmwareWindow.Show();
			FirmwareWindow.Activate();
		}

		/// <summary>
		/// Set up licensing for tool
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void MenuHelpLicensing_OnClick(object sender, RoutedEventArgs e)
		{
			// A zero timeout makes WaitOne return at once, so while the mutex is held elsewhere
			// the click does nothing. ReleaseMutex is only reached after a successful acquire, on
			// the same UI thread.
			if (LicenseMutex.WaitOne(TimeSpan.Zero))
			{
				var licenseSetupWindow = new LicenseSetup()
				{
					Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
				};

				licenseSetupWindow.ShowDialog();

				NvxLicense license;
				// The key is read again after the dialog closes, however it was closed. Only a
				// Standard result replaces GV.License and pushes its ReadOnly flag to every
				// discovered device. Any other result keeps the current license.
				var result = Licensing.ValidateLicenseKey(Licensing.ReadLicenseKey(), out license);
				if (result == Licensing.KeyValidationResult.Valid)
				{
					GV.License = license;
					foreach (var d in GV.DiscoveredNvxDevices)
					{
						d.IsReadOnly = GV.License.Features.ReadOnly;
					}
				}

				LicenseMutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Sets IGMP on all discovered devices
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void MenuDevicesSetIgmp_OnClick(object sender, RoutedEventArgs e)
		{
			// Devices whose IGMP version is neither v2 nor v3, such as Unknown, are counted in
			// neither total.
			var igmpWindow = new IgmpGlobal
			{
				Owner = this,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				ShowInTaskbar = false,
				NumberOfV2Units = GV.DiscoveredNvxDevices.Where(a => a.IgmpVersion == eNvxIgmpVersion.v2).Count(),
				NumberOfV3Units = GV.DiscoveredNvxDevices.Where(a => a.IgmpVersion == eNvxIgmpVersion.v3).Count(),
				DiscoveredNvxDevices = (GV.DiscoveredNvxDevices),
				Username = GV.Username,
				Password = PasswordBox.Password
			};
			igmpWindow.ShowDialog();
		}

		/// <summary>
		/// Sets password on all discovered devices
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void MenuDevicesSetPassword_OnClick(object sender, RoutedEventArgs e)
		{
			var passwordWindow = new GlobalPassword(GV.DiscoveredNvxDevices)
			{
				ShowInTaskbar = false, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner
			};
			passwordWindow.ShowDialog();
		}

		/// <summary>
		/// Adjusts the number of columns to freeze in the view of the left side of the grid
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void MenuViewFrozenColumns_OnCLick(object sender, RoutedEventArgs e)
		{
			var senderItem = sender as MenuItem;
			// The sender is matched by reference against the nine menu items, giving 0 to 8. Any
			// other sender leaves FrozenColumns unchanged.
			if (senderItem == MenuViewFrozenColumns0)
			{
				GV.FrozenColumns = 0;
			}
			else if (senderItem == MenuViewFrozenColumns1)
			{
				GV.FrozenColumns = 1;
			}
			else if (senderItem == MenuViewFrozenColumns2)
			{
				GV.FrozenColumns = 2;
			}
			else if (senderItem == MenuViewFrozenColumns3)
			{
				GV.FrozenColumns = 3;
			}
			else if (senderItem == MenuViewFrozenColumns4)
			{
				GV.FrozenColumns = 4;
			}
			else if (senderItem == MenuViewFrozenColumns5)
			{
				GV.FrozenColumns = 5;
			}
			else if (senderItem == MenuViewFrozenColumns6)
			{
				GV.FrozenColumns = 6;
			}
			else if (senderItem == MenuViewFrozenColumns7)
			{
				GV.FrozenColumns = 7;
			}
			else if (senderItem == MenuViewFrozenColumns8)
			{
				GV.FrozenColumns = 8;
			}
		}

		/// <summary>
		/// Display the EDID management window
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void MenuDevicesManageEdid_OnClick(object sender, RoutedEventArgs e)
		{
			// Only devices whose ModelName does not contain "-D" are passed, matched
			// case-sensitively. ModelName must not be null here.
			var edidWindow =
				new ManageEdid(GV.DiscoveredNvxDevices
						.Where(d => d.ModelName.Contains("-D") == false).ToList())
				{Username = GV.Username, Password = GV.Password};
			edidWindow.Show();
		}

		/// <summary>
		/// Display the Network Subscription management window
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void MenuDevicesManageSubscriptions_OnClick(object sender, RoutedEventArgs e)
		{
			var subscriptionWindow =
				new ManageSubscriptions(GV.DiscoveredNvxDevices.ToList())
				{Username = GV.Username, Password = GV.Password};
			subscriptionWindow.Show();
		}

		/// <summary>
		/// Display the Network Certificate Management Window
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void MenuDevicesManageCertificates_OnClick(object sender, RoutedEventArgs e)
		{
			var dViceList = GV.DiscoveredNvxDevices.ToList();
			var CertsWindow = new ManageCertificates();
			CertsWindow.Show();
		}

		private void MenuDevicesManageBackgrounds_OnClick(object sender, RoutedEventArgs e)
		{
			var devList = GV.DiscoveredNvxDevices.ToList();

			var backgroundsWindow = new ManageBackgrounds();
			backgroundsWindow.Show();
		}

		/// <summary>
		/// Display the Director Utilities for Advance Preload management
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void MenuDevicesDirectorUtilities_OnClick(object sender, RoutedEventArgs e)
		{
			var direuWindow = new DirectorUtilities();
			direuWindow.Show();
		}

		/// <summary>
		/// Display the reboot / restore window for the discovered devices
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void MenuDevicesRebootRestore_OnClick(object sender, RoutedEventArgs e)
		{
			var rebootRestoreWindow = new RebootRestore(GV.DiscoveredNvxDevices)
			{
				Owner = this
			};
			rebootRestoreWindow.ShowDialog();
		}

		private void MenuUpdates_OnClick(object sender, RoutedEventArgs e)
		{
			// A Yes answer opens the download page in the default browser.
			if (MessageBox.Show(
				    $"There is an updates available for the application.\r\n\r\nYour Version: {GV.ApplicationVersion}\r\nLatest Version: {GV.AU.ManifestVersion}\r\n\r\nWould you like to download it?",
				    "Updates Available", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
			{
				Process.Start("https://www.vendor-downloads.example/Products/Control-Hardware-Software/Software/Development-Software/SW-DMNVXTOOL");
			}
		}

		/// <summary>
		/// Show the allowed certificates help popup
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void AllowedCertsHelp_OnClick(object sender, RoutedEventArgs e)
		{
			var helpWindow = new AllowedCertsHelp()
			{
				Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner
			};
			helpWindow.ShowDialog();
		}

		/// <summary>
		/// Click event to reboot a device from the grid.  Works from either the grid or the device info
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void RebootDevice_OnClick(object sender, RoutedEventArgs e)
		{
			//Based on a button click to reboot...
			var btn = sender as Button;
			// The same handler serves a grid Button and a context MenuItem. Any other sender, or a
			// DataContext that is not an NvxDevice, does nothing.
			if (btn != null)
			{
				var device = btn.DataContext as NvxDevice;
				if (device != null)
				{
					device.Reboot(GV.Username, this.PasswordBox.Password);
				}
			}
			else
			{
				// Based on the context menu option
				var itm = sender as MenuItem;
				if (itm != null)
				{
					var device = itm.DataContext as NvxDevice;
					if (device != null)
					{
						device.Reboot(GV.Username, this.PasswordBox.Password);
					}
				}
			}
		}

		/// <summary>
		/// Save a preview image from the main grid context menu
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void SavePreview_OnClick(object sender, RoutedEventArgs e)
		{
			var itm = sender as MenuItem;
			if (itm != null)
			{
				var device = itm.DataContext as NvxDevice;
				if (device != null)
				{
					// This toggles preview saving. If it is on, the path is cleared and saving is
					// turned off. If it is off, a folder is asked for, and a cancelled dialog
					// leaves it off.
					if (device.SavePreviewEnabled)
					{
						device.SavePreviewPath = string.Empty;
						device.SavePreviewEnabled = false;
					}
					else
					{
						var diag = new System.Windows.Forms.FolderBrowserDialog();
						if (diag.ShowDialog() == System.Windows.Forms.DialogResult.OK)
						{
							device.SavePreviewPath = diag.SelectedPath;
							device.SavePreviewEnabled = true;
						}
					}
				}
			}
		}

		private void AccessWebPage_OnClick(object sender, RoutedEventArgs e)
		{
			// Must be wired only to a MenuItem, because any other sender throws before the null
			// check.
			var device = (sender as MenuItem).DataContext as NvxDevice;
			if (device != null)
			{
				// On .NET Framework, Process.Start with a URL goes through the shell and opens the
				// default browser at the device's IP.
				Process.Start($@"https://{device.IpAddress}");
			}
		}

		/// <summary>
		/// Event to open the IPTable management window
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NvxDevice_IpTableEdit(object sender, RoutedEventArgs e)
		{
			var sendingBtn = sender as Button;
			var device = sendingBtn.DataContext as NvxDevice;
			// Acts as a null check on the cast result.
			if (device != default(DiscoveredDevice))
			{
				// Only starts the query and does not wait for it. The dialog opens at once,
				// possibly before the IP table arrives.
				device.QueryIpTable(GV.Username, this.PasswordBox.Password)
				.ContinueWith((Task<bool> t) =>
				{
				});

				var iptableWindow = new IpTableSetup(device, GV.Username, PasswordBox.Password)
				{
					ShowInTaskbar = false,
					Owner = this,
					WindowStartupLocation = WindowStartupLocation.CenterOwner
				};
				iptableWindow.ShowDialog();
			}
		}

		/// <summary>
		/// Execute a background query for the IPTable to have it ready when the user opens the manage IP table window
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void IpTable_OnMouseEnter(object sender, MouseEventArgs e)
		{
			// The sender must be a StackPanel whose DataContext is an NvxDevice. Otherwise this
			// throws.
			var device = (sender as StackPanel).DataContext as NvxDevice;
			// The table is fetched ahead of time only when the device is already logged in over
			// HTTP. Otherwise hovering does nothing.
			if (device.HttpLoggedIn)
			{
				device.QueryIpTable(GV.Username, this.PasswordBox.Password)
					.ContinueWith((Task<bool> t) =>
				{
				});
			}
		}

		/// <summary>
		/// Open the error viewer for the device
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ErrorViewbox_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// The sender must be a Viewbox. The viewer opens modally with no owner set.
			var errorWindow = new ErrorViewer((sender as Viewbox).DataContext as NvxDevice);
			errorWindow.ShowDialog();
		}

		#region Grid Combo Events

		/// <summary>
		/// Add logic to tell the selected value when opening drop down
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NvxMode_DropDownOpened(object sender, EventArgs e)
		{
			// The Opened, SelectionChanged and Closed handlers form one cycle. Opening clears any
			// stale pair, each selection made while the list is open records a pair, and closing
			// acts on the last pair once.
			NvxModeArgs = null;
		}

		/// <summary>
		/// Add logic to tell the selected value when opening drop down
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NvxMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			NvxModeArgs = new SelectionChangedArgsPair(sender, e);
		}

		/// <summary>
		/// Logic to react the closing to the drop down
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NvxMode_DropDownClosed(object sender, EventArgs e)
		{
			ApplyNvxModeChange(sender, null);
		}

		/// <summary>
		/// Add logic to tell the selected value when opening drop down
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NvxIgmp_DropDownOpened(object sender, EventArgs e)
		{
			NvxIgmpArgs = null;
		}

		/// <summary>
		/// Add logic to tell the selected value when opening drop down
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NvxIgmp_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			NvxIgmpArgs = new SelectionChangedArgsPair(sender, e);
		}

		/// <summary>
		/// Logic to react the closing to the drop down
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NvxIgmp_DropDownClosed(object sender, EventArgs e)
		{
			// Null means no selection happened while the list was open, so there is nothing to
			// apply.
			if (NvxIgmpArgs != null)
			{
				var cb = sender as ComboBox;
				var device = cb.DataContext as NvxDevice;

				// A change needs both a removed and an added item. A first selection with no
				// previous value has no removed item, so it sends nothing to the device.
				if (NvxIgmpArgs.Value.e.RemovedItems.Count > 0)
				{
					if (NvxIgmpArgs.Value.e.AddedItems.Count > 0)
					{
						var removed = (eNvxIgmpVersion)NvxIgmpArgs.Value.e.RemovedItems[0];
						var added = (eNvxIgmpVersion)NvxIgmpArgs.Value.e.AddedItems[0];

						if (removed != added)
						{
							// If either side is Unknown, the combo is put back with no prompt and
							// no HTTP call.
							if ((removed == eNvxIgmpVersion.Unknown) || (added == eNvxIgmpVersion.Unknown))
							{
								// Setting SelectedItem raises SelectionChanged again and records a
								// new pair. The clear at the end of this handler throws that pair
								// away.
								cb.SelectedItem = removed;
							}
							else
							{
								// Only v2 and v3 reach this point. A No answer reverts the combo,
								// and a Yes sends the new version, which makes the device reboot.
								if (MessageBox.Show(
										"Changing the IGMP version will require an automatic reboot.  Do you want to proceed?",
										"Automatic Reboot Required", MessageBoxButton.YesNo, MessageBoxImage.Warning) ==
									MessageBoxResult.Yes)
								{
									device.HttpSetIgmp(UsernameTextbox.Text, PasswordBox.Password, added);
								}
								else
								{
									cb.SelectedItem = NvxIgmpArgs.Value.e.RemovedItems[0];
								}
							}
						}
					}
				}

				// Cleared even when nothing was sent, so the next close only acts on a selection
				// made in its own drop-down.
				NvxIgmpArgs = null;
			}
		}

		/// <summary>
		/// Add logic to tell the selected value when opening drop down
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NvxVideoSource_DropDownOpened(object sender, EventArgs e)
		{
			NvxVideoSourceArgs = null;
		}

		/// <summary>
		/// Add logic to tell the selected value when opening drop down
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NvxVideoSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			NvxVideoSourceArgs = new SelectionChangedArgsPair(sender, e);
		}

		/// <summary>
		/// Logic to react the closing to the drop down
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NvxVideoSource_DropDownClosed(object sender, EventArgs e)
		{
			ApplyNvxVideoSourceChange(sender);
		}

		/// <summary>
		/// Add logic to tell the selected value when opening drop down
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NvxAudioSourceMode_DropDownOpened(object sender, EventArgs e)
		{
			NvxAudioSourceModeArgs = null;
		}

		/// <summary>
		/// Add logic to tell the selected value when opening drop down
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NvxAudioSourceMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			NvxAudioSourceModeArgs = new SelectionChangedArgsPair(sender, e);
		}

		/// <summary>
		/// Logic to react the closing to the drop down
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NvxAudioSourceMode_DropDownClosed(object sender, EventArgs e)
		{
			ApplyNvxAudioSourceModeChange(sender, null);
		}

		/// <summary>
		/// Add logic to tell the selected value when opening drop down
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NvxAudioMode_DropDownOpened(object sender, EventArgs e)
		{
			NvxAudioModeArgs = null;
		}

		/// <summary>
		/// Add logic to tell the selected value when opening drop down
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NvxAudioMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			NvxAudioModeArgs = new SelectionChangedArgsPair(sender, e);
		}


		#region cboUsbMode

		/// <summary>
		/// Add logic to tell the selected value when opening drop down
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NvxUsbMode_DropDownOpened(object sender, EventArgs e)
		{
			NvxUsbModeArgs = null;
		}

		/// <summary>
		/// Add logic to tell the selected value when opening drop down
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void NvxUsbMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			NvxUsbModeArgs = new SelectionChangedArgsPair(sender, e);
		}
		#endregion cboUsbMode

		#endregion Grid Combo Events
	}
}
