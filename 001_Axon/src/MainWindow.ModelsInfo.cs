using System.Collections;
using System.Windows.Media.Media3D;
using System.Windows.Controls.Ribbon;

namespace Axon
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
	public partial class MainWindow : RibbonWindow
	{
        private struct TranslatedMeshLimits
        {
            public double MinZ, MaxZ, MinX, MaxX, MinY, MaxY;
        }

        /// <summary>
        /// Per-model record for the 3D view; modelShells holds the ModelVisual3D objects that make
        /// up the model, and extents stores its bounds as computed elsewhere.
        /// </summary>
        private class ModelsInfo
        {
            public int modelID;
            public ArrayList modelNames;
            public ArrayList modelShells;
            public double[] extents;
            public TranslateTransform3D TranslateTransform3D;
            public bool modelSelected;
            public Model modelFromCreation;

            /// <summary>
            /// The positions of all the model's shells; with no shells the collection is empty.
            /// Every shell must carry a GeometryModel3D with a MeshGeometry3D or the dereference
            /// throws.
            /// </summary>
            public Point3DCollection PointCollectionBounds()
            {
                Point3DCollection bounds = new Point3DCollection();
                GeometryModel3D geometry;
                MeshGeometry3D meshGeometry;
                foreach (ModelVisual3D shell in modelShells)
                {
                    //get all the points from current mesh object
                    geometry = shell.Content as GeometryModel3D;
                    meshGeometry = geometry.Geometry as MeshGeometry3D;
                    foreach (Point3D position in meshGeometry.Positions)
                        bounds.Add(position);
                }
                return bounds;
                
            }
        }
	}
}
