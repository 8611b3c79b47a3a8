/*
 * Edits a PrinterConfig in a modal dialog: the printer type, an extruder count from 1 to 3, and a
 * material profile for each extruder. The constructor fills the combo boxes from the config and
 * from the loaded material profiles. Changing the extruder count enables only that many material
 * combos and gives empty ones a default material. OK checks that every enabled extruder has a
 * material, then writes the choices back, saves and closes. Window_Closing runs the same check and
 * asks before an incomplete setup may close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using BuildConfigData;
using System.Media;

namespace Axon
{
    /// <summary>
    /// Interaction logic for DlgPrinterSetup.xaml
    /// </summary>
    public partial class DlgPrinterSetup : Window
    {
        /// <summary>
        /// The index in this array is cast to PrinterConfig.PrinterType_ in BtnOK_Click and
        /// assigned from it in the constructor, so the order of names must follow that enum.
        /// </summary>
        readonly private string[] PrinterTypeNames = { "Cube X" };
        /// <summary>
        /// The config passed in is edited in place and saved only when OK passes validation.
        /// </summary>
        PrinterConfig PrinterConfig;

        /// <summary>
        /// Write-only: all three material combos share this one list as their item source.
        /// </summary>
        private List<MaterialProfile> MaterialProfiles 
        { 
            set
            {
                CmbExtruder1Material.ItemsSource = value;
                CmbExtruder2Material.ItemsSource = value;
                CmbExtruder3Material.ItemsSource = value;
            }
        }

        /// <summary>
        /// IscancelEnabled only toggles the Cancel button; the config is read here and nothing is
        /// written back until OK.
        /// </summary>
        internal DlgPrinterSetup(PrinterConfig printerConfig, bool IscancelEnabled)
        {
            InitializeComponent();

            CmbPrinterType.ItemsSource = PrinterTypeNames;

            CmbNumExtruders.Items.Add(1);

            BtnCancel.IsEnabled = IscancelEnabled;

            PrinterConfig = printerConfig;

            CmbPrinterType.SelectedIndex = (int)PrinterConfig.PrinterType;
            // Rebuilds the count list as 1, 2, 3; no count is selected at this point, so the index
            // it restores is -1.
            SetNumExtruders();

            // Profiles must be in place before a count is selected, because selecting one fires
            // CmbNumExtruders_SelectionChanged, which assigns the default material by value.
            MaterialProfiles = ProfileManager.LoadMaterialProfiles();
           
            CmbNumExtruders.SelectedValue = PrinterConfig.NumExtruders;

            // Saved materials are then applied over those defaults, matched by Name; a missing
            // profile or one named "None" leaves the default or empty selection.
            if ((PrinterConfig.Extruder1MaterialProfile != null) && (PrinterConfig.Extruder1MaterialProfile.Name != "None"))
                CmbExtruder1Material.SelectedValue = PrinterConfig.Extruder1MaterialProfile.Name;

            if ((PrinterConfig.Extruder2MaterialProfile != null) && (PrinterConfig.Extruder2MaterialProfile.Name != "None"))
                CmbExtruder2Material.SelectedValue = PrinterConfig.Extruder2MaterialProfile.Name;
            
            if ((PrinterConfig.Extruder3MaterialProfile != null) && (PrinterConfig.Extruder3MaterialProfile.Name != "None"))
                CmbExtruder3Material.SelectedValue = PrinterConfig.Extruder3MaterialProfile.Name;
        }

        private void CmbPrinterType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetNumExtruders();
        }

        private void CmbNumExtruders_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the items in SetNumExtruders raises this event with no selected item, hence
            // the null check.
            if (CmbNumExtruders.SelectedItem != null)
            {
                // 1 Extruder
                if ((int)CmbNumExtruders.SelectedItem == 1)
                {
                    CmbExtruder1Material.IsEnabled = true;
                    CmbExtruder2Material.IsEnabled = false;
                    // Disabled combos are cleared so that BtnOK_Click stores them as the "None"
                    // profile.
                    CmbExtruder2Material.SelectedIndex = -1;
                    CmbExtruder3Material.IsEnabled = false;
                    CmbExtruder3Material.SelectedIndex = -1;

                    // An enabled combo with no material gets "PLA white"; if no loaded profile
                    // matches that value, the combo stays empty and OK refuses to close.
                    if (CmbExtruder1Material.SelectedIndex == -1)
                        CmbExtruder1Material.SelectedValue = "PLA white";
                }
                // 2 Extruders
                if ((int)CmbNumExtruders.SelectedItem == 2)
                {
                    CmbExtruder1Material.IsEnabled = true;
                    CmbExtruder2Material.IsEnabled = true;
                    CmbExtruder3Material.IsEnabled = false;
                    CmbExtruder3Material.SelectedIndex = -1;

                    if (CmbExtruder1Material.SelectedIndex == -1)
                        CmbExtruder1Material.SelectedValue = "PLA white";
                    if (CmbExtruder2Material.SelectedIndex == -1)
                        CmbExtruder2Material.SelectedValue = "PLA white";
                }
                // 3 Extruders
                if ((int)CmbNumExtruders.SelectedItem == 3)
                {
                    CmbExtruder1Material.IsEnabled = true;
                    CmbExtruder2Material.IsEnabled = true;
                    CmbExtruder3Material.IsEnabled = true;

                    if (CmbExtruder1Material.SelectedIndex == -1)
                        CmbExtruder1Material.SelectedValue = "PLA white";
                    if (CmbExtruder2Material.SelectedIndex == -1)
                        CmbExtruder2Material.SelectedValue = "PLA white";
                    if (CmbExtruder3Material.SelectedIndex == -1)
                        CmbExtruder3Material.SelectedValue = "PLA white";
                }
                
            }
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            // SelectedIndex 0, 1 and 2 stand for 1, 2 and 3 extruders, in the order
            // SetNumExtruders adds them, and each enabled extruder needs a material; for example,
            // index 1 with extruder 2 empty fails and the dialog stays open.
            if ((CmbNumExtruders.SelectedIndex == -1) ||
                (CmbNumExtruders.SelectedIndex == 0 && CmbExtruder1Material.SelectedItem == null) ||
                (CmbNumExtruders.SelectedIndex == 1 && (CmbExtruder1Material.SelectedItem == null || CmbExtruder2Material.SelectedItem == null)) ||
                (CmbNumExtruders.SelectedIndex == 2 && (CmbExtruder1Material.SelectedItem == null || CmbExtruder2Material.SelectedItem == null || CmbExtruder3Material.SelectedItem == null)))
            {
                e.Handled = true;

                return;
            }

            // Save the changes
            PrinterConfig.PrinterType = (PrinterConfig.PrinterType_)CmbPrinterType.SelectedIndex;
            PrinterConfig.NumExtruders = (int)CmbNumExtruders.SelectedValue;
            // A null selection, such as an extruder beyond the count, is stored as the profile
            // loaded under the name "None", which the constructor skips when the dialog is
            // reopened.
            PrinterConfig.Extruder1MaterialProfile = (CmbExtruder1Material.SelectedItem as MaterialProfile) == null ? MaterialProfile.Load("None") : (CmbExtruder1Material.SelectedItem as MaterialProfile);
            PrinterConfig.Extruder2MaterialProfile = (CmbExtruder2Material.SelectedItem as MaterialProfile) == null ? MaterialProfile.Load("None") : (CmbExtruder2Material.SelectedItem as MaterialProfile);
            PrinterConfig.Extruder3MaterialProfile = (CmbExtruder3Material.SelectedItem as MaterialProfile) == null ? MaterialProfile.Load("None") : (CmbExtruder3Material.SelectedItem as MaterialProfile);

            PrinterConfig.Save();

            // Validation has already passed here, so the check in Window_Closing that runs on
            // Close will not prompt.
            DialogResult = true;
            this.Close();
        }

        private void SetNumExtruders()
        {
            // The old index is restored after the list is rebuilt, and an index past the new end
            // falls back to the last item; for example, a saved -1 is below the count of 3 and is
            // kept, leaving nothing selected.
            int savedNumExtruderSelection = CmbNumExtruders.SelectedIndex;

            CmbNumExtruders.Items.Clear();
            CmbNumExtruders.Items.Add(1);
            CmbNumExtruders.Items.Add(2);
            CmbNumExtruders.Items.Add(3);

            if (savedNumExtruderSelection < CmbNumExtruders.Items.Count)
            {
                CmbNumExtruders.SelectedIndex = savedNumExtruderSelection;
            }
            else
                CmbNumExtruders.SelectedIndex = CmbNumExtruders.Items.Count - 1;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {

        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // This is the same check as in BtnOK_Click, run whenever the window is about to close.
            if ((CmbNumExtruders.SelectedIndex == -1) ||
                (CmbNumExtruders.SelectedIndex == 0 && CmbExtruder1Material.SelectedItem == null) ||
                (CmbNumExtruders.SelectedIndex == 1 && (CmbExtruder1Material.SelectedItem == null || CmbExtruder2Material.SelectedItem == null)) ||
                (CmbNumExtruders.SelectedIndex == 2 && (CmbExtruder1Material.SelectedItem == null || CmbExtruder2Material.SelectedItem == null || CmbExtruder3Material.SelectedItem == null)))
            {
                bool? result = new DlgMessage(this, "The Printer Configuration is not configured properly.\nDo you want to close this window?", "Yes", "No").ShowDialog();

                // Only an explicit No cancels the close; a null result lets the window close.
                if (result == false)
                {
                    e.Cancel = true;
                }
            }
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            string exePath = System.Windows.Forms.Application.StartupPath;

            // Expects CubeXHelp.chm in the application's startup folder and opens it at a fixed
            // topic id.
            System.Windows.Forms.Help.ShowHelp(null, exePath + "\\CubeXHelp.chm", System.Windows.Forms.HelpNavigator.TopicId, "25");
        }

        private void Window_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                // F1 reuses the help button handler, which ignores its event arguments, so null is
                // passed.
                this.BtnHelp_Click(sender, null);
            }
        }
    }
}
