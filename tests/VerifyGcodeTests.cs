/*
 * Feeds short G-code texts to Tests.VerifySolmelorGcode and checks that the ApplicationException
 * it throws names the faulty line and the rule that line breaks.
 */
using System;
using System.IO;
using Axon;
using Xunit;

namespace AxonTests
{
    public class VerifyGcodeTests
    {
        static string Write(string text)
        {
            // A fresh temp file with a .gcode extension for each text.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".gcode");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ZGoingDownIsRejectedNamingTheLine()
        {
            // Z goes from 0.500 to 0.250 on the third line, which is the line the message must
            // name.
            string path = Write("M104 S230\nG1 X1.000 Y2.000 Z0.500 F3000\nG1 X1.000 Y2.000 Z0.250 F3000\n");
            ApplicationException e = Assert.Throws<ApplicationException>(() => Tests.VerifySolmelorGcode(path));
            Assert.Contains("Gcode line 3", e.Message);
            Assert.Contains("reducing Z", e.Message);
            File.Delete(path);
        }

        [Fact]
        public void ExtruderOnWithoutItsHeaterIsRejected()
        {
            string path = Write("M104 S230\nM201\n");
            ApplicationException e = Assert.Throws<ApplicationException>(() => Tests.VerifySolmelorGcode(path));
            Assert.Contains("Gcode line 2: M201 when last heated extruder: Extruder1", e.Message);
            File.Delete(path);
        }
    }
}
