using Axon;
using Xunit;

namespace AxonTests
{
    public class CIndexMakerTests
    {
        static CPoint3D Point(float x, float y, float z)
        {
            return new CPoint3D(x, y, z);
        }

        /// <summary>
        /// As the main window splits a model into shells: bounds of the facets' points, then each
        /// facet, then the shells marked from 1.
        /// </summary>
        static int[] ShellOfEachFace(CPoint3D[][] facets)
        {
            CBounds3D bounds = new CBounds3D();
            foreach (CPoint3D[] facet in facets)
                foreach (CPoint3D point in facet)
                    bounds.Expand(point);
            CIndexMaker indexMaker = new CIndexMaker();
            indexMaker.Init(bounds.m_Pt0, bounds.m_Pt1);
            foreach (CPoint3D[] facet in facets)
                indexMaker.ProcessFace(facet);
            int shells = 0;
            for (int face = indexMaker.FindFirstUnmarked(); face != -1; face = indexMaker.FindFirstUnmarked())
                indexMaker.MarkFaces(face, ++shells);
            int[] shellOfFace = new int[indexMaker.NumFaces()];
            for (int face = 0; face < shellOfFace.Length; face++)
                shellOfFace[face] = indexMaker.GetFace(face).m_Flag;
            return shellOfFace;
        }

        [Fact]
        public void FlatPlateFromStlIsOneShell()
        {
            // A square plate at a height of 0.3 as a binary STL holds it (single precision).
            CPoint3D[][] plate =
            {
                new[] { Point(0, 0, 0.3f), Point(10, 0, 0.3f), Point(10, 10, 0.3f) },
                new[] { Point(0, 0, 0.3f), Point(10, 10, 0.3f), Point(0, 10, 0.3f) },
            };
            Assert.Equal(new[] { 1, 1 }, ShellOfEachFace(plate));
        }
    }
}
