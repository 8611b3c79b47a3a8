/*
 * Holds one sub-profile of a material. MaterialProfileCreator builds one of these for every
 * pairing of a layer thickness and a density mode and adds it to
 * MaterialProfile.MaterialLayerThicknessDensityProfiles. Every member is an automatic property
 * with no checks, so any value, including zero, negative numbers or null file names, is kept as
 * given.
 */
namespace BuildConfigData
{
    /// <summary>
    /// A material's settings for one layer thickness and part density: raft, support and part
    /// speeds, extruder RPMs, temperatures and prime/reverse revs, and the slicing values. Speeds
    /// are in mm/min, temperatures in degrees C, spacings in mm, times in seconds.
    /// </summary>
    public class MaterialLayerThicknessDensityProfile
    {
        /// <summary>
        /// LayerThickness and Part_DensityMode together tell the sub-profiles apart; the creator
        /// writes exactly one sub-profile per pair.
        /// </summary>
        public float LayerThickness { get; set; }
        public BuildStyleProfile.DensityMode Part_DensityMode { get; set; }

        // Raft
        public float Raft_Prime_Revs { get; set; }
        public float Raft_Reverse_Revs { get; set; }
        public float Raft_PrimeHoldoff_Revs { get; set; }
        public float Raft_ReverseHoldoff_Revs { get; set; }
        /// <summary>
        /// The creator writes fixed raft speeds of 600, 900 and 1200 for platform, raft and part,
        /// whatever the thickness or density.
        /// </summary>
        public float Raft_Platform_Speed { get; set; }
        public float Raft_Speed { get; set; }
        public float Raft_Part_Speed { get; set; }
        /// <summary>
        /// Unlike the part and support RPMs, the creator leaves the raft RPMs unscaled (12, 10, 8)
        /// for every thickness.
        /// </summary>
        public float Raft_Platform_ExtruderRPM { get; set; }
        public float Raft_ExtruderRPM { get; set; }
        public float Raft_Part_ExtruderRPM { get; set; }
        public int Raft_Temperature { get; set; }
        /// <summary>
        /// The creator sets the three raft spacings to 4, 2 and 1 mm, from platform up to
        /// interface.
        /// </summary>
        public float Raft_Platform_Spacing { get; set; }
        public float Raft_Spacing { get; set; }
        public float Raft_Interface_Spacing { get; set; }

        // Support
        public float Support_Prime_Revs { get; set; }
        public float Support_Reverse_Revs { get; set; }
        public float Support_PrimeHoldoff_Revs { get; set; }
        public float Support_ReverseHoldoff_Revs { get; set; }
        /// <summary>
        /// The NoRaft, ABSRaft and PLARaft variants pick the first-layer value by what lies
        /// underneath; the creator gives them base temperature +10, +5 and +0.
        /// </summary>
        public float Support_FirstLayer_NoRaft_Speed { get; set; }
        public float Support_FirstLayer_ABSRaft_Speed { get; set; }
        public float Support_FirstLayer_PLARaft_Speed { get; set; }
        public int Support_FirstLayer_NoRaft_Temperature { get; set; }
        public int Support_FirstLayer_ABSRaft_Temperature { get; set; }
        public int Support_FirstLayer_PLARaft_Temperature { get; set; }
        /// <summary>
        /// Support_Short_Speed and Support_Speed are the only support speeds the creator multiplies
        /// by the SPEED-mode factor.
        /// </summary>
        public float Support_Short_Speed { get; set; }
        public float Support_Speed { get; set; }
        public float Support_ExtruderRPM { get; set; }
        public int Support_Temperature { get; set; }
        public float Support_AngleDeg { get; set; }

        // Part
        public float Part_Prime_Revs { get; set; }
        public float Part_Reverse_Revs { get; set; }
        public float Part_PrimeHoldoff_Revs { get; set; }
        public float Part_ReverseHoldoff_Revs { get; set; }
        /// <summary>
        /// The first-layer border and fill speeds stay fixed at 600 and 900 in the creator, even in
        /// SPEED mode.
        /// </summary>
        public float Part_FirstLayer_NoRaft_Border_Speed { get; set; }
        public float Part_FirstLayer_NoRaft_Fill_Speed { get; set; }
        public float Part_FirstLayer_ABSRaft_Border_Speed { get; set; }
        public float Part_FirstLayer_ABSRaft_Fill_Speed { get; set; }
        public float Part_FirstLayer_PLARaft_Border_Speed { get; set; }
        public float Part_FirstLayer_PLARaft_Fill_Speed { get; set; }
        public float Part_Border_Speed { get; set; }
        public float Part_Hatch_Speed { get; set; }
        public float Part_Fill_Speed { get; set; }
        /// <summary>
        /// The creator scales these first-layer RPMs with layer thickness only: 6 × thickness /
        /// 0.25, so 0.5 mm gives 12.
        /// </summary>
        public float Part_FirstLayer_NoRaft_Border_ExtruderRPM { get; set; }
        public float Part_FirstLayer_NoRaft_Fill_ExtruderRPM { get; set; }
        public float Part_Border_ExtruderRPM { get; set; }
        public float Part_Hatch_ExtruderRPM { get; set; }
        public float Part_Fill_ExtruderRPM { get; set; }
        public int Part_FirstLayer_NoRaft_Temperature { get; set; }
        public int Part_FirstLayer_ABSRaft_Temperature { get; set; }
        public int Part_FirstLayer_PLARaft_Temperature { get; set; }
        public int Part_Temperature { get; set; }
        /// <summary>
        /// Part_FanOnLayer is a float, while Part_FanOnPercent is a whole-number percent; the
        /// creator writes 2 and 50 for PLA and 0 and 0 for ABS.
        /// </summary>
        public float Part_FanOnLayer { get; set; }
        public int Part_FanOnPercent { get; set; }

        // Slicing
        public float FillSpacing { get; set; }
        public float DownSpacing { get; set; }
        public float FillDownAngle { get; set; }
        public float HatchSpacing { get; set; }
        public float MinFillVector { get; set; }
        public int MultipleBoundaries { get; set; }
        public float MultipleBoundersOffset { get; set; }
        public int MultipleSkins { get; set; }
        public float LineWidthCompensation { get; set; }
        public bool NewComp { get; set; }
        public bool RandomizePolylists { get; set; }
        public float JumpSpeed { get; set; }
        public float BoundaryEndPointRetraction { get; set; }
        public float HatchRetraction { get; set; }
        public float FillRetraction { get; set; }
        public bool NewRetraction { get; set; }
        /// <summary>
        /// The creator writes 1.0 on all three axes.
        /// </summary>
        public float ShrinkFactorX { get; set; }
        public float ShrinkFactorY { get; set; }
        public float ShrinkFactorZ { get; set; }
        /// <summary>
        /// These hold bare file names and no folder; the creator writes "SupportLines.srg" and
        /// "SupportPoints.frg".
        /// </summary>
        public string SupportTypeLinesFileName { get; set; }
        public string SupportTypePointsFileName { get; set; }

        // Quick layers
        public int QuickLayerMaxTime { get; set; }
        public int QuickLayerTemperature { get; set; }
        public int QuickLayerDwellTime { get; set; }
    }
}
