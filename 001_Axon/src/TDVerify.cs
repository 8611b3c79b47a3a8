/*
 * Runs a native 3D verification routine on an STL file on a background thread and reports Good,
 * Bad or Undefined to a caller-supplied callback. Begin3DVerify stores the callback and report
 * path, then starts the worker. DoWork calls the native routine and keeps its status in a field.
 * The completion handler then turns that status, or the report file, into the verdict. Starting
 * another check on the same instance before the first finishes replaces this shared state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.ComponentModel;
using System.Windows.Threading;

namespace Axon
{
    class TDVerify
    {
        /// <summary>
        /// Takes argc/argv-style arguments. Its return value is kept in verifyStatus.
        /// </summary>
        [DllImport("verify.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int verify(int argc, string[] argv);

        public enum TDVerifyResult { Undefined, Good, Bad }
        public delegate void TDVerifyCompletedEventHandler(TDVerifyResult tdVerifyResult);

        private TDVerifyCompletedEventHandler tdVerifyCompletedEventHandler;
        private BackgroundWorker tdVerifyThreadBgWorker;
        private string tdVerifyResultFilePath;
        private int verifyStatus = 0;

        //
        // Begin3DVerify
        //
        internal void Begin3DVerify(string stlFilePath, TDVerifyCompletedEventHandler tdVerifyCompletedEventHandler)
        {
            this.tdVerifyCompletedEventHandler = tdVerifyCompletedEventHandler;
            // Replaces the last four characters with .vmf, so C:\m\part.stl gives C:\m\part.vmf. A
            // path shorter than four characters makes Remove throw.
            this.tdVerifyResultFilePath = stlFilePath.Remove(stlFilePath.Length - 4) + ".vmf";

            tdVerifyThreadBgWorker = new BackgroundWorker();
            tdVerifyThreadBgWorker.DoWork += new DoWorkEventHandler(TDVerifyThreadBgWorker_DoWork);
            tdVerifyThreadBgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(TDVerifyThreadBgWorker_RunWorkerCompleted);
            tdVerifyThreadBgWorker.RunWorkerAsync(stlFilePath);
        }
         private void TDVerifyThreadBgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            string stlFilePath = (string)e.Argument;
            // Inserts _v before the four-character extension, so part.stl becomes part_v.stl.
            string vfyFilePath = stlFilePath.Insert(stlFilePath.Length - 4, "_v");
            // The first element fills the argv[0] program-name slot, so input, output and the -vmf
            // flag begin at argv[1].
            string[] parameters = new string[] {"",stlFilePath,vfyFilePath,"-vmf"};            
            verifyStatus = verify(parameters.Length, parameters);
        }

        //
        // TDVerifyThreadBgWorker_RunWorkerCompleted
        //      send refeshed TDVeriry result to owner of this class
        //
        private void TDVerifyThreadBgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            TDVerifyResult tdVerifyResult = TDVerifyResult.Undefined;
            // A native return of 1 counts as good without reading the report; any other value
            // falls back to the report file. When the native call itself failed the result stays
            // Undefined, as a report left from an earlier check is not this one's verdict.
            if (e.Error != null)
            {
                tdVerifyResult = TDVerifyResult.Undefined;
            }
            else if (verifyStatus == 1)
            {
                tdVerifyResult = TDVerifyResult.Good;
            }
            else
            {
                tdVerifyResult = ReadTDVerifyResult(tdVerifyResultFilePath);
            }
            // The callback is optional. Without one, the verdict is dropped.
            if (tdVerifyCompletedEventHandler != null)
            {
                tdVerifyCompletedEventHandler(tdVerifyResult);
            }
        }

        //
        // ReadTDVerifyResult
        //
        private TDVerifyResult ReadTDVerifyResult(string tdVerifyResultFilePath)
        {
            TDVerifyResult tdVerifyResult = TDVerifyResult.Undefined;
            if (File.Exists(tdVerifyResultFilePath))
            {
                try
                {
                    string[] tdVerifyReportLines = File.ReadAllLines(tdVerifyResultFilePath);
                    // Scanning from the last line back means the latest GOOD or BAD line in the
                    // report decides the verdict.
                    for (int i=tdVerifyReportLines.Length-1; i>=0; --i)
                    {
                        if (tdVerifyReportLines[i].EndsWith("was GOOD"))
                        {
                            tdVerifyResult = TDVerifyResult.Good;
                            break;
                        }
                        if (tdVerifyReportLines[i].EndsWith("was BAD"))
                        {
                            tdVerifyResult = TDVerifyResult.Bad;
                            break;
                        }
                    }
                }
                catch { }
            }
            // A missing file, a read error or no matching line all leave the verdict Undefined.
            return tdVerifyResult;
        }
    }
}
