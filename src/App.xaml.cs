/*
 * Declares the WPF application class; its constructor here adds nothing to base construction.
 */
namespace Driver_GALDERO_V30 {
    public partial class App : System.Windows.Application {
        public App() {
        }
    }
}
