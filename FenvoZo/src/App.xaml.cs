/*
 * Declares the WPF application class, whose constructor performs no setup.
 */
using System.Windows;

namespace FenvoZo {
    public partial class App : Application {
        public App() {
        }
    }
}
