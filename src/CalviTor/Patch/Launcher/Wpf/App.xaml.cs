/*
 * Defines the WPF application class, which adds only an empty constructor.
 */
namespace CalviTor.Patch.Launcher.Wpf {
    
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
        
        /// <summary>
        /// Only the implicit base Application constructor runs here.
        /// </summary>
        public App() {
        }
    }
}
