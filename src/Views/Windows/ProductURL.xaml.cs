using System.Windows;
using System.Windows.Controls;
using NVXTool.General_Types;

namespace NVXTool.Views.Windows
{
    /// <summary>
    /// Interaction logic for ProductURL.xaml
    /// </summary>
    public partial class ProductURL : Window
    {

    }
}
