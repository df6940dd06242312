using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BelvaDor.Views {
    public partial class MainWindow : Window {
        public MainWindow() {
            InitializeComponent(true);
        }
    }
}
