using System.Windows;

namespace Axon
{
    /// <summary>
    /// Asks before the firmware update; Update closes it and has the main window that owns it
    /// download the firmware and write it into the printer.
    /// </summary>
    public partial class DlgFirmwareUpdate : Window
    {
        public DlgFirmwareUpdate()
        {
            InitializeComponent();
        }

        private void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            MainWindow mainWindow = (MainWindow)Owner;
            Close();
            mainWindow.LoadNewCubeFirmware();
        }
    }
}
