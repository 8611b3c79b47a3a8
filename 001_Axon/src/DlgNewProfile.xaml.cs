/*
 * Collects a new profile name in a dialog window, using a validator delegate passed in by the
 * caller. The trimmed text is checked on every key release, which sets the status label and
 * enables or disables OK. It is checked again when OK is clicked. Only a name the validator
 * accepts is stored in NewEntry, after which the dialog closes with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.ComponentModel.Design;
using System.Windows.Controls.Ribbon;

namespace Axon
{
    public partial class DlgNewProfile : Window
    {
        internal delegate ProfileManager.ProfileNameValidationStatus VerifyProfileNameEventHandler(string profileName);

        /// <summary>
        /// If the delegate is null, no check runs, so any name, even empty, is accepted. Focus is
        /// set after InitializeComponent because the text box exists only from then.
        /// </summary>
        internal DlgNewProfile(VerifyProfileNameEventHandler verifyProfileNameEvent)
        {
            InitializeComponent();
            TxtNewProfileName.Focus();
            this.verifyProfileNameEvent = verifyProfileNameEvent;
        }

        private event VerifyProfileNameEventHandler verifyProfileNameEvent;

        // Deliberately added to help easy data sharing
        public string NewEntry { get; set; }

        #region Event Handlers
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Verify once more before closing - to prevent just pressing the OK button even after the
            // disable/enable NOT triggering for whatever reason.
            if (verifyProfileNameEvent != null)
            {
                // The same trimmed text is validated here and stored below, so surrounding spaces
                // never reach NewEntry.
                var validateResult = verifyProfileNameEvent(TxtNewProfileName.Text.Trim());
                if (validateResult != ProfileManager.ProfileNameValidationStatus.Valid)
                {
                    // A rejected name leaves the dialog open and NewEntry unchanged.
                    return;
                }
            }

            // Deliberately added to help easy data sharing
            NewEntry = TxtNewProfileName.Text.Trim();

            // Setting DialogResult to true is what makes ShowDialog return true to the caller.
            this.DialogResult = true;
            Close();
        }

        private void TxtNewProfileName_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Verify profile name entered is valid
            var status = ProfileManager.ProfileNameValidationStatus.Valid;
            // With no validator, status stays Valid, so OK stays enabled.
            if (verifyProfileNameEvent != null)
            {
                status = verifyProfileNameEvent(TxtNewProfileName.Text.Trim());
            }

            switch (status)
            {
                case ProfileManager.ProfileNameValidationStatus.Valid:
                    LblStatus.Content = string.Empty;
                    BtnOk.IsEnabled = true;
                    break;

                case ProfileManager.ProfileNameValidationStatus.Invalid:
                    LblStatus.Content = "Invalid entry";
                    BtnOk.IsEnabled = false;
                    break;

                case ProfileManager.ProfileNameValidationStatus.IllegalCharacter:
                    LblStatus.Content = "Invalid filename";
                    BtnOk.IsEnabled = false;
                    break;

                case ProfileManager.ProfileNameValidationStatus.AlreadyExists:
                    LblStatus.Content = "Profile name already exists";
                    BtnOk.IsEnabled = false;
                    break;

                // Any other status leaves the label and button as they were after the previous
                // key.
                default:
                    break;
            }
        }
        #endregion
    }
}
