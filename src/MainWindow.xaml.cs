/*
 * Shows the main window with a fresh MainViewModel as the data context its bindings read.
 */
using System.Windows;
using MitaRix.PdksGateway.ViewModels;

namespace MitaRix.PdksGateway
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainViewModel();
        }
    }
}
