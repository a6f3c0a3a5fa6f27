/*
 * Window whose constructor only loads its XAML-defined layout.
 */
namespace WpfApp1
{
    public partial class AboutWindow : System.Windows.Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }
    }
}
