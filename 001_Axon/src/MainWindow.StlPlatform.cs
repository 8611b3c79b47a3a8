using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls.Ribbon;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using BuildConfigData;
using Cubify;
using Petzold.Media3D;

namespace Axon
{
    public partial class MainWindow : RibbonWindow
    {
        /// <summary>
        /// A raft reaches past the part it carries, so the jet that prints it has this much less
        /// room on each side of the platform.
        /// </summary>
        private const double RaftMargin = 5;

        /// <summary>
        /// The printable volume: the platform around the point the parts are centred on (X =
        /// platform_X_Offset, Y = 0), from its top up to the build height, in millimetres.
        /// </summary>
        private Rect3D bedExtents;

        /// <summary>
        /// The volumes of boundBoxCollideGeometry, in its order; the wire boxes show them.
        /// </summary>
        private List<Rect3D> boundBoxBounds = new List<Rect3D>();

        /// <summary>
        /// A user's open (interactive) loads in the background with progress, is checked by 3D verify
        /// and placed on the platform. The unattended build loads at once and leaves each part where
        /// its file puts it, as the material files of one build share their frame. The fixed file of
        /// a failed verify (verifyLoad) loads at once too, as its caller goes on with it.
        /// </summary>
        private void OpenStlFile(string filePath, bool interactive)
        {
            progLoadSTL.Value = 0;
            progLoadSTL.Visibility = Visibility.Visible;

            StlFileLoader stlFileLoader = new StlFileLoader();
            StlFileLoader.LoadStlFileCompletedEventHandler completed =
                (positions, model) => OpenStlFile_CompletedEventHandler(filePath, interactive, positions, model);
            if (interactive && !verifyLoad)
            {
                stlFileLoader.BeginLoadStlFile(filePath, OpenFile_ProgressChangedEventHandler, completed);
            }
            else
            {
                stlFileLoader.LoadStlFile(filePath, completed);
            }
        }

        /// <summary>
        /// Runs once for an STL file and once for each model of a .creation file.
        /// </summary>
        private void OpenStlFile_CompletedEventHandler(string filePath, bool interactive, List<Point3D> loadThreadStlMeshPositions, Model model)
        {
            progLoadSTL.Visibility = Visibility.Hidden;

            if (loadThreadStlMeshPositions == null || loadThreadStlMeshPositions.Count == 0)
            {
                string message = "Error loading STL file";
                DiagsLog.WriteLine(message);
                if (!interactive)
                    throw new ApplicationException(message);
                new DlgMessage(this, message, false).ShowDialog();
                if (openGroupState)
                    _autoLoadResetEvent.Set();
                return;
            }

            bool verify = interactive && !verifyLoad && model == null;
            // The fixed file of a failed verify takes the place of the file it was made from.
            if (verifyLoad)
                verifyLoad = false;
            else
                stlFilePath.Add(filePath);
            shellFilePaths[0] = filePath;
            txtSTLfilename.Text = Path.GetFileName(filePath);

            ModelsInfo modelInfo = new ModelsInfo();
            modelInfo.modelID = modelCount++;
            modelInfo.modelNames = new ArrayList();
            modelInfo.modelNames.Add(filePath);
            modelInfo.modelShells = new ArrayList();
            modelInfo.extents = new double[6];
            modelInfo.TranslateTransform3D = new TranslateTransform3D();
            modelInfo.modelFromCreation = model;

            foreach (List<Point3D> shell in SplitShells(loadThreadStlMeshPositions))
                modelInfo.modelShells.Add(LoadShell(shell, modelInfo.TranslateTransform3D));

            if (!interactive)
            {
                ModelTranslate(modelInfo, 0, 0, 0);
                modelsInfoList.Add(modelInfo);
                return;
            }

            AlignShellsToBed(modelInfo);
            if (openGroupState)
            {
                // The assembly is placed as a whole once all its parts are in.
                modelsInfoGroupList.Add(modelInfo);
            }
            else
            {
                modelsInfoList.Add(modelInfo);
                ModelTranslate(modelInfo, (modelInfo.extents[3] - modelInfo.extents[0]) / -2 - modelInfo.extents[0] + platform_X_Offset, (modelInfo.extents[4] - modelInfo.extents[1]) / -2 - modelInfo.extents[1], 0);
                autoPartPlacement(12, 12);
                ProcessPrintMargins();
                EnableExtruderButtons(true);
            }

            if (verify)
                new TDVerify().Begin3DVerify(filePath, TDVerifyCompletedEventHandler);
            else if (openGroupState)
                _autoLoadResetEvent.Set();
        }

