/*
 * Handles the ribbon commands of the main window. These open, close and save build files, scale
 * and rotate the selected models and undo those changes, check the scale and rotation text boxes,
 * switch camera views, choose an extruder's shell-pick mode and run the printer configuration
 * dialog. Scale and rotate work by appending ScaleTransform3D or RotateTransform3D objects to each
 * shell's Transform3DGroup, and their undo buttons remove every transform of that type. After each
 * geometry change, AlignShellsToBed and then ProcessPrintMargins run for the model. The handlers
 * share window state: modelsInfoList and its modelSelected flags, stlFilePath, currentMaterial,
 * currentExtruder, m_InShellPickMode and the previous text of each input box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
using System.Windows.Controls.Ribbon;
using System.Xml.Serialization;
using System.Text.RegularExpressions;

namespace Axon
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : RibbonWindow
    {
        private void BtnGcodeOpen_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog fileDlg = new Microsoft.Win32.OpenFileDialog();

            fileDlg.Filter = "Build files|*.bfb;*.bfbe;*.cubex;*.gcode"; // no STL import, no camera.
            // Display OpenFileDialog by calling ShowDialog method
            Nullable<bool> result = fileDlg.ShowDialog();

            // Process open file dialog box results 
            if (result == true)
            {
                // Open document 
                string filename = fileDlg.FileName;
                // The dialog returns false or null when the user cancels, so the loaded model
                // stays as it is unless a file was actually chosen.
                OpenGcodeFile(filename);
            }
        }

        private void BtnGcodeClose_Click(object sender, RoutedEventArgs e)
        {
            CloseGcodeModel();
        }

        private void BtnGcodeSaveAs_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog fileDlg = new SaveFileDialog();

            // The default name comes from the most recently loaded path with " (rebuilt)" removed.
            // For example, "gear (rebuilt).stl" becomes "gear.stl" and then "gear". With no loaded
            // paths, the dialog opens with an empty name.
            if (stlFilePath != null && stlFilePath.Count > 0) //gcode file could be imported files - do not add only when gcode files were loaded
            {
                fileDlg.FileName = Path.GetFileNameWithoutExtension(stlFilePath[stlFilePath.Count - 1].Replace(" (rebuilt)", "")); // Default file name
            }

            // The filter order sets which extension the dialog offers first, and the user's choice
            // decides the extension of the saved file.
            fileDlg.Filter = "Cube X build files|*.cubex|BFB build files|*.bfbe";

            // Display SaveFileDialog by calling ShowDialog method 
            Nullable<bool> result = fileDlg.ShowDialog();

            if (result == true)
            {
                try
                {
                    // Write to *our* file chosen (fileDlg.FileName)  .
                    if (File.Exists(exportedBfbFilePath))
                    {
                        // Nothing is rebuilt here. The file already written to exportedBfbFilePath
                        // is copied to the chosen name, and the true argument replaces any file
                        // already there. If no exported file exists, nothing is written.
                        File.Copy(exportedBfbFilePath, fileDlg.FileName, true);
                    }
                    
                    // The unsaved-build warning is cleared even when no file was copied. A copy
                    // error is reported, and in that case the flag stays set.
                    warnSaveBuildFile = false;
                }
                catch (Exception exception)
                {
                    // Copy failures such as a locked or read-only target are shown to the user and
                    // also written to the diagnostics log with the exception.
                    var message = "Error saving build file";
                    new DlgMessage(this, message, false).ShowDialog();
                    DiagsLog.WriteLine(message, exception);
                }
            }
        }

        private void BtnScaleUp_Click(object sender, RoutedEventArgs e)
        {
            bool modelSelected = false;
            float ScalePC;

            // The box holds a percentage. Text that fails to parse stops the command before any
            // model is touched.
            if (!float.TryParse(TxtScalePC.Text, out ScalePC))
            {
                DlgMessage window = new DlgMessage(this, "Please enter a valid scale.", false);
                window.ShowDialog();
                return;
            }
            
            // Converts the percentage into a multiplier, so 150 becomes 1.5 and 50 becomes 0.5.
            // The same factor is used on all three axes, so proportions are kept.
            ScalePC = ScalePC / 100;

            // This MODIFIES the object, rather than just making a transformation
            foreach (ModelsInfo modelInfo in modelsInfoList)
            {
                if (modelInfo.modelSelected)
                {
                    modelSelected = true;

                    // Translate to Origin - Center of bed platform
                    ModelTranslate(modelInfo, -(platform_X_Offset), 0,0);

                    // The translation above first moves the platform X offset to the origin. The
                    // scale here has no centre, so it acts about (0,0,0) of the coordinates it
                    // receives.
                    ScaleSTLobject(modelInfo, ScalePC, ScalePC, ScalePC);

                    // Translate back near origin with current platform
                    ModelTranslate(modelInfo, (((modelInfo.extents[3] - modelInfo.extents[0]) / -2) - modelInfo.extents[0]) + platform_X_Offset, ((modelInfo.extents[4] - modelInfo.extents[1]) / -2) - modelInfo.extents[1], 0 - modelInfo.extents[2]);
                    // Runs once per selected model, so the margins are recomputed after each model
                    // is rescaled.
                    ProcessPrintMargins();
                }
            }

            // The warning appears only when no model in modelsInfoList had modelSelected set.
            if (!modelSelected)
            {
                DlgMessage window = new DlgMessage(this, "No Model Selected.\nPlease select the Model you wish to scale with a left mouse click.", false);
                window.ShowDialog();
            }
        }

        /// <summary>
        /// Appends one ScaleTransform3D to every shell of the model and then realigns the shells to
        /// the bed. Because the scale is added at the end of each group, it acts after the
        /// transforms already there. Repeated scales therefore compound: 2 followed by 1.5 gives 3.
        /// </summary>
        void ScaleSTLobject(ModelsInfo modelInfo, double scaleMultiplierX, double scaleMultiplierY, double scaleMultiplierZ)
        {
                                                    
            // Any exception is caught and dropped without a message. Examples are a shell whose
            // Content is not a GeometryModel3D, or a Transform that is not a Transform3DGroup,
            // which leaves the group null. Shells handled before the failure keep their new scale,
            // and AlignShellsToBed is skipped.
            try
            {
                foreach (ModelVisual3D shell in modelInfo.modelShells)
                {
                    //Find the triangles that make of the shells of the model by casting the model.
                    GeometryModel3D gm = (GeometryModel3D)shell.Content;
                    Transform3DGroup transformGroup = gm.Transform as Transform3DGroup;
                    ScaleTransform3D scale = new ScaleTransform3D(scaleMultiplierX, scaleMultiplierY, scaleMultiplierZ);
                    transformGroup.Children.Add(scale);
                }

                AlignShellsToBed(modelInfo);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Removes every ScaleTransform3D from each shell of the selected models, so all scales
        /// applied so far are undone at once, not just the last one. Rotations and other transforms
        /// in the group are left in place.
        /// </summary>
        private void BtnScaleUndo_Click(object sender, RoutedEventArgs e)
        {
            // When an object is scaled or rotated, its scale and rotate transform
            // objects are appended to the material's Transform3DGroup. Get the
            // list off the end of that collection and remove it.


            foreach (ModelsInfo modelInfo in modelsInfoList)
            {
                if (modelInfo.modelSelected)
                {
                    //Find the triangles that make of the shells of the model by casting the model.
                    foreach (ModelVisual3D shell in modelInfo.modelShells)
                    {
                        GeometryModel3D gm = (GeometryModel3D)shell.Content;
                        Transform3DGroup transformGroup = gm.Transform as Transform3DGroup;

                        // Walk through the list of transforms. If the type of this transform is the one you want to remove, copy it to the back up collection
                        Transform3DGroup removeCollection = new Transform3DGroup();
                        // Matches are gathered first and removed in a second loop. Removing items
                        // from Children while iterating over it would invalidate the enumerator
                        // and throw.
                        foreach (Transform3D trans in transformGroup.Children)
                        {
                            if (trans.GetType() == typeof(ScaleTransform3D))
                            {
                                removeCollection.Children.Add(trans);
                            }
                        }

                        // Walk through the backup collection and remove anything in it from the Transform Group
                        foreach (Transform3D trans in removeCollection.Children)
                        {
                            transformGroup.Children.Remove(trans);
                        }
                    }

                    // The model's size and position change once the scales are gone, so it is
                    // realigned to the bed and the margins are recomputed for each selected model.
                    AlignShellsToBed(modelInfo);
                    ProcessPrintMargins();
                }
            }
        }

        private void BtnRotateX_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A non-numeric entry makes Parse throw. The empty catch at the end swallows it,
                // so nothing happens and no message is shown.
                float angleX = float.Parse(TxtRotateX.Text);
                // The angle is in degrees and negated before use, so a positive entry turns the
                // other way about +X. No centre is given, so the rotation is about (0,0,0). One
                // transform object is shared by every shell of every selected model.
                RotateTransform3D rotateX = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), -angleX));

                bool modelSelected = false;

                // This MODIFIES the object, rather than just making a transformation
                foreach (ModelsInfo modelInfo in modelsInfoList)
                {
                    if (modelInfo.modelSelected)
                    {
                        modelSelected = true;

                        foreach (ModelVisual3D shell in modelInfo.modelShells)
                        {
                            //Find the triangles that make of the shells of the model by casting the model.
                            GeometryModel3D gm = (GeometryModel3D)shell.Content;
                                Transform3DGroup transformGroup = gm.Transform as Transform3DGroup;
                                // Appended after the existing transforms, so each click adds
                                // another rotation on top of the earlier ones, and only the rotate
                                // undo removes them.
                                transformGroup.Children.Add(rotateX);
                        }

                        // Realigning and recomputing margins happen once per selected model, after
                        // all of its shells have the new rotation.
                        AlignShellsToBed(modelInfo);
                        ProcessPrintMargins();
                    }
                }

                if (!modelSelected)
                {
                    DlgMessage window = new DlgMessage(this, "No Model Selected.\nPlease select the Model you wish to Rotate X with a left mouse click.", false);
                    window.ShowDialog();
                }
            }
            catch
            {

            }
        }

        private void BtnRotateY_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool modelSelected = false;

                // A parse failure leads to the silent catch at the end, as with the X rotation.
                float angleY = float.Parse(TxtRotateY.Text);
              
                // Unlike X and Z, the Y angle is used without negation. Like X, it turns about the
                // origin, with one transform object shared by all selected shells.
                RotateTransform3D rotateY = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), angleY));

                // This MODIFIES the object, rather than just making a transformation
                foreach (ModelsInfo modelInfo in modelsInfoList)
                {
                    if (modelInfo.modelSelected)
                    {
                        modelSelected = true;

                        foreach (ModelVisual3D shell in modelInfo.modelShells)
                        {
                            //Find the triangles that make of the shells of the model by casting the model.
                            GeometryModel3D gm = (GeometryModel3D)shell.Content;
                                Transform3DGroup transformGroup = gm.Transform as Transform3DGroup;
                                transformGroup.Children.Add(rotateY);
                        }
                        
                        AlignShellsToBed(modelInfo);
                        ProcessPrintMargins();
                    }
                }

               if (!modelSelected)
                {
                    DlgMessage window = new DlgMessage(this, "No Model Selected.\nPlease select the Model you wish to Rotate Y with a left mouse click.", false);
                    window.ShowDialog();
                }
            }
            catch
            {

            }
        }

        private void BtnRotateZ_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool modelSelected = false;

                float angleZ = float.Parse(TxtRotateZ.Text);
                // This placeholder is replaced for each selected model inside the loop, because
                // the centre of rotation depends on that model's extents.
                RotateTransform3D rotateZ = new RotateTransform3D();
                // This MODIFIES the object, rather than just making a transformation
                foreach (ModelsInfo modelInfo in modelsInfoList)
                {
                    if (modelInfo.modelSelected)
                    {
                         // Rotates about the centre of the model's extents so that it turns in
                         // place. Example: X 10..50, Y 0..20 and Z 0..30 give the centre (30, 10,
                         // 15). The angle is negated as it is for X.
                         rotateZ = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), -angleZ), new Point3D((modelInfo.extents[0] + modelInfo.extents[3]) / 2, (modelInfo.extents[1] + modelInfo.extents[4]) / 2, (modelInfo.extents[2] + modelInfo.extents[5]) / 2));

                        modelSelected = true;

                        foreach (ModelVisual3D shell in modelInfo.modelShells)
                        {
                            //Find the triangles that make of the shells of the model by casting the model.
                            GeometryModel3D gm = (GeometryModel3D)shell.Content;
                                Transform3DGroup transformGroup = gm.Transform as Transform3DGroup;
                                // All shells of one model share this transform object. Each
                                // selected model gets its own because its centre differs.
                                transformGroup.Children.Add(rotateZ);
                        }

                        AlignShellsToBed(modelInfo);
                        ProcessPrintMargins();
                    }
                }

                if (!modelSelected)
                {
                    DlgMessage window = new DlgMessage(this, "No Model Selected.\nPlease select the Model you wish to Rotate Z with a left mouse click.", false);
                    window.ShowDialog();
                }
            }
            catch
            {

            }
        }

        private void BtnRotateUndo_Click(object sender, RoutedEventArgs e)
        {
            // The undo button and any other caller share the same removal logic.
            RevertRotations();
        }

        // Removes all rotation transforms applied to the selected model.
        private void RevertRotations()
        {
            // Only selected models are affected. Each shell loses all of its RotateTransform3D
            // entries, whether they came from the X, Y or Z buttons.
            foreach (ModelsInfo modelInfo in modelsInfoList)
            {
                if (modelInfo.modelSelected)
                {
                    foreach (ModelVisual3D shell in modelInfo.modelShells)
                    {
                        GeometryModel3D gm = (GeometryModel3D)shell.Content;
                        Transform3DGroup transformGroup = gm.Transform as Transform3DGroup;

                        // Walk through the list of transforms in transformGroup. If the type of this transform is rotation,
                        // copy it to the backup collection
                        Transform3DGroup removeCollection = new Transform3DGroup();
                        // Entries are collected into a separate group before removal, because
                        // changing Children during the foreach would throw.
                        foreach (Transform3D trans in transformGroup.Children)
                        {
                            if (trans.GetType() == typeof(RotateTransform3D))
                            {
                                removeCollection.Children.Add(trans);
                            }
                        }

                        // Walk through the backup collection and remove anything in it from the Transform Group
                        foreach (Transform3D trans in removeCollection.Children)
                        {
                            transformGroup.Children.Remove(trans);
                        }
                    }

                   // The model's bounds change once its rotations are removed, so it is realigned
                   // to the bed and the margins are recomputed.
                   AlignShellsToBed(modelInfo);
                   ProcessPrintMargins();
                }
            }
        }

        /// <summary>
        /// Runs when the scale box loses focus. Values strictly between 1 and 10000 are kept as the
        /// new fallback text, while anything else, including text that fails to parse, restores the
        /// last accepted text. For example, "0.5" and "10000" are both replaced by the previous
        /// value.
        /// </summary>
        private void TxtScalePC_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            bool bad = true;

            try
            {
                float testValue = float.Parse(TxtScalePC.Text);

                // Both bounds are exclusive, so 1 itself is rejected.
                if (testValue > 1 && testValue < 10000)
                {
                    bad = false;
                }
            }
            catch
            {

            }

            if (bad)
            {
                // The text box is set back to the stored text, not to a default number, so the
                // last accepted entry returns exactly as typed.
                TxtScalePC.Text = previousScalePC;
            }
            else
            {
                previousScalePC = TxtScalePC.Text;
            }
        }

        private void TxtRotateX_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Each rotation box keeps its own previous-value field, passed by ref so the shared
            // check can update it.
            ValidateRotationAmount(TxtRotateX, ref previousRotateX);
        }

        private void TxtRotateY_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ValidateRotationAmount(TxtRotateY, ref previousRotateY);
        }

        private void TxtRotateZ_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ValidateRotationAmount(TxtRotateZ, ref previousRotateZ);
        }

        /// <summary>
        /// Keeps a rotation entry only if it parses and lies strictly between -360 and 360.
        /// Otherwise the box is set back to previousValue. On success, the by-ref field takes the
        /// new text so the next bad entry can fall back to it. Example: "360" is rejected, while
        /// "-359.5" is accepted.
        /// </summary>
        private void ValidateRotationAmount(RibbonTextBox textBox, ref string previousValue)
        {
            bool bad = true;

            try
            {
                float testValue = float.Parse(textBox.Text);

                if (testValue > -360 && testValue < 360)
                {
                    bad = false;
                }
            }
            catch
            {

            }

            if (bad)
            {
                textBox.Text = previousValue;
            }
            else
            {
                previousValue = textBox.Text;
            }
        }

        private void BtnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // The sign passed to zoom gives the direction: +1 here, -1 for zoom out. Passing null
            // gives no mouse event.
            zoom(1, null);
        }

        private void BtnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            zoom(-1, null);
        }

        private void BtnViewTop_Click(object sender, RoutedEventArgs e)
        {
            // The top view is simply the default camera setup, with no added transform.
            ViewDefault();
        }

        private void BtnViewFront_Click(object sender, RoutedEventArgs e)
        {
            // ViewDefault runs first so the camera starts from a known pose. The rotation below
            // then replaces its transform rather than adding to whatever earlier view was set.
            ViewDefault();
            // Rotates the camera 90 degrees about the X axis, which tips the default view to look
            // at the model from the front.
            camera.Transform = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), 90));
            // The point light takes the same transform so the lighting follows the camera and
            // faces the visible side.
            myPointLight.Transform = camera.Transform;
        }

        private void BtnViewRight_Click(object sender, RoutedEventArgs e)
        {
            ViewDefault();
            // A 120-degree turn about the (1,1,1) diagonal cycles the axes x to y, y to z and z to
            // x, which moves the default view round to a side view.
            camera.Transform = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 1, 1), 120));
            myPointLight.Transform = camera.Transform;
        }

        /// <summary>
        /// Counts the extruders whose material profile is set and is not named "None". The result
        /// runs from 0 to 3.
        /// </summary>
        private Int32 NumExtruders()
        {
            Int32 result = 0;
            if (printerConfig.Extruder1MaterialProfile != null)
            {
                if (printerConfig.Extruder1MaterialProfile.Name != "None")
                {
                    result++;
                }
            }
            if (printerConfig.Extruder2MaterialProfile != null)
            {
                if (printerConfig.Extruder2MaterialProfile.Name != "None")
                {
                    result++;
                }
            }
            if (printerConfig.Extruder3MaterialProfile != null)
            {
                if (printerConfig.Extruder3MaterialProfile.Name != "None")
                {
                    result++;
                }
            }

            return result;
        }

        private Int32 NextExtruder()
        {
            Int32 result;

            // Post-increment: the value before the increment is returned, and currentExtruder
            // moves on by one. Example: currentExtruder 3 with two extruders returns 3 % 2 = 1 and
            // leaves currentExtruder at 4.
            result = currentExtruder++;
            // When no extruder is configured, NumExtruders returns 0 and this modulo throws
            // DivideByZeroException.
            result %= NumExtruders();
            return (result);
        }

        /// <summary>
        /// Finds the position of a shell in stlShellList by reference equality.
        /// </summary>
        private Int32 ShellIndex(ModelVisual3D shell)
        {
            Int32 result = 0;

            for (Int32 loop = 0; loop < stlShellList.Count; loop++)
            {
                if (stlShellList[loop] == shell)
                {
                    // The loop stops at the first match. A shell that is not in the list also
                    // yields 0, the same as the first shell.
                    result = loop;
                    break;
                }
            }

            return (result);
        }

        

        private DiffuseMaterial GetMaterial(string materialProfileName)
        {
            // Blue is the default for any name not listed below, including null or misspelt
            // profile names.
            SolidColorBrush brush = new SolidColorBrush(Brushes.Blue.Color);  

            // Several names share one colour. The glowing and neon variants use their base colour,
            // and "PLA natural" and "None" both display as white.
            switch (materialProfileName)
            {
                case "None": brush = new SolidColorBrush(Brushes.White.Color); break;
                case "ABS black": brush = new SolidColorBrush(Brushes.Black.Color); break;
                case "ABS blue": brush = new SolidColorBrush(Brushes.Blue.Color); break;
                case "ABS brown": brush = new SolidColorBrush(Brushes.Brown.Color); break;
                case "ABS glowing blue": brush = new SolidColorBrush(Brushes.Blue.Color); break;
                case "ABS glowing green": brush = new SolidColorBrush(Brushes.Green.Color); break;
                case "ABS green": brush = new SolidColorBrush(Brushes.Green.Color); break;
                case "ABS industrial gray": brush = new SolidColorBrush(Brushes.Gray.Color); break;
                case "ABS magenta": brush = new SolidColorBrush(Brushes.Magenta.Color); break;
                case "ABS neon green": brush = new SolidColorBrush(Brushes.Green.Color); break;
                case "ABS neon orange": brush = new SolidColorBrush(Brushes.Orange.Color); break;
                case "ABS purple": brush = new SolidColorBrush(Brushes.Purple.Color); break;
                case "ABS red": brush = new SolidColorBrush(Brushes.Red.Color); break;
                case "ABS tan": brush = new SolidColorBrush(Brushes.Tan.Color); break;
                case "ABS silver": brush = new SolidColorBrush(Brushes.Silver.Color); break;
                case "ABS teal": brush = new SolidColorBrush(Brushes.Teal.Color); break;
                case "ABS white": brush = new SolidColorBrush(Brushes.White.Color); break;
                case "ABS yellow": brush = new SolidColorBrush(Brushes.Yellow.Color); break;
                case "PLA black": brush = new SolidColorBrush(Brushes.Black.Color); break;
                case "PLA blue": brush = new SolidColorBrush(Brushes.Blue.Color); break;
                case "PLA brown": brush = new SolidColorBrush(Brushes.Brown.Color); break;
                case "PLA glowing blue": brush = new SolidColorBrush(Brushes.Blue.Color); break;
                case "PLA glowing green": brush = new SolidColorBrush(Brushes.Green.Color); break;
                case "PLA green": brush = new SolidColorBrush(Brushes.Green.Color); break;
                case "PLA industrial gray": brush = new SolidColorBrush(Brushes.Gray.Color); break;
                case "PLA magenta": brush = new SolidColorBrush(Brushes.Magenta.Color); break;
                case "PLA natural": brush = new SolidColorBrush(Brushes.White.Color); break;
                case "PLA neon green": brush = new SolidColorBrush(Brushes.Green.Color); break;
                case "PLA neon orange": brush = new SolidColorBrush(Brushes.Orange.Color); break;
                case "PLA white": brush = new SolidColorBrush(Brushes.White.Color); break;
                case "PLA purple": brush = new SolidColorBrush(Brushes.Purple.Color); break;
                case "PLA red": brush = new SolidColorBrush(Brushes.Red.Color); break;
                case "PLA silver": brush = new SolidColorBrush(Brushes.Silver.Color); break;
                case "PLA tan": brush = new SolidColorBrush(Brushes.Tan.Color); break;
                case "PLA teal": brush = new SolidColorBrush(Brushes.Teal.Color); break;
                case "PLA yellow": brush = new SolidColorBrush(Brushes.Yellow.Color); break;
           }
            // A new brush and material are made on each call, so callers can assign the result
            // without sharing it with other models.
            DiffuseMaterial material = new DiffuseMaterial(brush);
            return material;
        }

        private string GetExtruderColor(BuildConfigData.PrinterConfig.Extruder extruder)
        {
            string color = "";
            // Returns an empty string when the extruder has no material profile.
            BuildConfigData.MaterialProfile profile = ProfileManager.GetMaterialFromExtruder(printerConfig, extruder);
            if (profile != null)
            {
                color = ProfileManager.GetMaterialFromExtruder(printerConfig, extruder).Name;
                // Now we trim (abs or pla)
                color = color.Replace("PLA ", "");
                // Removes the material type from the name wherever it occurs, so "PLA neon green"
                // becomes "neon green" for the prompt text.
                color = color.Replace("ABS ", "");
            }
            return color;
        }

        
        /// <summary>
        /// The answer depends only on the shell count. Any model with more than one shell counts as
        /// multi-extruder, whatever the printer configuration.
        /// </summary>
        private bool IsMultiExtruderBuild()
        {
            bool result = false;

            if (stlShellList.Count > 1)
            {
                result = true;
            }

            return result;
        }

        private void PickShell0_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the other two pick buttons means at most one extruder's pick mode is active
            // at a time.
            BtnPick2.IsChecked = false;
            BtnPick3.IsChecked = false;

            if ((bool)BtnPick1.IsChecked)
            {
                // The cross cursor on both the window and the viewport marks that clicks on the
                // model now pick shells.
                Cursor = Cursors.Cross;
                myViewport.Cursor = Cursors.Cross;

                string color;
                color = GetExtruderColor(BuildConfigData.PrinterConfig.Extruder.Extruder1);
                txtSTLfilename.Text = String.Format("Click on model to pick {0} shells:", color);

                if (printerConfig.Extruder1MaterialProfile != null)
                {
                    // currentMaterial and currentExtruder change only when this extruder has a
                    // profile. Otherwise the earlier values stay in effect, even though pick mode
                    // is still turned on below.
                    currentMaterial = GetMaterial(printerConfig.Extruder1MaterialProfile.Name);
                    currentExtruder = 1;
                }
                m_InShellPickMode = true;
            }
            else
            {
                Cursor = Cursors.Arrow;
                myViewport.Cursor = Cursors.Arrow;


                // Leaving pick mode restores the status text to the name of the last loaded file,
                // or clears it when no file is loaded.
                txtSTLfilename.Text = stlFilePath.Count > 0 ? System.IO.Path.GetFileName(stlFilePath[stlFilePath.Count - 1]) : "";
                m_InShellPickMode = false;
            }

            // Called in both branches so the other ribbon buttons follow the pick button's new
            // checked state.
            ButtonStateWhilePickColor(BtnPick1);
        }

        /// <summary>
        /// Same flow as the first pick button, but for extruder 2: it clears buttons 1 and 3 and
        /// sets currentExtruder to 2 when a profile is present.
        /// </summary>
        private void PickShell1_Click(object sender, RoutedEventArgs e)
        {
            BtnPick1.IsChecked = false;
            BtnPick3.IsChecked = false;

            if ((bool)BtnPick2.IsChecked)
            {
                Cursor = Cursors.Cross;
                myViewport.Cursor = Cursors.Cross;

                string color;
                color = GetExtruderColor(BuildConfigData.PrinterConfig.Extruder.Extruder2);
                txtSTLfilename.Text = String.Format("Click on model to pick {0} shells:", color);

                if (printerConfig.Extruder2MaterialProfile != null)
                {
                    currentMaterial = GetMaterial(printerConfig.Extruder2MaterialProfile.Name);
                    currentExtruder = 2;
                }
                m_InShellPickMode = true;
            }
            else
            {
                Cursor = Cursors.Arrow;
                myViewport.Cursor = Cursors.Arrow;

                txtSTLfilename.Text = stlFilePath.Count > 0 ? System.IO.Path.GetFileName(stlFilePath[stlFilePath.Count - 1]) : "";
                m_InShellPickMode = false;
            }

            ButtonStateWhilePickColor(BtnPick2);
        }

        /// <summary>
        /// Same flow for extruder 3: it clears buttons 1 and 2 and sets currentExtruder to 3 when a
        /// profile is present.
        /// </summary>
        private void PickShell2_Click(object sender, RoutedEventArgs e)
        {
            BtnPick1.IsChecked = false;
            BtnPick2.IsChecked = false;

            if ((bool)BtnPick3.IsChecked)
            {
                Cursor = Cursors.Cross;
                myViewport.Cursor = Cursors.Cross;

                string color;
                color = GetExtruderColor(BuildConfigData.PrinterConfig.Extruder.Extruder3);
                txtSTLfilename.Text = String.Format("Click on model to pick {0} shells:", color);

                if (printerConfig.Extruder3MaterialProfile != null)
                {
                   currentMaterial = GetMaterial(printerConfig.Extruder3MaterialProfile.Name);
                   currentExtruder = 3;
                }
                m_InShellPickMode = true;
            }
            else
            {
                Cursor = Cursors.Arrow;
                myViewport.Cursor = Cursors.Arrow;

                

                txtSTLfilename.Text = stlFilePath.Count > 0 ? System.IO.Path.GetFileName(stlFilePath[stlFilePath.Count - 1]) : "";
                m_InShellPickMode = false;
            }

            ButtonStateWhilePickColor(BtnPick3);
        }

        private void BtnViewLeft_Click(object sender, RoutedEventArgs e)
        {
            ViewDefault();
            // Mirrors the right view, using a -120 degree turn about (-1,1,1) to reach the
            // opposite side. The light again follows the camera.
            camera.Transform = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(-1, 1, 1), -120));
            myPointLight.Transform = camera.Transform;
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string startupPath = System.Windows.Forms.Application.StartupPath;
                // The help file is looked up in the application's startup folder and opened at a
                // fixed topic id. Any failure, such as a missing file, is ignored.
                System.Windows.Forms.Help.ShowHelp(null, startupPath + "\\CubeXHelp.chm", System.Windows.Forms.HelpNavigator.TopicId, "12");
            }
            catch
            {

            }
        }

        private void BtnPrinterConfig_Click(object sender, RoutedEventArgs e)
        {
            ShowPrinterConfigDialog(true);
        }

        // Launches the printer configuration dialog. IsCancelEnabled false disables the Cancel button, when the
        // cancel button will interfere with the app's state - such as when we're creating a new printer configuration
        // from scratch.
        private void ShowPrinterConfigDialog(bool IsCancelEnabled)
        {
            //Make a copy of the current config.
            BuildConfigData.PrinterConfig oldPrinterConfig = (BuildConfigData.PrinterConfig)printerConfig.Clone();
            // The dialog receives the live printerConfig object, while the clone above keeps the
            // settings as they were before the dialog opened.
            DlgPrinterSetup dlg = new DlgPrinterSetup(printerConfig, IsCancelEnabled);

            // Launch the dialog modally
            dlg.Owner = this;
            // Owner is set before ShowDialog so the dialog stays centred and modal over this
            // window.
            bool? result = dlg.ShowDialog();


            // If user chose OK...
            if (result == true)
            {
                // Receives the settings from before the dialog, so it can compare them with the
                // accepted ones.
                ApplyExtruderChangetoModels(oldPrinterConfig);

                // Redisplay any settings that might have changed
                GrdPrinterConfig.DataContext = null;
                // Clearing DataContext first forces the bindings to refresh. Setting it to the
                // same object again would not raise a change, and the fields would keep their old
                // values.
                GrdPrinterConfig.DataContext = printerConfig;

                SetExtruderButtons();

                // Loads the print bed and margins and forces a redraw of the bed and margins.
                try
                {
                    // The bed is loaded first, and the bounding boxes and margins are then rebuilt
                    // from it. Only ApplicationException is caught and reported here, so other
                    // exceptions reach the caller.
                    LoadBed();
                    CreateBoundBoxes();
                    ProcessPrintMargins();
                }
                catch (ApplicationException exc)
                {
                    DlgMessage msg = new DlgMessage(this, "Error loading print bed data", false);
                    msg.ShowDialog();
                    DiagsLog.WriteLine("Error loading print bed data", exc);
                }
            }
        }
    }
}
