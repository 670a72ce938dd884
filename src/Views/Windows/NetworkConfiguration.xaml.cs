using System.Windows;
using System.Windows.Controls;
using NVXTool.Views.Windows;

namespace NVXTool.Views.Windows
{
    /// <summary>
    /// Interaction logic for NetworkConfiguration.xaml
    /// </summary>
    public partial class NetworkConfiguration : Window
    {

    }
}
