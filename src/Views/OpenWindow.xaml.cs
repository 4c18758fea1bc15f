using System.Windows;

namespace Belvetra.FutonWriter.Views
{
    public partial class OpenWindow : Window
    {
        public OpenWindow()
        {
            InitializeComponent();
        }
    }
}
