using System;
using System.IO;
using System.Threading;

using BuildConfigData;
using cubifyit;

namespace Axon
{
    /// <summary>
    /// Runs cubifyit's build of one STL file on a pool thread. Its progress goes to the progress
    /// handler; at the end the completion handler gets "Build ended" and the statistics of the
    /// build file beside the STL, or a result ending in "build error".
    /// </summary>
    public class NORLAVEXGcodeBuild
    {
        public delegate void NORLAVEXBuildProgressEventHandler(string phase, int percent);
        public delegate void NORLAVEXBuildCompletedEventHandler(string result, GcodeStatistics gcodeStatistics);

        private readonly Program program = new Program();
        private bool abortBuild;

        public void BeginBuildNORLAVEXGcode(string stlFilePath, PrinterConfig printerConfig, BuildStyleProfile buildStyleProfile, byte partIndex,
                                            NORLAVEXBuildProgressEventHandler buildProgressEventHandler,
                                            NORLAVEXBuildCompletedEventHandler buildCompletedEventHandler)
        {
            abortBuild = false;
            if (buildProgressEventHandler != null)
            {
                program.OnProgressUpdate += new Program.OnProgressUpdateDelegate(buildProgressEventHandler);
            }

            ThreadPool.QueueUserWorkItem(delegate
            {
                string result = "NORLAVEX build error";
                GcodeStatistics gcodeStatistics = null;
                try
                {
                    GcodeFile.GiveKeyToBuildWriter();
                    string buildFilePath = stlFilePath.Remove(stlFilePath.Length - 4) + ".build";
                    if (program.NORLAVEXBuild(stlFilePath, printerConfig, buildStyleProfile, partIndex) == 0 &&
                        !abortBuild && File.Exists(buildFilePath))
                    {
                        gcodeStatistics = GcodeFile.ReadFile(buildFilePath, null);
                        gcodeStatistics.SetMaterialParameters(printerConfig);
                        result = "Build ended";
                    }
                }
                catch (Exception exception)
                {
                    DiagsLog.WriteLine(result, exception);
                }

                if (buildCompletedEventHandler != null)
                {
                    buildCompletedEventHandler(result, gcodeStatistics);
                }
            });
        }

        public void AbortBuild()
        {
            abortBuild = true;
            program.AbortBuild();
        }

        /// <summary>
        /// Puts the material codes of extruders 1 to 3 (0 for an extruder not used) at the head
        /// of the build file's header.
        /// </summary>
        public static void WriteBuildFileHeaderMaterialInfo(string filePath, GcodeStatistics gcodeStatistics, int materialCode1, int materialCode2, int materialCode3)
        {
            StreamReader reader = GcodeFile.OpenRead(filePath);
            string gcode = reader.ReadToEnd();
            reader.Close();

            GcodeFile gcodeFile = GcodeFile.OpenWrite(filePath);
            gcodeFile.WriteEncryptedLine("^Material1:" + materialCode1);
            gcodeFile.WriteEncryptedLine("^Material2:" + materialCode2);
            gcodeFile.WriteEncryptedLine("^Material3:" + materialCode3);
            gcodeFile.WriteEncrypted(gcode);
            gcodeFile.Close();
        }
    }
}
