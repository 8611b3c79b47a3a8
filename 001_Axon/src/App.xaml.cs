/*
 * Starts the WPF application from a custom entry point, showing a splash image before building and
 * running the App.
 */
using System;
using System.Windows;

namespace Axon
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        [STAThread]
        public static void Main()
        {
            //use splashscreen
            SplashScreen splashScreen = new SplashScreen("images/splashcubex.jpg");
            // Passing true lets the splash close by itself once the main window has loaded.
            splashScreen.Show(true);

            App app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
