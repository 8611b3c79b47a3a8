/*
 * Lets the user choose and edit a build style profile: layer thickness, part density or speed
 * mode, support type, fine feature preservation, and the raft and support materials. When the user
 * picks another profile in the combo box, the control values are first written back into the
 * profile shown until now and saved, and then the new profile's values are loaded into the
 * controls. Each thickness, density or speed change calls SetMaterials, which rebuilds the raft
 * and support lists from MaterialProfiles and the materials loaded in the printer's three jets.
 * SetMaterials reads both MaterialProfiles and PrinterConfig, so both must be set before a profile
 * is selected. A change of material runs a bounds check through the caller's delegate, and OK
 * stays disabled while any jet is out of bounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

using Petzold.Media3D;

namespace Axon
{
   /// <summary>
    /// Interaction logic for DlgBuildSettings.xaml
    /// </summary>
    public partial class DlgBuildSettings : Window
    {
        #region Constants

        private const float SpeedMultMaxRPM = 90.0F;
        private const float ObjectFirstLayerFlowRateMultiplier = 1.5F;

        #endregion

        #region Fields

        /// <summary>
        /// The density mode used to filter the material lists. It becomes SPEED only through the
        /// speed checkbox, and falls back to MEDIUM when speed mode is cleared.
        /// </summary>
        private BuildConfigData.BuildStyleProfile.DensityMode selectedPartDensityMode = BuildConfigData.BuildStyleProfile.DensityMode.MEDIUM;
        /// <summary>
        /// The profile that the controls currently show. It receives the control values and is
        /// saved when another profile is selected or a new one is created. It is null before the
        /// first selection and after a delete, so nothing is written back then.
        /// </summary>
        private BuildConfigData.BuildStyleProfile lastSelectedBuildStyleProfile;
        /// <summary>
        /// The thickness used to filter the material lists. It stays 0 until a radio handler or a
        /// profile load sets it.
        /// </summary>
        private float selectedLayerThickness;

        /// <summary>
        /// Above 1, fine feature preservation is locked off. The value also bounds the loop that
        /// sets LineWidthCompensation.
        /// </summary>
        private byte numberMaterials = 0;

        /// <summary>
        /// The caller supplies this. It returns false when the model does not fit for the given
        /// jet, and raftAllowance says whether that jet also prints the raft.
        /// </summary>
        internal delegate bool ShellsWithinExtruderBounds(BuildConfigData.PrinterConfig.Extruder extruder, bool raftAllowance);
        private ShellsWithinExtruderBounds shellsWithinExtruderBounds;

        /// <summary>
        /// These tell SetMaterials which kinds of entry go into the raft and support lists. Set
        /// them before the lists are built.
        /// </summary>
        private SupportRaftDisplayType allowedRaftDisplayType = SupportRaftDisplayType.ENABLED;
        private SupportRaftDisplayType allowedSupportsDisplayType = SupportRaftDisplayType.ENABLED;

        #endregion

        #region Properties

        internal BuildConfigData.PrinterConfig PrinterConfig { get; set; }
        /// <summary>
        /// Backed directly by the profile combo's ItemsSource, so assigning a list replaces the
        /// combo's items. The getter returns null when no source is set.
        /// </summary>
        internal List<BuildConfigData.BuildStyleProfile> BuildStyleProfiles
        {
            get
            {
                return (List<BuildConfigData.BuildStyleProfile>)CmbBuildStyleProfile.ItemsSource;
            }
            set
            {
                CmbBuildStyleProfile.ItemsSource = value;
            }
        }
        internal List<BuildConfigData.MaterialProfile> MaterialProfiles { get; set; }

        /// <summary>
        /// Selects a profile by name, the same way the new and delete handlers do. The resulting
        /// selection change loads that profile into the controls.
        /// </summary>
        internal string SelectedBuildStyleProfileName
        {
            set
            {
                CmbBuildStyleProfile.SelectedValue = value;
            }
        }

        /// <summary>
        /// Null when the combo has no selection.
        /// </summary>
        internal BuildConfigData.BuildStyleProfile SelectedBuildStyleProfile
        {
            get
            {
                return (BuildConfigData.BuildStyleProfile)CmbBuildStyleProfile.SelectedItem;
            }
        }

        public string OKbuttonText
        {
            set
            {
                BtnOK.Content = value;
            }
        }

        public enum SupportRaftDisplayType { DISABLEDOFF = 0, DISABLEDON = 1, ENABLED = 2 }

        public SupportRaftDisplayType AllowedRaftDisplayType
        {
            set
            {
                allowedRaftDisplayType = value;
            }
        }

        public SupportRaftDisplayType AllowedSupportsDisplayType
        {
            set
            {
                allowedSupportsDisplayType = value;
            }
        }

        #endregion

        #region Constructors

        // This registers a class handler for every TextBox in the application, not only those in
        // this dialog. A mouse press on any TextBox therefore reaches TextBox_GotFocus, despite the
        // handler's name. It is registered once, with static handlers, so no dialog is kept alive.
        static DlgBuildSettings()
        {
            EventManager.RegisterClassHandler(typeof(TextBox), MouseDownEvent, new RoutedEventHandler(TextBox_GotFocus));
        }

        /// <summary>
        /// Stores the printer configuration, the material count and the bounds callback.
        /// MaterialProfiles and BuildStyleProfiles are supplied afterwards through their
        /// properties. With more than one material, fine feature preservation is disabled and its
        /// explanation text is shown.
        /// </summary>
        internal DlgBuildSettings(BuildConfigData.PrinterConfig printerConfig, byte numberMaterials, ShellsWithinExtruderBounds shellsWithinExtruderBounds)
        {
            this.InitializeComponent();

            this.PrinterConfig = printerConfig;
            this.numberMaterials = numberMaterials;
            this.shellsWithinExtruderBounds = shellsWithinExtruderBounds;


            if (numberMaterials > 1)
            {
                // Single material tooth not supported in dual material mode
                this.ChkFineFeaturePreservation.IsEnabled = false;
                this.TxtFineFeaturePreservation.IsEnabled = false;

                this.TxtFineFeaturePreservationDetails.Visibility = System.Windows.Visibility.Visible;
            }
        }

        #endregion

        #region Private event handlers

        /// <summary>
        /// Runs for a mouse press on any TextBox. If the box is not focused yet, SelectAll is
        /// posted to the dispatcher, so it runs after the press has been handled and focus has
        /// moved. A press on a box that already has focus keeps normal caret placement.
        /// </summary>
        private static void TextBox_GotFocus(Object sender, RoutedEventArgs e)
        {
            if (!((TextBox)sender).IsFocused)
                ((TextBox)sender).Dispatcher.BeginInvoke(new Action<object>(SelectAll), sender);
        }

        // Select the text in a TextBox.
        private static void SelectAll(Object sender)
        {
            (sender as TextBox).SelectAll();
        }

        /// <summary>
        /// Checks the RdoZ025 and medium density radios, then locks every thickness and density
        /// radio so they cannot disagree with speed mode. The last step rebuilds the material lists
        /// after the mode has become SPEED. selectedLayerThickness is not set here, so it keeps
        /// whatever the thickness handler last stored.
        /// </summary>
        private void ChkSpeedMode_Checked(object sender, RoutedEventArgs e)
        {
            RdoZ025.IsChecked = true;
            RdoDensityMedium.IsChecked = true;
            RdoZ006.IsEnabled = false;
            RdoZ01.IsEnabled = false;
            RdoZ0125.IsEnabled = false;
            RdoZ025.IsEnabled = false;
            RdoZ05.IsEnabled = false;
            RdoDensityHollow.IsEnabled = false;
            RdoDensityThin.IsEnabled = false;
            RdoDensityMedium.IsEnabled = false;
            RdoDensityThick.IsEnabled = false;
            this.selectedPartDensityMode = BuildConfigData.BuildStyleProfile.DensityMode.SPEED;
            SetMaterials(this.selectedLayerThickness, this.selectedPartDensityMode);
        }

        /// <summary>
        /// Unlocks the radios and returns to MEDIUM whichever density radio is checked. Speed mode
        /// leaves the medium radio checked, so the two normally agree.
        /// </summary>
        private void ChkSpeedMode_Unchecked(object sender, RoutedEventArgs e)
        {
            RdoZ006.IsEnabled = true;
            RdoZ01.IsEnabled = true;
            RdoZ0125.IsEnabled = true;
            RdoZ025.IsEnabled = true;
            RdoZ05.IsEnabled = true;
            RdoDensityHollow.IsEnabled = true;
            RdoDensityThin.IsEnabled = true;
            RdoDensityMedium.IsEnabled = true;
            RdoDensityThick.IsEnabled = true;
            this.selectedPartDensityMode = BuildConfigData.BuildStyleProfile.DensityMode.MEDIUM;
            SetMaterials(this.selectedLayerThickness, this.selectedPartDensityMode);
        }

        /// <summary>
        /// All thickness radios share this handler. It reads whichever radio is checked rather than
        /// the sender, and falls back to LayerThicknessZ025 when none of the other four is checked.
        /// The material lists are rebuilt for the new thickness with the current mode.
        /// </summary>
        private void RdoZ_Checked(object sender, RoutedEventArgs e)
        {
            if (this.RdoZ006.IsChecked == true)
                this.selectedLayerThickness = AxonDataTypes.LayerThicknessZ006;
            else if (this.RdoZ01.IsChecked == true)
                this.selectedLayerThickness = AxonDataTypes.LayerThicknessZ01;
            else if (this.RdoZ0125.IsChecked == true)
                this.selectedLayerThickness = AxonDataTypes.LayerThicknessZ0125;
            else if (this.RdoZ05.IsChecked == true)
                this.selectedLayerThickness = AxonDataTypes.LayerThicknessZ05;
            else
                this.selectedLayerThickness = AxonDataTypes.LayerThicknessZ025;
            SetMaterials(this.selectedLayerThickness, this.selectedPartDensityMode);
        }

        /// <summary>
        /// The mode is reset to MEDIUM and then overridden by the checked radio, so the medium
        /// radio and the case with no radio checked both give MEDIUM. This handler never produces
        /// SPEED.
        /// </summary>
        private void RdoDensity_Checked(object sender, RoutedEventArgs e)
        {
            selectedPartDensityMode = BuildConfigData.BuildStyleProfile.DensityMode.MEDIUM;
            if (this.RdoDensityHollow.IsChecked == true)
                this.selectedPartDensityMode = BuildConfigData.BuildStyleProfile.DensityMode.HOLLOW;
            else if (this.RdoDensityThin.IsChecked == true)
                this.selectedPartDensityMode = BuildConfigData.BuildStyleProfile.DensityMode.THIN;
            else if (this.RdoDensityThick.IsChecked == true)
                this.selectedPartDensityMode = BuildConfigData.BuildStyleProfile.DensityMode.THICK;
            SetMaterials(this.selectedLayerThickness, this.selectedPartDensityMode);
        }

        /// <summary>
        /// Switching profiles first saves the edits to the previous one, then loads the new profile
        /// into the radios, the checkboxes and the raft and support combos. If a stored raft or
        /// support name is missing from the rebuilt list, that combo is left with no selection,
        /// which BtnOK_Click rejects.
        /// </summary>
        private void CmbBuildStyleProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems != null)
            {
                // save the last selected profile
                if (lastSelectedBuildStyleProfile != null)
                {
                    WriteSettingsToBuildStyleProfile(lastSelectedBuildStyleProfile);
                    // The save happens on every switch, even when nothing was edited.
                    lastSelectedBuildStyleProfile.Save(BuildConfigData.BuildStyleProfile.BuildStyleProfilesDirectory);
                }

                BuildConfigData.BuildStyleProfile buildStyleProfile = CmbBuildStyleProfile.SelectedItem as BuildConfigData.BuildStyleProfile;

                if (buildStyleProfile != null)
                {
                    // Only the profile named Default is protected from deletion.
                    // BtnDeleteProfile_Click makes the same check.
                    if (this.SelectedBuildStyleProfile.Name.CompareTo("Default") == 0)
                    {
                        BtnDeleteProfile.IsEnabled = false;
                    }
                    else
                    {
                        BtnDeleteProfile.IsEnabled = true;
                    }

                    // Thicknesses are matched by exact float equality against the same constants
                    // the dialog writes. A stored value outside these five leaves the radios and
                    // selectedLayerThickness as they were.
                    if (buildStyleProfile.LayerThickness == AxonDataTypes.LayerThicknessZ006)
                    {
                        this.RdoZ006.IsChecked = true;
                        this.selectedLayerThickness = AxonDataTypes.LayerThicknessZ006;
                    }
                    else if (buildStyleProfile.LayerThickness == AxonDataTypes.LayerThicknessZ01)
                    {
                        this.RdoZ01.IsChecked = true;
                        this.selectedLayerThickness = AxonDataTypes.LayerThicknessZ01;
                    }
                    else if (buildStyleProfile.LayerThickness == AxonDataTypes.LayerThicknessZ0125)
                    {
                        this.RdoZ0125.IsChecked = true;
                        this.selectedLayerThickness = AxonDataTypes.LayerThicknessZ0125;
                    }
                    else if (buildStyleProfile.LayerThickness == AxonDataTypes.LayerThicknessZ025)
                    {
                        this.RdoZ025.IsChecked = true;
                        this.selectedLayerThickness = AxonDataTypes.LayerThicknessZ025;
                    }
                    else if (buildStyleProfile.LayerThickness == AxonDataTypes.LayerThicknessZ05)
                    {
                        this.RdoZ05.IsChecked = true;
                        this.selectedLayerThickness = AxonDataTypes.LayerThicknessZ05;
                    }

                    // The mode is set before the radios so the lists are built for the right mode.
                    // Checking a radio still fires RdoDensity_Checked, which may recompute the
                    // mode from the radios. Speed mode is left first, unlocking the radios; for
                    // SPEED, the medium radio is checked first and the speed checkbox second, so
                    // the checkbox handler sets SPEED last.
                    this.chkSpeedMode.IsChecked = false;
                    selectedPartDensityMode = buildStyleProfile.PartDensityMode;

                    switch (buildStyleProfile.PartDensityMode)
                    {
                        case BuildConfigData.BuildStyleProfile.DensityMode.HOLLOW:
                            this.RdoDensityHollow.IsChecked = true;
                            break;
                        case BuildConfigData.BuildStyleProfile.DensityMode.THIN:
                            this.RdoDensityThin.IsChecked = true;
                            break;
                        case BuildConfigData.BuildStyleProfile.DensityMode.MEDIUM:
                            this.RdoDensityMedium.IsChecked = true;
                            break;
                        case BuildConfigData.BuildStyleProfile.DensityMode.THICK:
                            this.RdoDensityThick.IsChecked = true;
                            break;
                        case BuildConfigData.BuildStyleProfile.DensityMode.SPEED:
                            this.RdoDensityMedium.IsChecked = true;
                            this.chkSpeedMode.IsChecked = true;
                            break;
                    }

                    // Runs again with the final thickness and mode, so the lists match the loaded
                    // profile whichever radio events fired above.
                    SetMaterials(this.selectedLayerThickness, this.selectedPartDensityMode);

                    // A support type other than LINES or POINTS leaves the support radios as they
                    // were.
                    if (buildStyleProfile.SupportType == BuildConfigData.BuildStyleProfile.SupportType_.LINES)
                    {
                        this.RdoSupportTypeLines.IsChecked = true;
                    }
                    else if (buildStyleProfile.SupportType == BuildConfigData.BuildStyleProfile.SupportType_.POINTS)
                    {
                        this.RdoSupportTypePoints.IsChecked = true;
                    }

                    // With one material, NORMAL unchecks fine feature preservation and TOOTH
                    // checks it. Any other mode leaves the checkbox unchanged.
                    if (numberMaterials > 1 || buildStyleProfile.DetailAccuracyMode == BuildConfigData.BuildStyleProfile.DetailAccuracyMode_.NORMAL)
                    {
                        // Single material tooth not supported in dual material mode
                        this.ChkFineFeaturePreservation.IsChecked = false;
                    }
                    else if (buildStyleProfile.DetailAccuracyMode == BuildConfigData.BuildStyleProfile.DetailAccuracyMode_.TOOTH)
                    {
                        this.ChkFineFeaturePreservation.IsChecked = true;
                    }

                    // These are set after SetMaterials, so the stored names are matched against
                    // lists built for this profile's thickness and mode.
                    this.CmbRaftMaterial.SelectedValue = buildStyleProfile.RaftMaterialProfileName;
                    this.CmbSupportMaterial.SelectedValue = buildStyleProfile.SupportMaterialProfileName;

                    // Recorded last, so the next switch writes the controls back into this
                    // profile.
                    lastSelectedBuildStyleProfile = buildStyleProfile;
                }
            }
        }

        private void CmbRaftMaterial_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CheckMaterialsBounds();
        }

        private void CmbSupportMaterial_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CheckMaterialsBounds();
        }

        /// <summary>
        /// Clears the status, then checks jets one, two and three in that order. The || stops at
        /// the first jet that is out of bounds, so the status names only that jet. OK is enabled
        /// only when no jet fails. A jet with no material counts as within bounds.
        /// </summary>
        private void CheckMaterialsBounds()
        {
            this.LblStatus.Content = string.Empty;
            if (CheckExtruderMaterialBounds(this.PrinterConfig.Extruder1MaterialProfile, BuildConfigData.PrinterConfig.Extruder.ONE) ||
                CheckExtruderMaterialBounds(this.PrinterConfig.Extruder2MaterialProfile, BuildConfigData.PrinterConfig.Extruder.TWO) ||
                CheckExtruderMaterialBounds(this.PrinterConfig.Extruder3MaterialProfile, BuildConfigData.PrinterConfig.Extruder.THREE))
            {
                BtnOK.IsEnabled = false;
            }
            else
            {
                BtnOK.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns true when the jet is out of bounds, the opposite sense to the delegate's result.
        /// It also writes the warning to LblStatus.
        /// </summary>
        private bool CheckExtruderMaterialBounds(BuildConfigData.MaterialProfile extruderMaterial, BuildConfigData.PrinterConfig.Extruder extruder)
        {
            if (extruderMaterial == null)
            {
                return false;
            }

            bool outOfBounds = false;

            //setup raft allowance for selected raft material
            bool raftAllowance = true;
            // With no raft material selected, every jet gets the raft allowance. Otherwise only a
            // jet whose material has the raft material's name gets it. For example, if the raft
            // uses jet two's material, raftAllowance is true for jet two and false for jets one
            // and three, unless they load a material of the same name.
            if (this.CmbRaftMaterial.SelectedItem != null)
            {
                raftAllowance = extruderMaterial.Name == ((BuildConfigData.MaterialProfile)this.CmbRaftMaterial.SelectedItem).Name;
            }

            if (!shellsWithinExtruderBounds(extruder, raftAllowance))
            {
                // The jet number shown is the integer value of the Extruder enum.
                this.LblStatus.Content = "WARNING: Model out of bounds for print jet " + (int)extruder;
                outOfBounds = true;
            }

            return outOfBounds;
        }

        private void ChkFineFeaturePreservation_Checked(object sender, RoutedEventArgs e)
        {
            this.TxtFineFeaturePreservation.IsEnabled = true;
        }

        private void ChkFineFeaturePreservation_Unchecked(object sender, RoutedEventArgs e)
        {
            this.TxtFineFeaturePreservation.IsEnabled = false;
        }


        /// <summary>
        /// Each of the three part material combos triggers the same check across all jets.
        /// </summary>
        private void CmbPartMaterialM1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CheckMaterialsBounds();
        }

        private void CmbPartMaterialM2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CheckMaterialsBounds();
        }

        private void CmbPartMaterialM3_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CheckMaterialsBounds();
        }

        /// <summary>
        /// Rebuilds the raft and support lists from MaterialProfiles. A "None" entry is loaded
        /// first so it heads each list that offers it. A material is offered only if it is loaded
        /// in one of the three jets and has a thickness/density profile that matches exactly
        /// (float equality on thickness). The display types act as follows: 0 offers only None entries, 1 offers only
        /// real materials, and any other value offers both.
        /// </summary>
        private void SetMaterials(float selectedLayerThickness, BuildConfigData.BuildStyleProfile.DensityMode selectedPartDensityMode)
        {
            // MaterialProfiles must not be null here, because its Count is read before any check.
            List<BuildConfigData.MaterialProfile> materialSettings = new List<BuildConfigData.MaterialProfile>(MaterialProfiles.Count);
            List<BuildConfigData.MaterialProfile> raftMaterialSettings = new List<BuildConfigData.MaterialProfile>(MaterialProfiles.Count);
            List<BuildConfigData.MaterialProfile> supportsMaterialSettings = new List<BuildConfigData.MaterialProfile>(MaterialProfiles.Count);

            if (this.allowedRaftDisplayType != SupportRaftDisplayType.DISABLEDON)
            {
                raftMaterialSettings.Add(BuildConfigData.MaterialProfile.Load("None"));
            }

            if (this.allowedSupportsDisplayType != SupportRaftDisplayType.DISABLEDON)
            {
                supportsMaterialSettings.Add(BuildConfigData.MaterialProfile.Load("None"));
            }

            BuildConfigData.MaterialProfile noneMaterialProfile = null;

            foreach (BuildConfigData.MaterialProfile material in MaterialProfiles)
            {
                // Only the Load calls above give the raft and support lists their None entry. An
                // entry named None in MaterialProfiles never reaches them.
                if ((material != null) && (material.Name != "None"))
                {
                    // Test that the material is allowed i.e. is loaded in the jet
                    if (
                        ((this.PrinterConfig.Extruder1MaterialProfile != null) && (material.Name == this.PrinterConfig.Extruder1MaterialProfile.Name)) ||
                        ((this.PrinterConfig.Extruder2MaterialProfile != null) && (material.Name == this.PrinterConfig.Extruder2MaterialProfile.Name)) ||
                        ((this.PrinterConfig.Extruder3MaterialProfile != null) && (material.Name == this.PrinterConfig.Extruder3MaterialProfile.Name))
                        )
                    {
                        // Each matching thickness and density profile adds the material once more.
                        foreach (BuildConfigData.MaterialLayerThicknessDensityProfile materialLayerThicknessDensityProfile in material.MaterialLayerThicknessDensityProfiles)
                        {
                            // For example, with RdoZ025 checked and MEDIUM density, a material
                            // loaded in jet two is listed only if one of its profiles has
                            // LayerThickness exactly equal to LayerThicknessZ025 and
                            // Part_DensityMode MEDIUM.
                            if ((materialLayerThicknessDensityProfile.LayerThickness == selectedLayerThickness) &&
                                (materialLayerThicknessDensityProfile.Part_DensityMode == selectedPartDensityMode))
                            {
                                materialSettings.Add(material);

                                // SupportRaftDisplayType.ENABLED shows the materials in both drop downs
                                if (this.allowedRaftDisplayType != SupportRaftDisplayType.DISABLEDOFF)
                                {
                                    raftMaterialSettings.Add(material);
                                }

                                if (this.allowedSupportsDisplayType != SupportRaftDisplayType.DISABLEDOFF)
                                {
                                    supportsMaterialSettings.Add(material);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // make a note of the None profile so that we can ensure it is only at the top of the drop down lists and not middle
                    noneMaterialProfile = material;

                    materialSettings.Add(material);
                }
            }
            
            // The new lists replace the items in both combos. The profile handler then sets
            // SelectedValue on them, so the stored names are looked up in these lists.
            this.CmbRaftMaterial.ItemsSource = raftMaterialSettings;
            this.CmbSupportMaterial.ItemsSource = supportsMaterialSettings;

            materialSettings = new List<BuildConfigData.MaterialProfile>(materialSettings);
            materialSettings.Remove(noneMaterialProfile);
        }

        /// <summary>
        /// Asks for a name that is checked by ValidateNewBuildStyleProfileName, saves the edits to
        /// the current profile, and has ProfileManager copy the selected profile under the new
        /// name. Reloading replaces the combo's items, and selecting the new name loads it into the
        /// controls. If creation fails, an error message is shown and the selection stays as it
        /// was.
        /// </summary>
        private void BtnNewBuildStyleProfile_Click(object sender, RoutedEventArgs e)
        {
            // Get the new profile name
            DlgNewProfile dlgNewProfile = new DlgNewProfile(new DlgNewProfile.VerifyProfileNameEventHandler(ProfileManager.ValidateNewBuildStyleProfileName));
            dlgNewProfile.Owner = this;
            if (dlgNewProfile.ShowDialog() == true)
            {
                // Save the last one that I edited
                if (lastSelectedBuildStyleProfile != null)
                {
                    WriteSettingsToBuildStyleProfile(lastSelectedBuildStyleProfile);
                    lastSelectedBuildStyleProfile.Save(BuildConfigData.BuildStyleProfile.BuildStyleProfilesDirectory);
                }

                BuildConfigData.BuildStyleProfile buildStyleProfileNew = ProfileManager.CreateNewBuildStyleProfile(
                    (BuildConfigData.BuildStyleProfile)CmbBuildStyleProfile.SelectedItem, dlgNewProfile.NewEntry);
                if (buildStyleProfileNew != null)
                {
                    // Now reload the masterpart profiles
                    this.BuildStyleProfiles = ProfileManager.LoadBuildStyleProfiles();
                    CmbBuildStyleProfile.SelectedValue = dlgNewProfile.NewEntry;
                }
                else
                {
                    // Show it went wrong
                    DlgMessage dlgMessage = new DlgMessage(this, "Error saving new profile", false);
                    dlgMessage.ShowDialog();
                }
            }
        }

        /// <summary>
        /// lastSelectedBuildStyleProfile is cleared before the reload, so the selection change does
        /// not write into the deleted profile or save it. Default is then selected and loaded.
        /// </summary>
        private void BtnDeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            if (this.SelectedBuildStyleProfile.Name.CompareTo("Default") != 0)
            {
                if (ProfileManager.DeleteBuildStyleProfile(this.SelectedBuildStyleProfile) == true)
                {
                    this.lastSelectedBuildStyleProfile = null;
                    // Reload materialProfiles
                    this.BuildStyleProfiles = ProfileManager.LoadBuildStyleProfiles();
                    CmbBuildStyleProfile.SelectedValue = "Default";
                }
                else
                {
                    // Show it went wrong
                    DlgMessage dlgMessage = new DlgMessage(this, "Error deleting profile", false);
                    dlgMessage.ShowDialog();
                }
            }
        }

        /// <summary>
        /// The setup dialog works on this dialog's PrinterConfig. On a true result the lists are
        /// rebuilt, because the materials loaded in the jets may have changed.
        /// </summary>
        private void BtnPrinterConfig_Click(object sender, RoutedEventArgs e)
        {
            DlgPrinterSetup dlgPrinterSetup = new DlgPrinterSetup(this.PrinterConfig, true);
            dlgPrinterSetup.Owner = this;
            if (dlgPrinterSetup.ShowDialog() == true)
            {
                SetMaterials(this.selectedLayerThickness, this.selectedPartDensityMode);
            }
        }

        /// <summary>
        /// Resets the thickness, density, support type and fine feature controls. Speed mode and
        /// the raft and support choices are left as they are.
        /// </summary>
        private void BtnDefaultSettings_Click(object sender, RoutedEventArgs e)
        {
            RdoZ025.IsChecked = true;
            RdoDensityMedium.IsChecked = true;
            RdoSupportTypePoints.IsChecked = true;
            if (numberMaterials > 1)
            {
                this.ChkFineFeaturePreservation.IsChecked = false;
            }
            else
            {
                this.ChkFineFeaturePreservation.IsChecked = true;
            }
        }

        /// <summary>
        /// SelectedIndex is -1 when a combo has no selection, for example after a stored name was
        /// not found in the rebuilt list. The selected profile is updated only in memory here, and
        /// no save is made.
        /// </summary>
        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            if (this.CmbRaftMaterial.SelectedIndex == -1 || this.CmbSupportMaterial.SelectedIndex == -1)
            {
                MessageBox.Show(this, "Not all materials are allocated");
                return;
            }


            WriteSettingsToBuildStyleProfile((BuildConfigData.BuildStyleProfile)CmbBuildStyleProfile.SelectedItem);

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Copies the controls into the selected profile in memory. Nothing is saved or closed
        /// here.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            WriteSettingsToBuildStyleProfile((BuildConfigData.BuildStyleProfile)CmbBuildStyleProfile.SelectedItem);
        }

        /// <summary>
        /// Thickness and density are written only from a checked radio, so with none checked the
        /// profile keeps its stored value. Part material names come from the printer's three jets,
        /// at index (int)Extruder - 1, with None for an empty jet. LoadMaterials runs after those
        /// names are set.
        /// </summary>
        private void WriteSettingsToBuildStyleProfile(BuildConfigData.BuildStyleProfile buildStyleProfile)
        {
            if (RdoZ006.IsChecked == true)
                buildStyleProfile.LayerThickness = AxonDataTypes.LayerThicknessZ006;
            else if (RdoZ01.IsChecked == true)
                buildStyleProfile.LayerThickness = AxonDataTypes.LayerThicknessZ01;
            else if (RdoZ0125.IsChecked == true)
                buildStyleProfile.LayerThickness = AxonDataTypes.LayerThicknessZ0125;
            else if (RdoZ025.IsChecked == true)
                buildStyleProfile.LayerThickness = AxonDataTypes.LayerThicknessZ025;
            else if (RdoZ05.IsChecked == true)
                buildStyleProfile.LayerThickness = AxonDataTypes.LayerThicknessZ05;

            if (RdoDensityHollow.IsChecked == true)
                buildStyleProfile.PartDensityMode = BuildConfigData.BuildStyleProfile.DensityMode.HOLLOW;
            else if (RdoDensityThin.IsChecked == true)
                buildStyleProfile.PartDensityMode = BuildConfigData.BuildStyleProfile.DensityMode.THIN;
            else if (RdoDensityMedium.IsChecked == true)
                buildStyleProfile.PartDensityMode = BuildConfigData.BuildStyleProfile.DensityMode.MEDIUM;
            else if (RdoDensityThick.IsChecked == true)
                buildStyleProfile.PartDensityMode = BuildConfigData.BuildStyleProfile.DensityMode.THICK;

            // This is checked after the radios, so SPEED replaces the density radio's value, which
            // under speed mode is always MEDIUM.
            if (chkSpeedMode.IsChecked == true)
                buildStyleProfile.PartDensityMode = BuildConfigData.BuildStyleProfile.DensityMode.SPEED;

            if (this.RdoSupportTypeLines.IsChecked == true)
            {
                buildStyleProfile.SupportType = BuildConfigData.BuildStyleProfile.SupportType_.LINES;
            }
            else if (this.RdoSupportTypePoints.IsChecked == true)
            {
                buildStyleProfile.SupportType = BuildConfigData.BuildStyleProfile.SupportType_.POINTS;
            }

            if (this.ChkFineFeaturePreservation.IsChecked == true)
            {
                buildStyleProfile.DetailAccuracyMode = BuildConfigData.BuildStyleProfile.DetailAccuracyMode_.TOOTH;
            }
            else
            {
                buildStyleProfile.DetailAccuracyMode = BuildConfigData.BuildStyleProfile.DetailAccuracyMode_.NORMAL;
            }

            // A combo with no selection stores null as the name.
            buildStyleProfile.RaftMaterialProfileName = (String)CmbRaftMaterial.SelectedValue;
            buildStyleProfile.SupportMaterialProfileName = (String)CmbSupportMaterial.SelectedValue;

            buildStyleProfile.PartMaterialProfileName[(int)BuildConfigData.PrinterConfig.Extruder.ONE - 1] = (PrinterConfig.Extruder1MaterialProfile == null) ? "None" : PrinterConfig.Extruder1MaterialProfile.Name;
            buildStyleProfile.PartMaterialProfileName[(int)BuildConfigData.PrinterConfig.Extruder.TWO - 1] = (PrinterConfig.Extruder2MaterialProfile == null) ? "None" : PrinterConfig.Extruder2MaterialProfile.Name;
            buildStyleProfile.PartMaterialProfileName[(int)BuildConfigData.PrinterConfig.Extruder.THREE - 1] = (PrinterConfig.Extruder3MaterialProfile == null) ? "None" : PrinterConfig.Extruder3MaterialProfile.Name;
            buildStyleProfile.LoadMaterials();

            // With fine feature preservation checked, LineWidthCompensation 0.01 is set on each of
            // the first numberMaterials part profiles that exist. For example, with two materials,
            // indexes 0 and 1 are set and null profiles are skipped.
            if (this.ChkFineFeaturePreservation.IsChecked == true)
            {
                for (int i = 0; i < numberMaterials; i++ )
                {
                    if (buildStyleProfile.PartMaterialLayerThicknessDensityProfile(i) != null)
                    {
                        buildStyleProfile.PartMaterialLayerThicknessDensityProfile(i).LineWidthCompensation = 0.01F;
                    }
                }
            }
        }

        private void Window_Activated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Puts back the last accepted text when the box does not parse as an int or falls outside
        /// minVal to maxVal inclusive. Otherwise the new text becomes the accepted value. For
        /// example, with a range of 0 to 100 and previous text "50", "150" and "abc" both revert to
        /// "50", while "75" is kept and stored.
        /// </summary>
        private void ValidateInt(TextBox textBox, ref string previousValue, int minVal, int maxVal)
        {
            bool invalid = true;
            try
            {
                int value = int.Parse(textBox.Text);
                if (value >= minVal && value <= maxVal) invalid = false;
            }
            catch { }

            if (invalid)
                textBox.Text = previousValue;
            else
                previousValue = textBox.Text;
        }
        /// <summary>
        /// Works like ValidateInt, but float.Parse uses the current culture, so the decimal
        /// separator follows the user's locale.
        /// </summary>
        private void ValidateFloat(TextBox textBox, ref string previousValue, float minVal, float maxVal)
        {
            bool invalid = true;
            try
            {
                float value = float.Parse(textBox.Text);
                if (value >= minVal && value <= maxVal) invalid = false;
            }
            catch { }

            if (invalid)
                textBox.Text = previousValue;
            else
                previousValue = textBox.Text;
        }

        #endregion

        #region Help

        /// <summary>
        /// Opens the compiled help file in the application's startup folder at topic id "7".
        /// </summary>
        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            string startupPath = System.Windows.Forms.Application.StartupPath;

            System.Windows.Forms.Help.ShowHelp(null, startupPath + "\\CubeXHelp.chm", System.Windows.Forms.HelpNavigator.TopicId, "7");
        }

        /// <summary>
        /// F1 opens the same topic as the help button. Null stands in for the event args because
        /// BtnHelp_Click does not read them.
        /// </summary>
        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                BtnHelp_Click(sender, null);
            }
        }

        /// <summary>
        /// Returns silently if there is no main window or no help table. The topic id is looked up
        /// by the clicked element's Name. A missing key or a source that is not a FrameworkElement
        /// throws inside the try and shows the message instead. Focus then returns to this dialog.
        /// </summary>
        private void BtnHelpBuildSettings_Click(object sender, RoutedEventArgs e)
        {
            Window mainWindow = MainWindow.MainWindowInst;
            if (mainWindow == null) return;

            System.Collections.Hashtable helpTopicHashTable = MainWindow.MainWindowInst.HelpTopicHashTable;
            if (helpTopicHashTable == null) return;

            string startupPath = System.Windows.Forms.Application.StartupPath;
            try
            {
                FrameworkElement helpButton = e.Source as FrameworkElement;
                System.Windows.Forms.Help.ShowHelp(null, startupPath + "\\CubeXHelp.chm", System.Windows.Forms.HelpNavigator.TopicId, helpTopicHashTable[helpButton.Name].ToString());
            }
            catch
            {
                MessageBox.Show("No Help found");
            }
            this.Focus();
        }

        private void Ribbon_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void Ribbon_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        #endregion

    }
}
