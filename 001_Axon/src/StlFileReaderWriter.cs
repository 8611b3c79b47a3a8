/*
 * Reads and writes STL triangle data by streaming single vertices through delegates instead of
 * building a mesh. The readers parse ASCII text, a binary file, or a binary image already held in
 * a MemoryStream. They call AddVertexPointsDelegate once per vertex in file order, three per
 * triangle, with a 0–100 progress figure, and drop the normals. The writer pulls vertices three at
 * a time from GetVertexPointsDelegate and emits a binary file with zero normals. Failures surface
 * as ApplicationException wrapping the cause, except ASCII number-parse errors, which escape
 * unwrapped.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Axon
{
    /// <summary>
    /// Summary description for StlFileReaderWriter.
    /// The "StL" file name extension is an abbreviation for "STereoLithography".
    /// </summary>
    class StlFileReaderWriter
    {
        /// <summary>
        /// Captures the three whitespace-separated fields after "vertex", allowing leading
        /// indentation.
        /// </summary>
        static Regex matchRegex = new Regex(@"^\s*vertex\s*(\S*)\s*(\S*)\s*(\S*)");

        /// <summary>
        /// percent is the read position as a share of the stream length, from 0 to 100.
        /// </summary>
        public delegate void AddVertexPointsDelegate(double pointX, double pointY, double pointZ, byte percent);
        /// <summary>
        /// Fills the three coordinates and returns true for a real point. Returning false ends the
        /// write, and the values from that call are ignored.
        /// </summary>
        public delegate bool GetVertexPointsDelegate(ref double pointX, ref double pointY, ref double pointZ);

        /// <summary>
        /// Returns false without opening the file when the delegate is null. It also returns false,
        /// with no points, when the second line does not contain "ormal", which matches both
        /// "normal" and "Normal". Only lines matching the vertex pattern produce points; facet,
        /// loop and end lines are skipped.
        /// </summary>
        public static bool ReadAsciiStlFile(string filepath, AddVertexPointsDelegate addVertexPointsDelegate)
        {
            bool success = false;

            if (addVertexPointsDelegate != null)
            {

                StreamReader sr = null;

                try
                {
                    sr = File.OpenText(filepath);
                }
                catch (Exception exception)
                {
                    throw new ApplicationException("Error opening ASCII STL file", exception);
                }

                try
                {
                    // en-GB parsing uses '.' for decimals regardless of the machine culture.
                    NumberFormatInfo nfi = new CultureInfo("en-GB", false).NumberFormat;

                    // the first line is the description of the STL object. 
                    string line = sr.ReadLine();
                    line = sr.ReadLine();
                    if (line != null && line.Contains("ormal"))
                    {
                     
                        while (!sr.EndOfStream)
                        {
                            line = sr.ReadLine();
                            Match match = matchRegex.Match(line);
                            if (match.Success)
                            {
                                double pointX = Double.Parse(match.Groups[1].Value, nfi);
                                double pointY = Double.Parse(match.Groups[2].Value, nfi);
                                double pointZ = Double.Parse(match.Groups[3].Value, nfi);
                            
                                // The position comes from the underlying stream, which
                                // StreamReader fills ahead in buffered blocks. Percent therefore
                                // advances in jumps and can reach 100 before the last lines are
                                // handled. 100 * Position is a long, so large files do not
                                // overflow.
                                byte percent = (byte)((100 * sr.BaseStream.Position) / sr.BaseStream.Length);

                                addVertexPointsDelegate(pointX, pointY, pointZ, percent);
                            }
                        }
                        // Set only after the whole file is read. A FormatException from
                        // Double.Parse is not caught by the IOException handler and escapes
                        // unwrapped, though finally still closes the reader.
                        success = true;
                    }
                }
                catch (IOException e)
                {
                    throw new ApplicationException("Error processing ASCII STL file", e);
                }
                finally
                {
                    if (sr != null)
                    {
                        sr.Close();
                    }
                }

            }

            return success;
        }

        /// <summary>
        /// Binary layout is an 80-byte header, a 32-bit triangle count, then 50 bytes per triangle:
        /// 12 for the normal, 36 for three vertices and 2 for an attribute field. Example: 2
        /// triangles need 84 + 2 × 50 = 184 bytes. A count larger than the data causes an
        /// end-of-stream error, which is wrapped. A null delegate returns false without opening the
        /// file.
        /// </summary>
        public static bool ReadBinaryStlFile(string filepath, AddVertexPointsDelegate addVertexPointsDelegate)
        {
            bool success = false;
            BinaryReader br = null;

            if (addVertexPointsDelegate != null)
            {

                try
                {
                    br = new BinaryReader(File.Open(filepath, FileMode.Open, FileAccess.Read));
                }
                catch (Exception exception)
                {
                    throw new ApplicationException("Error opening binary STL file", exception);
                }


                float[] N = new float[3];
                int iTriangle = 0;

                try
                {

                    // Header
                    br.ReadBytes(80);

                    // Number of triangles
                    uint triangles;
                    triangles = br.ReadUInt32();

                    for (iTriangle = 0; iTriangle < triangles; iTriangle++)
                    {
                        // Normal vector  
                        N[0] = br.ReadSingle();
                        N[1] = br.ReadSingle();
                        N[2] = br.ReadSingle();

                        // Vertex 1
                        double pointX = br.ReadSingle();
                        double pointY = br.ReadSingle();
                        double pointZ = br.ReadSingle();

                        // Each vertex reports the position reached after its 12 bytes, so the last
                        // vertex of the file reports 98 or 99 because the attribute bytes are
                        // still unread.
                        byte percent = (byte)((100 * br.BaseStream.Position) / br.BaseStream.Length);

                        addVertexPointsDelegate(pointX, pointY, pointZ, percent);
                  
                        // Vertex 2
                        pointX = br.ReadSingle();
                        pointY = br.ReadSingle();
                        pointZ = br.ReadSingle();

                        percent = (byte)((100 * br.BaseStream.Position) / br.BaseStream.Length);

                        addVertexPointsDelegate(pointX, pointY, pointZ, percent);

                        // Vertex 3
                        pointX = br.ReadSingle();
                        pointY = br.ReadSingle();
                        pointZ = br.ReadSingle();

                        percent = (byte)((100 * br.BaseStream.Position) / br.BaseStream.Length);

                        addVertexPointsDelegate(pointX, pointY, pointZ, percent);

                        // Attribute length. (can be ignored)
                        br.ReadUInt16();
                    }

                    success = true;
                }
                catch (Exception exception)
                {
                    throw new ApplicationException("Error processing binary STL file", exception);
                }
                finally
                {
                    if (br != null)
                    {
                        br.Close();
                    }
                }
            }
            return success;
        }
        /// <summary>
        /// Reads the same layout from the stream's current position, which must be the header's
        /// first byte. Every coordinate is multiplied by scale before it is passed on. The stream
        /// is neither rewound nor closed, so after success it sits just past the last triangle.
        /// </summary>
        public static bool ReadBinaryStlFile(ref MemoryStream stream, AddVertexPointsDelegate addVertexPointsDelegate,float scale)
        {
            bool success = false;

            if (addVertexPointsDelegate != null)
            {
                float[] N = new float[3];
                float[] vertexs = new float[3];
                byte[] buffer = new byte[4];

                int iTriangle = 0;

                try
                {
                    
                    // Header
                    byte[] header = new byte[80];
                    stream.ReadExactly(header, 0, 80);
                    // Number of triangles
                    uint triangles;
                    // ReadExactly throws at the end of a short stream, so a truncated model or a
                    // corrupt triangle count fails instead of reusing stale bytes in buffer.
                    stream.ReadExactly(buffer, 0, 4);
                    
                    // The cast keeps the same bits as an unsigned read, so counts above
                    // int.MaxValue keep their value.
                    triangles = (uint)BitConverter.ToInt32(buffer, 0);

                    for (iTriangle = 0; iTriangle < triangles; iTriangle++)
                    {
                        // Normal vector  
                        stream.ReadExactly(buffer, 0, 4);
                        // The normal is read only to move past it and is never passed on.
                        N[0] = BitConverter.ToSingle(buffer, 0);
                        stream.ReadExactly(buffer, 0, 4);
                        N[1] = BitConverter.ToSingle(buffer, 0);
                        stream.ReadExactly(buffer, 0, 4);
                        N[2] = BitConverter.ToSingle(buffer, 0);

                        for (int i = 0; i < 3; i++)
                        {
                            // Vertex
                            stream.ReadExactly(buffer, 0, 4);
                            vertexs[0] = BitConverter.ToSingle(buffer, 0)*scale;//added scale for viewport scaling
                            stream.ReadExactly(buffer, 0, 4);
                            vertexs[1] = BitConverter.ToSingle(buffer, 0)*scale;
                            stream.ReadExactly(buffer, 0, 4);
                            vertexs[2] = BitConverter.ToSingle(buffer, 0)*scale;

                            // Progress is Position over the length of the whole stream, so if
                            // reading began past offset 0, the figure also counts the skipped
                            // bytes.
                            addVertexPointsDelegate(vertexs[0], vertexs[1], vertexs[2], (byte)((100 * stream.Position) / stream.Length));
                        }

                        // Attribute length. (can be ignored)
                        stream.ReadExactly(buffer, 0, 2);
                    }

                    success = true;
                }
                catch (Exception exception)
                {
                    throw new ApplicationException("Error processing binary STL file", exception);
                }
            }
            return success;
        }

        /// <summary>
        /// Writes an 80-byte zero header and trianglesCount as given. The count is not checked
        /// against how many triangles the delegate actually supplies. An existing file is
        /// overwritten because of FileMode.Create.
        /// </summary>
        public static bool WriteBinaryStlFile(string filepath, int trianglesCount, GetVertexPointsDelegate getVertexPointsDelegate)
        {
            bool success = false;

            BinaryWriter bw;

            try
            {
                bw = new BinaryWriter(File.Open(filepath, FileMode.Create));
            }
            catch (Exception exception)
            {
                throw new ApplicationException( "Error opening binary STL file", exception);
            }

            try
            {
                // Three delegate calls fill p1, p2 and p3, then WriteFile emits the triangle and
                // returns to TrianglePoint1. The loop ends right after any call that returns
                // false, so that call's point and any partial triangle are dropped. Example: for
                // two triangles the delegate is called seven times, six returning true and the
                // seventh false.
                ReadState readState = ReadState.TrianglePoint1;

                double p1x = 0;
                double p1y = 0;
                double p1z = 0;

                double p2x = 0;
                double p2y = 0;
                double p2z = 0;

                double p3x = 0;
                double p3y = 0;
                double p3z = 0;

                // Header.
                bw.Write(new byte[80]);

                // Number of triangles.
                bw.Write((uint)trianglesCount);

                // Loop through the vertex points.
                bool again = true;
                while (again)
                {
                    switch (readState)
                    {
                        case ReadState.TrianglePoint1:
                            again = getVertexPointsDelegate(ref p1x, ref p1y, ref p1z);
                            readState = ReadState.TrianglePoint2;
                            break;

                        case ReadState.TrianglePoint2:
                            again = getVertexPointsDelegate(ref p2x, ref p2y, ref p2z);
                            readState = ReadState.TrianglePoint3;
                            break;

                        case ReadState.TrianglePoint3:
                            again = getVertexPointsDelegate(ref p3x, ref p3y, ref p3z);
                            readState = ReadState.WriteFile;
                            break;

                        case ReadState.WriteFile:

                            // Write normal vector triple.
                            bw.Write((float)0);
                            bw.Write((float)0);
                            bw.Write((float)0);

                            // Vertex 1;
                            bw.Write((float)p1x);
                            bw.Write((float)p1y);
                            bw.Write((float)p1z);

                            // Vertex 2;
                            bw.Write((float)p2x);
                            bw.Write((float)p2y);
                            bw.Write((float)p2z);

                            // Vertex 3;
                            bw.Write((float)p3x);
                            bw.Write((float)p3y);
                            bw.Write((float)p3z);

                            // Attribute length. (can be ignored)
                            bw.Write((ushort)0);

                            readState = ReadState.TrianglePoint1;
                            break;
                    }
                }

                success = true;
            }
            catch (Exception exception)
            {
                // Errors from the delegate or the writer are wrapped. By then the file has already
                // been created or truncated.
                throw new ApplicationException( "Error writing binary STL file", exception);
            }
            finally
            {
                if (bw != null)
                {
                     bw.Close();
                }
            }
            return success;
        }

        /// <summary>
        /// Steps of WriteBinaryStlFile's loop: each point state leads to the next, and WriteFile
        /// leads back to TrianglePoint1.
        /// </summary>
        enum ReadState
        {
            TrianglePoint1,
            TrianglePoint2,
            TrianglePoint3,
            WriteFile
        }
    }
}
