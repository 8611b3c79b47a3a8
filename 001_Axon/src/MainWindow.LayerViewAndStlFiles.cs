/*
 * Handles the main window's input for the 3D view: keyboard zoom and F1 help, dropped files, the
 * G-code layer preview, unit rescaling, and opening, merging, closing and saving STL models. The
 * layer preview keeps one visual array per layer in gcodeLayers, with slots 1 to 3 for the three
 * extruders. It adds or removes these from myViewport.Children as the Z slider, the show-all box
 * and the extruder boxes change, and gcodeLastLayerSlider records the layer the slider logic last
 * reached. Group opening sets openGroupState, starts a one-second timer and loads the first part;
 * each tick offers another part until the user declines, then merges the parts in
 * modelsInfoGroupList into one modelsInfoList entry. The close handler treats modelsInfoList and
 * stlFilePath as index-aligned.
 */
namespace Axon
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.Net.NetworkInformation;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Media3D;
    using System.Windows.Threading;
    using System.Windows.Controls.Ribbon;
    using Microsoft.Win32;


    /// <summary>
    /// Interaction logic for MainWindow
    /// </summary>
    public partial class MainWindow : RibbonWindow
    {
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Keys are acted on only when the event's source is the RibbonWindow element itself,
            // so keys raised by a focused child control are ignored.
            if (e.Source == RibbonWindow)
            {
                if (e.Key == Key.OemMinus)
                {
                    // Minus multiplies the camera width by 1.2 and plus divides by it, so the two
                    // undo each other: a width of 100 becomes 120 and returns to 100. A wider
                    // camera spans more of the scene, so minus zooms out.
                    camera.Width *= 1.2;
                }
                else if (e.Key == Key.OemPlus)
                {
                    camera.Width /= 1.2;
                }
                else if (e.Key == Key.F1)
                {
                    string exePath;
                      
                    // Over the ribbon, the help topic id is the value stored in hashTableTopic
                    // under the name of ElementHover. Both branches open CubeXHelp.chm from the
                    // executable's startup folder.
                    if(IsRibbonover==true)   //When mouse is hovering on ribbon help
                    {
                        exePath = System.Windows.Forms.Application.StartupPath;
                        try
                        {
                        // Any exception from the lookup, the ToString call or opening the help
                        // file lands in the catch, which shows a message instead of letting the
                        // key handler throw.
                        System.Windows.Forms.Help.ShowHelp(null, exePath + "\\CubeXHelp.chm", System.Windows.Forms.HelpNavigator.TopicId, hashTableTopic[ElementHover.Name].ToString());
                        }
                        catch
                        {
                            System.Windows.MessageBox.Show("No Help found");
                        }
                        // Focus goes back to the window so the next key press again has it as its
                        // source and passes the check above.
                        this.Focus();
                    }
                    else     //When mouse is not hovering on ribbon and want to view general help
                    {
                        exePath = System.Windows.Forms.Application.StartupPath;
                        // Away from the ribbon, the general help is opened at a fixed topic id.
                        System.Windows.Forms.Help.ShowHelp(null, exePath + "\\CubeXHelp.chm", System.Windows.Forms.HelpNavigator.TopicId, "12");
                        this.Focus();
                    }
                }
            }
        }

        private void Grid_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only the first dropped file is examined; any further files in the same drop are
                // ignored. The extension tests are case-insensitive, so MODEL.STL opens like
                // model.stl, and other extensions do nothing.
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
             
                //Check STL file
                if (files[0].EndsWith(".stl", StringComparison.OrdinalIgnoreCase))
                {
                    OpenStlFile(files[0], true);
                }
            
                // .bfb and .bfbe files go to the G-code loader; a name ending in .stl cannot also
                // match here, so at most one loader runs per drop.
                if (files[0].EndsWith(".bfb", StringComparison.OrdinalIgnoreCase)
                    || files[0].EndsWith(".bfbe", StringComparison.OrdinalIgnoreCase))
                {
                    OpenGcodeFile(files[0]);
                }
            }
        }

        private void SldZlayerHeight_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Layers change only once gcodeLayers has been filled; the re-ordering of the bed,
            // object and shells further down runs either way.
            if (gcodeLayers != null)
            {
                // The slider value is truncated to a layer index and compared with
                // gcodeLastLayerSlider, so only layers between the old and new positions are
                // touched.
                int layerHeight = (int)SldZlayerHeight.Value;
                int i = 0;
             
                if (layerHeight>gcodeLastLayerSlider)
                {
                    // Moving up walks from the layer after the last one reached to the new one. In
                    // show-all mode each such layer is added for the ticked extruders, so 3 to 5
                    // adds layers 4 and 5. In single-layer mode each step removes the layer below
                    // instead, so 3 to 5 removes layers 3 and 4.
                    i = gcodeLastLayerSlider + 1;

                    while (i <= layerHeight)
                    {
                        if (ChkGcodeShowAllLayers.IsChecked == true)
                        {
                            if (gcodeLayers[i][1] != null)
                            {
                                if (ChkGcodeShowE1.IsChecked == true)
                                {
                                    myViewport.Children.Add(gcodeLayers[i][1]);
                                }
                            }

                            if (gcodeLayers[i][2] != null)
                            {
                                if (ChkGcodeShowE2.IsChecked == true)
                                {
                                    myViewport.Children.Add(gcodeLayers[i][2]);
                                }
                            }

                            if (gcodeLayers[i][3] != null)
                            {
                                if (ChkGcodeShowE3.IsChecked == true)
                                {
                                    myViewport.Children.Add(gcodeLayers[i][3]);
                                }
                            }
                        }

                        // The i > 0 test keeps i - 1 from going below zero. Removing a visual that
                        // is not in the viewport has no effect, so removing a layer that was never
                        // shown is harmless.
                        if (ChkGcodeShowAllLayers.IsChecked == false && i > 0)
                        {
                            if (gcodeLayers[i - 1][1] != null)
                            {
                                myViewport.Children.Remove(gcodeLayers[i - 1][1]);
                            }

                            if (gcodeLayers[i - 1][2] != null)
                            {
                                myViewport.Children.Remove(gcodeLayers[i - 1][2]);
                            }

                            if (gcodeLayers[i - 1][3] != null)
                            {
                                myViewport.Children.Remove(gcodeLayers[i - 1][3]);
                            }
                        }

                        i++;
                    }

                    // Only single-layer mode adds the new layer here; in show-all mode the loop's
                    // last step already added it.
                    if (ChkGcodeShowAllLayers.IsChecked == false)
                    {
                        if (gcodeLayers[layerHeight][1] != null)
                        {
                            if (ChkGcodeShowE1.IsChecked == true)
                            {
                                myViewport.Children.Add(gcodeLayers[layerHeight][1]);
                            }
                        }

                        if (gcodeLayers[layerHeight][2] != null)
                        {
                            if (ChkGcodeShowE2.IsChecked == true)
                            {
                                myViewport.Children.Add(gcodeLayers[layerHeight][2]);
                            }
                        }

                        if (gcodeLayers[layerHeight][3] != null)
                        {
                            if (ChkGcodeShowE3.IsChecked == true)
                            {
                                myViewport.Children.Add(gcodeLayers[layerHeight][3]);
                            }
                        }
                    }

                    // The stored position is the starting point for the next slider change.
                    gcodeLastLayerSlider = layerHeight;
                }
                else if (layerHeight<gcodeLastLayerSlider)   //Slider to back
                {
                    i = gcodeLastLayerSlider;

                    // Moving down walks from the last layer reached down to the new one, removing
                    // the layer above at each step, so 5 to 3 removes layers 6, 5 and 4 and keeps
                    // 3 and below.
                    while(i>=layerHeight)
                    {
                        // This guard stops i + 1 from running past the last layer when the walk
                        // starts at the top.
                        if (i < (gcodeLayers.Count - 1))
                        {
                            if (gcodeLayers[i + 1][1] != null)
                            {
                                myViewport.Children.Remove(gcodeLayers[i + 1][1]);
                            }

                            if (gcodeLayers[i + 1][2] != null)
                            {
                                myViewport.Children.Remove(gcodeLayers[i + 1][2]);
                            }

                            if (gcodeLayers[i + 1][3] != null)
                            {
                                myViewport.Children.Remove(gcodeLayers[i + 1][3]);
                            }
                        }

                        i--;
                    }

                    // In single-layer mode the new layer was not in the viewport, since only the
                    // old one was, so it is added now; in show-all mode it is already there.
                    if (ChkGcodeShowAllLayers.IsChecked == false)
                    {
                        if (gcodeLayers[layerHeight][1] != null)
                        {
                            if (ChkGcodeShowE1.IsChecked == true)
                            {
                                myViewport.Children.Add(gcodeLayers[layerHeight][1]);
                            }
                        }

                        if (gcodeLayers[layerHeight][2] != null)
                        {
                            if (ChkGcodeShowE2.IsChecked == true)
                            {
                                myViewport.Children.Add(gcodeLayers[layerHeight][2]);
                            }
                        }

                        if (gcodeLayers[layerHeight][3] != null)
                        {
                            if (ChkGcodeShowE3.IsChecked == true)
                            {
                                myViewport.Children.Add(gcodeLayers[layerHeight][3]);
                            }
                        }
                    }

                    gcodeLastLayerSlider = layerHeight;
                }

                // The height label comes from the current layer's first extruder slot that holds a
                // visual, checked in the order 1, 2, 3.
                ModelVisual3D[] layerVisuals = gcodeLayers[gcodeLastLayerSlider];
                int firstExtruder = 0;

                if (layerVisuals[1] != null)
                {
                    firstExtruder = 1;
                }
                else if (layerVisuals[2] != null)
                {
                    firstExtruder = 2;
                }
                else if (layerVisuals[3] != null)
                {
                    firstExtruder = 3;
                }

                GeometryModel3D layerGeometry = (GeometryModel3D)layerVisuals[firstExtruder].Content;
                // The label shows the top of that layer's bounds, Z plus the Z size, to two
                // decimals: a box starting at 1.8 with size 0.2 reads 2.00mm.
                LblZlayerHeight.Content = (layerGeometry.Geometry.Bounds.Z + layerGeometry.Geometry.Bounds.SizeZ).ToString("F2")+"mm";
            }

            // The bed and object are removed and added back so they sit after the G-code layers in
            // the children; they are added even if they were not shown before.
            if (bedGeometryModel3D != null)
            {
                myViewport.Children.Remove(bedGeometryModel3D);
                myViewport.Children.Add(bedGeometryModel3D);
            }

            if (objectGeometryModel3D != null)
            {
                myViewport.Children.Remove(objectGeometryModel3D);
                myViewport.Children.Add(objectGeometryModel3D);
            }

            // WPF draws 3D children in collection order, and a semi-transparent surface blends
            // only with what was drawn before it. So each shell is set to 0.3 opacity and moved
            // after the layers, letting toolpaths show through. Each shell's content must be a
            // GeometryModel3D with a DiffuseMaterial or the casts throw.
            foreach (ModelVisual3D shell in stlShellList)
            {
                GeometryModel3D shellGeometry = (GeometryModel3D)shell.Content;
                DiffuseMaterial material = (DiffuseMaterial)shellGeometry.Material;
                material.Brush.Opacity = 0.3;
                myViewport.Children.Remove(shell);
                myViewport.Children.Add(shell);
            }

            // The bounding box is re-added only if it is already present, so a hidden box stays
            // hidden.
            if(myViewport.Children.Contains(boundBoxGeometryModel3D))
            {
                myViewport.Children.Remove(boundBoxGeometryModel3D);
                myViewport.Children.Add(boundBoxGeometryModel3D);
            }

            // Multi-material models sit in slots 1 to MaxMaterials; each present one is moved
            // after the layers in the same way.
            for (byte extruder = 1; extruder <= MaxMaterials; extruder++)
            {
                if (multiMaterialGeometryModel3D[extruder] != null)
                {
                    myViewport.Children.Remove(multiMaterialGeometryModel3D[extruder]);
                    myViewport.Children.Add(multiMaterialGeometryModel3D[extruder]);
                }
            }
        }

        private void ChkGcodeShowAllLayers_Click(object sender, RoutedEventArgs e)
        {
            if (gcodeLayers != null)
            {
                // Turning show-all off clears every layer visual, then shows only the layer at the
                // slider for the ticked extruders.
                if (ChkGcodeShowAllLayers.IsChecked == false)
                {
                    // The sweep covers every slot of every layer, slot 0 included, and skips empty
                    // slots.
                    foreach (ModelVisual3D[] layerVisuals in gcodeLayers)
                    {                        
                        foreach (ModelVisual3D visual in layerVisuals)
                        {
                            if (visual != null)
                            {
                                myViewport.Children.Remove(visual);
                            }
                        }
                    }

                    int l = (int)SldZlayerHeight.Value;

                    if (ChkGcodeShowE1.IsChecked == true)
                    {
                        if (gcodeLayers[l][1] != null)
                        {
                            myViewport.Children.Add(gcodeLayers[l][1]);
                        }
                    }

                    if (ChkGcodeShowE2.IsChecked == true)
                    {
                        if (gcodeLayers[l][2] != null)
                        {
                            myViewport.Children.Add(gcodeLayers[l][2]);
                        }
                    }

                    if (ChkGcodeShowE3.IsChecked == true)
                    {
                        if (gcodeLayers[l][3] != null)
                        {
                            myViewport.Children.Add(gcodeLayers[l][3]);
                        }
                    }
                }
                else
                {
                    int l = 0;
                    // Turning show-all on adds layers 0 up to one below the slider, since the
                    // slider's own layer is already shown from single-layer mode; with the slider
                    // at 4, layers 0 to 3 are added.
                    while (l < (int)SldZlayerHeight.Value)                       
                    {
                        if (ChkGcodeShowE1.IsChecked == true)
                        {
                            if (gcodeLayers[l][1] != null)
                            {
                                myViewport.Children.Add(gcodeLayers[l][1]);
                            }
                        }
                       
                        if (ChkGcodeShowE2.IsChecked == true)
                        {
                            if (gcodeLayers[l][2] != null)
                            {
                                myViewport.Children.Add(gcodeLayers[l][2]);
                            }
                        }

                        if (ChkGcodeShowE3.IsChecked == true)
                        {
                            if (gcodeLayers[l][3] != null)
                            {
                                myViewport.Children.Add(gcodeLayers[l][3]);
                            }
                        }

                        l++;
                    }
                }

                // The bed, object, shells and shown bounding box are moved after the newly added
                // layers, as in the slider handler.
                if (bedGeometryModel3D != null)
                {
                    myViewport.Children.Remove(bedGeometryModel3D);
                    myViewport.Children.Add(bedGeometryModel3D);
                }

                if (objectGeometryModel3D != null)
                {
                    myViewport.Children.Remove(objectGeometryModel3D);
                    myViewport.Children.Add(objectGeometryModel3D);
                }

                foreach (ModelVisual3D shell in stlShellList)
                {
                    GeometryModel3D shellGeometry = (GeometryModel3D)shell.Content;
                    DiffuseMaterial material = (DiffuseMaterial)shellGeometry.Material;
                    material.Brush.Opacity = 0.3;
                    myViewport.Children.Remove(shell);
                    myViewport.Children.Add(shell);
                }

                if (myViewport.Children.Contains(boundBoxGeometryModel3D))
                {
                    myViewport.Children.Remove(boundBoxGeometryModel3D);
                    myViewport.Children.Add(boundBoxGeometryModel3D);
                }
            }
        }

        /// <summary>
        /// Each extruder box rebuilds the whole preview, because ticking or unticking one extruder
        /// changes what every shown layer contributes.
        /// </summary>
        private void ChkGcodeShowE1_Click(object sender, RoutedEventArgs e)
        {
            ReloadGcodeView();
        }

        private void ChkGcodeShowE2_Click(object sender, RoutedEventArgs e)
        {
            ReloadGcodeView();
        }

        private void ChkGcodeShowE3_Click(object sender, RoutedEventArgs e)
        {
            ReloadGcodeView();
        }

        /// <summary>
        /// Rebuilds the preview from scratch rather than step by step. It clears every layer visual
        /// and adds the slider's layer for the ticked extruders. In show-all mode it then adds
        /// every layer below, which gives the same set the slider logic would reach.
        /// </summary>
        void ReloadGcodeView()
        {
            if (gcodeLayers != null)
            {
                foreach (ModelVisual3D[] layerVisuals in gcodeLayers)
                {
                    foreach (ModelVisual3D visual in layerVisuals)
                    {
                        if (visual != null)
                        {
                            myViewport.Children.Remove(visual);
                        }
                    }
                }

                // The layer is read from the slider value, which matches gcodeLastLayerSlider once
                // the slider handler has run.
                int l = (int)SldZlayerHeight.Value;

                if (ChkGcodeShowE1.IsChecked == true)
                {
                    if (gcodeLayers[l][1] != null)
                    {
                        myViewport.Children.Add(gcodeLayers[l][1]);
                    }
                }

                if (ChkGcodeShowE2.IsChecked == true)
                {
                    if (gcodeLayers[l][2] != null)
                    {
                        myViewport.Children.Add(gcodeLayers[l][2]);
                    }
                }

                if (ChkGcodeShowE3.IsChecked == true)
                {
                    if (gcodeLayers[l][3] != null)
                    {
                        myViewport.Children.Add(gcodeLayers[l][3]);
                    }
                }

                if (ChkGcodeShowAllLayers.IsChecked == true)
                {
                    l = 0;
                    while (l < (int)SldZlayerHeight.Value)                       
                    {
                        if (ChkGcodeShowE1.IsChecked == true)
                        {
                            if (gcodeLayers[l][1] != null)
                            {
                                myViewport.Children.Add(gcodeLayers[l][1]);
                            }
                        }

                        if (ChkGcodeShowE2.IsChecked == true)
                        {
                            if (gcodeLayers[l][2] != null)
                            {
                                myViewport.Children.Add(gcodeLayers[l][2]);
                            }
                        }

                        if (ChkGcodeShowE3.IsChecked == true)
                        {
                            if (gcodeLayers[l][3] != null)
                            {
                                myViewport.Children.Add(gcodeLayers[l][3]);
                            }
                        }

                        l++;
                    }
                }

                // The bed, object and any shown bounding box are moved after the layers, so they
                // draw after them as in the slider handler.
                if (bedGeometryModel3D != null)
                {
                    myViewport.Children.Remove(bedGeometryModel3D);
                    myViewport.Children.Add(bedGeometryModel3D);
                }

                if (objectGeometryModel3D != null)
                {
                    myViewport.Children.Remove(objectGeometryModel3D);
                    myViewport.Children.Add(objectGeometryModel3D);
                }

                if (myViewport.Children.Contains(boundBoxGeometryModel3D))
                {
                    myViewport.Children.Remove(boundBoxGeometryModel3D);
                    myViewport.Children.Add(boundBoxGeometryModel3D);
                }
            }
        }

        private void RdoScale_Checked(object sender, RoutedEventArgs e)
        {
            RibbonRadioButton rbtn = sender as RibbonRadioButton;

            // Converting
            double scaleFactor = MmPerInch;
            // The mm button multiplies by MmPerInch, treating the model as inches; the other
            // button divides by it, so switching back and forth returns a model to its first size.
            if (rbtn != RdoScaleMm)
                scaleFactor = 1f / MmPerInch;

            // Only selected models are rescaled.
            foreach (ModelsInfo modelInfo in modelsInfoList)
            {
                if (modelInfo.modelSelected)
                {
                    // The platform X offset is taken out before scaling and put back by the last
                    // translate. That translate centres X on platform_X_Offset and Y on 0, and
                    // sets the lowest point on Z = 0, using the extents as they stand after
                    // scaling. With X extents 10 to 30 and an offset of 0, the shift is -10 - 10 =
                    // -20, giving -10 to 10.
                    ModelTranslate(modelInfo, -platform_X_Offset, 0, 0);
                    ScaleSTLobject(modelInfo, scaleFactor, scaleFactor, scaleFactor);
                    ModelTranslate (modelInfo, (modelInfo.extents[3] - modelInfo.extents[0]) / -2 - modelInfo.extents[0] + platform_X_Offset, (modelInfo.extents[4] - modelInfo.extents[1]) / -2 - modelInfo.extents[1], - modelInfo.extents[2]);
                }
            }         
        }

        void dispatcherAssemblyTimer_Tick(object sender, EventArgs e)
        {
            // Each tick waits up to a second on _autoLoadResetEvent and does nothing if it is not
            // signalled, so the prompt appears only after the event is set. The wait runs on the
            // dispatcher thread, holding the window for up to that second per tick.
            if (_autoLoadResetEvent.WaitOne(1000) == true)
            {
                ArrayList modelShells = new ArrayList();
                modelShells.Clear();
                ModelsInfo mi;

                double assemblyExtentXMin = TD_INFINIT;
                double assemblyExtentYMin = TD_INFINIT;
                double assemblyExtentZMin = TD_INFINIT;
                double assemblyExtentXMax = -TD_INFINIT;
                double assemblyExtentYMax = -TD_INFINIT;
                double assemblyExtentZMax = -TD_INFINIT;

                // Yes with a chosen file loads one more part and leaves openGroupState true, so
                // the timer keeps running and a later tick asks again. No, or cancelling the file
                // dialog, ends the group.
                bool? result = new DlgMessage(this, "Load additional assembly model?", "Done").ShowDialog();
                if (result == true)
                {

                    // Configure open file dialog box
                    OpenFileDialog dlg = new OpenFileDialog();
                    dlg.Filter = "STL files|*.stl";
                  
                    // Show open file dialog box
                    bool? rslt = dlg.ShowDialog();

                    // Process open file dialog box results 
                    if (rslt == true)
                    {
                        OpenStlFile(dlg.FileName, true); 
                    }
                    else
                    {
                        openGroupState = false;
                    }
                }
                else
                {
                    openGroupState = false;
                }

                // Ending the group stops the timer and re-enables the model, geometry, G-code and
                // extruder controls. With no parts gathered there is nothing to merge.
                if (openGroupState == false)
                {
                    dispatcherAssemblyTimer.Stop();
                    BtnStlOpenGroup.IsEnabled = true;
                    BtnStlOpen.IsEnabled = true;
                    BtnStlClose.IsEnabled = true;
                    BtnStlCloseAll.IsEnabled = true;
                    BtnStlSaveAs.IsEnabled = true;
                    GrpGeometryRotate.IsEnabled = true;
                    GrpGeometryScale.IsEnabled = true;
                    GrpBuildGcode.IsEnabled = true;
                    GrpMoveGeometry.IsEnabled = true;
                    EnableExtruderButtons(true);

                    if (modelsInfoGroupList.Count == 0)
                        return;

                    assemblyExtentXMin = TD_INFINIT;
                    assemblyExtentYMin = TD_INFINIT;
                    assemblyExtentZMin = TD_INFINIT;
                    assemblyExtentXMax = -TD_INFINIT;
                    assemblyExtentYMax = -TD_INFINIT;
                    assemblyExtentZMax = -TD_INFINIT;

                    // The merged model gets its own new translate, whose offsets start at zero.
                    mi = new ModelsInfo();
                    mi.TranslateTransform3D = new TranslateTransform3D();

                    modelShells = new ArrayList();

                    mi.modelNames = new ArrayList();
                    modelShells.Clear();
                    foreach (ModelsInfo mf in modelsInfoGroupList)
                    {
                        foreach (ModelVisual3D shell in mf.modelShells)
                        {
                            // Each shell's transform must be a Transform3DGroup. The part's
                            // translate is swapped for the shared one, so moving the merged model
                            // moves every shell together, and any offset the part's own translate
                            // held no longer applies.
                            GeometryModel3D shellGeometry = (GeometryModel3D)shell.Content;
                            Transform3DGroup shellTransforms = shellGeometry.Transform as Transform3DGroup;
                            shellTransforms.Children.Remove(mf.TranslateTransform3D);
                            shellTransforms.Children.Add(mi.TranslateTransform3D);
                            modelShells.Add(shell);
                        }
                        // The merged extents are the union of the parts' boxes, taken per axis.
                        // They start at TD_INFINIT and -TD_INFINIT so the first part always
                        // replaces them.
                        if (mf.extents[0] < assemblyExtentXMin)
                            assemblyExtentXMin = mf.extents[0];
                        if (mf.extents[1] < assemblyExtentYMin)
                            assemblyExtentYMin = mf.extents[1];
                        if (mf.extents[2] < assemblyExtentZMin)
                            assemblyExtentZMin = mf.extents[2];
                        if (mf.extents[3] > assemblyExtentXMax)
                            assemblyExtentXMax = mf.extents[3];
                        if (mf.extents[4] > assemblyExtentYMax)
                            assemblyExtentYMax = mf.extents[4];
                        if (mf.extents[5] > assemblyExtentZMax)
                            assemblyExtentZMax = mf.extents[5];
                    }

                    // The post-increment gives the merged model the current modelCount as its ID
                    // and advances the counter.
                    mi.modelID = modelCount++;
                    // The merged model is named by the most recently added path.
                    mi.modelNames.Add(stlFilePath[stlFilePath.Count - 1]);
                    mi.modelSelected = false;
                    mi.modelShells = modelShells;
                    mi.extents = new double[6];
                    mi.extents[0] = assemblyExtentXMin;
                    mi.extents[1] = assemblyExtentYMin;
                    mi.extents[2] = assemblyExtentZMin;
                    mi.extents[3] = assemblyExtentXMax;
                    mi.extents[4] = assemblyExtentYMax;
                    mi.extents[5] = assemblyExtentZMax;

                    // Only the merged entry joins modelsInfoList. Clearing the group list lets the
                    // next group start empty.
                    modelsInfoList.Add(mi);
                    modelsInfoGroupList.Clear();

                    // A merged model under 6 units in every axis is taken as possibly in inches,
                    // and the user is asked. Answering No scales it by 25.4, so a 2 x 3 x 1 box
                    // becomes 50.8 x 76.2 x 25.4 mm; either way it is then centred on the platform
                    // and set down on Z = 0.
                    if (mi.extents[3] - mi.extents[0] < 6 && mi.extents[4] - mi.extents[1] < 6 && mi.extents[5] - mi.extents[2] < 6 && openGroupState == false)
                    {
                        string labelModelUnit = "Is this assembly model in mm?";
                        bool? modelOut = new DlgMessage(this, labelModelUnit, "Yes", "No").ShowDialog();
                        if (modelOut == false)
                        {
                            ScaleSTLobject(mi, 25.4, 25.4, 25.4);
                        }
                        ModelTranslate(mi, (mi.extents[3] - mi.extents[0]) / -2 - mi.extents[0] + platform_X_Offset, (mi.extents[4] - mi.extents[1]) / -2 - mi.extents[1], -mi.extents[2]);
                    }
                    else
                    {                   
                        // Otherwise the model is centred on the platform from the union extents
                        // and set on Z = 0, the same recentring used for unit changes.
                        ModelTranslate(mi, (assemblyExtentXMax - assemblyExtentXMin) / -2 - assemblyExtentXMin + platform_X_Offset, (assemblyExtentYMax - assemblyExtentYMin) / -2 - assemblyExtentYMin, -assemblyExtentZMin);
                    }

                    // Parts are then laid out with the same call as the Auto Place button,
                    // followed by ProcessPrintMargins.
                    autoPartPlacement(12, 12);
                    ProcessPrintMargins();
                }
            }
        }

        private void ChkOpenGroup_Click(object sender, RoutedEventArgs e)
        {
            // Opening is refused until at least one of the three extruder material profiles is
            // set; the single-file open makes the same check.
            if (printerConfig.Extruder1MaterialProfile == null && printerConfig.Extruder2MaterialProfile == null && printerConfig.Extruder3MaterialProfile == null)
            {
                new DlgMessage(this, "Printer Configuration file is not configured properly.\nPlease configure it first.", false).ShowDialog();
                return;
            }

            // openGroupState is set before the dialog and cleared if it is cancelled; while it
            // stays true, the timer keeps offering further parts.
            openGroupState = true;

            // Configure open file dialog box
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "STL files|*.stl";

            // Show open file dialog box
            bool? result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                #region Timer for assembly model
                // The timer is created and started before the first part loads, ticking every
                // second. Its Tick handler asks for more parts and does the merge. Each group open
                // creates a new timer.
                dispatcherAssemblyTimer = new System.Windows.Threading.DispatcherTimer();
                dispatcherAssemblyTimer.Tick += new EventHandler(dispatcherAssemblyTimer_Tick);
                dispatcherAssemblyTimer.Interval = new TimeSpan(0, 0, 1);
                dispatcherAssemblyTimer.Start();
                #endregion

                OpenStlFile(dlg.FileName, true);
            }
            else
            {
                openGroupState = false;
            }
        }

        private void BtnAutoPlace_Click(object sender, RoutedEventArgs e)
        {
            // Lays out the open models with the same call used after a group merge.
            autoPartPlacement(12, 12);
        }

        private void BtnStlOpen_Click(object sender, RoutedEventArgs e)
        {
            if (printerConfig.Extruder1MaterialProfile == null && printerConfig.Extruder2MaterialProfile == null && printerConfig.Extruder3MaterialProfile == null)
            {
                new DlgMessage(this, "Printer Configuration file is not configured properly.\nPlease configure it first.", false).ShowDialog();
                return;
            }

            // Clearing openGroupState marks this as a single-model open, unlike the group path,
            // which sets it.
            openGroupState = false;

            // Configure open file dialog box
            OpenFileDialog dlg = new OpenFileDialog();
            // Besides STL, this dialog offers .creation files; either is passed to OpenStlFile.
            dlg.Filter = "STL files|*.stl|Creation Models (.creation)|*.creation"; // Filter files by extension

            // Show open file dialog box
            bool? result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                OpenStlFile(dlg.FileName, true);
            }
        }

        private void BtnStlClose_Click(object sender, RoutedEventArgs e)
        {
            // A null sender marks a call from code, which skips the question and closes every
            // model. Only an explicit No cancels, and the event is then marked handled.
            if (sender != null)
            {
                bool? result = new DlgMessage(this, "Do you want to Close the Models?", "Yes", "No").ShowDialog();
                if (result == false)
                {
                    e.Handled = true;
                    return;
                }
            }

            bool modelClosed = false;

            // Closed models are collected and removed after the loop, because changing
            // modelsInfoList while enumerating it would throw.
            ArrayList closedModels = new ArrayList();

            foreach (ModelsInfo mInfo in modelsInfoList)
            {
                // A model closes if it is selected, if the call came from code, or if the sender
                // is the button named BtnStlCloseAll. A non-null sender must be a RibbonButton for
                // the cast.
                if (mInfo.modelSelected || sender == null || ((RibbonButton)sender).Name == "BtnStlCloseAll")
                {
                    CloseStlModel(mInfo);

                    modelClosed = true;
                    closedModels.Add(mInfo);
                }
            }

            // If nothing qualified, a message asks for a selection and the view updates below are
            // skipped.
            if (!modelClosed)
            {
                new DlgMessage(this, "No Model selected.\nPlease select the Model you wish to Close with a left mouse click.", false).ShowDialog();
                return;
            }

            foreach (ModelsInfo mInfo in closedModels)
            {
                // Each path is removed at the model's current index before the model, so the lists
                // stay aligned. With models A, B, C and paths pa, pb, pc, closing A and C removes
                // pa at 0, then A, then pc at 1, then C, leaving B with pb.
                stlFilePath.RemoveAt(modelsInfoList.IndexOf(mInfo));
                modelsInfoList.Remove(mInfo);
            }

            // shellFilePaths[0] is set to the last remaining path, or to an empty string when none
            // remain.
            shellFilePaths[0] = stlFilePath.Count > 0 ? stlFilePath[stlFilePath.Count - 1] : "";

            ResetTranslationMeshLimit();
            UpdateObjectSizeAndPosition(null);

            ProcessPrintMargins();

            // Once the last model is gone, the object reference and current extruder are reset,
            // and the controls that need a model are disabled.
            if (modelsInfoList.Count == 0)
            {
                objectGeometryModel3D = null;
                currentExtruder = 0;
                modelsInfoList.Clear();

                BtnStlClose.IsEnabled = false;
                BtnStlCloseAll.IsEnabled = false;
                BtnStlSaveAs.IsEnabled = false;
                GrpGeometryRotate.IsEnabled = false;
                GrpGeometryScale.IsEnabled = false;
                GrpBuildGcode.IsEnabled = false;
                GrpMoveGeometry.IsEnabled = false;
            }
        }

        private void BtnStlSaveAs_Click(object sender, RoutedEventArgs e)
        {
            // Configure save file dialog box
            SaveFileDialog dlg = new SaveFileDialog();
            // The chosen path goes to CreateCombinedFile; nothing is written if the dialog is
            // cancelled.
            dlg.Filter = "STL files|*.stl"; // Filter files by extension

            // Show save file dialog box
            bool? result = dlg.ShowDialog();

            // Process save file dialog box results
            if (result == true)
            {
                // Save document
                string filename = dlg.FileName;

                // Create combined file
                CreateCombinedFile(false, filename);
            }
        }
    }
}
