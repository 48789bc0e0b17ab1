using MahApps.Metro.Controls;

namespace CalbeTor.Client.App
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        public MainWindow()
        {
            // Loads the XAML, which creates the navMenu flyout; named elements are null before
            // this call.
            InitializeComponent();
        }
    }
}
