/*
 * Writes small ASCII STL meshes and runs TDVerify on them to check that a closed mesh is reported
 * Good and an open one Bad. Verify waits up to ten seconds for the verdict, then deletes the STL
 * and the two files the check leaves beside it.
 */
using System.IO;
using System.Threading;
using Axon;
using Xunit;

namespace AxonTests
{
    public class TDVerifyTests
    {
        /// <summary>
        /// Each facet's normal is 0 0 0, and the three vertex strings fill the placeholders {0} to
        /// {2}.
        /// </summary>
        const string Facet = " facet normal 0 0 0\n  outer loop\n   vertex {0}\n   vertex {1}\n   vertex {2}\n  endloop\n endfacet\n";

        // Opening an STL file checks it with 3D verify: a closed mesh is good, one with an open
        // edge is bad.
        [Fact]
        public void ThreeDVerifyTellsAClosedMeshFromAnOpenOne()
        {
            // The four faces of a tetrahedron with corners at the origin and at 10 on each axis;
            // every edge is shared by two faces.
            string[] faces = { "0 0 0|0 10 0|10 0 0", "0 0 0|10 0 0|0 0 10", "0 0 0|0 0 10|0 10 0", "10 0 0|0 10 0|0 0 10" };
            Assert.Equal(TDVerify.TDVerifyResult.Good, Verify(faces));
            // Dropping the last face leaves three edges that belong to only one face.
            Assert.Equal(TDVerify.TDVerifyResult.Bad, Verify(faces[0..3]));
        }

        static TDVerify.TDVerifyResult Verify(string[] faces)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".stl");
            string stl = "solid t\n";
            foreach (string face in faces)
                stl += string.Format(Facet, face.Split('|'));
            File.WriteAllText(path, stl + "endsolid t\n");

            // Undefined stays here only if the callback never runs within the wait.
            TDVerify.TDVerifyResult result = TDVerify.TDVerifyResult.Undefined;
            ManualResetEventSlim done = new ManualResetEventSlim();
            new TDVerify().Begin3DVerify(path, r => { result = r; done.Set(); });
            Assert.True(done.Wait(10000));
            File.Delete(path);
            // Insert puts "_v" before ".stl", so "x.stl" becomes "x_v.stl".
            File.Delete(path.Insert(path.Length - 4, "_v"));
            File.Delete(Path.ChangeExtension(path, ".vmf"));
            return result;
        }
    }
}
