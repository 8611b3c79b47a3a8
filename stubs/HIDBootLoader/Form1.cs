// Stand-in for HIDBootLoader.Form1, the USB HID boot loader that writes firmware into the
// printer. There is no device here: it reads the hex file it is given but finds no boot loader.
using System.IO;

namespace HIDBootLoader
{
    public class Form1
    {
        private int progress;

        public void InitUpdate()
        {
            progress = 0;
        }

        /// <summary>
        /// No USB boot loader is attached to this stand-in.
        /// </summary>
        public bool DetectBootloader()
        {
            return false;
        }

        /// <summary>
        /// 0 when the hex file was read, 1 when it could not be; 2 (cancelled) never, as no one is
        /// asked.
        /// </summary>
        public int OpenHexFile(string directory, string fileName)
        {
            try
            {
                File.ReadAllLines(Path.Combine(directory, fileName));
                return 0;
            }
            catch (System.Exception)
            {
                return 1;
            }
        }

        /// <summary>
        /// With no device there is nothing to program: the run ends at once.
        /// </summary>
        public void ProgramVerify()
        {
            progress = 4;
        }

        /// <summary>
        /// 4 and above means programming and verifying are done.
        /// </summary>
        public int GetProgress()
        {
            return progress;
        }
    }
}
