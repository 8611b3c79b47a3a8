/*
 * Runs builds from the main window: a settings dialog, then one of three paths, namely one STL for
 * a single-material model, one STL per extruder for shells spread over extruders, or saved
 * material STLs for loaded multi-material models. Each build runs asynchronously and reports
 * through callbacks that are queued onto the dispatcher. A modal progress dialog aborts the build
 * when it closes with false; unattended builds skip it, move the output to automatedBuildFilePath
 * and shut the application down. The flat shellExtruderList of zero-based extruder indices also
 * drives material repainting, and firmware is handed to BootLoader on a background worker.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Controls.Ribbon;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using BuildConfigData;
using System.ComponentModel;
using System.Net;
using System.Reflection;
using System.Linq.Expressions;

using Petzold.Media3D;

namespace Axon
{
    public partial class MainWindow : RibbonWindow
    {
        #region Methods

        /// <summary>
        /// When you switch between 1, 2 and 3 extruders in the printer config
        /// You need to apply that change to the Material of the object in viewport
        /// </summary>
        private void ApplyExtruderChangetoModels(PrinterConfig OldPrintConfig)
        {
            // Running offset into the flat shellExtruderList: with a first model of 3 shells and a
            // second of 2, the second model's shells are entries 3 and 4, and count - modelIndex
            // maps them back to its modelShells 0 and 1.
            int modelIndex = 0;

            // Brushes come from the new config and every shell below gets its own clone, so no two
            // shells share one material instance; all three extruder profiles must be non-null
            // here.
            DiffuseMaterial extruder1Material = new DiffuseMaterial(GetMaterial(printerConfig.Extruder1MaterialProfile.Name).CloneCurrentValue().Brush);
            DiffuseMaterial extruder2Material = new DiffuseMaterial(GetMaterial(printerConfig.Extruder2MaterialProfile.Name).CloneCurrentValue().Brush);
            DiffuseMaterial extruder3Material = new DiffuseMaterial(GetMaterial(printerConfig.Extruder3MaterialProfile.Name).CloneCurrentValue().Brush);

            foreach (ModelsInfo modelInfo in modelsInfoList)
            {
                for (int count = modelIndex; count < modelIndex + modelInfo.modelShells.Count; count++)
                {
                    //Check if there is a case of removal of extruder, if so you need to grab
                    //the previous shells and redraw them as extruder1
                    if (!(OldPrintConfig.NumExtruders.Equals(printerConfig.NumExtruders)))
                    {
                        // When extruders are removed, shells on a dropped extruder are reassigned:
                        // going to 2 moves index 2 to 1 with extruder 2's material, and going to 1
                        // moves indices 1 and 2 to 0 with extruder 1's material, since index 0 is
                        // extruder 1.
                        if (OldPrintConfig.NumExtruders > printerConfig.NumExtruders)
                        {
                            if (printerConfig.NumExtruders == 2)
                            {
                                if (shellExtruderList[count] == 2)
                                {
                                    shellExtruderList[count] = 1;
                                    ((GeometryModel3D)((ModelVisual3D)modelInfo.modelShells[count - modelIndex]).Content).BackMaterial = extruder2Material.CloneCurrentValue();
                                    ((GeometryModel3D)((ModelVisual3D)modelInfo.modelShells[count - modelIndex]).Content).Material = extruder2Material.CloneCurrentValue();
                                }
                            }
                            else if (printerConfig.NumExtruders == 1)
                            {
                                if (shellExtruderList[count] == 2 || shellExtruderList[count] == 1)
                                {
                                    shellExtruderList[count] = 0;
                                    ((GeometryModel3D)((ModelVisual3D)modelInfo.modelShells[count - modelIndex]).Content).BackMaterial = extruder1Material.CloneCurrentValue();
                                    ((GeometryModel3D)((ModelVisual3D)modelInfo.modelShells[count - modelIndex]).Content).Material = extruder1Material.CloneCurrentValue();
                                }
                            }
                        }
                    }

                    //Extruder1 
                    if (!(OldPrintConfig.Extruder1MaterialProfile.MaterialCode).Equals(printerConfig.Extruder1MaterialProfile.MaterialCode))
                    {
                        // Only shells on the extruder whose material code changed are repainted;
                        // shells reassigned above are checked again against their new index.
                        if (shellExtruderList[count] == 0)
                        {
                            ((GeometryModel3D)((ModelVisual3D)modelInfo.modelShells[count - modelIndex]).Content).BackMaterial = extruder1Material.CloneCurrentValue();
                            ((GeometryModel3D)((ModelVisual3D)modelInfo.modelShells[count - modelIndex]).Content).Material = extruder1Material.CloneCurrentValue();
                        }
                    }
                    //Extruder2
                    if (!OldPrintConfig.Extruder2MaterialProfile.Name.Equals("None"))
                    {
                        // Extruders 2 and 3 are only compared when the old config held a material
                        // other than "None" in that slot.
                        if (!(OldPrintConfig.Extruder2MaterialProfile.MaterialCode).Equals(printerConfig.Extruder2MaterialProfile.MaterialCode))
                        {
                            if (shellExtruderList[count] == 1)
                            {
                                ((GeometryModel3D)((ModelVisual3D)modelInfo.modelShells[count - modelIndex]).Content).BackMaterial = extruder2Material.CloneCurrentValue();
                                ((GeometryModel3D)((ModelVisual3D)modelInfo.modelShells[count - modelIndex]).Content).Material = extruder2Material.CloneCurrentValue();
                            }
                        }
                    }

                    //Extruder3
                    if (!OldPrintConfig.Extruder3MaterialProfile.Name.Equals("None"))
                    {
                        if (!(OldPrintConfig.Extruder3MaterialProfile.MaterialCode).Equals(printerConfig.Extruder3MaterialProfile.MaterialCode))
                        {
                            if (shellExtruderList[count] == 2)
                            {
                                ((GeometryModel3D)((ModelVisual3D)modelInfo.modelShells[count - modelIndex]).Content).BackMaterial = extruder3Material.CloneCurrentValue();
                                ((GeometryModel3D)((ModelVisual3D)modelInfo.modelShells[count - modelIndex]).Content).Material = extruder3Material.CloneCurrentValue();
                            }
                        }
                    }
                }
                // Advances past this model's shells so the next model's entries line up.
                modelIndex += modelInfo.modelShells.Count;
            }
        }


        private bool? ShowBuildSettingsDialog(string okButtonText)
        {
            // With nothing loaded it returns false without showing the dialog, the same result
            // callers get from a cancel.
            if (shellExtruderList.Count == 0)
            {
                return false;
            }

            bool? dlgStatus = false;
            byte numMaterials = 1;

            // Determine number of materials currently being used
            if (IsMultiExtruderBuild())
            {
                // Get extruder indices otherwise returns the same extruder 
                // index for every shell which is wrong
                List<int> extruderIndices = shellExtruderList.Distinct().ToList();

                // Counts distinct materials, not extruders: shells on indices 0, 0 and 2 give
                // indices {0, 2} and query extruders 1 and 3, and if both hold the same material
                // the count is 1. The +1 turns the zero-based index into an extruder number.
                List<string> materialList = new List<string>();
                foreach (int index in extruderIndices)
                {
                    materialList.Add(GetMaterialFromConfig(index + 1));
                }
                // Get actual material type instead of getting extruder number only
                materialList = materialList.Distinct().ToList();
                numMaterials = (byte)materialList.Count;
            }
            else
            {
                // Outside a multi-extruder build, each filled multi-material slot 2 and 3 adds one
                // to the base of 1, so both filled gives 3.
                if (multiMaterialGeometryModel3D[2] != null) numMaterials++;
                if (multiMaterialGeometryModel3D[3] != null) numMaterials++;
            }

            // The dialog receives this window's ShellsWithinExtruderBounds as a delegate to call
            // back into.
            DlgBuildSettings dlgBuildSettings = new DlgBuildSettings(printerConfig, numMaterials, new DlgBuildSettings.ShellsWithinExtruderBounds(ShellsWithinExtruderBounds));

            // When creationFileFlag is set, the raft and support choices are locked, shown on or
            // off as creationRaft and creationSupports say; otherwise both stay editable.
            if (creationFileFlag)
            {
                if (!creationRaft)
                {
                    dlgBuildSettings.AllowedRaftDisplayType = DlgBuildSettings.SupportRaftDisplayType.DISABLEDOFF;
                }
                else
                {
                    dlgBuildSettings.AllowedRaftDisplayType = DlgBuildSettings.SupportRaftDisplayType.DISABLEDON;
                }
                if (!creationSupports)
                {
                    dlgBuildSettings.AllowedSupportsDisplayType = DlgBuildSettings.SupportRaftDisplayType.DISABLEDOFF;
                }
                else
                {
                    dlgBuildSettings.AllowedSupportsDisplayType = DlgBuildSettings.SupportRaftDisplayType.DISABLEDON;
                }
            }
            else
            {
                dlgBuildSettings.AllowedRaftDisplayType = DlgBuildSettings.SupportRaftDisplayType.ENABLED;
                dlgBuildSettings.AllowedSupportsDisplayType = DlgBuildSettings.SupportRaftDisplayType.ENABLED;
            }

            dlgBuildSettings.Owner = this;
            dlgBuildSettings.MaterialProfiles = ProfileManager.LoadMaterialProfiles();
            dlgBuildSettings.BuildStyleProfiles = this.GalCatProfile.ItemsSource as List<BuildStyleProfile>;
            dlgBuildSettings.SelectedBuildStyleProfileName = this.GalProfile2.SelectedValue as string;
            dlgBuildSettings.OKbuttonText = okButtonText;

            // Taken from the dialog before it is shown; this is the profile saved and reselected
            // in the gallery after OK.
            selectedBuildStyleProfile = dlgBuildSettings.SelectedBuildStyleProfile;
            dlgStatus = dlgBuildSettings.ShowDialog();

            if (dlgStatus == true)
            {
                // Save the selected profile in case it was modified during the build
                selectedBuildStyleProfile.Save(BuildStyleProfile.BuildStyleProfilesDirectory);

                // Update user controls based on any profile or extruder setting changes
                this.GalCatProfile.ItemsSource = dlgBuildSettings.BuildStyleProfiles;
                this.GalProfile2.SelectedItem = selectedBuildStyleProfile;
                SetExtruderButtons();
            }

            // true on OK; false or null otherwise, as ShowDialog returned it.
            return dlgStatus;
        }

        /// <summary>
        /// Click event for the Build Settings Button
        /// </summary>
        /// <param name="sender">BtnBuildSettings</param>
        /// <param name="e"></param>
        private void BtnBuildSettings_Click(object sender, RoutedEventArgs e)
        {
            // Only shows and applies the settings; no build is started from here.
            ShowBuildSettingsDialog("OK");
        }

        /// <summary>
        /// ////////////////////////////////// Firmware Update //////////////////////
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnFirmwareUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Modal and owned by this window, so it stays above the window and blocks it until
            // closed.
            DlgFirmwareUpdate dlgFirmware = new DlgFirmwareUpdate();

            dlgFirmware.Owner = this;
            dlgFirmware.ShowInTaskbar = false;
            dlgFirmware.ShowDialog();
        }

        /// <summary>
        /// Click event for the Material Profile Editor Button
        /// </summary>
        /// <param name="sender">BtnMaterialProfileEditor</param>
        /// <param name="e"></param>
        private void BtnMaterialProfileEditor_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Click event for the Build Button
        /// </summary>
        /// <param name="sender">BtnBuild</param>
        /// <param name="e"></param>
        private void BtnBuild_Click(object sender, RoutedEventArgs e)
        {
            // With no shells loaded it returns before the settings dialog opens.
            if (shellExtruderList.Count == 0)
            {
                return;
            }

            string stlFileName;
            string stlBuildFilePath;

            // Nothing is built unless the dialog closes with true, but print margins and the
            // config binding below are refreshed in every case.
            bool? dlgStatus = ShowBuildSettingsDialog("Build");

            if (dlgStatus == true)
            {
                // Three paths: shells spread over extruders, a single model with no second
                // material loaded, or a loaded multi-material set.
                if (IsMultiExtruderBuild())
                {
                    BuildMultiExtruder();
                }
                else
                {
                    if (multiMaterialGeometryModel3D[2] == null)
                    {
                        // Derive STL path from the last loaded file path
                        stlFileName = stlFilePath[stlFilePath.Count - 1].Remove(stlFilePath[stlFilePath.Count - 1].Length - 4);
                        // The name is the last loaded path minus its 4-character extension:
                        // 'part.stl' builds 'part (rebuilt).stl' and 'part (rebuilt).build', while
                        // a file already named with (rebuilt) is rewritten in place.
                        if (!stlFileName.Contains("(rebuilt)"))
                        {
                            stlBuildFilePath = stlFileName + " (rebuilt).stl";
                            exportedBfbFilePath = stlFileName + " (rebuilt).build";
                        }
                        else
                        {
                            // If file already contained rebuild don't rename
                            // but override existing file for speed and continuous load
                            stlBuildFilePath = stlFilePath[stlFilePath.Count - 1];
                            exportedBfbFilePath = stlFileName + ".build";
                        }

                        // Old output is removed before building so the file opened on completion
                        // is not one left by an earlier build.
                        if (System.IO.File.Exists(exportedBfbFilePath))
                        {
                            System.IO.File.Delete(exportedBfbFilePath);
                        }
                        
                        // The current scene is written to the STL first because the build is
                        // started from that file path.
                        SaveStlFile(stlBuildFilePath);
                        SingleMaterialBuild(stlBuildFilePath);
                    }
                    else
                    {
                        MultiMaterialBuild();
                    }
                }
            }

            // Ensure that print margins are updated to reflect any build settings
            ProcessPrintMargins();

            // Update printer configuration with new settings            
            this.GrdPrinterConfig.DataContext = null;
            // Cleared first because assigning the same object again does not refresh bindings;
            // going through null makes every bound field reread printerConfig.
            this.GrdPrinterConfig.DataContext = printerConfig;
        }

        private void SingleMaterialBuild(string stlBuildFilePath)
        {
            if (stlBuildFilePath != null)
            {
                try
                {
                    warnSaveBuildFile = false;
                    // A new builder for each build; the field keeps it so AbortBuild can reach it.
                    norlavexGcodeBuild = new NORLAVEXGcodeBuild();
                    // currentExtruder is one-based; the modulo keeps the zero-based index within
                    // the configured count, e.g. extruder 3 on a two-extruder printer gives (3 -
                    // 1) % 2 = 0.
                    int extruder = currentExtruder - 1;
                    extruder = extruder % NumExtruders();

                    // Starts the build and returns; progress and completion arrive through the two
                    // handlers, which queue their work onto the dispatcher.
                    norlavexGcodeBuild.BeginBuildNORLAVEXGcode(stlBuildFilePath, printerConfig, selectedBuildStyleProfile, (byte)extruder, NORLAVEXBuildProgressEventHandler, NORLAVEXBuildCompletedEventHandler);
                    // Unattended builds get no dialog, so this method returns while the build
                    // continues and SingleMaterialBuildCompleted finishes the job.
                    if (this.automatedBuildFilePath == null)
                    {
                        dlgBuildProgress = new DlgBuildProgress();
                        dlgBuildProgress.Owner = this;
                        if (objectGeometryModel3D != null)
                        {
                            GeometryModel3D geometryModel3D = (GeometryModel3D)objectGeometryModel3D.Content;
                            // Layer count for the progress bar from model height, e.g. 30 mm at
                            // 0.25 mm layers gives 120.
                            dlgBuildProgress.MaxLayers = geometryModel3D.Bounds.SizeZ / selectedBuildStyleProfile.LayerThickness;
                        }
                        dlgBuildProgress.SelectedBuildStyleProfile = selectedBuildStyleProfile;
                        this.GrpBuildFile.Visibility = Visibility.Hidden;
                        bool? dlgStatus = dlgBuildProgress.ShowDialog();

                        // ShowDialog blocks until the dialog closes; a false result aborts the
                        // running build.
                        if (dlgStatus == false)
                        {
                            norlavexGcodeBuild.AbortBuild();
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Any exception while starting the build is shown as a short message, with
                    // details only in the log.
                    var message = "Build error";
                    var dlgMessage = new DlgMessage(this, message, false);
                    dlgMessage.ShowDialog();
                    DiagsLog.WriteLine(message, exception);
                }
            }
        }

        
        /// <summary>
        /// Create combined file might need in scenarios where
        /// You want one file for both extruders, and also if you want combined stl.
        /// Use cases 
        /// 1. Save the File via save option even if just Two Extruders are there.
        /// 2. As a destination spot for the Extruder[0] file if it's of 0 bytes in size.
        /// 
        /// First use for the method is for an override that saves the stl file when save option is pressed.
        /// Second use is to build the shellfilepaths
        /// </summary>
        /// <param name="build"></param>
        /// <param name="filePath"></param>
        private void CreateCombinedFile(bool build, string filePath)
        {
            // Cleared first so points from an earlier collection are not mixed in.
            extruderTranslatedPoints.Clear();
            // Starts at double.MaxValue so the first point always replaces it.
            var lowestZ = double.MaxValue;
            // Reset prior to find extents for each extruder
            ResetTranslationMeshLimit();

            foreach (ModelVisual3D visual in this.stlShellList)
            {
                // Each visual's points are read from translatedMesh after
                // UpdateObjectSizeAndPosition runs on it, so that call must come first.
                UpdateObjectSizeAndPosition(visual);
                foreach (Point3D point in translatedMesh.Positions)
                {
                    if (point.Z < lowestZ)
                    {
                        lowestZ = point.Z;
                    }

                    // maxZ is a field shared with CreateShellFiles and SetPartMinZ; it only grows
                    // here, so ResetMinZ must run before the first collection.
                    if (point.Z > maxZ)
                    {
                        maxZ = point.Z;
                    }

                    extruderTranslatedPoints.Add(point);
                }
            }

            // In build mode the combined file replaces entry 0 of shellFilePaths in the same
            // directory and its lowest Z goes to extruderMinZ[0]; otherwise the points are saved
            // to filePath and no path or extruderMinZ entry changes.
            if (build)
            {
                // Create combined.stl filename beside the existing shell files
                string sourceDir = Path.GetDirectoryName(shellFilePaths[0]);
                string destFile = string.Format("{0}\\Combined.stl", sourceDir);
                //Reset the shellfile paths
                shellFilePaths[0] = destFile;
                //Reset the extruder min for extruder 0
                extruderMinZ[0] = lowestZ;
                SaveExtruderStl(destFile);
            }
            else
            {
                SaveExtruderStl(filePath);
            }
        }

        /// <summary>
        /// Create the Shell files for the extruders.
        /// </summary>
        private void CreateShellFiles()
        {
            // Entry extruder + 1 of shellFilePaths and extruderMinZ belongs to zero-based extruder
            // 'extruder', so Extruder0.stl lands in slot 1; slot 0 is the combined file and
            // supplies the directory.
            for (int extruder = 0; extruder < NumExtruders(); extruder++)
            {
                extruderTranslatedPoints.Clear();
                var lowestZ = double.MaxValue;
                // Reset prior to find extents for each extruder
                ResetTranslationMeshLimit();

                for (int i = 0; i < stlShellList.Count; i++)
                {
                    if (shellExtruderList[i] == extruder)
                    {
                        ModelVisual3D visual = stlShellList[i];
                        UpdateObjectSizeAndPosition(visual);
                        foreach (Point3D point in translatedMesh.Positions)
                        {
                            if (point.Z < lowestZ)
                            {
                                lowestZ = point.Z;
                            }

                            if (point.Z > maxZ)
                            {
                                maxZ = point.Z;
                            }

                            extruderTranslatedPoints.Add(point);
                        }
                    }                    
                }
                string sourceDir = Path.GetDirectoryName(shellFilePaths[0]);
                // Create combined stl for each extruder indices
                string destFile = string.Format("{0}\\Extruder{1}.stl", sourceDir, extruder);
                shellFilePaths[extruder + 1] = destFile;
                extruderMinZ[extruder + 1] = lowestZ;
                // An extruder with no shells gets an empty path and keeps extruderMinZ at
                // double.MaxValue, which SetPartMinZ later turns into 0.
                if (extruderTranslatedPoints.Count > 0)
                {
                    SaveExtruderStl(destFile);
                }
                else
                 {
                    shellFilePaths[extruder + 1] = "";
                 }
            }
        }

        private void SetPartMinZ()
        {
            // Slots left at double.MaxValue had no points and become 0; maxZ then becomes the
            // height above the combined file's lowest point, e.g. points from 5 to 45 mm give 40.
            for (int i = 0; i < 4; i++)
            {
                if (extruderMinZ[i] == double.MaxValue)
                {
                    extruderMinZ[i] = 0;
                }
            }
            maxZ = maxZ - extruderMinZ[0];
        }

        private void ResetMinZ()
        {
            for (int i = 0; i < 4; i++)
            {
                // Sentinels: any real Z replaces MaxValue as a minimum and MinValue as a maximum.
                extruderMinZ[i] = double.MaxValue;
            }
            maxZ = double.MinValue;
        }

        private void BuildMultiExtruder()
        {
            try
            {                
                // Order matters: reset the sentinels, write the combined file, which sets
                // shellFilePaths[0] used for the directory, then the per-extruder files, then
                // normalise Z with SetPartMinZ.
                ResetMinZ();
                // Save combined STL to have an overall view of build
                CreateCombinedFile(true, "");
                // Save one STL per extruder
                CreateShellFiles();

                // The per-extruder paths are kept in settings; MultiMaterialBuild later reads
                // these entries and expects combined.stl beside the first.
                Axon.Properties.Settings.Default.Material1STLfilepath = shellFilePaths[1];
                Axon.Properties.Settings.Default.Material2STLfilepath = shellFilePaths[2];
                Axon.Properties.Settings.Default.Material3STLfilepath = shellFilePaths[3];
                Axon.Properties.Settings.Default.Save();

                SetPartMinZ();
                // Assumes that only build is from save process and no extruder is set to zero.
                NORLAVEXMultiMaterialBuild multiMaterialBuild = new NORLAVEXMultiMaterialBuild();
                // extruderMinZ passes each file's lowest point, with 0 for extruders that had no
                // shells.
                multiMaterialBuild.MultiMaterialBuild(printerConfig, selectedBuildStyleProfile, shellFilePaths, extruderMinZ, MultiMaterialBuildProgressEventHandler, MultiMaterialBuildCompletedEventHandler);

                // Don't show the progress bar for automated builds
                if (this.automatedBuildFilePath == null)
                {
                    dlgBuildProgress = new DlgBuildProgress();
                    dlgBuildProgress.Owner = this;
                    // maxZ is already relative to the lowest point here, so this is the layer
                    // count for the whole part.
                    dlgBuildProgress.MaxLayers = maxZ / selectedBuildStyleProfile.LayerThickness;
                    dlgBuildProgress.SelectedBuildStyleProfile = selectedBuildStyleProfile;
                    bool? dlgStatus = dlgBuildProgress.ShowDialog();

                    if (dlgStatus == false && multiMaterialBuild != null)
                    {
                        multiMaterialBuild.AbortBuild();
                    }
                }
            }
            catch (ApplicationException exception)
            {
                // Only ApplicationException is caught here; the message shows its full text and
                // nothing is logged.
                new DlgMessage(this, "Multi material build error: " + exception, false).ShowDialog();
            }
        }

        private void MultiMaterialBuild()
        {
            try
            {
                //Reset this before building the second part of the file.
                warnSaveBuildFile = false;

                // Slot 0 is combined.stl beside the Material1 file, and slots 1 to 3 come from the
                // settings entries that BuildMultiExtruder writes.
                string[] materialFilePaths = new string[4];
                materialFilePaths[0] = Path.GetDirectoryName(Axon.Properties.Settings.Default.Material1STLfilepath) + "\\combined.stl";
                materialFilePaths[1] = Axon.Properties.Settings.Default.Material1STLfilepath;
                materialFilePaths[2] = Axon.Properties.Settings.Default.Material2STLfilepath;
                materialFilePaths[3] = Axon.Properties.Settings.Default.Material3STLfilepath;
                double[] materialMinZ = new double[4];

                GeometryModel3D gmod3D0 = (GeometryModel3D)multiMaterialGeometryModel3D[0].Content;
                GeometryModel3D gmod3D1 = (GeometryModel3D)multiMaterialGeometryModel3D[1].Content;
                GeometryModel3D gmod3D2 = (GeometryModel3D)multiMaterialGeometryModel3D[2].Content;
                // Minimum Z of each loaded model's bounds; slots 0 to 2 are read without a null
                // check, and BtnBuild only reaches this method when slot 2 is set. Slot 3 is
                // optional and stays 0 when empty.
                materialMinZ[0] = gmod3D0.Bounds.Z;
                materialMinZ[1] = gmod3D1.Bounds.Z;
                materialMinZ[2] = gmod3D2.Bounds.Z;                
                if (multiMaterialGeometryModel3D[3] != null)
                {
                    GeometryModel3D gmod3D3 = (GeometryModel3D)multiMaterialGeometryModel3D[3].Content;
                    materialMinZ[3] = gmod3D3.Bounds.Z;
                }
                 NORLAVEXMultiMaterialBuild multiMaterialBuild = new NORLAVEXMultiMaterialBuild();
                multiMaterialBuild.MultiMaterialBuild(printerConfig, selectedBuildStyleProfile, materialFilePaths, materialMinZ, MultiMaterialBuildProgressEventHandler, MultiMaterialBuildCompletedEventHandler);

                // Don't show the progress bar for automated builds
                if (this.automatedBuildFilePath == null)
                {
                    dlgBuildProgress = new DlgBuildProgress();
                    dlgBuildProgress.Owner = this;
                    // The layer count comes from the single object when one is loaded, else from
                    // model 0; with neither, MaxLayers is left unset.
                    if (objectGeometryModel3D != null)
                    {
                        GeometryModel3D geometryModel3D = (GeometryModel3D)objectGeometryModel3D.Content;
                        dlgBuildProgress.MaxLayers = geometryModel3D.Bounds.SizeZ / selectedBuildStyleProfile.LayerThickness;
                    }
                    else if (multiMaterialGeometryModel3D[0] != null)
                    {
                        GeometryModel3D geometryModel3D = (GeometryModel3D)multiMaterialGeometryModel3D[0].Content;
                        dlgBuildProgress.MaxLayers = geometryModel3D.Bounds.SizeZ / selectedBuildStyleProfile.LayerThickness;
                    }
                    dlgBuildProgress.SelectedBuildStyleProfile = selectedBuildStyleProfile;
                    bool? dlgStatus = dlgBuildProgress.ShowDialog();

                    if (dlgStatus == false && multiMaterialBuild != null)
                    {
                        multiMaterialBuild.AbortBuild();
                    }
                }
            }
            catch (ApplicationException exception)
            {
                var message = "Multi material build error";
                var dlgMessage = new DlgMessage(this, message, false);
                dlgMessage.ShowDialog();
                DiagsLog.WriteLine(message, exception);
            }
        }

        private void MultiMaterialBuildProgressEventHandler(string phase, int percent)
        {
            // BeginInvoke queues the update onto the UI thread and returns at once, so the calling
            // thread never waits for the dialog.
            Dispatcher.BeginInvoke(new Action<string, int>(UpdateMultiMaterialBuildProgress), new object[] { phase, percent });
        }

        private void UpdateMultiMaterialBuildProgress(string phase, int percent)
        {
            if (dlgBuildProgress != null)
            {
                // A leading '^' marks a per-material message: '^abc' becomes 'abc' and goes to the
                // multi-material line, while other phases go to the normal progress line.
                if (phase.StartsWith("^"))
                {
                    phase = phase.Remove(0, 1);
                    dlgBuildProgress.UpdateMultiMaterialBuildProgress(phase);
                }
                else
                {
                    // Ignore spurious "Build Complete" message - it will be handled upon build completion
                    if (!(phase.StartsWith("Build complete")))
                    {
                        dlgBuildProgress.UpdateBuildProgress(phase, percent);
                    }
                }
            }
        }

        private void NORLAVEXBuildProgressEventHandler(string phase, int percent)
        {
            Dispatcher.BeginInvoke(new Action<string, int>(UpdateSingleMaterialBuildProgress), new object[] { phase, percent });
        }

        private void NORLAVEXBuildCompletedEventHandler(string result, GcodeStatistics gcodeStatistics)
        {
            // Completion is also queued on the dispatcher, with the statistics handed over
            // unchanged.
            Dispatcher.BeginInvoke(new Action<string, GcodeStatistics>(SingleMaterialBuildCompleted), new object[] { result, gcodeStatistics });
        }

        private void UpdateSingleMaterialBuildProgress(string phase, int percent)
        {
            // Ignore spurious "Build ended" message - it will be handled upon build completion
            if (!(phase.StartsWith("Build ended")))
            {
                if (dlgBuildProgress != null)
                {
                    dlgBuildProgress.UpdateBuildProgress(phase, percent);
                }
            }
        }

        private void SingleMaterialBuildCompleted(string result, GcodeStatistics gcodeStatistics)
        {
            // Only a result beginning with 'Build ended' is acted on; any other result leaves the
            // progress dialog as it is.
            if (result.StartsWith("Build ended"))
            {
                if (this.automatedBuildFilePath == null)
                {
                    BuildCompleteOpenGcodeFile(exportedBfbFilePath);
                }
                else
                {
                    // Unattended output is looked for at the last STL path with its 4-character
                    // extension replaced by .build, e.g. part.stl to part.build.
                    var exportFileName = stlFilePath[stlFilePath.Count - 1].Remove(stlFilePath[stlFilePath.Count - 1].Length - 4) + ".build";
                    if (System.IO.File.Exists(exportFileName))
                    {
                        try
                        {
                            // File.Move does not overwrite, so an existing target is deleted
                            // first; a failure is logged and the application still exits.
                            if (System.IO.File.Exists(this.automatedBuildFilePath))
                            {
                                System.IO.File.Delete(this.automatedBuildFilePath);
                            }
                            System.IO.File.Move(exportFileName, this.automatedBuildFilePath);
                        }
                        catch (Exception exception)
                        {
                            DiagsLog.WriteLine("Unattended build file save error", exception);
                        }
                    }

                    // Queued so that shutdown runs after this handler returns.
                    Dispatcher.BeginInvoke(new Action(OnBuildEndExitApplication));
                }
            }
        }

        private void OnBuildEndNoExportedFile()
        {
            // The problem message is shown when the dialog was accepted or never given a result
            // (null), not after it closed with false.
            if (dlgBuildProgress.DialogResult == true || dlgBuildProgress.DialogResult == null)
            {
                var dlgMessage = new DlgMessage(this, "The build process has encountered a problem and has halted.", false);
                dlgMessage.ShowDialog();
            }
            dlgBuildProgress.Hide();
        }

        private void OnBuildEndExitApplication()
        {
            System.Windows.Application.Current.Shutdown();
        }

        private void VerifyBfbGcode(string gcodeFilePath)
        {
            try
            {
                // Any exception from verification becomes a warning dialog and log entry; it is
                // not rethrown, so the caller carries on.
                Tests.VerifySolmelorGcode(gcodeFilePath);
            }
            catch (Exception exception)
            {
                var message = "Warning: BFB build file verify fail, this build may not print properly.";
                var dlgMessage = new DlgMessage(this, message, false);
                dlgMessage.ShowDialog();
                DiagsLog.WriteLine(message, exception);
            }
        }


        private void MultiMaterialBuildCompletedEventHandler(string mergedFilePath, GcodeStatistics gcodeStatistics)
        {

            Dispatcher.BeginInvoke(new Action<string, GcodeStatistics>(MultiMaterialBuildCompleted), new object[] { mergedFilePath, gcodeStatistics });
        }

        private void MultiMaterialBuildCompleted(string mergedFilePath, GcodeStatistics gcodeStatistics)
        {
            if (this.automatedBuildFilePath == null) // Normal handling of completion
            {
                exportedBfbFilePath = mergedFilePath;  // used by BuildCompleteOpenGcodeFile for opening file after build
                // Posted directly, bypassing the filter in UpdateMultiMaterialBuildProgress that
                // drops the builder's own 'Build complete' message.
                dlgBuildProgress.UpdateBuildProgress("Build complete", 0);
                // Opening the file and passing statistics are both queued, so they run after this
                // handler returns, in that order.
                Dispatcher.BeginInvoke(new Action<string>(BuildCompleteOpenGcodeFile), new object[] { exportedBfbFilePath });

                if (dlgBuildProgress != null)
                {
                    Dispatcher.BeginInvoke(new Action<GcodeStatistics>(dlgBuildProgress.SetBuildStatistics), new object[] { gcodeStatistics });
                }
            }
            else // automated builds needs to exit after saving file
            {
                // The merged file replaces any existing file at automatedBuildFilePath; if the
                // merged file is missing nothing is moved, but the application still shuts down.
                if (System.IO.File.Exists(mergedFilePath))
                {
                    try
                    {
                        if (System.IO.File.Exists(this.automatedBuildFilePath))
                        {
                            System.IO.File.Delete(this.automatedBuildFilePath);
                        }
                        System.IO.File.Move(mergedFilePath, this.automatedBuildFilePath);
                    }
                    catch (Exception exception)
                    {
                        DiagsLog.WriteLine("Unattended build file save error", exception);
                    }
                }

                Dispatcher.BeginInvoke(new Action(OnBuildEndExitApplication));
            }
        }

        private void BtnTest1_Click(object sender, RoutedEventArgs e)
        {
        }

        private void BtnTest2_Click(object sender, RoutedEventArgs e)
        {
        }

        /////////////////
        // For Firmware
        /////////////////
        private void RunBootLoader(Object sender, DoWorkEventArgs stateInfo)
        {
            // Runs on the worker thread: starts programming and verifying, then spins without
            // sleeping until BootLoader.GetProgress() reaches 4; returning lets RunWorkerCompleted
            // fire.
            BootLoader.ProgramVerify();

            do
            {
            } while (BootLoader.GetProgress() < 4);
        }

        private void DownloadFirmware_ProgressChangedEventHandler(object sender, ProgressChangedEventArgs e)
        {
        }

        private void DownloadFirmware_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs after RunBootLoader returns; e.Error holds any exception thrown there.
            dlgFirmwareProgress.Close();
            // First, handle the case where an exception was thrown.
            if (e.Error != null)
            {
                var message = "Error in updating firmware:\rFirmware update aborted";
                var dlgMessage = new DlgMessage(this, message, false);
                dlgMessage.ShowDialog();
                DiagsLog.WriteLine(message);
                DiagsLog.WriteLine("", e.Error);
            }
            else
            {
                string message = "Firmware Successfully Updated";
                var dlgMessage = new DlgMessage(this, message, false);
                dlgMessage.ShowDialog();
                DiagsLog.WriteLine(message);
            }            
        }
 
        public void LoadNewCubeFirmware()
        {
            // The progress window is modeless, so the download and bootloader steps below run
            // while it is shown; error paths close it, and a started update closes it in
            // DownloadFirmware_RunWorkerCompleted.
            dlgFirmwareProgress = new ProgressFirmware();
            dlgFirmwareProgress.Owner = this;
            dlgFirmwareProgress.Show();            
            try
            {
                // Downloaded firmware will have same name as app version
                using WebClient webClient = new WebClient();
                // The file name and local target are built from FirmwareVersion; the target is a
                // folder under the user's local application data.
                var firmwareFileName = "cubex_v" + FirmwareVersion + ".hex";
                var uri = "https://firmware.example/public/cube/" + firmwareFileName;
                string hexFilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\CubeX\\" + firmwareFileName;
                 
                try 
                {
                    // A synchronous download on the UI thread. On failure the error is reported
                    // and hexFilePath is set to the application's folder, and the bootloader steps
                    // below still run.
                    webClient.DownloadFile(uri, hexFilePath);                   
                }
                catch (Exception e) 
                {
                    dlgFirmwareProgress.Close();
                    firmwareFileName = "";
                    hexFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    var message = "Firmware download error:\rCheck Internet Connection.\r" + e.Message;
                    var dlgMessage = new DlgMessage(this, message, false);
                    dlgMessage.ShowDialog();
                    DiagsLog.WriteLine(message, e);
                }

                // The bootloader is initialised and detected before the file is opened; if none is
                // detected the update stops with an error.
                BootLoader.InitUpdate();
                bool bootLoaderDetect = BootLoader.DetectBootloader();
                if (bootLoaderDetect)
                {                    
                    // OpenHexFile takes directory and file name separately; 0 starts the update on
                    // a background worker, 1 reports a read error and 2 means the user cancelled.
                    int res = BootLoader.OpenHexFile(Path.GetDirectoryName(hexFilePath), Path.GetFileName(hexFilePath));
                    if (res == 0)
                    {                        
                        // A new worker for each update; RunBootLoader runs on it and
                        // DownloadFirmware_RunWorkerCompleted reports the outcome.
                        loadThreadBgWorker = new BackgroundWorker();
                        loadThreadBgWorker.DoWork += new DoWorkEventHandler(RunBootLoader);
                        loadThreadBgWorker.WorkerReportsProgress = true;
                        loadThreadBgWorker.ProgressChanged += new ProgressChangedEventHandler(DownloadFirmware_ProgressChangedEventHandler);
                        loadThreadBgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DownloadFirmware_RunWorkerCompleted);
                        loadThreadBgWorker.RunWorkerAsync();
                    }
                    else if (res == 1)
                    {
                        dlgFirmwareProgress.Close();
                        var message = "Firmware updated error:\rError reading firmware file";
                        var dlgMessage = new DlgMessage(this, message, false);
                        dlgMessage.ShowDialog();
                        DiagsLog.WriteLine(message);
                    }
                    else if (res == 2) // user cancelled
                    {
                        dlgFirmwareProgress.Close();
                    }
                }
                else
                {
                    dlgFirmwareProgress.Close();
                    var message = "Firmware updated error:\rBoot loader not detected";
                    var dlgMessage = new DlgMessage(this, message, false);
                    dlgMessage.ShowDialog();
                    DiagsLog.WriteLine(message);
                }
            }
            catch (Exception excp)
            {
                // Any other exception, from the download setup or the bootloader calls, closes the
                // progress window and is shown and logged.
                dlgFirmwareProgress.Close();
                string message = "Firmware updated error:\r" + excp.Message;
                var dlgMessage = new DlgMessage(this, message, false);
                dlgMessage.ShowDialog();
                DiagsLog.WriteLine(message, excp);
            }
        }
        private BitmapImage GetExtruderBucketImage(PrinterConfig.Extruder Extruder)
        {
            // The image name comes from the extruder's color with spaces turned into hyphens, e.g.
            // 'Light Blue' gives Light-Blue-bucket.png; a blank color uses None-bucket.png, and
            // the URI is relative to the application.
            string fileName = GetExtruderColor(Extruder).Replace(" ", "-");

            if (fileName.Trim() == "")
                fileName = "None";

            BitmapImage imageBucketMaterial = new BitmapImage(new Uri(@"Images\CubeX\" + fileName + "-bucket.png", UriKind.Relative));
            return imageBucketMaterial;
        }

        private void BtnTranslateX_Click(object sender, RoutedEventArgs e)
        {
            double delx = 0;
            // Parsed with the current culture; text that is not a number shows a warning and
            // nothing moves.
            if (!double.TryParse(TxtTranslateX.Text, out delx))
            {
                DlgMessage warningMsg = new DlgMessage(this, "Enter a valid translation value.", false);
                warningMsg.ShowDialog();
                return;
            }

            TranslateGeometry(delx, 0, 0);
        }

        bool TranslateGeometry(double TranslateX, double TranslateY, double TranslateZ)
        {
            // to see if a Model is Selected
            bool modelSelected = false;
            // Every model is visited, so with several selected the last selected one in
            // modelsInfoList is the one moved.
            foreach (ModelsInfo modelInfo in modelsInfoList)
            {
                if ((modelInfo.modelSelected) == true)
                {
                    modelSelected = true;
                    pickModelInfo = modelInfo;
                    // A copy of the starting offsets, so the move is relative: OffsetX 10 with
                    // TranslateX 5 gives 15.
                    transOriginal = modelInfo.TranslateTransform3D.Clone();
                }
            }
            // Without a selected model, a message explains how to select one and false is returned
            // with nothing moved.
            if (modelSelected == false)
            {
                DlgMessage warningMsg = new DlgMessage(this, "No model selected.\nPlease select the Model you wish to Translate with a left mouse click.", false);
                warningMsg.ShowDialog();
                return false;
            }

            // The local maxZ hides the field of the same name, so the build's maxZ is left alone.
            double minX = TD_INFINIT, minY = TD_INFINIT, minZ = TD_INFINIT, maxX = -TD_INFINIT, maxY = -TD_INFINIT, maxZ = -TD_INFINIT;

            var newPos = new Vector3D(TranslateX, TranslateY, TranslateZ);
            pickModelInfo.TranslateTransform3D.OffsetX = transOriginal.OffsetX + newPos.X;
            pickModelInfo.TranslateTransform3D.OffsetY = transOriginal.OffsetY + newPos.Y;
            pickModelInfo.TranslateTransform3D.OffsetZ = transOriginal.OffsetZ + newPos.Z;

            this.LblPositionX.Content = pickModelInfo.TranslateTransform3D.OffsetX.ToString("F1") + " mm";
            this.LblPositionY.Content = pickModelInfo.TranslateTransform3D.OffsetY.ToString("F1") + " mm";

            // Reset before we build a new box for the shells
            ResetTranslationMeshLimit();
            // Extents are the union of the moved model's shell limits; translatedMeshLimits is
            // read after UpdateObjectSizeAndPosition runs on each shell.
            foreach (ModelVisual3D visual in pickModelInfo.modelShells)
            {
                UpdateObjectSizeAndPosition(visual);
                if (translatedMeshLimits.MinX < minX)
                    minX = translatedMeshLimits.MinX;
                if (translatedMeshLimits.MinY < minY)
                    minY = translatedMeshLimits.MinY;
                if (translatedMeshLimits.MinZ < minZ)
                    minZ = translatedMeshLimits.MinZ;

                if (translatedMeshLimits.MaxX > maxX)
                    maxX = translatedMeshLimits.MaxX;
                if (translatedMeshLimits.MaxY > maxY)
                    maxY = translatedMeshLimits.MaxY;
                if (translatedMeshLimits.MaxZ > maxZ)
                    maxZ = translatedMeshLimits.MaxZ;
            }

            // extents order: min X, Y, Z, then max X, Y, Z.
            pickModelInfo.extents[0] = minX;
            pickModelInfo.extents[1] = minY;
            pickModelInfo.extents[2] = minZ;
            pickModelInfo.extents[3] = maxX;
            pickModelInfo.extents[4] = maxY;
            pickModelInfo.extents[5] = maxZ;

            // Print margins are reprocessed once the new extents are stored.
            ProcessPrintMargins();

            return true;
        }


        #endregion

    }
}
