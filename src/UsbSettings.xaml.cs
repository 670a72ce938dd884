using System.Windows;

namespace NVXTool
{
    /// <summary>
    /// The USB port settings of one device, as it last reported them.
    /// </summary>
    public partial class UsbSettings : Window
    {
        public UsbSettings(NvxDevice Device)
        {
            InitializeComponent();
            Title = $"USB Settings - {Device.Hostname}";
            DataContext = Device.UsbSettings;
        }

        private void Close_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
