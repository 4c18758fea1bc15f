using System.Windows;

namespace Belvetra.FutonWriter.Views
{
    public partial class AsyncProcessWindow : Window
    {
        public AsyncProcessWindow()
        {
            InitializeComponent();
        }
    }
}
