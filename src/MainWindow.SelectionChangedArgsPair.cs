/*
 * Adds to the main window a named, system-wide mutex and a small value type that keeps a
 * selection-changed event's sender together with its arguments.
 */
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Renci.SshNet;
using Renci.SshNet.Common;
using Cursors = System.Windows.Input.Cursors;
using TextBox = System.Windows.Controls.TextBox;

namespace NVXTool
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
	    /// <summary>
	    /// Asks for initial ownership under a fixed name; if another process already holds that
	    /// name, this thread opens the existing mutex without owning it.
	    /// </summary>
	    private static Mutex ApplicationMutex = new Mutex(true, "DM-NVX Tool");

	    /// <summary>
	    /// As a struct, each assignment copies both fields.
	    /// </summary>
	    private struct SelectionChangedArgsPair
	    {
		    public object             sender;
		    public SelectionChangedEventArgs e;

		    public SelectionChangedArgsPair(object sender, SelectionChangedEventArgs e)
		    {
			    this.sender = sender;
			    this.e      = e;
		    }
	    }
    }
}