        /// <summary>
        /// The facets of each shell (facets joined by shared edges), three positions a facet; all in
        /// one shell when the printer prints one colour.
        /// </summary>
        private List<List<Point3D>> SplitShells(List<Point3D> positions)
        {
            List<List<Point3D>> shells = new List<List<Point3D>>();
            if (printerConfig.IsSingleColor)
            {
                shells.Add(positions);
                return shells;
            }

            CBounds3D bounds = new CBounds3D();
            foreach (Point3D position in positions)
                bounds.Expand(new CPoint3D(position));
            CIndexMaker indexMaker = new CIndexMaker();
            indexMaker.Init(bounds.m_Pt0, bounds.m_Pt1);
            for (int i = 0; i + 2 < positions.Count; i += 3)
                indexMaker.ProcessFace(new CPoint3D[] { new CPoint3D(positions[i]), new CPoint3D(positions[i + 1]), new CPoint3D(positions[i + 2]) });

            for (int face = indexMaker.FindFirstUnmarked(); face != -1; face = indexMaker.FindFirstUnmarked())
            {
                shells.Add(new List<Point3D>());
                indexMaker.MarkFaces(face, shells.Count);
            }
            // Face n is the facet of positions 3n to 3n+2; its mark is its shell's number from 1.
            for (int face = 0; face < indexMaker.NumFaces(); face++)
                shells[indexMaker.GetFace(face).m_Flag - 1].AddRange(positions.GetRange(face * 3, 3));
            return shells;
        }

