/*
 * Drives cubifyit's entry point by reflection with command-line arguments, using STL models
 * written into a fresh temporary folder. It then parses the G1 moves of the build file produced to
 * check layer heights, extents and placement. CubifyitJobs owns the folder's lifetime and the
 * helpers: generated cube and box meshes, binary and ASCII STL writers, a Main runner that
 * captures console output, and parsers that split moves into paths at travel moves or into
 * components by their markers. Creation-file tests encipher their payload block by block with
 * Blowfish, using the key read from a non-public static field of Program. ProfileJobs points
 * XDG_DATA_HOME at the test folder so the profile calls work there, and puts the variable back on
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Axon;
using BuildConfigData;
using cubifyit;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace AxonTests
{
    /// <summary>
    /// Runs cubifyit's jobs as its Main and as Axon run them, each test in a folder of its own.
    /// </summary>
    public abstract class CubifyitJobs : IDisposable
    {
        /// <summary>
        /// A random name under the temp path gives each test instance its own folder. The
        /// constructor creates it, and Dispose deletes it recursively with everything the run
        /// wrote.
        /// </summary>
        protected readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        /// <summary>
        /// Twelve triangles as three corner numbers each. Cube decodes corners 0 to 3 as (0,0,0),
        /// (1,0,0), (1,1,0) and (0,1,0) around the bottom square, and corners 4 to 7 as the same
        /// four points on the top.
        /// </summary>
        static readonly int[] CubeFacets = { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4,
            1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 };

        protected CubifyitJobs()
        {
            Directory.CreateDirectory(folder);
        }

        public virtual void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The 12 facets of a cube from 0 to side, 9 coordinates each.
        /// </summary>
        protected static float[] Cube(float side)
        {
            // Three coordinates per corner index: 36 indices give 108 floats, 9 per facet. For
            // corner 3, x = (4/2)%2 = 0, y = (3/2)%2 = 1 and z = 3/4 = 0.
            float[] vertices = new float[CubeFacets.Length * 3];
            for (int i = 0; i < CubeFacets.Length; i++)
            {
                int corner = CubeFacets[i];
                vertices[3 * i] = ((corner + 1) / 2 % 2) * side;
                vertices[3 * i + 1] = (corner / 2 % 2) * side;
                vertices[3 * i + 2] = (corner / 4) * side;
            }
            return vertices;
        }

        /// <summary>
        /// The 12 facets of a box from corner min to corner max.
        /// </summary>
        protected static float[] Box(float[] min, float[] max)
        {
            float[] vertices = Cube(1.0f);
            for (int i = 0; i < vertices.Length; i++)
            {
                // Because the array holds x, y, z triples, i % 3 picks the axis, and each unit
                // coordinate of 0 or 1 maps to min or max on that axis. For example, with x from
                // 10 to 20, a 0 becomes 10 and a 1 becomes 20.
                vertices[i] = min[i % 3] + vertices[i] * (max[i % 3] - min[i % 3]);
            }
            return vertices;
        }

        /// <summary>
        /// Writes the binary STL layout: an 80-byte zero header, a 4-byte facet count equal to the
        /// float count divided by 9, then per facet a 12-byte zero normal, nine floats and a 2-byte
        /// zero attribute.
        /// </summary>
        protected static byte[] BinaryStl(float[] vertices)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(new byte[80]);
            writer.Write(vertices.Length / 9);
            for (int i = 0; i < vertices.Length; i += 9)
            {
                writer.Write(new byte[12]);
                for (int j = 0; j < 9; j++)
                {
                    writer.Write(vertices[i + j]);
                }
                writer.Write((short)0);
            }
            return stream.ToArray();
        }

        /// <summary>
        /// The ASCII form formats with the invariant culture so coordinates always use a decimal
        /// point; its normals are written as 0 0 0, as in the binary form.
        /// </summary>
        protected string WriteStl(string name, float side, bool ascii)
        {
            string path = Path.Combine(folder, name);
            float[] v = Cube(side);
            if (!ascii)
            {
                File.WriteAllBytes(path, BinaryStl(v));
                return path;
            }
            StringBuilder text = new StringBuilder("solid cube\n");
            for (int i = 0; i < v.Length; i += 9)
            {
                text.Append(" facet normal 0 0 0\n  outer loop\n");
                for (int j = i; j < i + 9; j += 3)
                {
                    text.Append(string.Format(CultureInfo.InvariantCulture, "   vertex {0} {1} {2}\n", v[j], v[j + 1], v[j + 2]));
                }
                text.Append("  endloop\n endfacet\n");
            }
            File.WriteAllText(path, text.Append("endsolid cube\n").ToString());
            return path;
        }

        protected static int RunMain(params string[] args)
        {
            // The args array is wrapped as the single object argument. The cast to int expects
            // Main to return an int exit code.
            return (int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Runs Main and gives back what it logged.
        /// </summary>
        protected static string RunMainLogged(out int exitCode, params string[] args)
        {
            // Console.SetOut is process-wide, so the original writer is restored in finally;
            // otherwise an exception from Main would leave all later output going into this log.
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                exitCode = RunMain(args);
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        /// <summary>
        /// The contours of a build file, its closed outlines.
        /// </summary>
        protected static List<List<float[]>> Contours(string buildFile)
        {
            // A fill or raft line is a path of exactly two moves, so keeping paths of more than
            // two moves leaves only the outlines.
            return Paths(buildFile).Where(c => c.Count > 2).ToList();
        }

        /// <summary>
        /// The paths of a build file: the moves from each travel move to the next extruder off,
        /// each move as X, Y, Z; a fill or raft line has two moves.
        /// </summary>
        protected static List<List<float[]>> Paths(string buildFile)
        {
            // Group 4 takes the rest of the line after F, so the feed rate is compared as text.
            Regex move = new Regex(@"^G1\sX(.*)\sY(.*)\sZ(.*)\sF(.*)");
            List<List<float[]>> contours = new List<List<float[]>>();
            foreach (string line in File.ReadAllLines(buildFile))
            {
                Match match = move.Match(line);
                if (match.Success)
                {
                    // A move at feed 4200.0 is taken as a travel move and starts a new path, of
                    // which it is the first point. A G1 move before any such travel move would
                    // index contours[-1] and throw.
                    if (match.Groups[4].Value == "4200.0")
                    {
                        contours.Add(new List<float[]>());
                    }
                    contours[contours.Count - 1].Add(new[] { 1, 2, 3 }.Select(g => float.Parse(match.Groups[g].Value, CultureInfo.InvariantCulture)).ToArray());
                }
            }
            return contours;
        }

        /// <summary>
        /// The moves of one component of a build file, each as X, Y, Z.
        /// </summary>
        protected static List<float[]> Moves(string buildFile, int component)
        {
            Regex move = new Regex(@"^G1\sX(.*)\sY(.*)\sZ(.*)\sF");
            List<float[]> moves = new List<float[]>();
            bool inside = false;
            foreach (string line in File.ReadAllLines(buildFile))
            {
                // The start marker sets inside, and it stays set until the matching end marker
                // line clears it. The marker lines themselves never match the move pattern, and
                // another component's moves are skipped.
                inside = (line == "#Start component: " + component) || (inside && line != "#End component: " + component);
                Match match = move.Match(line);
                if (inside && match.Success)
                {
                    moves.Add(new[] { 1, 2, 3 }.Select(g => float.Parse(match.Groups[g].Value, CultureInfo.InvariantCulture)).ToArray());
                }
            }
            return moves;
        }

        protected static float Width(List<float[]> contour, int axis)
        {
            // The extent of the points along axis 0 (x), 1 (y) or 2 (z); an empty list throws.
            return contour.Max(p => p[axis]) - contour.Min(p => p[axis]);
        }
    }

    public class CubifyitTests : CubifyitJobs
    {
        [Fact]
        public void NoArgumentStartsAndExitsZero()
        {
            // With no arguments at all, Main is expected to return 0.
            Assert.Equal(0, RunMain());
        }

        [Theory]
        [InlineData(false, 10.0f, "", 10.0f)]
        [InlineData(true, 10.0f, "", 10.0f)]
        [InlineData(false, 1.0f, "-i", 25.4f)]
        public void CubeBuildsItsLayersUpToTheTopInsideItsOutline(bool ascii, float side, string unitFlag, float builtSide)
        {
            // With -i the 1-unit cube is read in inches and built 25.4 mm wide. The expected top
            // layer rounds to whole 0.25 steps: 10/0.25 = 40 gives 10.0, and 25.4/0.25 = 101.6
            // rounds to 102, which gives 25.5.
            string stl = WriteStl("part.stl", side, ascii);

            Assert.Equal(0, RunMain(stl, unitFlag));

            // The build file takes the STL's name with the .cube extension, in the same folder.
            string cube = Path.Combine(folder, "part.cube");
            Tests.VerifySolmelorGcode(cube);
            List<List<float[]>> contours = Contours(cube);
            float[] layers = contours.Select(c => c[0][2]).Distinct().ToArray();
            Assert.Equal(0.25f, layers[0]);
            Assert.Equal((float)Math.Round(builtSide / 0.25f) * 0.25f, layers[layers.Length - 1]);
            // One contour per layer height means each layer of the cube is a single outline.
            Assert.Equal(layers.Length, contours.Count);
            Assert.All(layers, z => Assert.Equal(0.0, z % 0.25f, 3));
            // The cube stays where its file had it.
            float minX = contours[0].Min(p => p[0]), minY = contours[0].Min(p => p[1]);
            Assert.Equal(0.0f, minX, 3);
            Assert.Equal(0.0f, minY, 3);
            // Every outline point must lie within the model's own square, allowing 0.001 for
            // rounding.
            Assert.All(contours.SelectMany(c => c), p => Assert.InRange(p[0], minX, minX + builtSide + 0.001f));
            Assert.All(contours.SelectMany(c => c), p => Assert.InRange(p[1], minY, minY + builtSide + 0.001f));
            Assert.All(contours, c => Assert.Equal(builtSide, Width(c, 0), 2));
        }

        [Fact]
        public void UnreadableStlExitsOneWithTheErrorLogged()
        {
            string stl = Path.Combine(folder, "part.stl");
            File.WriteAllText(stl, "not a model");

            // Text that is not an STL must be reported, give exit code 1 and leave no build file
            // behind.
            Assert.Contains("Model load error: Not an STL file", RunMainLogged(out int exitCode, stl));
            Assert.Equal(1, exitCode);
            Assert.False(File.Exists(Path.Combine(folder, "part.cube")));
        }

        /// <summary>
        /// A folder where the work file or the build file goes: the file cannot be written.
        /// </summary>
        [Theory]
        [InlineData("part_build.stl")]
        [InlineData("part.cube")]
        public void FileThatCannotBeWrittenExitsOne(string blocked)
        {
            string stl = WriteStl("part.stl", 10.0f, false);
            // A directory with the output file's name makes that file impossible to write.
            Directory.CreateDirectory(Path.Combine(folder, blocked));

            string log = RunMainLogged(out int exitCode, stl);

            Assert.Equal(1, exitCode);
            Assert.DoesNotContain("Process completed successfully", log);
            // No slicing without the work file
            Assert.Equal(blocked == "part.cube", log.Contains("Preparing:"));
        }

        /// <summary>
        /// Two models of widths 10 and width: the first layer has one contour of each, apart.
        /// </summary>
        static void AssertTwoModelsPlacedApart(string buildFile, float width)
        {
            Tests.VerifySolmelorGcode(buildFile);
            // The z compare is an exact float equality with 0.25. Sorting by smallest x puts the
            // leftmost model first.
            List<List<float[]>> firstLayer = Contours(buildFile).Where(c => c[0][2] == 0.25f).OrderBy(c => c.Min(p => p[0])).ToList();
            Assert.Equal(2, firstLayer.Count);
            Assert.Equal(10.0f, Width(firstLayer[0], 0), 2);
            Assert.Equal(width, Width(firstLayer[1], 0), 2);
            // The strict < requires a gap between the two outlines, not only that they do not
            // overlap.
            Assert.True(firstLayer[0].Max(p => p[0]) < firstLayer[1].Min(p => p[0]));
        }

        [Fact]
        public void XmlJobBuildsItsModelsInOneCube()
        {
            string a = WriteStl("a.stl", 10.0f, false);
            string b = WriteStl("b.stl", 0.25f, true);
            string job = Path.Combine(folder, "job.xml");
            // The second model is a 0.25 cube in inches at scale 2, so it is built 0.25 × 25.4 × 2
            // = 12.7 mm wide.
            File.WriteAllText(job, "<?xml version=\"1.0\"?>\n<job>\n<default_units>MM</default_units>\n" +
                "<Model>\n<id>1</id>\n<name>" + a + "</name>\n<units>MM</units>\n</Model>\n" +
                "<Model>\n<id>2</id>\n<name>" + b + "</name>\n<units>Inch</units>\n<scale>2</scale>\n</Model>\n</job>\n");

            Assert.Equal(0, RunMain(job));

            // Both models go into one build file, named after the first model.
            AssertTwoModelsPlacedApart(Path.Combine(folder, "a.cube"), 12.7f);
        }

        [Fact]
        public void XmlJobWhoseFirstModelFailsToSliceExitsOne()
        {
            string a = WriteStl("a.stl", 10.0f, false);
            string b = WriteStl("b.stl", 10.0f, false);
            // The slicer takes no layer thickness of 0.
            string job = Path.Combine(folder, "job.xml");
            File.WriteAllText(job, "<?xml version=\"1.0\"?>\n<job>\n" +
                "<Model>\n<name>" + a + "</name>\n<layer_thickness>0</layer_thickness>\n</Model>\n" +
                "<Model>\n<name>" + b + "</name>\n<layer_thickness>0.25</layer_thickness>\n</Model>\n</job>\n");

            // Although the second model is valid, the failed first one makes the whole job exit 1
            // with no build file.
            Assert.Equal(1, RunMain(job));
            Assert.False(File.Exists(Path.Combine(folder, "a.cube")));
        }

        /// <summary>
        /// A .creation file: a 4-byte XML length, the XML and the STLs, enciphered as a whole
        /// with the program's key.
        /// </summary>
        string WriteCreation(int xmlLength, string xml, params byte[][] stls)
        {
            MemoryStream stream = new MemoryStream();
            // The length prefix is passed in separately from the XML, so a test can give a header
            // length that does not match the XML written. BitConverter writes it in the machine's
            // byte order.
            stream.Write(BitConverter.GetBytes(xmlLength));
            stream.Write(Encoding.UTF8.GetBytes(xml));
            foreach (byte[] stl in stls)
            {
                stream.Write(stl);
            }
            // Pads with zero bytes to a whole number of 8-byte Blowfish blocks; for example, 4 + 1
            // bytes becomes 8, and 13 bytes becomes 16.
            stream.SetLength((stream.Length + 7) / 8 * 8);
            byte[] data = stream.ToArray();
            string key = (string)typeof(Program).GetField("keyString", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            BlowfishEngine blowfish = new BlowfishEngine();
            // The key field's value goes through UnScrambleKey and is encoded as ASCII before
            // keying the engine.
            blowfish.Init(true, new KeyParameter(Encoding.ASCII.GetBytes(BlowFishCSharp.Blowfish.UnScrambleKey(key))));
            for (int i = 0; i < data.Length; i += 8)
            {
                // Each 8-byte block is enciphered in place and on its own, with no chaining
                // between blocks.
                blowfish.ProcessBlock(data, i, data, i);
            }
            string path = Path.Combine(folder, "models.creation");
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void CreationFileBuildsItsModelsInOneCubeWithItsKey()
        {
            string xml = "<?xml version=\"1.0\"?>\n<creation>\n<key_id>K1</key_id>\n<default_units>MM</default_units>\n" +
                "<Model>\n<id>1</id>\n<name>a.stl</name>\n<units>MM</units>\n</Model>\n" +
                "<Model>\n<id>2</id>\n<name>b.stl</name>\n<units>MM</units>\n</Model>\n</creation>\n";
            // The STL bytes follow the XML in the same order as the Model entries: the 10 mm cube,
            // then the 5 mm one.
            string creation = WriteCreation(Encoding.UTF8.GetByteCount(xml), xml, BinaryStl(Cube(10.0f)), BinaryStl(Cube(5.0f)));

            Assert.Equal(0, RunMain(creation));

            string cube = Path.Combine(folder, "a.cube");
            AssertTwoModelsPlacedApart(cube, 5.0f);
            // The creation file's key_id must show up in the build file as a line of its own.
            Assert.Contains("^DRM:K1", File.ReadAllLines(cube));
        }

        /// <summary>
        /// Builds a creation file of one cube 10 mm wide with the tags given; gives back the
        /// width built.
        /// </summary>
        float CreationCubeWidth(string defaultUnits, string modelTags)
        {
            string xml = "<?xml version=\"1.0\"?>\n<creation>\n<default_units>" + defaultUnits + "</default_units>\n" +
                "<Model>\n<name>a.stl</name>\n<units>MM</units>\n" + modelTags + "</Model>\n</creation>\n";
            string creation = WriteCreation(Encoding.UTF8.GetByteCount(xml), xml, BinaryStl(Cube(10.0f)));

            Assert.Equal(0, RunMain(creation));

            // Gives the x width of the first outline of the built cube.
            return Width(Contours(Path.Combine(folder, "a.cube"))[0], 0);
        }

        [Fact]
        public void CreationFileModelInThePlatformUnitsKeepsItsSize()
        {
            // The file's default units are inches, the model's are the platform's (MM).
            Assert.Equal(10.0f, CreationCubeWidth("Inch", ""), 2);
        }

        [Fact]
        public void CreationFileReadsItsDecimalPointsWhateverTheLocale()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // In de-DE the decimal separator is a comma, so reading "0.5" with the current culture
            // would not give one half. The expected 5.0 equals 10 × 0.5, and the original culture
            // is restored in finally.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(5.0f, CreationCubeWidth("MM", "<scale>0.5</scale>\n"), 2);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void CreationFileWhoseHeaderRunsPastTheEndExitsOne()
        {
            // The header claims 1000 bytes of XML, but the file holds only 4 + 1 bytes padded to
            // 8, so the declared XML runs past the end of the file.
            string creation = WriteCreation(1000, "<");

            Assert.Contains("Invalid creation file header.", RunMainLogged(out int exitCode, creation));
            Assert.Equal(1, exitCode);
        }
    }

    /// <summary>
    /// Jobs that build with a build style profile and a printer configuration, as Axon does; the
    /// profiles live in a local application data folder of the test's own.
    /// </summary>
    public abstract class ProfileJobs : CubifyitJobs
    {
        /// <summary>
        /// Saved so Dispose can put it back; a null here makes SetEnvironmentVariable remove the
        /// variable again.
        /// </summary>
        readonly string savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        protected readonly PrinterConfig printerConfig;
        protected readonly BuildStyleProfile buildStyleProfile;

        /// <summary>
        /// Three extruders with ABS white, PLA blue and PLA white; the Default build style.
        /// </summary>
        protected ProfileJobs()
        {
            // The data folder is redirected before any profile is initialised or loaded, so
            // whatever those calls read or write lands in this test's folder and is deleted with
            // it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            PrinterConfig.ProductName = "CubeX";
            ProfileManager.InitialiseProfiles();
            printerConfig = PrinterConfig.Load();
            // The three extruders are then given their materials by profile name.
            printerConfig.NumExtruders = 3;
            printerConfig.Extruder1MaterialProfile = ProfileManager.LoadMaterialProfile("ABS white");
            printerConfig.Extruder2MaterialProfile = ProfileManager.LoadMaterialProfile("PLA blue");
            printerConfig.Extruder3MaterialProfile = ProfileManager.LoadMaterialProfile("PLA white");
            buildStyleProfile = ProfileManager.LoadBuildStyleProfile("Default");
        }

        public override void Dispose()
        {
            // The variable is restored before the base class deletes the folder it points at.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedDataHome);
            base.Dispose();
        }
    }

    public class CubifyitProfileTests : ProfileJobs
    {
        /// <summary>
        /// Builds the model, written as name.stl, with the build style as Axon does; gives back
        /// the build file.
        /// </summary>
        string Build(string name, float[] vertices)
        {
            // LoadMaterials runs at the start of each build, after the test has changed the
            // profile's settings.
            buildStyleProfile.LoadMaterials();
            string stl = Path.Combine(folder, name + ".stl");
            File.WriteAllBytes(stl, BinaryStl(vertices));

            // Runs the build as Axon does rather than through Main. A result of 0 means success,
            // and the output goes next to the STL as name.build.
            Assert.Equal(0, new Program().NORLAVEXBuild(stl, printerConfig, buildStyleProfile, 0));

            string build = Path.Combine(folder, name + ".build");
            Tests.VerifySolmelorGcode(build);
            return build;
        }

        /// <summary>
        /// The number of fill lines at height z.
        /// </summary>
        static int FillLines(string buildFile, float z)
        {
            // A path of exactly two moves is one fill line; the height is compared by exact float
            // equality.
            return Paths(buildFile).Count(c => c.Count == 2 && c[0][2] == z);
        }

        [Fact]
        public void DefaultBuildStyleLaysTheRaftUnderThePart()
        {
            buildStyleProfile.RaftMaterialProfileName = "PLA blue";
            string build = Build("part", Cube(10.0f));

            string[] lines = File.ReadAllLines(build);
            // The part temperature must appear as an M104 line and the raft temperature as an M204
            // line.
            Assert.Contains("M104 S" + buildStyleProfile.PartMaterialLayerThicknessDensityProfile(0).Part_Temperature, lines);
            Assert.Contains("M204 S" + buildStyleProfile.RaftMaterialLayerThicknessDensityProfile.Raft_Temperature, lines);
            // Three raft layers with extruder 2 under the part's outline, the part's first layer
            // above them
            float layer = buildStyleProfile.LayerThickness;
            List<float[]> raft = Moves(build, 1);
            // Component 1 holds the raft: exactly three layers at one, two and three layer
            // thicknesses, kept within the part's 10 mm square.
            Assert.Equal(new[] { layer, 2 * layer, 3 * layer }, raft.Select(p => p[2]).Distinct());
            Assert.All(raft, p => Assert.InRange(p[0], -0.001f, 10.001f));
            Assert.All(raft, p => Assert.InRange(p[1], -0.001f, 10.001f));
            Assert.Contains("M201", lines.SkipWhile(l => l != "#Start component: 1").TakeWhile(l => l != "#End component: 1"));
            List<List<float[]>> contours = Contours(build);
            // The first outline of the part sits one layer above the raft, at four layer
            // thicknesses.
            Assert.Equal(4 * layer, contours[0][0][2]);
            Assert.Equal(10.0f, Width(contours[0], 0), 2);
        }

        /// <summary>
        /// A layer inside the part is filled at the hatch spacing of the build style's density; the
        /// part's first layer is filled solid.
        /// </summary>
        [Fact]
        public void DenserBuildStyleFillsALayerWithMoreLines()
        {
            buildStyleProfile.PartDensityMode = BuildStyleProfile.DensityMode.THIN;
            string thin = Build("thin", Cube(10.0f));
            buildStyleProfile.PartDensityMode = BuildStyleProfile.DensityMode.THICK;
            string thick = Build("thick", Cube(10.0f));

            // At height 5.0 the thin density must lay at least one line and fewer than the thick
            // density. It must also lay fewer lines than the part's first layer, which is filled
            // solid.
            Assert.InRange(FillLines(thin, 5.0f), 1, FillLines(thick, 5.0f) - 1);
            Assert.InRange(FillLines(thin, 5.0f), 1, FillLines(thin, 4 * buildStyleProfile.LayerThickness) - 1);
        }

        /// <summary>
        /// A block 10 wide and 20 high on the platform with an arm from its side, 10 long, from
        /// height 10 to 15.
        /// </summary>
        static float[] BlockWithArm()
        {
            // The arm's box starts at x 10, where the block ends, so the two meshes touch on that
            // face.
            return Box(new[] { 0f, 0f, 0f }, new[] { 10f, 10f, 20f }).Concat(Box(new[] { 10f, 0f, 10f }, new[] { 20f, 10f, 15f })).ToArray();
        }

        [Fact]
        public void SupportsStandUnderTheOverhangOnly()
        {
            buildStyleProfile.SupportType = BuildStyleProfile.SupportType_.Lines;
            string build = Build("part", BlockWithArm());

            // Component 3 is the part and component 2 the supports. The part's smallest x gives
            // the model's origin, and the platform is taken as one layer below the part's lowest
            // move.
            float minX = Moves(build, 3).Min(p => p[0]);
            float platform = Moves(build, 3).Min(p => p[2]) - buildStyleProfile.LayerThickness;
            List<float[]> support = Moves(build, 2);
            Assert.NotEmpty(support);
            // Supports may stand only under the arm, from x 10 to 20 of the model, and must reach
            // up to its underside 10 above the platform.
            Assert.All(support, p => Assert.InRange(p[0], minX + 9.999f, minX + 20.001f));
            Assert.Equal(platform + 10.0f, support.Max(p => p[2]), 2);
        }

        [Fact]
        public void SupportTypeTouchingTheBuildplateGivesNoSupports()
        {
            buildStyleProfile.SupportType = BuildStyleProfile.SupportType_.Touching_Buildplate;
            // The same overhang that gets supports with the Lines type gives no support moves at
            // all with this type.
            Assert.Empty(Moves(Build("part", BlockWithArm()), 2));
        }
    }
}
