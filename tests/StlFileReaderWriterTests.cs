/*
 * Round-trips binary and ASCII STL files through StlFileReaderWriter and checks that vertices come
 * back in order and scaled when asked. It also checks that a binary file shorter than its facet
 * count promises is refused with ApplicationException.
 */
using System.Collections.Generic;
using System.IO;
using Axon;
using Xunit;

namespace AxonTests
{
    public class StlFileReaderWriterTests
    {
        /// <summary>
        /// One facet: three vertices as x, y, z triples.
        /// </summary>
        static readonly double[] Triangle = { 0, 0, 0, 10, 0, 0, 0, 10, 5 };

        [Fact]
        public void BinaryStlWrittenIsReadBackVertexForVertex()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".stl");
            int next = 0;
            // The writer pulls vertices through ref arguments until the delegate returns false;
            // next walks Triangle three values at a time.
            StlFileReaderWriter.WriteBinaryStlFile(path, 1, delegate (ref double x, ref double y, ref double z)
            {
                if (next >= Triangle.Length) return false;
                x = Triangle[next]; y = Triangle[next + 1]; z = Triangle[next + 2];
                next += 3;
                return true;
            });

            // STL's 80-byte header plus 4-byte facet count is 84 bytes, and one facet takes 50, so
            // the count of 1 gives 134 bytes.
            Assert.Equal(84 + 50, new FileInfo(path).Length);
            List<double> read = new List<double>();
            Assert.True(StlFileReaderWriter.ReadBinaryStlFile(path, (x, y, z, p) => read.AddRange(new[] { x, y, z })));
            Assert.Equal(Triangle, read);

            MemoryStream stream = new MemoryStream(File.ReadAllBytes(path));
            read.Clear();
            // The stream overload scales every coordinate by 2, so the second vertex's x of 10
            // reads back as 20.
            Assert.True(StlFileReaderWriter.ReadBinaryStlFile(ref stream, (x, y, z, p) => read.AddRange(new[] { x, y, z }), 2f));
            Assert.Equal(20.0, read[3]);
            File.Delete(path);
        }

        [Fact]
        public void AsciiStlIsReadWithPointDecimals()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".stl");
            File.WriteAllText(path, "solid t\n facet normal 0 0 1\n  outer loop\n   vertex 0 0 0\n   vertex 1.5 0 0\n" +
                "   vertex 0 2.25 0\n  endloop\n endfacet\nendsolid t\n");
            List<double> read = new List<double>();
            Assert.True(StlFileReaderWriter.ReadAsciiStlFile(path, (x, y, z, p) => read.AddRange(new[] { x, y, z })));
            // Decimals written with '.' come back as 1.5 and 2.25.
            Assert.Equal(new double[] { 0, 0, 0, 1.5, 0, 0, 0, 2.25, 0 }, read);
            File.Delete(path);
        }

        [Fact]
        public void TruncatedBinaryStlThrowsApplicationException()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".stl");
            byte[] bytes = new byte[84 + 20];
            // Byte 80 is the low byte of the little-endian facet count, so the header promises one
            // 50-byte facet, but only 20 bytes follow.
            bytes[80] = 1;
            File.WriteAllBytes(path, bytes);
            Assert.Throws<System.ApplicationException>(() => StlFileReaderWriter.ReadBinaryStlFile(path, (x, y, z, p) => { }));
            File.Delete(path);
        }
    }
}
