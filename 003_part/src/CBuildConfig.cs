/*
 * Carries the build settings across the managed-to-native boundary as one flat block of ints,
 * floats and bools with no methods of its own. The native side finds each value only by its
 * position, so the field order and the field types are the contract.
 */
using System.Runtime.InteropServices;

/// <summary>
/// The build configuration handed to the native build library (convergecube CreateCubeFile3):
/// the fields CopyBuildComponentParameters fills, in this order, laid out as the C struct of the
/// same name (int and float 4 bytes, bool 1 byte).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct CBuildConfig
{
    /// <summary>
    /// Fields must keep this order and these types: inserting, removing or reordering one shifts
    /// the offset of every later field, and the native reader then takes the wrong bytes for all of
    /// them.
    /// </summary>
    public int Extruder1_MaterialCode;
    public int Extruder2_MaterialCode;
    public int Extruder3_MaterialCode;
    public int Raft_ExtruderNumber;
    public int Support_ExtruderNumber;
    public int Part_ExtruderNumber;
    public int Raft_StandbyTemperature;
    public int Support_StandbyTemperature;
    public int Part_StandbyTemperature;
    public bool Support_FanOn;
    public bool Part_FanOn;
    /// <summary>
    /// Raft, support and part each get a run of prime, reverse and purge values in revolutions and
    /// RPM, but the runs differ in length: raft adds layer and part speeds, support adds
    /// first-layer, dry-time and angle fields, and part adds border, hatch and fill ones.
    /// </summary>
    public float Raft_Prime_Revs;
    public float Raft_Prime_RPM;
    public float Raft_Reverse_Revs;
    public float Raft_Reverse_RPM;
    public float Raft_PurgePrime_Revs;
    public float Raft_PurgeReverse_Revs;
    public float Raft_PurgePrimeHoldoff_Revs;
    public float Raft_PurgeReverseHoldoff_Revs;
    public float Raft_NewLayer_Speed;
    public float Raft_Speed;
    public float Raft_Part_Speed;
    public float Raft_NewLayer_ExtruderRPM;
    public float Raft_ExtruderRPM;
    public float Raft_Part_ExtruderRPM;
    public int Raft_Temperature;
    public float Support_Prime_Revs;
    public float Support_Prime_RPM;
    public float Support_Reverse_Revs;
    public float Support_Reverse_RPM;
    public float Support_PurgePrime_Revs;
    public float Support_PurgeReverse_Revs;
    public float Support_PurgePrimeHoldoff_Revs;
    public float Support_PurgeReverseHoldoff_Revs;
    public float Support_FirstLayer_Speed;
    public int Support_FirstLayer_Temperature;
    public int Support_DryTime;
    public float Support_NewLayer_Speed;
    public float Support_Speed;
    public float Support_ExtruderRPM;
    public int Support_Temperature;
    public float Support_Angle;
    public float Part_Prime_Revs;
    public float Part_Prime_RPM;
    public float Part_Reverse_Revs;
    public float Part_Reverse_RPM;
    public float Part_PurgePrime_Revs;
    public float Part_PurgeReverse_Revs;
    public float Part_PurgePrimeHoldoff_Revs;
    public float Part_PurgeReverseHoldoff_Revs;
    public float Part_FirstLayer_Border_Speed;
    public float Part_FirstLayer_Fill_Speed;
    public float Part_Border_Speed;
    public float Part_Hatch_Speed;
    public float Part_Fill_Speed;
    public float Part_FirstLayer_Border_ExtruderRPM;
    public float Part_Border_ExtruderRPM;
    public float Part_Hatch_ExtruderRPM;
    public float Part_FirstLayer_Fill_ExtruderRPM;
    public float Part_Fill_ExtruderRPM;
    public int Part_FirstLayer_Temperature;
    public int Part_Temperature;
    public int Part_FanOnLayer;
    public int Part_FanOnPercent;
    /// <summary>
    /// From here on, the values are not tied to one component.
    /// </summary>
    public float FillSpacing;
    public float HatchSpacing;
    public float MinFillVector;
    public float MultipleBoundersOffset;
    public float LineWidthCompensation;
    public bool NewComp;
    public int MultipleBoundaries;
    public bool RandomizePolylists;
    public float JumpSpeed;
    public float BoundaryEndPointRetraction;
    public float HatchRetraction;
    public float FillRetraction;
    public bool NewRetraction;
    /// <summary>
    /// These four ints close the block, so a field added after them still changes the struct size
    /// that the native side expects.
    /// </summary>
    public int QuickLayerMaxTime;
    public int QuickLayerTemperature;
    public int QuickLayerSupportTemperature;
    public int QuickLayerDwellTime;
}
