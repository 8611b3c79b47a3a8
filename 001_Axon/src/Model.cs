using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace Axon
{
    /// <summary>
    /// One model of a .creation file as the main window shows it: the corners of its facets, three
    /// to a facet. Inside namespace Axon it stands for cubifyit's Model.
    /// </summary>
    class Model
    {
        public List<Point3D> LoadThreadStlMeshPositions;
    }
}
