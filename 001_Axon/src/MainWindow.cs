/*
 * Loads mesh shells into a WPF 3D viewport and tracks the world-space bounding box of each loaded
 * model. It also writes shells back out as binary STL, reacts to mesh-verification results, and
 * opens or closes G-code print previews. Shells live in the parallel lists stlShellList and
 * shellExtruderList. Each model groups its shells in modelShells and keeps six extents: [0..2] are
 * min X, Y, Z and [3..5] are max X, Y, Z. Bounds come from UpdateObjectSizeAndPosition, which
 * widens the shared translatedMeshLimits, so ResetTranslationMeshLimit must run before a measuring
 * pass. STL writing pulls vertices one at a time through callbacks that share the cursor
 * saveStlFileCurrentlyReadPosition.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Runtime;

using Cubify;
using System.Windows.Forms;

using System.Windows.Controls.Ribbon;
using System.ComponentModel.Design;
using System.CodeDom.Compiler;

namespace Axon
{
    /// <summary>
    /// Interaction logic for MainWindow.xml
    /// </summary>
    public partial class MainWindow : RibbonWindow
    {
        // translatedMesh = positions after right-most transform
        private void ModelTranslate(ModelsInfo modelInfo, double x, double y, double z)
        {
            // Local accumulators for the model's combined bounds; they start at opposite extremes
            // so the first shell's limits replace them.
            double minX = TD_INFINIT, minY = TD_INFINIT, minZ = TD_INFINIT;
            double maxX = -TD_INFINIT, maxY = -TD_INFINIT, maxZ = -TD_INFINIT;

            // Every shell of the model shares this one TranslateTransform3D (installed by
            // AlignShellsToBed), so shifting its offsets moves all shells together without
            // touching their mesh positions.
            modelInfo.TranslateTransform3D.OffsetX += x;
            modelInfo.TranslateTransform3D.OffsetY += y;
            modelInfo.TranslateTransform3D.OffsetZ += z;

            // Limits are reset once, not per shell, so translatedMeshLimits grows into the union
            // of all shells. The min/max copies below therefore end with the same values either
            // way.
            ResetTranslationMeshLimit();

            foreach (ModelVisual3D modelvisual in modelInfo.modelShells)
            {
                UpdateObjectSizeAndPosition(modelvisual);
                // Example: shells spanning X 0..10 and X 5..20 give minX 0 and maxX 20 after both
                // passes.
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

            // The stored extents now describe the moved model, which ConvertToMMOption and later
            // placement code read.
            modelInfo.extents[0] = minX;
            modelInfo.extents[1] = minY;
            modelInfo.extents[2] = minZ;
            modelInfo.extents[3] = maxX;
            modelInfo.extents[4] = maxY;
            modelInfo.extents[5] = maxZ;

        }

        #region STLFileReader
        private bool CheckForSameMaterial(int CurrentExtruder)
        {

            // A name shorter than three characters (the empty name of an extruder with no
            // profile too) is compared whole.
            String Material = GetMaterialFromConfig(CurrentExtruder);
            // shellExtruderList holds zero-based extruder indices, so extruder + 1 turns each into
            // the 1..3 number that GetMaterialFromConfig expects. An empty list returns true.
            foreach (int extruder in shellExtruderList)
            {
       
                // Only the first three characters of the current material are compared. "PLA Red"
                // against "PLA Blue" matches, while against "ABS White" it returns false at the
                // first mismatch. An empty name yields an empty prefix, which every string starts
                // with.
                if (!GetMaterialFromConfig(extruder + 1).StartsWith(Material.Substring(0, Math.Min(3, Material.Length))))
                {
                    

                    return false;
                }
            }
            return true;
        }

        private string GetMaterialFromConfig(int extruderNum)
        {
            // Returns the empty string for any number outside 1..3, or when that extruder has no
            // material profile.
            string material = "";
            if (extruderNum == 1 && printerConfig.Extruder1MaterialProfile != null) material = printerConfig.Extruder1MaterialProfile.Name;
            if (extruderNum == 2 && printerConfig.Extruder2MaterialProfile != null) material = printerConfig.Extruder2MaterialProfile.Name;
            if (extruderNum == 3 && printerConfig.Extruder3MaterialProfile != null) material = printerConfig.Extruder3MaterialProfile.Name;

            return material;
        }


        /// <summary>
        /// Builds one shell from a flat list of positions, puts it in the viewport and records it
        /// with its extruder. Every three consecutive points form one triangle, so the list length
        /// should be a multiple of three.
        /// </summary>
        private ModelVisual3D LoadShell(List<Point3D> loadThreadStlMeshPositions, TranslateTransform3D translateTransform3D)
        {
            // The mesh is stored in the objectMesh field as well as being returned inside the
            // visual.
            objectMesh = new MeshGeometry3D();

            //Load in the stl file and write point data for triggler
            objectMesh.TriangleIndices = new Int32Collection(loadThreadStlMeshPositions.Count);
            // Indices 0..n-1 in order: no vertex is shared between triangles, so each triangle
            // keeps its own three positions, the same layout the STL writers read back.
            for (int i = 0; i < loadThreadStlMeshPositions.Count; i++)
                objectMesh.TriangleIndices.Add(i);


            objectMesh.Positions = new Point3DCollection(loadThreadStlMeshPositions);

            // NextExtruder returns a zero-based index; the +1 converts it to the printer-config
            // extruder enum when fetching the material.
            int extruderInUse = NextExtruder();

            // CloneCurrentValue gives this shell its own material instance, so later edits such as
            // the brush-opacity reset in CloseGcodeModel affect only this shell.
            DiffuseMaterial materialObject = GetMaterial(ProfileManager.GetMaterialFromExtruder(this.printerConfig, (BuildConfigData.PrinterConfig.Extruder)(extruderInUse + 1)).Name).CloneCurrentValue();

            GeometryModel3D myGeometryModel = new GeometryModel3D(objectMesh, materialObject);
            // Using the same material on the back faces keeps the inside of open or inverted
            // meshes coloured.
            myGeometryModel.BackMaterial = materialObject;

            // An empty Transform3DGroup lets translate, scale and rotate transforms be appended
            // later. UpdateObjectSizeAndPosition composes them through its Value matrix.
            myGeometryModel.Transform = new Transform3DGroup();
            objectGeometryModel3D = new ModelVisual3D();
            objectGeometryModel3D.Content = myGeometryModel;

            //save it to the list
            stlShellList.Add(objectGeometryModel3D);
            // Added at the same index as the shell in stlShellList, so the two lists stay aligned.
            // CloseStlModel depends on that alignment.
            shellExtruderList.Add(extruderInUse);

            //load it to the model Viewport for 3D display
            myViewport.Children.Add(objectGeometryModel3D);

            // Apply the transform to the object. We do not need to add the zero
            // translateTransform3D to the object, but we do if you want to move
            // the objects.
            Transform3DGroup meshModelTransform3Ds = myGeometryModel.Transform as Transform3DGroup;
            meshModelTransform3Ds.Children.Add(translateTransform3D);

            // Make it less likely that the bed would cover the new model.
            if (gcodeLayers == null)
            {
                // Removing and re-adding moves the bed to the end of the viewport's children,
                // after the new shell. This is skipped while a G-code preview is open.
                myViewport.Children.Remove(bedGeometryModel3D);
                myViewport.Children.Add(bedGeometryModel3D);
            }

            // The bounding box, when shown, is moved to the end of the children in the same way.
            if (boundBoxGeometryModel3D != null)
                if (myViewport.Children.Contains(boundBoxGeometryModel3D))
                {
                    myViewport.Children.Remove(boundBoxGeometryModel3D);
                    myViewport.Children.Add(boundBoxGeometryModel3D);
                }

            // Margins are recalculated only after the shell and its translate transform are in
            // place.
            ProcessPrintMargins();
            progLoadSTL.Value = 100;


            //Update STL label
            this.txtSTLfilename.Visibility = Visibility.Visible;

            LblPositionX.Content = "0 mm";
            LblPositionY.Content = "0 mm";
            // In group-open mode the editing buttons are left untouched here.
            if (!openGroupState)
            {
                BtnStlClose.IsEnabled = true;
                BtnStlCloseAll.IsEnabled = true;
                BtnStlSaveAs.IsEnabled = true;
                GrpGeometryRotate.IsEnabled = true;
                GrpGeometryScale.IsEnabled = true;
                GrpBuildGcode.IsEnabled = true;
                GrpMoveGeometry.IsEnabled = true;
            }

            // A new shell resets the inch scaling to 1:1.
            inchUnitsScaleTransform.ScaleX = 1;
            inchUnitsScaleTransform.ScaleY = 1;
            inchUnitsScaleTransform.ScaleZ = 1;

            // The same visual is also kept in objectGeometryModel3D as the last-loaded shell,
            // which SaveStlFile later measures.
            return objectGeometryModel3D;
        }


        /// <summary>
        /// Handles the verification result for the most recently opened path, the last entry of
        /// stlFilePath.
        /// </summary>
        private void TDVerifyCompletedEventHandler(TDVerify.TDVerifyResult tdVerifyResult)
        {

            // Inserts "_v" before the last four characters, so "part.stl" gives "part_v.stl", the
            // verifier's repaired copy. The code assumes a four-character extension.
            string fixedFilePath = stlFilePath[stlFilePath.Count - 1].Insert(stlFilePath[stlFilePath.Count - 1].Length - 4, "_v");
            // Replaces the last four characters, so "part.stl" gives "part.vmf", which is deleted
            // at the end whatever the result.
            string vmfFile = stlFilePath[stlFilePath.Count - 1].Remove(stlFilePath[stlFilePath.Count - 1].Length - 4) + ".vmf";

            switch (tdVerifyResult)
            {
                // On a good result the repaired copy is deleted quietly. The millimetre prompt
                // runs on this path only if that copy existed.
                case TDVerify.TDVerifyResult.Good:
                    // Delete the temporary file here
                    if (File.Exists(fixedFilePath))
                    {
                        try
                        {
                            File.Delete(fixedFilePath);
                        }
                        catch { }
                        ConvertToMMOption();
                    }

                    if(openGroupState)
                    {
                        // In group-open mode, every branch except an accepted repair signals
                        // _autoLoadResetEvent, releasing whatever waits on it before the next file
                        // is handled.
                        _autoLoadResetEvent.Set();
                    }
                    break;
                case TDVerify.TDVerifyResult.Bad:
                    // The dialog's true result means the user accepts the repaired file. It then
                    // replaces the loaded model.
                    var dlgMessage = new DlgMessage(this, "3D Verify has determined your STL file is bad, do you want to open and continue with the 3D Verify fixed STL file?", true);
                    if (dlgMessage.ShowDialog() == true)
                    {
                        System.Collections.ArrayList list = null;
                        if (openGroupState)
                        {
                            list = this.modelsInfoGroupList;
                        }
                        else
                        {
                            list = this.modelsInfoList;
                        }

                        // Bad models are looked up and removed in the group list in group mode.
                        foreach (ModelsInfo modelInfo in list)
                        {
                            // Don't have to convert the string to lower and compare
                            string eachPath = (string)modelInfo.modelNames[modelInfo.modelNames.Count - 1];
                            // The model whose last path matches the verified file, ignoring case,
                            // is closed and removed. The break right after Remove stops the
                            // foreach before the modified list is enumerated again.
                            if (String.Compare(eachPath, stlFilePath[stlFilePath.Count - 1], StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                CloseStlModel(modelInfo);
                                list.Remove(modelInfo);
                                break;
                            }
                        }

                        // verifyLoad is set before reopening, and the path entry is replaced, so
                        // the next steps see the repaired file instead of the original.
                        verifyLoad = true;
                        stlFilePath[stlFilePath.Count - 1] = fixedFilePath;
                        txtSTLfilename.Text = System.IO.Path.GetFileName(stlFilePath[stlFilePath.Count - 1]);

                        OpenStlFile(stlFilePath[stlFilePath.Count - 1], true);
                        ConvertToMMOption();
                    }
                    else
                    {
                        if (File.Exists(fixedFilePath))
                        {
                            try
                            {
                                File.Delete(fixedFilePath);
                            }
                            catch { }
                        }
                        if (openGroupState)
                        {
                            _autoLoadResetEvent.Set();
                        }
                    }
                    break;
                case TDVerify.TDVerifyResult.Undefined:
                    if (openGroupState)
                    {
                        _autoLoadResetEvent.Set();
                    }
                    break;
            }

            // Deletion failures are swallowed so cleanup never stops the handler.
            if (File.Exists(vmfFile))
            {
                try
                {
                    File.Delete(vmfFile);
                }
                catch { }
            }
        }

        /// <summary>
        /// Checks only the last model in modelsInfoList and does nothing when the list is empty.
        /// </summary>
        private void ConvertToMMOption()
        {
            if (modelsInfoList.Count == 0)
                return;
            // The prompt appears only when the model is under 6 units on every axis and not in
            // group-open mode.
            ModelsInfo curModel = (ModelsInfo)modelsInfoList[modelsInfoList.Count - 1];
            

            // if size in ModelsInfolist is less than 6mm cube
            if (curModel.extents[3] - curModel.extents[0] < 6 && curModel.extents[4] - curModel.extents[1] < 6
                && curModel.extents[5] - curModel.extents[2] < 6 && !openGroupState)
            {
                string message = "Is this model in mm?";
                var dlgMessage = new DlgMessage(this, message, "Yes", "No");

                // A false dialog result treats the model as inches. It is shifted back by the
                // platform X offset, scaled 25.4 times, then moved so its X centre sits on
                // platform_X_Offset, its Y centre on 0 and its lowest point on Z 0.
                if (dlgMessage.ShowDialog() == false)
                {
                    // translate it to center
                    ModelTranslate(curModel, -platform_X_Offset, 0, 0);
                    // scale it
                    ScaleSTLobject(curModel, 25.4, 25.4, 25.4);
                    // Example: after scaling, X spans 10..60, so the X shift is -25 - 10 +
                    // platform_X_Offset, which centres X 0..50 around zero before the platform
                    // offset is added back.
                    ModelTranslate(curModel, -(curModel.extents[3] - curModel.extents[0]) / 2f - curModel.extents[0] + platform_X_Offset,
                                    -(curModel.extents[4] - curModel.extents[1]) / 2f - curModel.extents[1]
                        , -curModel.extents[2]);
                    // The shifted model is then auto-placed, and margins are recomputed for its
                    // new size.
                    autoPartPlacement(12, 12);
                    ProcessPrintMargins();
                }
            }
        }


        /// <summary>
        /// This method loop through the shell place in the mesh model, and write its data to the file. 
        /// </summary>
        /// <param name="filePath"></param>
        private void SaveStlFile(string filePath)
        {
            // Only the last-loaded shell is measured. Its world-space positions, rebuilt into
            // translatedMesh, are what gets written.
            if (translatedMesh != null)
            {
                ResetTranslationMeshLimit();
                UpdateObjectSizeAndPosition(objectGeometryModel3D);

                // The cursor must be reset to 0 because GetVertexPoints resumes from wherever the
                // last write stopped.
                saveStlFileCurrentlyReadPosition = 0;
                // The triangle count is the number of positions divided by three: 36 positions
                // give 12 facets.
                StlFileReaderWriter.WriteBinaryStlFile(filePath, translatedMesh.Positions.Count / 3, GetVertexPoints);
            }
        }

        private void SaveExtruderStl(string filePath)
        {
            saveStlFileCurrentlyReadPosition = 0;
            StlFileReaderWriter.WriteBinaryStlFile(filePath, extruderTranslatedPoints.Count / 3, GetExtruderVertexPoints);
        }

        /// <summary>
        /// Callback for the STL writer. Each call yields the next point from
        /// extruderTranslatedPoints and advances the shared cursor, returning false once the list
        /// is exhausted.
        /// </summary>
        private bool GetExtruderVertexPoints(ref double pointX, ref double pointY, ref double pointZ)
        {
            bool returnVal = false;
            if (saveStlFileCurrentlyReadPosition < extruderTranslatedPoints.Count)
            {
                pointX = extruderTranslatedPoints[saveStlFileCurrentlyReadPosition].X;
                pointY = extruderTranslatedPoints[saveStlFileCurrentlyReadPosition].Y;
                pointZ = extruderTranslatedPoints[saveStlFileCurrentlyReadPosition].Z;
                returnVal = true;
                saveStlFileCurrentlyReadPosition++;
            }
            return returnVal;
        }
        /// <summary>
        /// Same pull pattern as GetExtruderVertexPoints, over translatedMesh.Positions.
        /// </summary>
        private bool GetVertexPoints(ref double pointX, ref double pointY, ref double pointZ)
        {
            bool returnVal = false;
            if (saveStlFileCurrentlyReadPosition < translatedMesh.Positions.Count)
            {
                pointX = translatedMesh.Positions[saveStlFileCurrentlyReadPosition].X;
                pointY = translatedMesh.Positions[saveStlFileCurrentlyReadPosition].Y;
                pointZ = translatedMesh.Positions[saveStlFileCurrentlyReadPosition].Z;
                returnVal = true;
                saveStlFileCurrentlyReadPosition++;
            }
            return returnVal;
        }



        /// <summary>
        /// Writes the multi-material models 1..MaxMaterials into one STL file, in slot order.
        /// </summary>
        private void SaveMultiMaterialCombinedStlFile(string filePath)
        {
            saveStlFileCurrentlyReadPosition = 0;
            saveStlFileCurrentMaterial = 1;
            // Calculate the total count of the 3 models.
            // Note that sizes are the same before and after transforms and unit selection,
            // We don't need to save and restore object model attributes to get the MeshGeometry3D with the correct size.
            int totalPositionCount = 0;
            // Null slots are skipped, so the facet count covers only the materials present.
            for (byte i = 1; i <= MaxMaterials; i++)
            {
                if (multiMaterialGeometryModel3D[i] != null)
                {
                    GeometryModel3D model = (GeometryModel3D)multiMaterialGeometryModel3D[i].Content;
                    totalPositionCount += ((MeshGeometry3D)model.Geometry).Positions.Count / 3;
                }
            }
           
            StlFileReaderWriter.WriteBinaryStlFile(filePath, totalPositionCount, GetMultiMaterialCombinedVertexPoints);
        }

        // Combine the 3 multiMaterialModel objects together.
        private bool GetMultiMaterialCombinedVertexPoints(ref double pointX, ref double pointY, ref double pointZ)
        {
            // Walks slot 1, then 2, then 3. When a slot runs out, the cursor resets and control
            // falls through to the next slot in the same call, so no call returns false
            // mid-stream. Example: slot 1 has 6 positions, so the seventh call returns slot 2's
            // first point. Slots 1 and 2 are read without a null check. Only slot 3 may be empty.
            bool returnVal = false;
            if (saveStlFileCurrentMaterial == 1)
            {
                GeometryModel3D model = (GeometryModel3D)multiMaterialGeometryModel3D[1].Content;
                if (saveStlFileCurrentlyReadPosition < ((MeshGeometry3D)model.Geometry).Positions.Count)
                {
                    pointX = ((MeshGeometry3D)model.Geometry).Positions[saveStlFileCurrentlyReadPosition].X;
                    pointY = ((MeshGeometry3D)model.Geometry).Positions[saveStlFileCurrentlyReadPosition].Y;
                    pointZ = ((MeshGeometry3D)model.Geometry).Positions[saveStlFileCurrentlyReadPosition].Z;
                    returnVal = true;
                    saveStlFileCurrentlyReadPosition++;
                }
                else
                {
                    saveStlFileCurrentlyReadPosition = 0;
                    saveStlFileCurrentMaterial = 2;
                }
            }

            if (saveStlFileCurrentMaterial == 2)
            {
                GeometryModel3D model = (GeometryModel3D)multiMaterialGeometryModel3D[2].Content;
                if (saveStlFileCurrentlyReadPosition < ((MeshGeometry3D)model.Geometry).Positions.Count)
                {
                    pointX = ((MeshGeometry3D)model.Geometry).Positions[saveStlFileCurrentlyReadPosition].X;
                    pointY = ((MeshGeometry3D)model.Geometry).Positions[saveStlFileCurrentlyReadPosition].Y;
                    pointZ = ((MeshGeometry3D)model.Geometry).Positions[saveStlFileCurrentlyReadPosition].Z;
                    returnVal = true;
                    saveStlFileCurrentlyReadPosition++;
                }
                else
                {
                    saveStlFileCurrentlyReadPosition = 0;
                    saveStlFileCurrentMaterial = 3;
                }
            }

            // Slot 3 is the last, so running out here leaves returnVal false, which ends the
            // write.
            if (saveStlFileCurrentMaterial == 3 && multiMaterialGeometryModel3D[3] != null)
            {
                GeometryModel3D model = (GeometryModel3D)multiMaterialGeometryModel3D[3].Content;
                if (saveStlFileCurrentlyReadPosition < ((MeshGeometry3D)model.Geometry).Positions.Count)
                {
                    pointX = ((MeshGeometry3D)model.Geometry).Positions[saveStlFileCurrentlyReadPosition].X;
                    pointY = ((MeshGeometry3D)model.Geometry).Positions[saveStlFileCurrentlyReadPosition].Y;
                    pointZ = ((MeshGeometry3D)model.Geometry).Positions[saveStlFileCurrentlyReadPosition].Z;
                    returnVal = true;
                    saveStlFileCurrentlyReadPosition++;
                }
            }

            return returnVal;
        }

        #endregion

        /// <summary>
        /// Removes a model's shells from the viewport and from the shell lists. It also clears all
        /// multi-material models and refreshes the state that depends on the last shell.
        /// </summary>
        private void CloseStlModel(ModelsInfo model)
        {
            foreach (ModelVisual3D modelvisual in model.modelShells)
            {
                myViewport.Children.Remove(modelvisual);
                // The extruder entry is removed before the shell leaves stlShellList, keeping the
                // two lists aligned index for index. currentExtruder then becomes the last
                // remaining shell's extruder plus one, or 0 with no shells left.
                shellExtruderList.RemoveAt(ShellIndex(modelvisual));
                stlShellList.Remove(modelvisual);

                // Reset the current extruder
                currentExtruder = shellExtruderList.Count > 0 ? shellExtruderList[shellExtruderList.Count - 1] + 1 : 0;

                // Reset the last loaded object.
                objectGeometryModel3D = (stlShellList.Count > 0) ? stlShellList[stlShellList.Count - 1] : null;
            }

            model.modelShells.Clear();


            // modelCount never drops below 1 here.
            if (this.modelCount > 1)
                this.modelCount--;

            //reset/remove 3 material stl model
            for (byte i = 0; i <= MaxMaterials; i++)
            {
                // Every multi-material model is removed, not only those tied to this model.
                if (multiMaterialGeometryModel3D[i] != null)
                {
                    myViewport.Children.Remove(multiMaterialGeometryModel3D[i]);
                    multiMaterialGeometryModel3D[i] = null;
                }
            }

            String combinedFilePath;
            // The combined file is looked up beside the saved Material1 STL path. It is deleted
            // only when that setting is non-empty.
            if (Properties.Settings.Default.Material1STLfilepath != string.Empty)
            {
                combinedFilePath = Path.GetDirectoryName(Properties.Settings.Default.Material1STLfilepath) + "\\" + "combined.stl";
                if (File.Exists(combinedFilePath))
                {
                    File.Delete(combinedFilePath);
                }
            }

            if (myViewport.Children.Contains(boundBoxGeometryModel3D))
                myViewport.Children.Remove(boundBoxGeometryModel3D);



            txtSTLfilename.Visibility = Visibility.Hidden;

            // Callers remove the model from modelsInfoList only after this returns. A count of one
            // or less therefore means the model just closed was the last one, so the extruder
            // buttons are disabled.
            if (modelsInfoList.Count - 1 <= 0)
            {
                EnableExtruderButtons(false);
            }
        }


        /// <summary>
        /// Returns warnSaveBuildFile. True means an unsaved print is still open because the user
        /// declined to discard it; false means the preview was closed or none was open.
        /// </summary>
        private bool CloseGcodeModel()
        {
            if (gcodeLayers != null)
            {
                // Confirming the dialog clears the flag, which lets the teardown below run.
                if (warnSaveBuildFile)
                {
                    DlgMessage dlgMessage = new DlgMessage(this,
                        "The print file has not been saved, do you wish to continue and lose the print?", true);
                    if (dlgMessage.ShowDialog() == true)
                        warnSaveBuildFile = false;

                }
                if (!warnSaveBuildFile)
                {
                    // Layer arrays may hold null slots, which are skipped.
                    foreach (ModelVisual3D[] layer in gcodeLayers)
                    {
                        foreach (ModelVisual3D modelvisual in layer)
                        {
                            if (modelvisual != null)
                                myViewport.Children.Remove(modelvisual);
                        }
                    }
                    gcodeLayers.Clear();
                    gcodeLayers = null;

                    BtnGcodeClose.IsEnabled = false;
                    GrpGcode.IsEnabled = false;
                    ChkGcodeShowE1.Foreground = System.Windows.Media.Brushes.White;
                    ChkGcodeShowE2.Foreground = System.Windows.Media.Brushes.White;
                    ChkGcodeShowE3.Foreground = System.Windows.Media.Brushes.White;

                    GrpBuildFile.Visibility = Visibility.Hidden;

                    // Unhide the hiden models and make then visible.
                    foreach (ModelsInfo modelInfo in modelsInfoList)
                    {
                        foreach (ModelVisual3D modelvisual in modelInfo.modelShells)
                        {
                            GeometryModel3D geometryModel3D = (GeometryModel3D)modelvisual.Content;
                            // Get the objected material.
                            DiffuseMaterial materialObject = (DiffuseMaterial)geometryModel3D.Material;
                            // Opacity 1 makes the model shells fully visible again now that the
                            // preview is gone.
                            materialObject.Brush.Opacity = 1.0;
                        }
                    }

                    // Make it less likely that the bed would cover the new model.
                    myViewport.Children.Remove(bedGeometryModel3D);
                    // The bed and bounding box are moved back to the end of the children after the
                    // preview's removal, as in LoadShell.
                    myViewport.Children.Add(bedGeometryModel3D);


                    if (boundBoxGeometryModel3D != null)
                        if (myViewport.Children.Contains(boundBoxGeometryModel3D))
                        {
                            myViewport.Children.Remove(boundBoxGeometryModel3D);
                            myViewport.Children.Add(boundBoxGeometryModel3D);
                        }


                    BtnGcodeSaveAs.IsEnabled = false;
                    txtBFBfilename.Visibility = Visibility.Hidden;
                    //delete the generated bfb file if it is not in use and delete when not in progress
                    if (exportedBfbFilePath != null && dlgBuildProgress != null && !dlgBuildProgress.IsVisible)
                    {
                        // The exported file is deleted only when the build progress dialog exists
                        // and is hidden, so a running build keeps its file.
                        if (File.Exists(exportedBfbFilePath))
                            try
                            {
                                File.Delete(exportedBfbFilePath);
                            }
                            catch { }
                    }


                }
            }
            return warnSaveBuildFile;
        }


        // Sets the camera and shell-light to the isometric, default view.
        private void ViewDefault()
        {
            // Only the camera's Z position is reset, to 900; X and Y are kept.
            camera.Position = new Point3D(camera.Position.X,
                camera.Position.Y, 900);
            // A default AxisAngleRotation3D has angle 0, so this is an identity rotation. One
            // instance is shared by the camera and the light so they stay in step.
            RotateTransform3D rotateTransform3D = new RotateTransform3D(new AxisAngleRotation3D());

            camera.Transform = rotateTransform3D;
            myPointLight.Transform = rotateTransform3D;
        }

        /// <summary>
        /// Converts a shell's mesh to world space in translatedMesh and widens translatedMeshLimits
        /// with its points. The limits are never reset here, so callers reset them first.
        /// </summary>
        private void UpdateObjectSizeAndPosition(ModelVisual3D model)
        {
            if (model != null) // if we have a non-null object do this otherwise set everything to 0
            {

                //Loops over each model loaded before translation and calculataes position and size info,
                //that is then written to the side panel

                GeometryModel3D geometryModel3D = (GeometryModel3D)model.Content;
                // The cast assumes the shell's transform is a Transform3DGroup, as LoadShell
                // creates.
                MeshGeometry3D meshGeometry3D = (MeshGeometry3D)geometryModel3D.Geometry;
                Transform3DGroup transform3DGroup = geometryModel3D.Transform as Transform3DGroup;

                // translatedMesh is replaced on every call. After a loop over several shells it
                // holds only the last shell's points, which SaveStlFile writes.
                translatedMesh = new MeshGeometry3D();

                translatedMesh.Positions = new Point3DCollection(meshGeometry3D.Positions.Count);
                // Value is the product of every transform in the group, so each point is placed
                // where it is drawn.
                for (int i = 0; i < meshGeometry3D.Positions.Count; i++)
                {
                    // The displayed model is the object after being right-most transformed.
                    translatedMesh.Positions.Add(transform3DGroup.Value.Transform(meshGeometry3D.Positions[i]));

                    // Calculate the object size, using the translated points.
                    if (translatedMesh.Positions[i].Z < translatedMeshLimits.MinZ)
                        translatedMeshLimits.MinZ = translatedMesh.Positions[i].Z;
                    if (translatedMesh.Positions[i].Z > translatedMeshLimits.MaxZ) translatedMeshLimits.MaxZ = translatedMesh.Positions[i].Z;

                    if (translatedMesh.Positions[i].X < translatedMeshLimits.MinX)
                        translatedMeshLimits.MinX = translatedMesh.Positions[i].X;
                    if (translatedMesh.Positions[i].X > translatedMeshLimits.MaxX) translatedMeshLimits.MaxX = translatedMesh.Positions[i].X;

                    if (translatedMesh.Positions[i].Y < translatedMeshLimits.MinY)
                        translatedMeshLimits.MinY = translatedMesh.Positions[i].Y;
                    if (translatedMesh.Positions[i].Y > translatedMeshLimits.MaxY) translatedMeshLimits.MaxY = translatedMesh.Positions[i].Y;
                }
                // The labels show the span of everything accumulated since the last reset, which
                // after a multi-shell pass is the whole model.
                LblSizeX.Content = "" + (translatedMeshLimits.MaxX - translatedMeshLimits.MinX).ToString("F2") + "mm";
                LblSizeY.Content = "" + (translatedMeshLimits.MaxY - translatedMeshLimits.MinY).ToString("F2") + "mm";
                LblSizeZ.Content = "" + (translatedMeshLimits.MaxZ - translatedMeshLimits.MinZ).ToString("F2") + "mm";
            }
            else
            {
                // A null shell zeroes the limits and shows dashes. Callers that then fold in
                // limits therefore see 0 on every axis.
                translatedMeshLimits.MinZ = 0;
                translatedMeshLimits.MaxZ = 0;
                translatedMeshLimits.MinX = 0;
                translatedMeshLimits.MaxX = 0;
                translatedMeshLimits.MinY = 0;
                translatedMeshLimits.MaxY = 0;

                LblSizeX.Content = "-";
                LblSizeY.Content = "-";
                LblSizeZ.Content = "-";
                LblPositionX.Content = "-";
                LblPositionY.Content = "-";
            }
        }

        private void ResetTranslationMeshLimit()
        {
            // Any coordinate within ±9999 replaces these on first comparison. Example: a first
            // point at Z -3.2 sets both MinZ and MaxZ to -3.2.
            translatedMeshLimits.MinZ = 9999; // Don't want to match TD_INFINIT here
            translatedMeshLimits.MaxZ = -9999; // Ditto
            translatedMeshLimits.MinX = 9999; // Ditto
            translatedMeshLimits.MaxX = -9999; // Ditto
            translatedMeshLimits.MinY = 9999; // Ditto
            translatedMeshLimits.MaxY = -9999; // Ditto
        }

        /// <summary>
        /// Measures all shells of a model, stores the extents, then lifts the model so its lowest
        /// point sits at Z 0.
        /// </summary>
        private void AlignShellsToBed(ModelsInfo modelInfo)
        {
            double minX = TD_INFINIT;
            double minY = TD_INFINIT;
            double minZ = TD_INFINIT;
            double maxX = -TD_INFINIT;
            double maxY = -TD_INFINIT;
            double maxZ = -TD_INFINIT;

            ResetTranslationMeshLimit();
            foreach (ModelVisual3D modelvisual in modelInfo.modelShells)
            {
                UpdateObjectSizeAndPosition(modelvisual);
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

            modelInfo.extents[0] = minX;
            modelInfo.extents[1] = minY;
            modelInfo.extents[2] = minZ;
            modelInfo.extents[3] = maxX;
            modelInfo.extents[4] = maxY;
            modelInfo.extents[5] = maxZ;

            // One translate is shared by every shell. Example: minZ -4.5 gives OffsetZ 4.5,
            // bringing the lowest point to Z 0 for all shells at once.
            TranslateTransform3D translateTransform3D = new TranslateTransform3D();
            translateTransform3D.OffsetZ = -minZ;

            // Appended last, this translate is applied after any transforms already in each group.
            foreach (ModelVisual3D modelvisual in modelInfo.modelShells)
            {
                GeometryModel3D geometryModel3D =
                    (GeometryModel3D)modelvisual.Content;

                Transform3DGroup transform3DGroup = geometryModel3D.Transform as Transform3DGroup;
                transform3DGroup.Children.Add(translateTransform3D);
            }

            // Stored in the model so ModelTranslate can later move every shell by editing this one
            // object. The extents above were measured before the lift; ModelTranslate recomputes
            // them.
            modelInfo.TranslateTransform3D = translateTransform3D;
        }


        #region Gcode File Loader
        /// <summary>
        /// Opens a finished build for viewing. A path that does not exist does nothing.
        /// </summary>
        private void BuildCompleteOpenGcodeFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                long fileSize = new FileInfo(filePath).Length;

                // Files at or above MaxGcodeFileSize are not loaded into the viewport. Save As is
                // still enabled, and the progress dialog, if present, reports that the file is too
                // large to view.
                if (fileSize < MaxGcodeFileSize)
                {
                    OpenGcodeFile(filePath);
                    // Marking the build unsaved makes the next CloseGcodeModel ask before
                    // discarding it.
                    warnSaveBuildFile = true;

                    BtnGcodeSaveAs.IsEnabled = true;
                }
                else
                {
                    // The build file is too large to load back into the viewport, tell user
                    if (dlgBuildProgress != null)
                    {
                        BtnGcodeSaveAs.IsEnabled = true;
                        dlgBuildProgress.UpdateBuildProgress("Build ended, build file too large to view", 0);
                    }
                }

            }
        }



        private void OpenGcodeFile(string filePath)
        {
            // A still-unsaved print file stays open, and nothing is opened, if the user declines.
            if (CloseGcodeModel())
                return;

            // Size of Z layer
            SldZlayerHeight.Value = 0;

            // A non-null gcodeLayers marks an open preview. LoadShell checks this before
            // re-ordering the bed.
            gcodeLayers = new List<ModelVisual3D[]>();

            progLoadSTL.Visibility = Visibility.Visible;
            // Only .bfb, .bfbe and .cubex names, compared ignoring case, are shown in the
            // file-name box.
            if (filePath.EndsWith(".bfb", StringComparison.OrdinalIgnoreCase) || filePath.EndsWith(".bfbe", StringComparison.OrdinalIgnoreCase)
                || filePath.EndsWith(".cubex", StringComparison.OrdinalIgnoreCase))
            {
                this.txtBFBfilename.Text = Path.GetFileName(filePath);
            }


            GcodeFileLoader gcodeFileLoader = new GcodeFileLoader();
            // Loading is started through BeginLoadGcodeFile. Progress and completion come back
            // through the two handlers passed here.
            gcodeFileLoader.BeginLoadGcodeFile(filePath,
                OpenFile_ProgressChangedEventHandler,
                OpenGcodeFile_CompletedEventHandler);
        }
        #endregion
    }
}
