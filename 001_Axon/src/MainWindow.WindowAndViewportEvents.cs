/*
 * Handles the main window's G-code load completion, its scripted settings-file build, first-run
 * and close work, and mouse input on the 3D viewport. When loading finishes, one mesh visual is
 * built for each extruder in each layer, the layer slider is set up, and existing scene visuals
 * are put back in order. Mouse down records where a gesture starts; mouse move then rotates the
 * camera, drags the picked model, or pans the view; mouse up either toggles shell selection or
 * assigns a shell to an extruder. Fields such as leftMouseDown, mouseDrag, pickModelInfo,
 * transOriginal and pointOriginal carry state from one handler to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Linq;
using BuildConfigData;
using Petzold.Media3D;

namespace Axon {
	public partial class MainWindow : System.Windows.Controls.Ribbon.RibbonWindow {
		#region Open Gcode File CompleteDelegate
		/// <summary>
		/// Called with the results of the G-code load. A null position list means loading failed:
		/// an error dialog is shown, the progress bar is swapped back for the file name, and
		/// nothing else changes.
		/// </summary>
		private void OpenGcodeFile_CompletedEventHandler(List<List<Point3D>[]> loadThreadGcodeLayersPositions, List<List<int>[]> loadThreadGcodeLayersTriangleIndicies, GcodeStatistics bfbFileGcodeStatistics) {
			if (loadThreadGcodeLayersPositions == null) {
				DlgMessage dlgMessage = new DlgMessage(this, "Error loading Gcode file", false);
				dlgMessage.ShowDialog();
				progLoadSTL.Visibility = System.Windows.Visibility.Hidden;
				txtBFBfilename.Visibility = System.Windows.Visibility.Visible;
				return;
			}

			ModelVisual3D[] modelVisual3DArray;
			for(int i = 0; i < loadThreadGcodeLayersPositions.Count; i++) {
				// Each layer gets a four-slot array indexed by extruder number 1 to 3, so slot 0
				// stays null. A slot also stays null when that extruder lays down no geometry in
				// the layer.
				modelVisual3DArray = new ModelVisual3D[4]; 
				if(loadThreadGcodeLayersPositions[i][1].Count > 0)
					modelVisual3DArray[1] = CreateLayerExtruderGeometryModel3D(loadThreadGcodeLayersPositions, loadThreadGcodeLayersTriangleIndicies, i, 1);
				if(loadThreadGcodeLayersPositions[i][2].Count > 0)
					modelVisual3DArray[2] = CreateLayerExtruderGeometryModel3D(loadThreadGcodeLayersPositions, loadThreadGcodeLayersTriangleIndicies, i, 2);
				if(loadThreadGcodeLayersPositions[i][3].Count > 0)
					modelVisual3DArray[3] = CreateLayerExtruderGeometryModel3D(loadThreadGcodeLayersPositions, loadThreadGcodeLayersTriangleIndicies, i, 3);
				gcodeLayers.Add(modelVisual3DArray);
			}

			// Reset before the slider is moved to the top layer, so the first layer update does
			// not match a stored slider position.
			gcodeLastLayerSlider = -1;
			// With 120 layers the slider runs 0 to 119 and starts at 119, showing every layer.
			SldZlayerHeight.Maximum = gcodeLayers.Count - 1;
			SldZlayerHeight.Value = gcodeLayers.Count - 1;

			this.BtnGcodeClose.IsEnabled = true;
			this.GrpGcode.IsEnabled = true;
			this.ChkGcodeShowE1.Foreground = Brushes.Red;
			this.ChkGcodeShowE2.Foreground = Brushes.Green;
			this.ChkGcodeShowE3.Foreground = Brushes.Blue;

			// Removing each visual and adding it again moves it to the end of the viewport's
			// children. WPF draws 3D children in order, and that order decides how transparent
			// surfaces blend.
			for(byte extruder = 1; extruder <= MaxMaterials; extruder++) { 
				if(multiMaterialGeometryModel3D[extruder] != null) {
					myViewport.Children.Remove(multiMaterialGeometryModel3D[extruder]);	
					myViewport.Children.Add(multiMaterialGeometryModel3D[extruder]);
				}
			}

			if(bedGeometryModel3D != null) {
				myViewport.Children.Remove(bedGeometryModel3D);
				myViewport.Children.Add(bedGeometryModel3D);
			}
			// Each STL shell is set to 0.3 opacity and moved to the end, so the G-code paths stay
			// visible through the part.
			foreach(ModelVisual3D modelVisual3D in stlShellList) { 
				GeometryModel3D geometry = (GeometryModel3D)modelVisual3D.Content;
				DiffuseMaterial material = (DiffuseMaterial)geometry.Material;
				material.Brush.Opacity = .3;
				myViewport.Children.Remove(modelVisual3D);
				myViewport.Children.Add(modelVisual3D);
			}

			// The bounding box is moved to the end only if it is already shown; a hidden box stays
			// hidden.
			if (myViewport.Children.Contains(boundBoxGeometryModel3D)) {
				myViewport.Children.Remove(boundBoxGeometryModel3D);
				myViewport.Children.Add(boundBoxGeometryModel3D);
			}

			progLoadSTL.Value = 100.0;
			// Material parameters come from the printer configuration only when statistics exist.
			// The build-file group is bound even when they are null.
			if(bfbFileGcodeStatistics != null) { 
				bfbFileGcodeStatistics.SetMaterialParameters(printerConfig);
			}
			this.GrpBuildFile.DataContext = bfbFileGcodeStatistics;
			this.GrpBuildFile.Visibility = Visibility.Visible;

			if(dlgBuildProgress != null) {
				// The update to the progress dialog is queued on the dispatcher rather than called
				// directly.
				this.Dispatcher.BeginInvoke(new Action<GcodeStatistics>(dlgBuildProgress.SetBuildStatistics), bfbFileGcodeStatistics);
			}

			progLoadSTL.Visibility = System.Windows.Visibility.Hidden;
			txtBFBfilename.Visibility = System.Windows.Visibility.Visible;

		}
		#endregion

		/// <summary>
		/// Builds one visual from a layer's point list and triangle index list for one extruder;
		/// the caller skips empty point lists. Without a material profile for that extruder the
		/// mesh stays yellow.
		/// </summary>
		private ModelVisual3D CreateLayerExtruderGeometryModel3D(List<List<Point3D>[]> loadThreadGcodeLayersPositions, List<List<int>[]> loadThreadGcodeLayersTriangleIndicies, Int32 layer, int extruderNum) {
			MeshGeometry3D meshGeometry3DInfill = new MeshGeometry3D() {
				Positions = new Point3DCollection(loadThreadGcodeLayersPositions[layer][extruderNum]),
				TriangleIndices = new Int32Collection(loadThreadGcodeLayersTriangleIndicies[layer][extruderNum])
			};

			DiffuseMaterial material = new DiffuseMaterial(new SolidColorBrush(Brushes.Yellow.Color));

			if(extruderNum == 1 && printerConfig.Extruder1MaterialProfile != null) { 
				material = GetMaterial(printerConfig.Extruder1MaterialProfile.Name);
			}
			if(extruderNum == 2 && printerConfig.Extruder2MaterialProfile != null) {
				material = GetMaterial(printerConfig.Extruder2MaterialProfile.Name);
			}
			if(extruderNum == 3 && printerConfig.Extruder3MaterialProfile != null) {
				material = GetMaterial(printerConfig.Extruder3MaterialProfile.Name);
			}
			
			// The same material goes on the back faces, so triangles seen from behind are still
			// drawn.
			GeometryModel3D extruderGeometryModel3D = new GeometryModel3D(meshGeometry3DInfill, material) {
				BackMaterial = material
			};
			Transform3DGroup layerTransform = new Transform3DGroup();
			layerTransform.Children.Add(new TranslateTransform3D(0, 0, GcodeZOffset));	// to keep model from clipping in viewport
			extruderGeometryModel3D.Transform = layerTransform;

			return new ModelVisual3D {
				Content = extruderGeometryModel3D
			};
		}

		/// <summary>
		/// Runs a build with no user input from an INI settings file. Every required key is checked
		/// first, and the first bad one throws an ApplicationException. Then it either builds one
		/// STL directly, or opens up to three per-material STLs and builds them together.
		/// </summary>
		private void AutomatedBuild(string settingsFilePath) {
			IniFile.IniFile iniFile = new IniFile.IniFile(settingsFilePath);

			// The single STL path is always appended, even when empty, and later read back as the
			// last list entry. An empty value selects the per-material paths in the else branch.
			stlFilePath.Add(iniFile.IniReadString(BuildIniFileSection, "STL file"));
			if(stlFilePath[stlFilePath.Count - 1] != String.Empty) { 
				if (!File.Exists(stlFilePath[stlFilePath.Count - 1]))
					throw new ApplicationException("STL file path invalid");
			} else {
				// Each per-material path may be empty, which means that material is skipped. A
				// path that is given must name an existing file.
				Properties.Settings.Default.Material1STLfilepath = iniFile.IniReadString(BuildIniFileSection, "STL file material A");
				if (Properties.Settings.Default.Material1STLfilepath != String.Empty && !File.Exists(Properties.Settings.Default.Material1STLfilepath))
					throw new ApplicationException("STL file material A path invalid");
				Properties.Settings.Default.Material2STLfilepath = iniFile.IniReadString(BuildIniFileSection, "STL file material B");
				if (Properties.Settings.Default.Material2STLfilepath != String.Empty && !File.Exists(Properties.Settings.Default.Material2STLfilepath))
					throw new ApplicationException("STL file material B path invalid");
				Properties.Settings.Default.Material3STLfilepath = iniFile.IniReadString(BuildIniFileSection, "STL file material C");
				if (Properties.Settings.Default.Material3STLfilepath != String.Empty && !File.Exists(Properties.Settings.Default.Material3STLfilepath))
					throw new ApplicationException("STL file combined path invalid");
			}

			// A missing or empty output path throws before any slicing starts.
			automatedBuildFilePath = iniFile.IniReadString(BuildIniFileSection, "BFB file");
			if(automatedBuildFilePath == null || automatedBuildFilePath.Length == 0)
				throw new ApplicationException("BFB file path error");

			// Any existing output file is deleted first. A failed delete is ignored, and the build
			// later writes to the same path.
			try {
				if (File.Exists(automatedBuildFilePath))
					File.Delete(automatedBuildFilePath);
			} catch { 
			}

			// A missing key reads as 0, which fails the check below. The value must exactly equal
			// one of the three float constants 0.1f, 0.25f or 0.5f.
			Single layerThickness = iniFile.IniReadFloat(BuildIniFileSection, "layer thickness", 0);
			if(layerThickness != 0.1f && layerThickness != 0.25f && layerThickness != 0.5f)
                throw new ApplicationException("Layer thickness must be 0.1 or 0.25 or 0.5");
			selectedBuildStyleProfile.LayerThickness = layerThickness;
			
			String extruderMaterialProfileName = iniFile.IniReadString(BuildIniFileSection, "extruder 1 material");
			if (extruderMaterialProfileName == null || extruderMaterialProfileName.Length == 0)
				throw new ApplicationException("Extruder 1 material invalid");
			// All three extruders need a name and a profile that loads. A null profile throws,
			// just like a missing name.
			printerConfig.Extruder1MaterialProfile = ProfileManager.LoadMaterialProfile(extruderMaterialProfileName);
			if(printerConfig.Extruder1MaterialProfile == null)
				throw new ApplicationException("Error loading extruder 1 material");

			extruderMaterialProfileName = iniFile.IniReadString(BuildIniFileSection, "extruder 2 material");
			if(extruderMaterialProfileName == null || extruderMaterialProfileName.Length == 0)
				throw new ApplicationException("Extruder 2 material invalid");
			printerConfig.Extruder2MaterialProfile = ProfileManager.LoadMaterialProfile(extruderMaterialProfileName);
			if(printerConfig.Extruder2MaterialProfile == null)
				throw new ApplicationException("Error loading extruder 2 material");

			extruderMaterialProfileName = iniFile.IniReadString(BuildIniFileSection, "extruder 3 material");
			if (extruderMaterialProfileName == null || extruderMaterialProfileName.Length == 0)
				throw new ApplicationException("Extruder 3 material invalid");
			printerConfig.Extruder3MaterialProfile = ProfileManager.LoadMaterialProfile(extruderMaterialProfileName);
			if(printerConfig.Extruder3MaterialProfile == null)
				throw new ApplicationException("Error loading extruder 3 material");

			String materialName = iniFile.IniReadString(BuildIniFileSection, "raft material");
			if(materialName == null || materialName.Length == 0)
				throw new ApplicationException("Raft material invalid");
			selectedBuildStyleProfile.RaftMaterialProfileName = materialName;
			
			materialName = iniFile.IniReadString(BuildIniFileSection, "support material");
			if(materialName == null || materialName.Length == 0)
				throw new ApplicationException("Support material invalid");
			selectedBuildStyleProfile.SupportMaterialProfileName = materialName;

			// The first part material is required; the second is optional and is set only when its
			// value is non-empty.
			String materialOne = iniFile.IniReadString(BuildIniFileSection, "part material");
			if(materialOne == null || materialOne.Length == 0)
				throw new ApplicationException("Part material A invalid");
			selectedBuildStyleProfile.PartMaterialProfileName[0] = materialOne;

			String materialTwo = iniFile.IniReadString(BuildIniFileSection, "part material B");
			if(materialTwo != String.Empty)
				selectedBuildStyleProfile.PartMaterialProfileName[1] = materialTwo;

			// Loads the material profiles once all names are set; the build below uses them.
			selectedBuildStyleProfile.LoadMaterials();

			// Selects extruder 1 before any STL is opened.
			currentExtruder = 1;

			if(stlFilePath[stlFilePath.Count - 1] != String.Empty) {
                SingleMaterialBuild(stlFilePath[stlFilePath.Count - 1]); 
			} else {
				if(Properties.Settings.Default.Material1STLfilepath != String.Empty)
					OpenStlFile(Properties.Settings.Default.Material1STLfilepath, false);
				if(Properties.Settings.Default.Material2STLfilepath != String.Empty)
					OpenStlFile(Properties.Settings.Default.Material2STLfilepath, false);
				if(Properties.Settings.Default.Material3STLfilepath != String.Empty)
					OpenStlFile(Properties.Settings.Default.Material3STLfilepath, false);

				BuildMultiExtruder();
			}
		}

		/// <summary>
		/// The flag is cleared and saved before any dialog opens, so the prompt appears on only one
		/// launch, even if the dialog is closed without changes.
		/// </summary>
		private void FirstRunCheck() {
			if(Properties.Settings.Default.FirstRun) {
				Properties.Settings.Default.FirstRun = false;
				Properties.Settings.Default.Save();

				DlgMessage dlg = new DlgMessage(this, "Please set your printer configuration in the following dialog", false);
				dlg.ShowDialog();
				ShowPrinterConfigDialog(false);
			}
		}

		/// <summary>
		/// When CloseGcodeModel returns true, the close is cancelled and none of the cleanup below
		/// runs.
		/// </summary>
		private void RibbonWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            if(CloseGcodeModel()) { 
				e.Cancel = true;
				return;
			}
            // All STL models are closed, then the list is cleared afterward, because the foreach
            // cannot change the list while it runs.
            foreach(ModelsInfo modelsInfo in modelsInfoList)
                CloseStlModel(modelsInfo);
            modelsInfoList.Clear();

			// The selected build-style name is saved as the window closes, so a profile changed
			// during the session is still picked on the next start.
			Properties.Settings.Default.SelectedBuildStyleProfileName = (String) GalProfile2.SelectedValue;    // saved here in case last selected profile was modified
			Properties.Settings.Default.Save();
			
			// A leftover exported build file is deleted; a failed delete is ignored so the window
			// can still close.
			if(File.Exists(exportedBfbFilePath)) {
				try { 
					File.Delete(exportedBfbFilePath);
				} catch { 
				}
			}

			// The window placement is saved last, with a second Save call, so it can restore the
			// window at the same spot.
			Properties.Settings.Default.MainWindowPlacement = WindowPlacement.GetPlacement(this);
			Properties.Settings.Default.Save();
		}

		private void MnuAbout_Click(Object sender, RoutedEventArgs e) {
			DlgAbout aboutWindow = new DlgAbout() {
				Owner = this,
				Version = "V" + Version,
				ReleaseDate = ReleaseDate
			};
			aboutWindow.ShowDialog();
		}

		private void MnuClose_Click(Object sender, RoutedEventArgs e) {
			Application.Current.Shutdown();
		}

		#region Viewport Events
		/// <summary>
		/// Records the cursor as the fixed point for the scale, so wheel zoom centres on the
		/// cursor.
		/// </summary>
		private void Grid_MouseWheel(object sender, MouseWheelEventArgs e) {
			CurrentMousePoint = Mouse.GetPosition(myViewport);
			zoom(e.Delta, e);
		}

		/// <summary>
		/// Zooms the viewport's 2D render transform, not the 3D camera. ZoomValue tracks the
		/// overall scale factor so panning can undo it.
		/// </summary>
		private void zoom(int delta, MouseWheelEventArgs e) {
			Matrix mtx = myViewport.RenderTransform.Value;

			// A point of (0,0) is treated as unset, and the viewport centre is used instead.
			if (CurrentMousePoint.X == 0 && CurrentMousePoint.Y == 0) {
				CurrentMousePoint = new Point(myViewport.Width / 2, myViewport.Height / 2);
			}


			// Each notch multiplies the scale by 1.5. Two zoom-ins give ZoomValue 2.25, and one
			// zoom-out then brings it back to 1.5.
			if (delta > 0) {//zoom in
				ZoomValue *= 1.5;
				mtx.ScaleAtPrepend(1.5, 1.5, CurrentMousePoint.X, CurrentMousePoint.Y);
			}
			else if (delta < 0) {// zoom out
				ZoomValue /= 1.5;
				mtx.ScaleAtPrepend(1.0 / 1.5, 1.0 / 1.5, CurrentMousePoint.X, CurrentMousePoint.Y);
			}
			else {
				// A zero delta resets the zoom. It scales by the inverse of the overall factor
				// (1/2.25 in the example above), clears the pan offsets, and sets ZoomValue back
				// to 1.
				ZoomValue = 1 / ZoomValue;
				mtx.ScaleAtPrepend(ZoomValue, ZoomValue, myViewport.Width / 2, myViewport.Height / 2);
				mtx.OffsetX = 0;
				mtx.OffsetY = 0;
				ZoomValue = 1;
			}

			myViewport.RenderTransform = new MatrixTransform(mtx);
		}

		/// <summary>
		/// Any movement sets mouseDrag, and Grid_MouseUp uses it to tell a click from a drag. The
		/// paintbrush handler takes the event first when it returns true.
		/// </summary>
		void Grid_MouseMove(object sender, MouseEventArgs e) {
			mouseDrag = true;
			if (MouseToPaintbrush(e))
				return;

			if (leftMouseDown && !isMoveModel) {
				//#################rotation########################
				Point mousePoint = Mouse.GetPosition(myViewport);
				// The mouse position is moved so (0,0) is the viewport centre and +Y points up,
				// the same frame Grid_MouseDown uses for ActualmouseMoveLastPosition.
				Point centredPoint = new Point(mousePoint.X - myViewport.ActualWidth / 2, myViewport.ActualHeight / 2 - mousePoint.Y);
				double dt_x = centredPoint.X - ActualmouseMoveLastPosition.X;
				double dt_y = centredPoint.Y - ActualmouseMoveLastPosition.Y;
				double radians = 0.0;
				if (dt_x != 0 && dt_y != 0) {
					// Works out the drag direction as an angle from 0 to 2π. asin gives the
					// first-quadrant angle, which is then mirrored into the quadrant set by the
					// signs. For example, dt_x = 3 and dt_y = 4 give asin(4/5) ≈ 0.927 rad.
					radians = Math.Asin(Math.Abs(dt_y) / Math.Sqrt(Math.Pow(dt_x, 2) + Math.Pow(dt_y, 2)));
					if (dt_x < 0 && dt_y > 0) radians = Math.PI - radians;
					else if (dt_x < 0 && dt_y < 0) radians += Math.PI;
					else if (dt_x > 0 && dt_y < 0) radians = Math.PI * 2 - radians;
				}
				else if (dt_x == 0 && dt_y != 0)
					radians = Math.Sign(dt_y) > 0 ? Math.PI / 2 : Math.PI * 3 / 2;
				else if (dt_x != 0 && dt_y == 0)
					radians = Math.Sign(dt_x) > 0 ? 0 : Math.PI;

				// Adding a quarter turn gives an axis at right angles to the drag, in the screen
				// plane. For the 0.927 rad example the axis becomes (−0.8, 0.6, 0), so the view
				// tilts in the direction of the drag.
				radians += Math.PI / 2;

				var axis = new Vector3D(Math.Cos(radians) * 1, Math.Sin(radians) * 1, 0);
				// The rotation is 0.7 degrees per pixel of drag, so the 5-pixel example turns 3.5
				// degrees. The angle is negated when the quaternion is built.
				double angle = 0.7 * Math.Sqrt(Math.Pow(dt_x, 2) + Math.Pow(dt_y, 2));
				var quat = new Quaternion(axis, -angle);

				RotateTransform3D transform = (RotateTransform3D)camera.Transform;
				AxisAngleRotation3D rotation = (AxisAngleRotation3D)transform.Rotation;

				var axisAngleFromPitch = new AxisAngleRotation3D()
				{
					Axis = rotation.Axis,
					Angle = rotation.Angle
				};
				// The current camera rotation becomes a quaternion and is multiplied by the drag
				// rotation. The result is written back into the same AxisAngleRotation3D, so
				// rotations build up with each drag.
				var quaternionFromPitchAngle = new Quaternion(axisAngleFromPitch.Axis, axisAngleFromPitch.Angle);
				quaternionFromPitchAngle *= quat;

				rotation.Axis = quaternionFromPitchAngle.Axis;
				rotation.Angle = quaternionFromPitchAngle.Angle;

				// Saving the centred point makes the next move event measure only its own small
				// step.
				ActualmouseMoveLastPosition = centredPoint;
				return;
			}
			else if (isMoveModel && leftMouseDown && objectGeometryModel3D != null) {
				Point mousePoint = Mouse.GetPosition(myViewport);
				LineRange lrLine;
				ViewportInfo.Point2DtoPoint3D(myViewport, mousePoint, out lrLine);

				var res = GetHitTestResult(mousePoint);
				if (res == null) 
					return;

                if(!m_InShellPickMode && shellFound) {
					// The cursor ray is cut at the model's current Z height. The offset from
					// pointOriginal, the hit point saved on mouse down, is added to the transform
					// saved then, so the drag follows the cursor with no drift.
					Point3D pointCursor = lrLine.PointFromZ(pickModelInfo.TranslateTransform3D.OffsetZ);
					// Extents start at ±TD_INFINIT so the first shell's limits replace them.
					double minX = TD_INFINIT;
					double minY = TD_INFINIT;
					double minZ = TD_INFINIT;
					double maxX = -TD_INFINIT;
					double maxY = -TD_INFINIT;
					double maxZ = -TD_INFINIT;

					Vector3D cursorMove = pointCursor - pointOriginal;
					pickModelInfo.TranslateTransform3D.OffsetX = transOriginal.OffsetX + cursorMove.X;
					pickModelInfo.TranslateTransform3D.OffsetY = transOriginal.OffsetY + cursorMove.Y;
					pickModelInfo.TranslateTransform3D.OffsetZ = transOriginal.OffsetZ + cursorMove.Z;
					this.LblPositionX.Content = pickModelInfo.TranslateTransform3D.OffsetX.ToString("F1") + " mm";
					this.LblPositionY.Content = pickModelInfo.TranslateTransform3D.OffsetY.ToString("F1") + " mm"; 

					// UpdateObjectSizeAndPosition fills translatedMeshLimits for each shell, and
					// the loop keeps the smallest minimum and largest maximum on each axis across
					// all of the model's shells.
					ResetTranslationMeshLimit();
					foreach(ModelVisual3D shell in pickModelInfo.modelShells) {
						UpdateObjectSizeAndPosition(shell);
 
						if(translatedMeshLimits.MinX < minX)
							minX = translatedMeshLimits.MinX;
						if(translatedMeshLimits.MinY < minY)
							minY = translatedMeshLimits.MinY;
						if(translatedMeshLimits.MinZ < minZ)
							minZ = translatedMeshLimits.MinZ;

						if(translatedMeshLimits.MaxX > maxX)
							maxX = translatedMeshLimits.MaxX;
						if(translatedMeshLimits.MaxY > maxY)
							maxY = translatedMeshLimits.MaxY;
						if(translatedMeshLimits.MaxZ > maxZ)
							maxZ = translatedMeshLimits.MaxZ;
					} 

					// extents holds minX, minY, minZ, maxX, maxY, maxZ, in that order.
					pickModelInfo.extents[0] = minX;
					pickModelInfo.extents[1] = minY;
					pickModelInfo.extents[2] = minZ;
					pickModelInfo.extents[3] = maxX;
					pickModelInfo.extents[4] = maxY;
					pickModelInfo.extents[5] = maxZ;
				}

                ProcessPrintMargins();
				
                return;
			}
			else if (e.RightButton == MouseButtonState.Pressed) {
				Cursor = Cursors.SizeAll;
				myViewport.Cursor = Cursors.SizeAll;

				// Panning adds a translation before the current scale, so the screen movement is
				// divided by ZoomValue. At 2.25× zoom, a 9-pixel move becomes a 4-pixel
				// translation that shows up as 9 pixels again.
				Matrix currentMatrixTransform = myViewport.RenderTransform.Value;
				Point mousePosition = Mouse.GetPosition(myCanvasViewport);
				currentMatrixTransform.TranslatePrepend((mousePosition.X - mouseMoveLastPosition.X) / ZoomValue,
						(mousePosition.Y - mouseMoveLastPosition.Y) / ZoomValue);

				myViewport.RenderTransform = new MatrixTransform(currentMatrixTransform);
				mouseMoveLastPosition = Mouse.GetPosition(myCanvasViewport);
				return;
			}
			else if (isMoveModel) {
				// With no button held in translate mode, the cursor becomes a hand over an STL
				// shell and an arrow elsewhere. It is left unchanged when nothing is hit.
				Point mousePoint = Mouse.GetPosition(myViewport);
				ModelVisual3D hitVisual = GetHitTestResult(mousePoint);
				if (hitVisual != null && hitVisual is ModelVisual3D)
					if (stlShellList.Contains(hitVisual)) {
						Cursor = System.Windows.Input.Cursors.Hand;
						myViewport.Cursor = Cursors.Hand;
					}
					else {
						Cursor = System.Windows.Input.Cursors.Arrow;
						myViewport.Cursor = Cursors.Arrow;
					}
			}

		}

		private void Grid_MouseDown(object sender, MouseButtonEventArgs e) {
			if (MouseToPaintbrush(e))
				return;
			if (isMoveModel && e.LeftButton == MouseButtonState.Pressed) {	// isMoveModel is Translate mode
				CurrentMousePoint = Mouse.GetPosition(myViewport);
				leftMouseDown = true;

				// Picking a shell to drag needs at least one STL path loaded. The hit shell is
				// matched to the ModelsInfo that owns it, and that model's transform and the hit
				// point are saved for Grid_MouseMove.
				if (stlFilePath != null && stlFilePath.Count > 0) {

					Point pointMouseDown = new Point(CurrentMousePoint.X, CurrentMousePoint.Y);
					LineRange lineRangeXYZ;
					ViewportInfo.Point2DtoPoint3D(myViewport, pointMouseDown, out lineRangeXYZ);
					shellFound = false;

					if(!m_InShellPickMode) {
						var res = GetHitTestResult(pointMouseDown);
						if (res != null && res is ModelVisual3D && stlShellList.Contains(res)) {
							foreach(ModelsInfo modelsInfo in modelsInfoList) {
								if(shellFound)
									break;
								foreach(ModelVisual3D _shell in modelsInfo.modelShells) {
									pickModelInfo = modelsInfo;
									if(res.Equals(_shell)) {
										// The transform is cloned so later drag updates do not
										// change the saved starting offsets.
										transOriginal = modelsInfo.TranslateTransform3D.Clone();
										pointOriginal = lineRangeXYZ.PointFromZ(modelsInfo.TranslateTransform3D.OffsetZ);
										shellFound = true;
										break;
									}
								}
							}
						}
					}

                    if(shellFound == true)
                        myViewport.Cursor = Cursors.ScrollAll;
				}
			}
            else if(e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) {
				leftMouseDown = true;
				// Only this branch clears mouseDrag, so a click with no movement is seen as a
				// click in Grid_MouseUp.
				mouseDrag = false;
				CurrentMousePoint = Mouse.GetPosition(myViewport);
			}
			else if (e.RightButton == MouseButtonState.Pressed) {
				Cursor = System.Windows.Input.Cursors.SizeAll;
				myViewport.Cursor = System.Windows.Input.Cursors.SizeAll;
				rightMouseDown = true;
			}
			{
				var mousePoint = Mouse.GetPosition(myViewport);
				ActualmouseMoveLastPosition = new Point(mousePoint.X - myViewport.ActualWidth / 2, myViewport.ActualHeight / 2 - mousePoint.Y);
				mouseMoveLastPosition = Mouse.GetPosition(myCanvasViewport);
			}
		}



		

		/// <summary>
		/// Returns the ModelVisual3D under a viewport point, or null when nothing is hit or the hit
		/// is a different kind of visual.
		/// </summary>
		private ModelVisual3D GetHitTestResult(Point location) {
			var hitResult = VisualTreeHelper.HitTest(myViewport, location);
			if (hitResult != null && hitResult.VisualHit is ModelVisual3D) {
				return (ModelVisual3D)hitResult.VisualHit;
			}
			return null;
		}

		/// <summary>
		/// Only acts in shell-pick mode on a hit STL shell. shellExtruderList stores zero-based
		/// extruder numbers while currentExtruder is one-based, which is why there is +1 on read
		/// and −1 on write. For example, current extruder 2 is stored as 1.
		/// </summary>
		private void AssignShellToCurrentExtruder(MouseButtonEventArgs e){
			var mousePoint = e.GetPosition(myViewport);
			ModelVisual3D resTest = GetHitTestResult(mousePoint);
			if (resTest == null)
				return;
			if (!m_InShellPickMode)
				return;

			if (resTest != null && stlShellList.Contains(resTest)) {
				string currentExtruderMaterial = GetMaterialFromConfig(currentExtruder);
				int shellExtruder = shellExtruderList[ShellIndex(resTest)];
				string shellMaterial = GetMaterialFromConfig(shellExtruder + 1);


				if (currentExtruderMaterial.Equals(shellMaterial)) {
					// cannot have them have same color or we will not know how to
					// assign the shells to a certain extruder
					return; 
				}
				GeometryModel3D shellGeometry = (GeometryModel3D)resTest.Content;

				// The shell gets its own copy of the current material's brush, so later changes to
				// currentMaterial leave assigned shells alone. The copy is used on both faces.
				DiffuseMaterial dm = new DiffuseMaterial(this.currentMaterial.CloneCurrentValue().Brush);
				shellGeometry.BackMaterial = dm;
				shellGeometry.Material = dm;


				shellExtruderList[ShellIndex(resTest)] = currentExtruder - 1;
				// Print margins are checked again because the shell's extruder has changed.
				ProcessPrintMargins();
			}
		}

        private void Grid_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
			// A click with no drag, outside pick and translate modes, flips the selection of the
			// model that owns the clicked shell. A model that becomes selected goes to 0.3
			// opacity, and one that is deselected goes back to fully opaque. All of the model's
			// shells change together.
			if (leftMouseDown && !m_InShellPickMode && !mouseDrag && !isMoveModel) { // Left Mouse Button down, not Click Type Mouse Down, and no drag
				Point mousePoint = Mouse.GetPosition(myViewport);
				LineRange lrLine;
				ViewportInfo.Point2DtoPoint3D(myViewport, mousePoint, out lrLine);

				shellFound = false;
				if (!m_InShellPickMode) {
					// Highlight selected shell
					var res = GetHitTestResult(mousePoint);
					if (res != null && res is ModelVisual3D && stlShellList.Contains(res)) {
						foreach(ModelsInfo modelsInfo in modelsInfoList) {
							if(shellFound)
								break;
							foreach(ModelVisual3D _shell in modelsInfo.modelShells) {
								if(res.Equals(_shell)) {
									double opacity = 0.3;
									if(modelsInfo.modelSelected)
										opacity = 1;
									modelsInfo.modelSelected = !modelsInfo.modelSelected;
									foreach(ModelVisual3D shell in modelsInfo.modelShells) {
										GeometryModel3D shellSelected = (GeometryModel3D) shell.Content;
										DiffuseMaterial material = (DiffuseMaterial) shellSelected.Material;
										material.Brush.Opacity = opacity;
									}
									shellFound = true;
									break;
								}
							}
						}
					}
				}
			}
			else if (rightMouseDown || leftMouseDown) {
				// After a drag or pan, the cursor goes back to a cross in pick mode and an arrow
				// otherwise.
				if (m_InShellPickMode) {
					Cursor = System.Windows.Input.Cursors.Cross;
					myViewport.Cursor = System.Windows.Input.Cursors.Cross;
				}
				else {
					Cursor = System.Windows.Input.Cursors.Arrow;
					myViewport.Cursor = System.Windows.Input.Cursors.Arrow;
				}
			}

			// Runs on every mouse up with no drag, and AssignShellToCurrentExtruder itself returns
			// unless pick mode is on.
			if(!mouseDrag) {								// Assign shell to current extruder when single click type mouse up event
				AssignShellToCurrentExtruder(e);
			}

			// Both button flags are cleared, so later moves do nothing until the next mouse down.
			leftMouseDown = false;
			rightMouseDown = false;
		}

		/// <summary>
		/// Only the left-button flag is cleared, which stops rotation or model dragging once the
		/// cursor leaves the grid.
		/// </summary>
		private void Grid_MouseLeave(object sender, MouseEventArgs e) {
			leftMouseDown = false;
		}
		#endregion

	}
}
