/*
 * Holds cubifyit's build settings as public fields, which XmlSerializer reads and writes by name.
 * The field initializers act as the defaults: Load either returns a fresh instance with them or
 * lets XmlSerializer overwrite only the fields found in the file. Load only reads and never writes
 * the file back, so edits made in memory are lost unless other code serializes the object.
 */
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace Cubify
{
    /// <summary>
    /// cubifyit's build settings. Load reads them from cubifyit.xml beside the program when there
    /// is one (XML as XmlSerializer writes it; elements left out keep their default), else the
    /// defaults below. Build extents and auto-place spacings are in inches; lengths are in mm,
    /// speeds in mm/min, extruder speeds in RPM, temperatures in degrees C and times in seconds.
    /// </summary>
    public class Config
    {
        /// <summary>
        /// The file is looked up only next to the assembly that holds Config, not in the working
        /// directory.
        /// </summary>
        public const string SettingsFileName = "cubifyit.xml";

        /// <summary>
        /// The build extents and the auto-place spacings are in inches, while the other lengths are
        /// in mm.
        /// </summary>
        public float BuildExtentX = 6.0F;
        public float BuildExtentY = 6.0F;
        public float BuildExtentZ = 6.0F;
        public float CUBE_AUTO_PLACE_XSPACING = 0.25F;
        public float CUBE_AUTO_PLACE_YSPACING = 0.25F;
        public Units DefaultUnits = Units.MM;

        public float CUBE_LAYER_THICKNESS = 0.25F;
        public float CUBE_FILL_SPACING = 0.5F;
        public float CUBE_FILL_DOWN_SPACING = 0.5F;
        public float CUBE_FILL_DOWN_ANGLE = 45.0F;
        public float CUBE_MIN_FILL_VECTOR = 0.5F;
        public float CUBE_FILL_RETRACTION = 0.0F;
        public float CUBE_HATCH_RETRACTION = 0.0F;
        public bool CUBE_NEW_RETRACTION = false;
        /// <summary>
        /// The three hatch values rise from low to medium to high, unlike the sub-profile
        /// HatchSpacing, which falls as density rises.
        /// </summary>
        public float CUBE_LOW_HATCH = 1.0F;
        public float CUBE_MEDIUM_HATCH = 2.0F;
        public float CUBE_HIGH_HATCH = 4.0F;
        public PRINTFILL PrintFill = PRINTFILL.Medium;

        public float CUBE_JUMP_SPEED = 4200.0F;
        public float CUBE_DRAW_RAFT_PART_SPEED = 1200.0F;
        public float CUBE_DRAW_RAFT_PLATFORM_SPEED = 900.0F;
        public float CUBE_DRAW_RAFT_SPEED = 1200.0F;
        public float CUBE_DRAW_FILL_SPEED = 1800.0F;
        public float CUBE_DRAW_HATCH_SPEED = 1800.0F;
        public float CUBE_DRAW_SUPPORT_SPEED = 1800.0F;
        public float CUBE_DRAW_BORDER_SPEED = 1500.0F;
        public float CUBE_DRAW_SHORT_SPEED = 1200.0F;
        public float CUBE_DRAW_NO_RAFT_FIRSTLAYER_BORDER_SPEED = 900.0F;
        public float CUBE_DRAW_NO_RAFT_FIRSTLAYER_FILL_SPEED = 900.0F;
        public float CUBE_DRAW_RAFT_PART_EXTRUDER_SPEED = 2.0F;
        public float CUBE_DRAW_RAFT_PLATFORM_EXTRUDER_SPEED = 2.0F;
        public float CUBE_DRAW_RAFT_EXTRUDER_SPEED = 2.0F;
        public float CUBE_DRAW_FILL_EXTRUDER_SPEED = 2.0F;
        public float CUBE_DRAW_HATCH_EXTRUDER_SPEED = 2.0F;
        public float CUBE_DRAW_SUPPORT_EXTRUDER_SPEED = 2.0F;
        public float CUBE_DRAW_BORDER_EXTRUDER_SPEED = 1.8F;
        public float CUBE_DRAW_SHORT_EXTRUDER_SPEED = 1.5F;
        /// <summary>
        /// Each extruder has its own build temperature, both 230 by default.
        /// </summary>
        public int CUBE_EXTRUDER_1_BUILD_TEMP = 230;
        public int CUBE_EXTRUDER_2_BUILD_TEMP = 230;
        public int CUBE_INITIAL_DWELL_TIME = 0;
        /// <summary>
        /// This field and the three quick-layer values are whole seconds and degrees, held as ints.
        /// </summary>
        public int CUBE_MIN_LAYER_TIME = 10;
        public int QuickLayerMaxTime = 15;
        public int QuickLayerTemperature = 200;
        public int QuickLayerDwellTime = 5;

        public int MultipleBoundaries = 1;
        /// <summary>
        /// MultipleBoundersOffset is a double here but a float in
        /// MaterialLayerThicknessDensityProfile, so copying it across needs a cast.
        /// </summary>
        public double MultipleBoundersOffset = 0.4;
        public float LineWidthCompensation = 0.2F;
        public bool NewComp = false;
        public bool RandomizePolylists = false;
        public int NumberOfSkins = 2;
        public OUTSIDESHELL OutsideShell = OUTSIDESHELL.Thin;
        /// <summary>
        /// The shell counts rise 1, 2, 3 from thin to thick.
        /// </summary>
        public int CUBE_THIN_SHELL = 1;
        public int CUBE_MEDIUM_SHELL = 2;
        public int CUBE_THICK_SHELL = 3;
        public float ShrinkFactorX = 1.0F;
        public float ShrinkFactorY = 1.0F;
        public float ShrinkFactorZ = 1.0F;

        public bool CreateRaft = false;
        public bool CreateSupports = false;
        /// <summary>
        /// SupportAngleDeg is an int here, while Support_AngleDeg in the sub-profile is a float.
        /// </summary>
        public int SupportAngleDeg = 30;
        public int GridSize = 2;
        public string SupportStyleFile = "Curtain.srg";
        public bool RemoveOverhangRegions = false;
        /// <summary>
        /// This threshold is in mm, unlike the inch build extents above.
        /// </summary>
        public double OverhangRegionThresholdMM = 1.0;

        public bool CubifyCleanUp = true;
        /// <summary>
        /// A fresh RGBColor is made for each Config, so instances never share one color object.
        /// </summary>
        public RGBColor ModelColor = new RGBColor { red = 200, green = 200, blue = 200 };

        public static Config Load()
        {
            // GetExecutingAssembly is the assembly compiled with Config, so the file must sit next
            // to that DLL or EXE.
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), SettingsFileName);
            if (!File.Exists(path))
            {
                // A missing file yields the defaults, and no file is created.
                return new Config();
            }
            using (FileStream stream = File.OpenRead(path))
            {
                // Malformed XML, or a root element that is not Config, makes Deserialize throw
                // InvalidOperationException; the using block still closes the stream.
                return (Config)new XmlSerializer(typeof(Config)).Deserialize(stream);
            }
        }
    }
}
