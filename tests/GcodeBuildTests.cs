/*
 * Runs real print-file builds on binary STL cubes and checks how they end, what progress they
 * report and what the written build files hold. Single-material builds go through BeginBuild, and
 * multi-material builds through MergedLines. Both report back through the shared Progress and
 * Completed callbacks, which fill phases, result and statistics and then release AwaitEnd. Each
 * test must call AwaitEnd before it reads those fields. The printer, build style, work folder and
 * the Cube and BinaryStl helpers come from the base class ProfileJobs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Axon;
using BuildConfigData;
using Xunit;

namespace AxonTests
{
    /// <summary>
    /// Axon's build of print files: single and multi-material builds as the main window starts
    /// them, and the build files they leave.
    /// </summary>
    public class GcodeBuildTests : ProfileJobs
    {
        /// <summary>
        /// Progress is called from the build's own thread, so every read and write of this list
        /// holds its lock.
        /// </summary>
        readonly List<string> phases = new List<string>();
        /// <summary>
        /// Completed sets this once per build, and AwaitEnd waits on it; nothing resets it, so each
        /// test runs exactly one build.
        /// </summary>
        readonly ManualResetEventSlim ended = new ManualResetEventSlim();
        /// <summary>
        /// Completed assigns this and statistics before it sets ended, so they are filled in once
        /// AwaitEnd returns.
        /// </summary>
        string result;
        GcodeStatistics statistics;

        public GcodeBuildTests()
        {
            // Two extruders with a second part material, so that a build has a second material to
            // map to extruder 2.
            printerConfig.NumExtruders = 2;
            buildStyleProfile.PartMaterialProfileName[1] = "PLA blue";
            // Runs after the name is set so that the material profiles behind both part material
            // names are loaded.
            buildStyleProfile.LoadMaterials();
        }

        public override void Dispose()
        {
            // The build writer keeps the key Axon gave it; cubifyit's own builds are written plain.
            NORLAVEXGcodeMerge.Blowfish("");
            base.Dispose();
        }

        void Progress(string phase, int percent)
        {
            lock (phases)
            {
                // Only the phase names are kept; the tests assert on which phases occurred, never
                // on the percentages.
                phases.Add(phase);
            }
        }

        void Completed(string result, GcodeStatistics statistics)
        {
            this.result = result;
            this.statistics = statistics;
            ended.Set();
        }

        NORLAVEXGcodeBuild BeginBuild(string stl)
        {
            NORLAVEXGcodeBuild build = new NORLAVEXGcodeBuild();
            // Starts the build and returns at once; the result arrives later through Progress and
            // Completed on another thread.
            build.BeginBuildNORLAVEXGcode(stl, printerConfig, buildStyleProfile, 0, Progress, Completed);
            return build;
        }

        void AwaitEnd()
        {
            // Fails the test rather than hang if the build never reports completion within two
            // minutes.
            Assert.True(ended.Wait(TimeSpan.FromMinutes(2)));
        }

        /// <summary>
        /// A cube of side 2 standing at height z, x along X.
        /// </summary>
        static float[] CubeAt(float z, float x = 0)
        {
            // Cube gives flat x, y, z triples, so index i % 3 picks the coordinate: with z 2 and x
            // 1, a vertex (a, b, c) becomes (a + 1, b, c + 2).
            return Cube(2.0f).Select((v, i) => i % 3 == 2 ? v + z : i % 3 == 0 ? v + x : v).ToArray();
        }

        string WriteStl(string name, float[] vertices)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, BinaryStl(vertices));
            return path;
        }

        [Fact]
        public void CubeBuildEndsWithItsStatisticsAndItsFileHandsOverEveryLayer()
        {
            BeginBuild(WriteStl("part.stl", CubeAt(0)));
            AwaitEnd();

            Assert.Equal("Build ended", result);
            Assert.Contains("Slicing layers", phases);
            Assert.Contains("Build complete", phases);
            // 8 layers of one 8 mm outline, with their fill, on the raft
            Assert.True(statistics.Extruder1LengthMm > 64.0);
            Assert.Equal(0, statistics.Extruder2LengthMm);
            Assert.NotEqual("0:00:00", statistics.BuildTime);
            SortedSet<double> layers = new SortedSet<double>();
            GcodeFile.ReadFile(Path.Combine(folder, "part.build"), (x, y, z, extruder, percent) =>
            {
                if (extruder == 1)
                {
                    layers.Add(z);
                }
            });
            // Range(1, 11) times 0.25 gives every height from 0.25 to 2.75: the cube's 2 / 0.25 =
            // 8 part layers sit on 3 more layers below them, each with extruder 1 moves.
            Assert.Equal(Enumerable.Range(1, 3 + 8).Select(i => i * 0.25), layers);
        }

        [Fact]
        public void AbortedBuildDoesNotEnd()
        {
            NORLAVEXGcodeBuild build = BeginBuild(WriteStl("part.stl", Cube(10.0f)));
            // Waits for the first progress report so the abort reaches a build that is already
            // running.
            Assert.True(SpinWait.SpinUntil(() => { lock (phases) { return phases.Count > 0; } }, TimeSpan.FromMinutes(1)));

            build.AbortBuild();
            AwaitEnd();

            // An aborted build still calls Completed, so AwaitEnd returns, but its result ends
            // with "build error" and no build file is left behind.
            Assert.EndsWith("build error", result);
            Assert.False(File.Exists(Path.Combine(folder, "part.build")));
        }

        [Fact]
        public void MultiMaterialBuildMergesBothMaterialsUpwards()
        {
            // Material B stands on material A, 1 along X; the combined part is both.
            string[] stls = { WriteStl("combined.stl", CubeAt(0).Concat(CubeAt(2.0f, 1.0f)).ToArray()),
                              WriteStl("a.stl", CubeAt(0)), WriteStl("b.stl", CubeAt(2.0f, 1.0f)), "" };
            // Minimum Z for each STL in order: combined 0, A 0, B 2, and the empty fourth slot 0.
            List<string> lines = MergedLines(stls, new double[] { 0, 0, 2.0, 0 });

            Assert.True(statistics.Extruder1LengthMm > 0);
            Assert.True(statistics.Extruder2LengthMm > 0);
            // The merged file names the material code of extruder 2's profile on its own line.
            Assert.Contains("^Material2:" + printerConfig.Extruder2MaterialProfile.MaterialCode, lines);
            Regex move = new Regex(@"^G1 .*Z(\S+)");
            // Takes the Z value of every G1 move that carries one, read with '.' as the decimal
            // mark.
            double[] zs = lines.Select(l => move.Match(l)).Where(m => m.Success).Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
            // B's top is at 2 + 2 = 4, and the last move is three 0.25 layers above it: 4.0 + 0.75
            // = 4.75.
            Assert.Equal(4.0 + 3 * 0.25, zs.Last());
            // Zip pairs each Z with the one before it, so the moves must never go down.
            Assert.All(zs.Skip(1).Zip(zs), pair => Assert.True(pair.First >= pair.Second));
            // Each material where Axon had it
            double[] minX = { double.MaxValue, double.MaxValue, double.MaxValue, double.MaxValue };
            GcodeFile.ReadFile(Path.Combine(folder, "combined_mrg.build"), (x, y, z, extruder, percent) => minX[extruder] = Math.Min(minX[extruder], x));
            // Extruder 1 starts at A's X shift of 0, and extruder 2 starts at B's shift of 1, to
            // three decimal places.
            Assert.Equal(0.0, minX[1], 3);
            Assert.Equal(1.0, minX[2], 3);
        }

        [Fact]
        public void MergedBuildSwitchesTheFanOnAtItsLayer()
        {
            buildStyleProfile.PartMaterialProfile(0).PartFanOn = true;
            // From layer 5 the part fan runs at 50 percent, which the merged file must show as
            // M106 P50.
            buildStyleProfile.PartMaterialLayerThicknessDensityProfile(0).Part_FanOnLayer = 5;
            buildStyleProfile.PartMaterialLayerThicknessDensityProfile(0).Part_FanOnPercent = 50;
            string[] stls = { WriteStl("combined.stl", CubeAt(0)), WriteStl("a.stl", CubeAt(0)), "", "" };

            Assert.Contains("M106 P50", MergedLines(stls, new double[4]));
        }

        /// <summary>
        /// Builds the materials' STL files (the combined one first) as the main window does and
        /// gives the lines of the merged build file.
        /// </summary>
        List<string> MergedLines(string[] stls, double[] minZ)
        {
            string merged = null;
            new NORLAVEXMultiMaterialBuild().MultiMaterialBuild(printerConfig, buildStyleProfile, stls, minZ, Progress,
                (mergedFilePath, gcodeStatistics) => { merged = mergedFilePath; Completed("", gcodeStatistics); });
            AwaitEnd();

            // The merged file takes the combined STL's name with _mrg.build and sits in the same
            // folder.
            Assert.Equal(Path.Combine(folder, "combined_mrg.build"), merged);
            List<string> lines = new List<string>();
            // The lines come through GcodeFile.OpenRead, and a null line from the reader ends the
            // loop.
            using (StreamReader reader = GcodeFile.OpenRead(merged))
            {
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    lines.Add(line);
                }
            }
            return lines;
        }

        [Fact]
        public void FileThatIsNoBuildFileIsRefused()
        {
            string path = Path.Combine(folder, "part.build");
            File.WriteAllText(path, "G1 X1.000 Y2.000 Z0.250 F3000\r\n");

            // Plain G-code text is refused with ApplicationException before the null callback
            // would ever be used.
            Assert.Throws<ApplicationException>(() => GcodeFile.ReadFile(path, null));
        }
    }
}
