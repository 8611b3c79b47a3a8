/*
 * Builds a multi-material print as a chain of single-file builds, then merges their outputs. Path
 * index 0 is the combined model, built with the profile as passed. Indexes 1 to 3 are materials A,
 * B and C, built with a copy whose support profile is "None"; an empty path skips that material.
 * Each completion handler starts the next non-empty build, so one NORLAVEXGcodeBuild runs at a
 * time. After the last build, material outputs are shifted in Z and merged on a thread-pool
 * thread, and intermediate files are deleted. AbortBuild sets a flag that every completion handler
 * checks before continuing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows.Media.Media3D;
using System.Windows;
using BuildConfigData;
using Axon;

namespace Axon
{
    internal class NORLAVEXMultiMaterialBuild
    {
        BuildConfigData.PrinterConfig printerConfig;
        /// <summary>
        /// Private clone of the caller's profile. Its LayerThickness sets the Z offsets, and it is
        /// the profile handed to the merge.
        /// </summary>
        BuildConfigData.BuildStyleProfile buildStyleProfile;
        /// <summary>
        /// Clone with SupportMaterialProfileName set to "None", passed to every per-material build.
        /// The combined build gets the caller's profile object instead.
        /// </summary>
        BuildConfigData.BuildStyleProfile buildStyleProfileNoSupport;

        /// <summary>
        /// Index 0 is the combined model and 1..3 are materials A, B and C; an empty string means
        /// no file. At least four entries are read. The array is the caller's own, so when
        /// Material3BuildCompletedHandler blanks entry 3, the caller sees that change.
        /// </summary>
        private string[] materialStlFilePath;
        /// <summary>
        /// Lowest Z of each STL, indexed like the paths. OnBuildsComplete snaps entries 1..3 to the
        /// layer grid and adds entry 0 to them.
        /// </summary>
        private double[] materialStlMinZ;
        /// <summary>
        /// Set by AbortBuild. Each completion handler tests it, so no later step starts after an
        /// abort.
        /// </summary>
        private bool abortBuild;
        /// <summary>
        /// The build currently running, replaced at each step so AbortBuild reaches the active one;
        /// OnBuildsComplete clears it.
        /// </summary>
        private NORLAVEXGcodeBuild norlavexGcodeBuild;
        private NORLAVEXGcodeBuild.NORLAVEXBuildProgressEventHandler multiMaterialBuildProgressEventHandler;
        private MultiMaterialBuildCompleteEvent multiBuildCompleteEvent;
        public delegate void MultiMaterialBuildCompleteEvent(string mergedFilePath, GcodeStatistics gcodeStatistics);

        /// <summary>
        /// Stores the inputs, prepares the two profiles and hands the combined build to
        /// BeginBuildNORLAVEXGcode. Every later step happens inside the completion handlers.
        /// </summary>
        public void MultiMaterialBuild(
         BuildConfigData.PrinterConfig printerConfig,
         BuildConfigData.BuildStyleProfile buildStyleProfile,
         string[] materialStlFilePath,
         double[] materialStlMinZ,
         NORLAVEXGcodeBuild.NORLAVEXBuildProgressEventHandler multiMaterialBuildProgressEventHandler,
         MultiMaterialBuildCompleteEvent multiBuildCompleteEvent)
        {
            this.printerConfig = printerConfig;
            this.buildStyleProfile = (BuildStyleProfile)buildStyleProfile.Clone();
            this.materialStlFilePath = materialStlFilePath;
            this.materialStlMinZ = materialStlMinZ;
            this.multiMaterialBuildProgressEventHandler = multiMaterialBuildProgressEventHandler;
            this.multiBuildCompleteEvent = multiBuildCompleteEvent;

            // Reset so an instance can run again after an earlier AbortBuild.
            this.abortBuild = false;

            // Cloned separately, so setting the support profile below changes only this copy.
            this.buildStyleProfileNoSupport = (BuildStyleProfile)buildStyleProfile.Clone();
            this.buildStyleProfileNoSupport.SupportMaterialProfileName = "None";

            if (this.multiMaterialBuildProgressEventHandler != null)
            {
                this.multiMaterialBuildProgressEventHandler("^Step 1: Processing combined material STL file", 0);
            }
            norlavexGcodeBuild = new NORLAVEXGcodeBuild();

            // The combined build uses the caller's profile object itself, so its support setting
            // applies. The numeric argument is 0 here and for material A, 1 for B and 2 for C.
            norlavexGcodeBuild.BeginBuildNORLAVEXGcode(materialStlFilePath[0], printerConfig, buildStyleProfile, 0,
                                              CombinedBuildProgressHandler, CombinedBuildCompletedHandler);
        }

        private void CombinedBuildProgressHandler(string phase, int percent)
        {
            // Filter out the special build end messages.
            if (!abortBuild && !phase.StartsWith("Build ended"))
            {
                if (multiMaterialBuildProgressEventHandler != null)
                {
                    multiMaterialBuildProgressEventHandler(phase, percent);
                }
            }
        }

        /// <summary>
        /// The chain continues only when result both starts and ends with "Build ended". Any other
        /// result ends the sequence, and neither OnBuildsComplete nor the completion callback is
        /// reached. The next step is the first non-empty path among 1, 2 and 3; if all are empty,
        /// the merge runs on the combined output alone. Example: with paths [combined, "", B, ""]
        /// this starts material B, and Material2BuildCompletedHandler then finds entry 3 empty and
        /// completes.
        /// </summary>
        private void CombinedBuildCompletedHandler(string result, GcodeStatistics gcodeStatistics)
        {
            if (!abortBuild)
            {
                if (result.StartsWith("Build ended") && result.EndsWith("Build ended"))
                {
                    if (materialStlFilePath[1].Length > 0)
                    {
                        if (multiMaterialBuildProgressEventHandler != null)
                        {
                            multiMaterialBuildProgressEventHandler("^Step 2: Processing material A STL file", 0);
                        }
                        norlavexGcodeBuild = new NORLAVEXGcodeBuild();
                        norlavexGcodeBuild.BeginBuildNORLAVEXGcode(materialStlFilePath[1],
                                                         printerConfig, buildStyleProfileNoSupport, 0,
                                                        Material1BuildProgressHandler, Material1BuildCompletedHandler);
                    }
                    else if (materialStlFilePath[2].Length > 0)
                    {
                        if (multiMaterialBuildProgressEventHandler != null)
                        {
                            multiMaterialBuildProgressEventHandler("^Step 2: Processing material B STL file", 0);
                        }
                        norlavexGcodeBuild = new NORLAVEXGcodeBuild();
                        norlavexGcodeBuild.BeginBuildNORLAVEXGcode(materialStlFilePath[2],
                                                          printerConfig, buildStyleProfileNoSupport, 1,
                                                         Material2BuildProgressHandler, Material2BuildCompletedHandler);
                    }
                    else if (materialStlFilePath[3].Length > 0)
                    {
                        if (multiMaterialBuildProgressEventHandler != null)
                        {
                            multiMaterialBuildProgressEventHandler("^Step 2: Processing material C STL file", 0);
                        }
                        norlavexGcodeBuild = new NORLAVEXGcodeBuild();
                        norlavexGcodeBuild.BeginBuildNORLAVEXGcode(materialStlFilePath[3],
                                                          printerConfig, buildStyleProfileNoSupport, 2,
                                                         Material3BuildProgressHandler, Material3BuildCompletedHandler);
                    }
                    else
                    {
                        this.OnBuildsComplete();
                    }
                }
            }
        }

        private void Material1BuildProgressHandler(string phase, int percent)
        {
            // Filter out the special build end messages.
            if (!abortBuild && !phase.StartsWith("Build ended"))
            {
                if (multiMaterialBuildProgressEventHandler != null)
                {
                    multiMaterialBuildProgressEventHandler(phase, percent);
                }
            }
        }

        /// <summary>
        /// Same pattern one step later: after material A it tries B, then C, and otherwise
        /// finishes.
        /// </summary>
        private void Material1BuildCompletedHandler(string result, GcodeStatistics gcodeStatistics)
        {
            if (!abortBuild)
            {
                if (result.StartsWith("Build ended") && result.EndsWith("Build ended"))
                {
                    if (materialStlFilePath[2].Length > 0)
                    {
                        if (multiMaterialBuildProgressEventHandler != null)
                        {
                            multiMaterialBuildProgressEventHandler("^Step 3: Processing material B STL file", 0);
                        }
                        norlavexGcodeBuild = new NORLAVEXGcodeBuild();
                        norlavexGcodeBuild.BeginBuildNORLAVEXGcode(materialStlFilePath[2],
                                                         printerConfig, buildStyleProfileNoSupport, 1,
                                                        Material2BuildProgressHandler, Material2BuildCompletedHandler);

                    }
                    else if (materialStlFilePath[3].Length > 0)
                    {
                        if (multiMaterialBuildProgressEventHandler != null)
                        {
                            multiMaterialBuildProgressEventHandler("^Step 3: Processing material C STL file", 0);
                        }
                        norlavexGcodeBuild = new NORLAVEXGcodeBuild();
                        norlavexGcodeBuild.BeginBuildNORLAVEXGcode(materialStlFilePath[3], 
                                                         printerConfig, buildStyleProfileNoSupport, 2,
                                                        Material3BuildProgressHandler, Material3BuildCompletedHandler);
                    }
                    else
                    {
                        this.OnBuildsComplete();
                    }
                }
            }
        }

        private void Material2BuildProgressHandler(string phase, int percent)
        {
            // Filter out the special build end messages.
            if (!abortBuild && !phase.StartsWith("Build ended"))
            {
                if (multiMaterialBuildProgressEventHandler != null)
                {
                    multiMaterialBuildProgressEventHandler(phase, percent);
                }
            }
        }

        /// <summary>
        /// After material B, only material C can remain.
        /// </summary>
        private void Material2BuildCompletedHandler(string result, GcodeStatistics gcodeStatistics)
        {
            if (!abortBuild)
            {
                if (result.StartsWith("Build ended") && result.EndsWith("Build ended"))
                {
                    if (materialStlFilePath[3] != string.Empty)
                    {
                        if (multiMaterialBuildProgressEventHandler != null)
                        {
                            multiMaterialBuildProgressEventHandler("^Step 4: Processing material C STL file", 0);
                        }
                        norlavexGcodeBuild = new NORLAVEXGcodeBuild();
                        norlavexGcodeBuild.BeginBuildNORLAVEXGcode(materialStlFilePath[3],
                                                        printerConfig, buildStyleProfileNoSupport, 2,
                                                        Material3BuildProgressHandler, Material3BuildCompletedHandler);
                    }
                    else
                    {
                        this.OnBuildsComplete();
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the other progress handlers, both branches forward the message. "Build ended"
        /// messages, and messages sent after an abort, therefore reach the caller from this last
        /// build.
        /// </summary>
        private void Material3BuildProgressHandler(string phase, int percent)
        {
            if (!abortBuild && !phase.StartsWith("Build ended"))
            {
                if (multiMaterialBuildProgressEventHandler != null)
                {
                    multiMaterialBuildProgressEventHandler(phase, percent);
                }
            }
            else
            {
                if (multiMaterialBuildProgressEventHandler != null)
                {
                    multiMaterialBuildProgressEventHandler(phase, percent);
                }
            }
        }

        /// <summary>
        /// Last step, which runs even after a failed build unless aborted. A result ending in
        /// "build error" blanks path 3, so OnBuildsComplete leaves material C's output out of the
        /// merge and Merge does not delete that STL.
        /// </summary>
        private void Material3BuildCompletedHandler(string result, GcodeStatistics gcodeStatistics)
        {
            if (!abortBuild)
            {
                if (result.EndsWith("build error"))
                {
                    materialStlFilePath[3] = "";
                }
                this.OnBuildsComplete();
            }
        }

        private void OnBuildsComplete()
        {
            // With this cleared, AbortBuild has no build to cancel, and an abort from here on does
            // not stop the Z offsetting or the merge.
            norlavexGcodeBuild = null;

            // Each non-empty STL path maps to its build output by replacing the last four
            // characters, e.g. "part_b.stl" becomes "part_b.build". Empty paths give null, so
            // later steps skip them.
            string[] gcodeFiles = new string[this.materialStlFilePath.Length];
            for (byte i = 0; i < this.materialStlFilePath.Length; i++)
            {
                if (materialStlFilePath[i] != string.Empty)
                {
                    gcodeFiles[i] = materialStlFilePath[i].Remove(materialStlFilePath[i].Length - 4) + ".build";
                }
                else
                {
                    gcodeFiles[i] = null;
                }
            }

            // Each material output is raised by the combined model's lowest Z plus the material's
            // own lowest Z rounded to whole layers. Example: minZ[0] = 0.5, minZ[1] = 1.37 and
            // LayerThickness 0.25 give 1.37 / 0.25 = 5.48, which rounds to 5, so zOffset = 0.5 +
            // 1.25 = 1.75. Ties round away from zero, so 5.5 layers becomes 6. A zero offset
            // leaves the file untouched.
            if (gcodeFiles[1] != null)
            {
                int layerCount = (int)Math.Round(materialStlMinZ[1] / this.buildStyleProfile.LayerThickness, MidpointRounding.AwayFromZero);
                double zOffset = materialStlMinZ[0] + (layerCount * this.buildStyleProfile.LayerThickness);
                if (zOffset != 0)
                {
                    // The returned path replaces the entry, so both the merge and the cleanup use
                    // the shifted file.
                    gcodeFiles[1] = this.AddZOffset(gcodeFiles[1], (float)zOffset);
                }
            }

            if (gcodeFiles[2] != null)
            {
                int layerCount = (int)Math.Round(materialStlMinZ[2] / this.buildStyleProfile.LayerThickness, MidpointRounding.AwayFromZero);
                double zOffset = materialStlMinZ[0] + (layerCount * this.buildStyleProfile.LayerThickness);
                if (zOffset != 0)
                {
                    gcodeFiles[2] = this.AddZOffset(gcodeFiles[2], (float)zOffset);
                }
            }

            if (gcodeFiles[3] != null)
            {
                int layerCount = (int)Math.Round(materialStlMinZ[3] / this.buildStyleProfile.LayerThickness, MidpointRounding.AwayFromZero);
                double zOffset = materialStlMinZ[0] + (layerCount * this.buildStyleProfile.LayerThickness);
                if (zOffset != 0)
                {
                    gcodeFiles[3] = this.AddZOffset(gcodeFiles[3], (float)zOffset);
                }
            }

            if (multiMaterialBuildProgressEventHandler != null)
            {
                multiMaterialBuildProgressEventHandler("^Step final: Merging Gcode files", 0);
            }

            // The merge runs off the calling thread, with gcodeFiles handed over as the state
            // object.
            ThreadPool.QueueUserWorkItem(new WaitCallback(Merge), gcodeFiles);
        }

        /// <summary>
        /// Runs on a thread-pool thread, so both final callbacks are raised there rather than on
        /// the thread that started the build. The merged file is named after the combined STL, e.g.
        /// "part.stl" gives "part_mrg.build".
        /// </summary>
        private void Merge(object state)
        {
            string[] gcodeFiles = (string[])state;

            NORLAVEXGcodeMerge norlavexGcodeMerge = new NORLAVEXGcodeMerge();

            string gcodeFile = materialStlFilePath[0].Remove(materialStlFilePath[0].Length - 4) + "_mrg.build";

            GcodeStatistics gcodeStatistics = norlavexGcodeMerge.MergeGcodeFiles(printerConfig,
                                                                            this.buildStyleProfile,
                                                                            gcodeFiles, gcodeFile);

            // Cleanup deletes the material STLs 1..3, but not the combined one, and every
            // intermediate build file. File.Exists is false for null or empty paths, so skipped
            // entries are passed over. The first deletion that throws ends the cleanup, but the
            // callbacks below still run.
            try
            {
                for (int i = 1; i <= 3; i++)
                {
                    if (System.IO.File.Exists(materialStlFilePath[i]))
                    {
                        System.IO.File.Delete(materialStlFilePath[i]);
                    }
                }

                for (int i = 0; i <= 3; i++)
                {
                    if (System.IO.File.Exists(gcodeFiles[i]))
                    {
                        System.IO.File.Delete(gcodeFiles[i]);
                    }
                }
            }
            catch
            {
            }
 
            if (multiMaterialBuildProgressEventHandler != null)
            {
                multiMaterialBuildProgressEventHandler("^Multi material build complete", 0);
            }

            if (multiBuildCompleteEvent != null)
            {
                multiBuildCompleteEvent(gcodeFile, gcodeStatistics);
            }
        }

        /// <summary>
        /// Rewrites a build file with the Z of each matching G1 move raised by zOffset, deletes the
        /// input and returns the new path; a null path returns null. The output name inserts "_z"
        /// before the last five characters, so "part_b.build" becomes "part_b._zbuild".
        /// </summary>
        private string AddZOffset(string bfbFilePath, float zOffset)
        {
            if (bfbFilePath == null)
                return null;
            // en-GB uses '.' as the decimal separator, so parsing and printing do not depend on
            // the machine's culture.
            NumberFormatInfo nfi = new CultureInfo("en-GB", false).NumberFormat;

            string zOffsetFilePath = bfbFilePath.Insert(bfbFilePath.Length - 5, "_z");

            StreamReader sr = GcodeFile.OpenRead(bfbFilePath);
           
            MemoryStream ms = new MemoryStream();
            StreamWriter sw = new StreamWriter(ms);

            // Group 1 is greedy and runs to the line's last whitespace. It holds just the Z value
            // only when exactly one more field follows, as in "G1 X10 Y5 Z0.300 F1200". A line
            // that ends at the Z value does not match and is copied unchanged. With several
            // trailing fields, float.Parse throws on the capture.
            Regex regex = new Regex(@"^G1\sX.*\sY.*\sZ(.*)\s");

            // Wait until zNozzle switch macro
            string line = sr.ReadLine();
            // Lines before the first "#Start component: 2" or "#Start component: 3" marker are
            // read and discarded rather than copied, so the output begins at that marker. A file
            // with neither marker yields empty output.
            while (line != null)
            {
                if ((line.StartsWith("#Start component: 2")) || (line.StartsWith("#Start component: 3")))
                {
                    break;
                }
                line = sr.ReadLine();
            }

            while (line != null)
            {
                Match match = regex.Match(line);
                if (match.Success)
                {
                    float z = float.Parse(match.Groups[1].Value, nfi);
                    // Example: Z0.300 with a zOffset of 1.75 becomes Z2.050, printed with three
                    // decimals.
                    line = line.Replace("Z" + match.Groups[1].Value, "Z" + (z + zOffset).ToString("F3",nfi));
                }

                sw.WriteLine(line);

                line = sr.ReadLine();
            }

            sr.Close();
            // Flushing pushes the writer's buffered text into ms before the stream goes to
            // WriteEncrypted. Closing sw first would also close ms.
            sw.Flush();

            GcodeFile.WriteEncrypted(ms, zOffsetFilePath);

            sw.Close();
            ms.Close();

            try
            {
                File.Delete(bfbFilePath);
            }
            catch
            {
            }

            return zOffsetFilePath;
        }

        /// <summary>
        /// Stops further steps and cancels the running build if there is one. Once OnBuildsComplete
        /// has run, the flag has no effect, and the merge and callbacks still complete.
        /// </summary>
        public void AbortBuild()
        {
            this.abortBuild = true;

            if (norlavexGcodeBuild != null)
            {
                norlavexGcodeBuild.AbortBuild();
            }
        }
    }
}
