using System.Windows;

namespace Axon
{
    /// <summary>
    /// Shows the program's version and release date; OK closes it.
    /// </summary>
    public partial class DlgAbout : Window
    {
        public DlgAbout()
        {
            InitializeComponent();
        }

        public string Version
        {
            set { txtVersion.Text = "Version " + value; }
        }

        public string ReleaseDate
        {
            set { txtReleaseDate.Text = "Released " + value; }
        }
    }
}
