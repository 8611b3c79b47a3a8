/*
 * Code-behind for a message window that is owned by another window. Its OK button sets
 * DialogResult to true and closes the window. The constructors set the message text and can hide
 * the Cancel button or relabel the two buttons. Each constructor calls InitializeComponent first,
 * so that txtMessage, BtnOK and BtnCancel exist before they are used.
 */
using System.Windows;


namespace Axon
{
    public partial class DlgMessage : Window
    {
        public DlgMessage(Window owner, string message, bool showCancel)
        {
            InitializeComponent();

            Owner = owner;

            txtMessage.Text = message;
            if (showCancel == false)
            {
                // Hidden rather than Collapsed, so the button keeps its space in the layout.
                BtnCancel.Visibility = Visibility.Hidden;
            }
        }

        public DlgMessage(Window owner, string message, string text)
        {
            InitializeComponent();

            Owner = owner;

            txtMessage.Text = message;
            setCancelText(text);
        }

        public DlgMessage(Window owner, string message, string okText, string cancelText)
        {
            InitializeComponent();

            Owner = owner;

            txtMessage.Text = message;
            setCancelText(cancelText);
            setOkText(okText);
        }

        public void setCancelText(string text)
        {
            BtnCancel.Content = text;
        }

        public void setOkText(string text)
        {
            BtnOK.Content = text;
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult works only when the window was opened with ShowDialog, which
            // then returns true.
            DialogResult = true;
            Close();
        }
    }
}
