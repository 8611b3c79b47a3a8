using System.Windows;
using System.Windows.Controls;

namespace Axon
{
    /// <summary>
    /// Interaction logic for ProgressFirmware.xaml
    /// </summary>
    public partial class ProgressFirmware
    {
        /// <summary>
        /// Progress window holding firmwareProgressBar, declared in the XAML.
        /// </summary>
        public ProgressFirmware()
        {
            InitializeComponent();
        }
    }
}
