using Avalonia.Controls;

namespace BelvaDor.Views {
    public partial class MainWindow : Window {
        public MainWindow() {
            // Builds the window's controls from its paired AXAML markup before use.
            InitializeComponent();
        }
    }
}
