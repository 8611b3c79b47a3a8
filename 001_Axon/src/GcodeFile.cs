using System;
using System.IO;
using System.Text;

namespace Axon
{
    /// <summary>
    /// Reads and writes build files: G-code enciphered with Blowfish as a whole, zero-padded to
    /// whole 8-byte blocks, under the key the build writer is given.
    /// </summary>
    public class GcodeFile
    {
        public delegate void AddG1PointDelegate(double x, double y, double z, byte activeExtruder, byte percent);

        private readonly string filePath;
        private readonly MemoryStream memoryStream = new MemoryStream();

        private GcodeFile(string filePath)
        {
            this.filePath = filePath;
        }

        private static string Key()
        {
            return BlowFishCSharp.Blowfish.UnScrambleKey(NORLAVEXGcodeMerge.ScrambledBlowfishKey);
        }

        /// <summary>
        /// Hands the key to the native build writer, which enciphers what it builds and deciphers
        /// what is read under it.
        /// </summary>
        internal static void GiveKeyToBuildWriter()
        {
            NORLAVEXGcodeMerge.Blowfish(Key());
        }

        public static StreamReader OpenRead(string filePath)
        {
            byte[] data = File.ReadAllBytes(filePath);
            GiveKeyToBuildWriter();
            NORLAVEXGcodeMerge.BlowfishDecipher(data, data.Length);
            // The padding of the last block is no text.
            int length = data.Length;
            while (length > 0 && data[length - 1] == 0)
            {
                length--;
            }
            return new StreamReader(new MemoryStream(data, 0, length));
        }

        public static void WriteEncrypted(MemoryStream memoryStream, string filePath)
        {
            byte[] data = memoryStream.ToArray();
            Array.Resize(ref data, (data.Length + 7) / 8 * 8);
            new BlowFishCSharp.Blowfish(Encoding.ASCII.GetBytes(Key())).Encipher(data, data.Length);
            File.WriteAllBytes(filePath, data);
        }

        public static GcodeFile OpenWrite(string filePath)
        {
            return new GcodeFile(filePath);
        }

        public void WriteEncryptedLine(string line)
        {
            WriteEncrypted(line + "\r\n");
        }

        public void WriteEncrypted(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            memoryStream.Write(bytes, 0, bytes.Length);
        }

        public void Close()
        {
            WriteEncrypted(memoryStream, filePath);
        }

        /// <summary>
        /// Hands on every G1 point with the extruder drawing it (0 when none) and the share of
        /// the file read so far. A build file starts with its ^Key:value header; anything else
        /// throws ApplicationException.
        /// </summary>
        public static GcodeStatistics ReadFile(string filePath, AddG1PointDelegate addG1Point)
        {
            GcodeStatistics gcodeStatistics = new GcodeStatistics();
            using (StreamReader reader = OpenRead(filePath))
            {
                string line = reader.ReadLine();
                if (line == null || !line.StartsWith("^"))
                {
                    throw new ApplicationException("Not a build file: " + filePath);
                }
                while (line != null)
                {
                    gcodeStatistics.ProcessLine(line);
                    if (addG1Point != null && line.StartsWith("G1 "))
                    {
                        addG1Point(gcodeStatistics.X, gcodeStatistics.Y, gcodeStatistics.Z, gcodeStatistics.ActiveExtruder,
                                   (byte)(100 * reader.BaseStream.Position / reader.BaseStream.Length));
                    }
                    line = reader.ReadLine();
                }
            }
            return gcodeStatistics;
        }
    }
}