        private void OpenFile_ProgressChangedEventHandler(object sender, ProgressChangedEventArgs e)
        {
            progLoadSTL.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Lays the models out in rows from the platform's corner, spacing apart, then centres the
        /// layout on the platform offset, each model resting on the platform, and shows whether they
        /// fit.
        /// </summary>
        private void autoPartPlacement(int xSpacing, int ySpacing)
        {
            double x = 0;
            double y = 0;
            double modelDepthY = -TD_INFINIT;
            foreach (ModelsInfo modelInfo in modelsInfoList)
                modelDepthY = Math.Max(modelDepthY, modelInfo.extents[4] - modelInfo.extents[1]);

            foreach (ModelsInfo modelInfo in modelsInfoList)
            {
                double width = modelInfo.extents[3] - modelInfo.extents[0];
                if (x + width > bedExtents.SizeX)
                {
                    y += modelDepthY + ySpacing;
                    x = 0;
                }
                ModelTranslate(modelInfo, x - modelInfo.extents[0], y - modelInfo.extents[1], -modelInfo.extents[2]);
                x += width + xSpacing;
            }

            double minX = TD_INFINIT, minY = TD_INFINIT, maxX = -TD_INFINIT, maxY = -TD_INFINIT;
            foreach (ModelsInfo modelInfo in modelsInfoList)
            {
                minX = Math.Min(minX, modelInfo.extents[0]);
                minY = Math.Min(minY, modelInfo.extents[1]);
                maxX = Math.Max(maxX, modelInfo.extents[3]);
                maxY = Math.Max(maxY, modelInfo.extents[4]);
            }
            foreach (ModelsInfo modelInfo in modelsInfoList)
                ModelTranslate(modelInfo, platform_X_Offset - (maxX + minX) / 2, -(maxY + minY) / 2, 0);
            ProcessPrintMargins();
        }

        /// <summary>
        /// Builds the platform from the build extents of the build configuration (held in inches),
        /// centred where the placement steps centre the parts.
        /// </summary>
        private void LoadBed()
        {
            Config config;
            try
            {
                config = Config.Load();
            }
            catch (Exception exception)
            {
                throw new ApplicationException("Error loading print bed data", exception);
            }
            double sizeX = config.BuildExtentX * MmPerInch;
            double sizeY = config.BuildExtentY * MmPerInch;
            bedExtents = new Rect3D(platform_X_Offset - sizeX / 2, -sizeY / 2, 0, sizeX, sizeY, config.BuildExtentZ * MmPerInch);

            if (bedGeometryModel3D != null)
                myViewport.Children.Remove(bedGeometryModel3D);
            bedGeometryModel3D = CreateBox(new Rect3D(bedExtents.X, bedExtents.Y, GcodeZOffset, sizeX, sizeY, -GcodeZOffset), Colors.LightGray, 1);
            myViewport.Children.Add(bedGeometryModel3D);
        }

        /// <summary>
        /// The volume each jet can print in, without and with a raft; every jet reaches the whole
        /// platform. They start at the platform's underside, so a shell resting on it is inside.
        /// They are drawn as edges, so a click inside one reaches the part there.
        /// </summary>
        private void CreateBoundBoxes()
        {
            Rect3D noRaft = new Rect3D(bedExtents.X, bedExtents.Y, GcodeZOffset, bedExtents.SizeX, bedExtents.SizeY, bedExtents.SizeZ - GcodeZOffset);
            Rect3D withRaft = new Rect3D(noRaft.X + RaftMargin, noRaft.Y + RaftMargin, noRaft.Z, noRaft.SizeX - 2 * RaftMargin, noRaft.SizeY - 2 * RaftMargin, noRaft.SizeZ);
            boundBoxE1NoRaftGeometryModel3D = CreateWireBox(noRaft, Colors.Red);
            boundBoxE1WithRaftGeometryModel3D = CreateWireBox(withRaft, Colors.Red);
            boundBoxE2NoRaftGeometryModel3D = CreateWireBox(noRaft, Colors.Red);
            boundBoxE2WithRaftGeometryModel3D = CreateWireBox(withRaft, Colors.Red);
            boundBoxE3NoRaftGeometryModel3D = CreateWireBox(noRaft, Colors.Red);
            boundBoxE3WithRaftGeometryModel3D = CreateWireBox(withRaft, Colors.Red);

            // Indexed by (jet - 1) * 2, plus 1 with a raft.
            boundBoxCollideGeometry = new List<ModelVisual3D>() {
                boundBoxE1NoRaftGeometryModel3D, boundBoxE1WithRaftGeometryModel3D,
                boundBoxE2NoRaftGeometryModel3D, boundBoxE2WithRaftGeometryModel3D,
                boundBoxE3NoRaftGeometryModel3D, boundBoxE3WithRaftGeometryModel3D };
            boundBoxBounds = new List<Rect3D>() { noRaft, withRaft, noRaft, withRaft, noRaft, withRaft };
        }

        /// <summary>
        /// Shows the volume of the first jet whose shells do not fit it; shows none when all fit. The
        /// jet holding the selected build style's raft material is checked with the raft.
        /// </summary>
        private void ProcessPrintMargins()
        {
            if (boundBoxGeometryModel3D != null)
                myViewport.Children.Remove(boundBoxGeometryModel3D);
            boundBoxGeometryModel3D = null;

            for (int extruder = 1; extruder <= 3 && boundBoxGeometryModel3D == null; extruder++)
            {
                bool raftAllowance = selectedBuildStyleProfile != null && selectedBuildStyleProfile.RaftMaterialProfileName == GetMaterialFromConfig(extruder);
                if (!ShellsWithinExtruderBounds((PrinterConfig.Extruder)extruder, raftAllowance))
                    boundBoxGeometryModel3D = boundBoxCollideGeometry[(extruder - 1) * 2 + (raftAllowance ? 1 : 0)];
            }

            if (boundBoxGeometryModel3D != null)
                myViewport.Children.Add(boundBoxGeometryModel3D);
        }

        /// <summary>
        /// Whether the shells the jet prints fit its volume; with the raft allowance the jet prints
        /// the raft under every shell, so all of them must fit.
        /// </summary>
        private bool ShellsWithinExtruderBounds(PrinterConfig.Extruder extruder, bool raftAllowance)
        {
            Rect3D bounds = boundBoxBounds[((int)extruder - 1) * 2 + (raftAllowance ? 1 : 0)];
            for (int shell = 0; shell < stlShellList.Count; shell++)
            {
                if ((raftAllowance || shellExtruderList[shell] == (int)extruder - 1) && !bounds.Contains(((GeometryModel3D)stlShellList[shell].Content).Bounds))
                    return false;
            }
            return true;
        }

        private static ModelVisual3D CreateBox(Rect3D box, Color color, double opacity)
        {
            MeshGeometry3D mesh = new MeshGeometry3D();
            for (int corner = 0; corner < 8; corner++)
                mesh.Positions.Add(Corner(box, corner));
            // Two facets on each side: bottom, top, front, back, left, right.
            foreach (int index in new int[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 })
                mesh.TriangleIndices.Add(index);

            DiffuseMaterial material = new DiffuseMaterial(new SolidColorBrush(color) { Opacity = opacity });
            return new ModelVisual3D() { Content = new GeometryModel3D(mesh, material) { BackMaterial = material } };
        }

        /// <summary>
        /// The twelve edges of the box: each corner joined to the corner one step along each axis.
        /// </summary>
        private static ModelVisual3D CreateWireBox(Rect3D box, Color color)
        {
            Point3DCollection lines = new Point3DCollection();
            for (int corner = 0; corner < 8; corner++)
                for (int axis = 1; axis < 8; axis <<= 1)
                    if ((corner & axis) == 0)
                    {
                        lines.Add(Corner(box, corner));
                        lines.Add(Corner(box, corner | axis));
                    }
            return new WireLines() { Lines = lines, Color = color };
        }

        /// <summary>
        /// Corner 0 to 7 of the box: bit 0 picks its far X side, bit 1 far Y, bit 2 far Z.
        /// </summary>
        private static Point3D Corner(Rect3D box, int corner)
        {
            return new Point3D(box.X + (corner & 1) * box.SizeX, box.Y + (corner >> 1 & 1) * box.SizeY, box.Z + (corner >> 2 & 1) * box.SizeZ);
        }

        /// <summary>
        /// The pick buttons follow buttonsEnabled and are off for a jet with no material.
        /// </summary>
        private void EnableExtruderButtons(bool enable)
        {
            buttonsEnabled = enable;
            SetExtruderButtons();
        }

        /// <summary>
        /// Shows each jet's material on its pick button.
        /// </summary>
        private void SetExtruderButtons()
        {
            SetExtruderButton(BtnPick1, PrinterConfig.Extruder.Extruder1);
            SetExtruderButton(BtnPick2, PrinterConfig.Extruder.Extruder2);
            SetExtruderButton(BtnPick3, PrinterConfig.Extruder.Extruder3);
        }

        private void SetExtruderButton(RibbonToggleButton button, PrinterConfig.Extruder extruder)
        {
            string material = GetMaterialFromConfig((int)extruder);
            button.LargeImageSource = GetExtruderBucketImage(extruder);
            button.IsEnabled = buttonsEnabled && material != "" && material != "None";
        }

        /// <summary>
        /// Select-all runs only on the press that first focuses the box, after the press has placed
        /// the caret.
        /// </summary>
        private void TextBox_GotFocus(Object sender, RoutedEventArgs e)
        {
            if (!((RibbonTextBox)sender).IsFocused)
                Dispatcher.BeginInvoke(new Action<object>(SelectAll), sender);
        }

        private void SelectAll(Object sender)
        {
            (sender as RibbonTextBox).SelectAll();
        }
    }
}
