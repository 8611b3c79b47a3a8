/*
 * Handles the main window's ribbon events for moving a model, switching tool modes, resizing the
 * window and viewport, and context help. Translation text boxes are checked when they lose focus,
 * and each box's last accepted text is kept so a bad entry can be put back. Move mode saves the
 * camera and light state when it starts and restores it when it ends, then enables or disables the
 * other ribbon groups. Mouse-enter and tooltip events record the hovered element in ElementHover,
 * and the help click looks up that element's name in hashTableTopic, which FillTopicIds fills.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Controls.Primitives;
using System.Windows.Controls.Ribbon;

using System.Drawing;

using cubifyit;
using System.Windows.Controls;

using Petzold.Media3D;



using System.Drawing.Printing;
using BuildConfigData;
using System.Collections;


namespace Axon
{
    public partial class MainWindow : RibbonWindow
    {
        #region Events handlers for Move Geometry Contorls

        private void BtnTranslateY_Click(object sender, RoutedEventArgs e)
        {
            double yvalue = 0.0;
            // TryParse uses the current culture and never throws; on bad text the user gets a
            // dialog and nothing is moved.
            if (!double.TryParse(TxtTranslateY.Text, out yvalue))
            {
                DlgMessage dlgMessage = new DlgMessage(this, "Enter a valid translation value", false);
                dlgMessage.ShowDialog();
                
                return;
            }

            // Only the Y offset is applied, with X and Z passed as zero.
            this.TranslateGeometry( 0, yvalue, 0);

            

        }

        private void BtnTranslateZ_Click(object sender, RoutedEventArgs e)
        {

        }

        private void TxtTranslateX_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {

            // The flag starts true, so any path that doesn't reach the range check (a parse
            // exception included) counts as invalid.
            bool ValueIncorrect = true;
            double translationX;
            try
            {

                translationX = double.Parse(TxtTranslateX.Text);

                // The bounds are exclusive: "9999.5" is accepted, while "10000" or "-10000" is
                // rejected. "NaN" parses but fails both comparisons, so it is rejected too.
                if (translationX > -10000 && translationX < 10000)
                    ValueIncorrect = false;

            }
            catch
            {
            }


            //Restore the text
            if (ValueIncorrect)
                TxtTranslateX.Text = previousTranslationX;
            else

                previousTranslationX = TxtTranslateX.Text;
        }
        private void TxtTranslateY_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Same rules as the X box: empty, unparsable or out-of-range text reverts to
            // previousTranslationY, and valid text becomes the new fallback.
            bool ValueIncorrect = true;
            double translationY;
            try
            {
                translationY = double.Parse(TxtTranslateY.Text);

                if (translationY > -10000 && translationY < 10000)
                    ValueIncorrect = false;

            }
            catch
            {
            }


            //Restore the text
            if (ValueIncorrect)
                TxtTranslateY.Text = previousTranslationY;
            else

                previousTranslationY = TxtTranslateY.Text;
        }

        #endregion

     
     

        #region Events handles for Pick Shell controls

        private void ribbonSingleShellCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // The checkbox state is stored on printerConfig and saved on every click, not only
            // when the window closes.
            printerConfig.IsSingleColor = ribbonSingleShellCheckBox.IsChecked.Value;
            printerConfig.Save();
            



        }

        #endregion

     

      
        void BtnMoveModel_Click(object sender, RoutedEventArgs e)
        {
            if (BtnMoveModel.IsChecked.HasValue && BtnMoveModel.IsChecked.Value)
            {
                    // Move mode starts only when at least one model path is loaded. Otherwise
                    // isMoveModel stays unchanged and no camera backup is taken, but the groups
                    // below are still disabled because the toggle is checked.
                    if (stlFilePath != null && stlFilePath.Count > 0)
                    {
                        isMoveModel = true;
                        //Backup camera transform and position
                        dragOriginalCameraTransform = camera.Transform;
                        // The backup is taken before ViewDefault runs, so leaving move mode
                        // returns to the user's view rather than the default one.
                        dragOriginalCameraPosition = camera.Position;

                        // The view is reset only when the camera has a non-identity transform; an
                        // untransformed camera is left at its position.
                        if (!camera.Transform.Value.IsIdentity)
                        {
                            //reset back camera
                            ViewDefault();
                        }
                    }


            }
            else
            {
             
                // Leaving move mode restores the saved camera, and the light gets the same
                // transform so it stays in step with the camera. With no model loaded move mode
                // was never entered and no backup taken, so the current view is kept.
                if (isMoveModel)
                {
                    camera.Position = dragOriginalCameraPosition;
                    camera.Transform = dragOriginalCameraTransform;
                    myPointLight.Transform = dragOriginalCameraTransform;
                }
                isMoveModel = false;

            }
            // This runs on both branches, so the enabled state of the other controls always
            // follows the toggle, even when move mode was not entered.
            ButtonStateWhileMoveModel();
        }

       
        /// <summary>
        /// Change's all UI components' Enable state after enabling Move Mode
        /// </summary>
        private void ButtonStateWhileMoveModel()
        {
           
            // Each control is enabled exactly when the toggle is unchecked. The translation boxes
            // and buttons are disabled one by one instead of through their group.
            GrpStlFile.IsEnabled = !BtnMoveModel.IsChecked.Value;
            GrpGeometryScale.IsEnabled = !BtnMoveModel.IsChecked.Value;
            GrpGeometryRotate.IsEnabled = !BtnMoveModel.IsChecked.Value;
            GrpPickShells.IsEnabled = !BtnMoveModel.IsChecked.Value;            
            GrpBuildGcode.IsEnabled = !BtnMoveModel.IsChecked.Value;
            GrpGcodeFile.IsEnabled = !BtnMoveModel.IsChecked.Value;
            TxtTranslateX.IsEnabled = !BtnMoveModel.IsChecked.Value;
            BtnTranslateX.IsEnabled = !BtnMoveModel.IsChecked.Value;
            TxtTranslateY.IsEnabled = !BtnMoveModel.IsChecked.Value;
            BtnTranslateY.IsEnabled = !BtnMoveModel.IsChecked.Value;
            BtnAutoPlace.IsEnabled = !BtnMoveModel.IsChecked.Value;
            
        }

        /// <summary>
        /// Change's all UI components Enable state when Pick Color Tool Button is enabled
        /// </summary>
        private void ButtonStateWhilePickColor(RibbonToggleButton pickButton)
        {
         
            // This follows the same pattern, driven by whichever pick toggle is passed in. Unlike
            // move mode, GrpMoveGeometry is disabled here and GrpPickShells is left alone.
            GrpStlFile.IsEnabled = !pickButton.IsChecked.Value;
            GrpGeometryScale.IsEnabled = !pickButton.IsChecked.Value;
            GrpGeometryRotate.IsEnabled = !pickButton.IsChecked.Value;
            GrpBuildGcode.IsEnabled = !pickButton.IsChecked.Value;
            GrpGcodeFile.IsEnabled = !pickButton.IsChecked.Value;
            BtnAutoPlace.IsEnabled = !pickButton.IsChecked.Value;
            GrpMoveGeometry.IsEnabled = !pickButton.IsChecked.Value;
            

        }

        #region VIEW

        private void BtnFittoWindow_Click(object sender, RoutedEventArgs e)
        {
            this.zoom(0, null);
        }

        #region FOR MAXIMIZING

        /// <summary>
        /// For Resizing the Application with Grip
        /// </summary>
        private void thbResizeGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {


            //Make the window and grip resize together
            var deltaVertical = e.VerticalChange;
            var deltaHorizontal = e.HorizontalChange;
            // The window is held to the proportions of its minimum size. For example, with
            // MinWidth 800 and MinHeight 600 the ratio is 1.333.
            var aspectRatioLock = this.MinWidth / this.MinHeight;

            double height = this.Height;
            double width = this.Width;

            //Apply change in position
            width += deltaHorizontal;
            height += deltaVertical;

            var proposedAspectRatio = width / height;


            // Continuing the example, a drag to 1000 by 700 gives a ratio of 1.43, which is above
            // the lock, so the height becomes 1000 / 1.333 = 750.
            if (proposedAspectRatio > aspectRatioLock)
            {
                // Width is too big for height
                height = width / aspectRatioLock;
            }
            else if (proposedAspectRatio < aspectRatioLock)
            {
                // Width is too small for height
                width = aspectRatioLock * height;
            }

            // The clamps run after the ratio fix. Because the ratio then equals
            // MinWidth/MinHeight, a width below the minimum comes with a height below the minimum,
            // and both are raised together.
            if (width < this.MinWidth)
            {
                width = this.MinWidth;
            }

            if (height < this.MinHeight)
            {
                height = this.MinHeight;
            }

            this.Height = height;
            this.Width = width;

        }
        #endregion


        #region VIEWPORT RESIZE
        private void MainGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Window.Width is NaN while the window has no explicit width, and in that case the
            // viewports are left unchanged.
            if (!Double.IsNaN(this.Width))
            {
                double factor = 1;
                if (e.NewSize.Width < 0.0001)
                {
                    factor = e.NewSize.Width / e.NewSize.Height;

                }
                else
                {
                    // For a 1200 by 800 grid the factor is 0.667, which gives a viewport 800 wide
                    // and 533.3 high. The viewport width always ends equal to the grid height.
                    factor = e.NewSize.Height / e.NewSize.Width;
                }
                this.myCanvasViewport.Width = e.NewSize.Width * factor;
                this.myViewport.Width = e.NewSize.Width * factor;

                this.myCanvasViewport.Height = e.NewSize.Height * factor;

                this.myViewport.Height = e.NewSize.Height * factor;
            }
        }

        #endregion
        #endregion
        #region HELP



        private void Ribbon_MouseEnter(object sender, MouseEventArgs e)
        {

            IsRibbonover = true;

            // Source may not be a FrameworkElement, in which case ElementHover becomes null and a
            // later help click shows "No Help found".
            ElementHover = e.Source as FrameworkElement;


        }

        private void Ribbon_MouseLeave(object sender, MouseEventArgs e)
        {
                 if (IsRibbonover)
            {
                // Only the flag is cleared; ElementHover keeps the last element, so help still
                // targets it after the mouse leaves.
                IsRibbonover = false;
            }
        }

        private void FillTopicIds()
        {
            // Keys are control Name values and values are topic ids for HelpNavigator.TopicId.
            // Hashtable.Add throws on a duplicate key, so this can run only once on the same
            // table.
            hashTableTopic.Add("BtnStlOpen", "19");
            hashTableTopic.Add("BtnStlOpenGroup", "20");
            hashTableTopic.Add("BtnStlClose", "6");
            hashTableTopic.Add("BtnStlCloseAll", "8");
            hashTableTopic.Add("BtnStlSaveAs", "27");
            hashTableTopic.Add("ribbonSingleShellCheckBox", "34");
            hashTableTopic.Add("BtnTranslateX", "15");
            hashTableTopic.Add("BtnTranslateY", "16");
            hashTableTopic.Add("BtnAutoPlace", "3");
            hashTableTopic.Add("BtnMoveModel", "14");
            hashTableTopic.Add("RdoScaleMm", "36");
            hashTableTopic.Add("RdoScaleInch", "35");
            hashTableTopic.Add("BtnScaleUp", "29");
            hashTableTopic.Add("BtnScaleUndo", "26");
            hashTableTopic.Add("BtnPick1", "2");
            hashTableTopic.Add("BtnPick2", "22");
            hashTableTopic.Add("BtnPick3", "17");
            hashTableTopic.Add("BtnBuild", "4");
            hashTableTopic.Add("BtnGcodeOpen", "18");
            hashTableTopic.Add("BtnGcodeClose", "7");
            hashTableTopic.Add("BtnGcodeSaveAs", "28");
            hashTableTopic.Add("ChkGcodeShowE1", "31");
            hashTableTopic.Add("ChkGcodeShowE2", "32");
            hashTableTopic.Add("ChkGcodeShowE3", "33");
            hashTableTopic.Add("ChkGcodeShowAllLayers", "30");
            hashTableTopic.Add("BtnPrinterConfig", "25");
            hashTableTopic.Add("BtnBuildSettings", "5");
            
            // Two keys can share one topic; only the keys must be unique.
            hashTableTopic.Add("BtnHelpBuildSettings", "5");
            
            hashTableTopic.Add("BtnHelpCADFile", "37");
            hashTableTopic.Add("BtnHelpMoveGeometry", "13");
            hashTableTopic.Add("BtnHelpScaleGeometry", "10");
            hashTableTopic.Add("BtnHelpPickShell", "21");
            hashTableTopic.Add("BtnHelpGrpGcodeFile", "23");
            hashTableTopic.Add("BtnHelpGrpGcode", "24");
            hashTableTopic.Add("BtnFirmwareUpdate", "50");
            hashTableTopic.Add("BtnUpdateInstructionsHelp", "50");
        }

        public Hashtable HelpTopicHashTable
        {
            get
            {
                // The live table is returned, so callers see and can change the same entries the
                // help lookup uses.
                return hashTableTopic;
            }
        }
        /// <summary>
        /// Help From chm
        /// </summary>
        private void BtnHelpCADFile_Click(object sender, RoutedEventArgs e)
        {
            string startupPath;

            // The help file is looked for in the folder of the running executable.
            startupPath = System.Windows.Forms.Application.StartupPath;
            try
            {
                // The topic comes from the last hovered or tooltip element, not from the sender. A
                // null ElementHover or a name missing from the table throws here, and the catch
                // turns that into a message.
                System.Windows.Forms.Help.ShowHelp(null, startupPath + "\\CubeXHelp.chm", System.Windows.Forms.HelpNavigator.TopicId, hashTableTopic[ElementHover.Name].ToString());
            }
            catch
            {
                MessageBox.Show("No Help found");
            }

        }

        /// <summary>
        /// Remembers the element whose tooltip opens
        /// </summary>
        private void Btn_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
          // Opening a tooltip sets the same state as mouse enter, so help can resolve controls
          // reached through their tooltip.
          IsRibbonover = true;
            ElementHover = e.Source as FrameworkElement; 
        }

   
        #endregion

    }
}
