using System.Windows;
using System.Windows.Controls;

namespace NVXTool.Views.Windows
{
    /// <summary>
    /// Interaction logic for ProductURL.xaml
    /// </summary>
    public partial class ProductURL : Window
    {

    }
}
