/*
 * Turns the managed printer settings into a native build-file call. The public CreateCubeFile3
 * builds a local CBuildConfig struct, fills it through CopyBuildComponentParameters, and passes
 * its address to the native export of the same name. The copy step first resolves the raft,
 * support and part material profiles. For each material it then looks up the
 * layer-thickness/density profile that matches the build style's layer thickness and density mode.
 * First-layer support and part values are chosen by the raft material's name, so the raft profile
 * decides which variant reaches the native side.
 */
using System;
using System.Runtime.InteropServices;
using BuildConfigData;

public class CWindowsBuildSystemInterfaceApp
{
   public CWindowsBuildSystemInterfaceApp()
   {
   }

    /// <summary>
    /// The native overload takes a CBuildConfig pointer, and the managed overload below takes
    /// profile objects instead, so calls resolve by parameter list. Cdecl means the caller clears
    /// the arguments off the stack after the call.
    /// </summary>
    [DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl)]
    static extern unsafe int CreateCubeFile3(string fileNamePtr, float platformX, float platformY, int units, bool licenseKey, CBuildConfig* buildConfig);

    /// <summary>
    /// Writes the build file of the slice models added to the native build library, with the
    /// raft, support and part settings of the printer configuration and build style profile.
    /// Returns the native status, 0 on success.
    /// </summary>
    public unsafe int CreateCubeFile3(string fileNamePtr, float platformX, float platformY, int units, bool licenseKey,
        PrinterConfig printerConfig, BuildStyleProfile buildStyleProfile, byte partIndex)
    {
        // A new struct starts with every field zeroed. Any field the copy does not assign stays
        // zero when the native call reads it.
        CBuildConfig buildConfig = new CBuildConfig();
        // The byte partIndex widens to int here. It picks the part material through
        // PartMaterialProfile.
        CopyBuildComponentParameters(&buildConfig, printerConfig, buildStyleProfile, partIndex);
        // The struct is a local, so its address needs no pinning. The pointer is only good until
        // this method returns.
        return CreateCubeFile3(fileNamePtr, platformX, platformY, units, licenseKey, &buildConfig);
    }

    /// <summary>
    /// Writes through the pointer into the caller's struct and has no return value. Each profile it
    /// reads must be non-null, or the member access throws before the native call is made.
    /// </summary>
    unsafe void CopyBuildComponentParameters( CBuildConfig* buildConfig, PrinterConfig printerConfig, BuildStyleProfile buildStyleProfile, int partIndex)
    {
        MaterialProfile raftMatProf = buildStyleProfile.RaftMaterialProfile;
        MaterialProfile supMatProf = buildStyleProfile.SupportMaterialProfile;
        MaterialProfile partMatProf = buildStyleProfile.PartMaterialProfile(partIndex);

        // All three lookups use the same LayerThickness and PartDensityMode. This keeps the raft,
        // support and part settings for one build on the same layer setting.
        MaterialLayerThicknessDensityProfile raftProf = raftMatProf.GetMaterialLayerThicknessDensityProfile(buildStyleProfile.LayerThickness, buildStyleProfile.PartDensityMode);
        MaterialLayerThicknessDensityProfile supProf = supMatProf.GetMaterialLayerThicknessDensityProfile(buildStyleProfile.LayerThickness, buildStyleProfile.PartDensityMode);
        MaterialLayerThicknessDensityProfile partProf = partMatProf.GetMaterialLayerThicknessDensityProfile(buildStyleProfile.LayerThickness, buildStyleProfile.PartDensityMode);

        //Extruder materials
        buildConfig->Extruder1_MaterialCode = printerConfig.Extruder1MaterialProfile.MaterialCode;
        buildConfig->Extruder2_MaterialCode = printerConfig.Extruder2MaterialProfile.MaterialCode;
        buildConfig->Extruder3_MaterialCode = printerConfig.Extruder3MaterialProfile.MaterialCode;
        // GetExtruderFromMaterial finds which loaded extruder holds each role's material. Its
        // result is stored as an int extruder number.
        buildConfig->Raft_ExtruderNumber = (int)printerConfig.GetExtruderFromMaterial(raftMatProf);
        buildConfig->Support_ExtruderNumber = (int)printerConfig.GetExtruderFromMaterial(supMatProf);
        buildConfig->Part_ExtruderNumber = (int)printerConfig.GetExtruderFromMaterial(partMatProf);

        //Standby temperatures for each material
        buildConfig->Raft_StandbyTemperature = raftMatProf.StandbyTemperature;
        buildConfig->Support_StandbyTemperature = supMatProf.StandbyTemperature;
        buildConfig->Part_StandbyTemperature = partMatProf.StandbyTemperature;

        //Support and Part fan on for whole part
        buildConfig->Support_FanOn = supMatProf.SupportFanOn;
        buildConfig->Part_FanOn = partMatProf.PartFanOn;

        //Purge settings for each material
        buildConfig->Raft_Prime_Revs = raftMatProf.PrimeRevs;
        buildConfig->Raft_Prime_RPM = raftMatProf.PrimeRPM;
        buildConfig->Raft_Reverse_Revs = raftMatProf.ReverseRevs;
        buildConfig->Raft_Reverse_RPM = raftMatProf.ReverseRPM;

        buildConfig->Raft_PurgePrime_Revs = raftProf.Raft_Prime_Revs;
        buildConfig->Raft_PurgeReverse_Revs = raftProf.Raft_Reverse_Revs;
        buildConfig->Raft_PurgePrimeHoldoff_Revs = raftProf.Raft_PrimeHoldoff_Revs;
        buildConfig->Raft_PurgeReverseHoldoff_Revs = raftProf.Raft_ReverseHoldoff_Revs;
        // The native NewLayer fields take the profile's Platform values.
        buildConfig->Raft_NewLayer_Speed = raftProf.Raft_Platform_Speed;
        buildConfig->Raft_Speed = raftProf.Raft_Speed;
        buildConfig->Raft_Part_Speed = raftProf.Raft_Part_Speed;
        buildConfig->Raft_NewLayer_ExtruderRPM = raftProf.Raft_Platform_ExtruderRPM;
        buildConfig->Raft_ExtruderRPM = raftProf.Raft_ExtruderRPM;
        buildConfig->Raft_Part_ExtruderRPM = raftProf.Raft_Part_ExtruderRPM;
        buildConfig->Raft_Temperature = raftProf.Raft_Temperature;

        buildConfig->Support_Prime_Revs = supMatProf.PrimeRevs;
        buildConfig->Support_Prime_RPM = supMatProf.PrimeRPM;
        buildConfig->Support_Reverse_Revs = supMatProf.ReverseRevs;
        buildConfig->Support_Reverse_RPM = supMatProf.ReverseRPM;

        buildConfig->Support_PurgePrime_Revs = supProf.Support_Prime_Revs;
        buildConfig->Support_PurgeReverse_Revs = supProf.Support_Reverse_Revs;
        buildConfig->Support_PurgePrimeHoldoff_Revs = supProf.Support_PrimeHoldoff_Revs;
        buildConfig->Support_PurgeReverseHoldoff_Revs = supProf.Support_ReverseHoldoff_Revs;

        // Exact "None" is tested first, then the "ABS" and "PLA" prefixes with a case-sensitive
        // StartsWith. For example, "ABS White" takes the ABS values. A name that matches none of
        // these leaves both first-layer fields at zero. A null name passes the equality test but
        // throws at StartsWith.
        if (raftMatProf.Name == "None")
        {
            buildConfig->Support_FirstLayer_Speed = supProf.Support_FirstLayer_NoRaft_Speed;
            buildConfig->Support_FirstLayer_Temperature = supProf.Support_FirstLayer_NoRaft_Temperature;
        }
        else if (raftMatProf.Name.StartsWith("ABS"))
        {
            buildConfig->Support_FirstLayer_Speed = supProf.Support_FirstLayer_ABSRaft_Speed;
            buildConfig->Support_FirstLayer_Temperature = supProf.Support_FirstLayer_ABSRaft_Temperature;
        }
        else if (raftMatProf.Name.StartsWith("PLA"))
        {
            buildConfig->Support_FirstLayer_Speed = supProf.Support_FirstLayer_PLARaft_Speed;
            buildConfig->Support_FirstLayer_Temperature = supProf.Support_FirstLayer_PLARaft_Temperature;
        }

        // With a raft, the dry time is the raft material's glue dry time. With "None", it falls
        // back to the part material's value.
        if (raftMatProf.Name != "None")
            buildConfig->Support_DryTime = raftMatProf.GlueDryTime;
        else
            buildConfig->Support_DryTime = partMatProf.GlueDryTime;

        // The support new-layer speed comes from the profile's Short speed.
        buildConfig->Support_NewLayer_Speed = supProf.Support_Short_Speed;
        buildConfig->Support_Speed = supProf.Support_Speed;
        buildConfig->Support_ExtruderRPM = supProf.Support_ExtruderRPM;
        buildConfig->Support_Temperature = supProf.Support_Temperature;
        buildConfig->Support_Angle = supProf.Support_AngleDeg;

        buildConfig->Part_Prime_Revs = partMatProf.PrimeRevs;
        buildConfig->Part_Prime_RPM = partMatProf.PrimeRPM;
        buildConfig->Part_Reverse_Revs = partMatProf.ReverseRevs;
        buildConfig->Part_Reverse_RPM = partMatProf.ReverseRPM;

        buildConfig->Part_PurgePrime_Revs = partProf.Part_Prime_Revs;
        buildConfig->Part_PurgeReverse_Revs = partProf.Part_Reverse_Revs;
        buildConfig->Part_PurgePrimeHoldoff_Revs = partProf.Part_PrimeHoldoff_Revs;
        buildConfig->Part_PurgeReverseHoldoff_Revs = partProf.Part_ReverseHoldoff_Revs;

        // The part's first-layer border and fill speeds use the same three-way raft-name choice as
        // the support block above. Other names likewise leave them at zero.
        if (raftMatProf.Name == "None")
        {
            buildConfig->Part_FirstLayer_Border_Speed = partProf.Part_FirstLayer_NoRaft_Border_Speed;
            buildConfig->Part_FirstLayer_Fill_Speed = partProf.Part_FirstLayer_NoRaft_Fill_Speed;
        }
        else if (raftMatProf.Name.StartsWith("ABS"))
        {
            buildConfig->Part_FirstLayer_Border_Speed = partProf.Part_FirstLayer_ABSRaft_Border_Speed;
            buildConfig->Part_FirstLayer_Fill_Speed = partProf.Part_FirstLayer_ABSRaft_Fill_Speed;
        }
        else if (raftMatProf.Name.StartsWith("PLA"))
        {
            buildConfig->Part_FirstLayer_Border_Speed = partProf.Part_FirstLayer_PLARaft_Border_Speed;
            buildConfig->Part_FirstLayer_Fill_Speed = partProf.Part_FirstLayer_PLARaft_Fill_Speed;
        }

        buildConfig->Part_Border_Speed = partProf.Part_Border_Speed;
        buildConfig->Part_Hatch_Speed = partProf.Part_Hatch_Speed;
        buildConfig->Part_Fill_Speed = partProf.Part_Fill_Speed;

        // The first-layer extruder RPMs always take the NoRaft values, whatever the raft material
        // is.
        buildConfig->Part_FirstLayer_Border_ExtruderRPM = partProf.Part_FirstLayer_NoRaft_Border_ExtruderRPM;
        buildConfig->Part_Border_ExtruderRPM = partProf.Part_Border_ExtruderRPM;
        buildConfig->Part_Hatch_ExtruderRPM = partProf.Part_Hatch_ExtruderRPM;
        buildConfig->Part_FirstLayer_Fill_ExtruderRPM = partProf.Part_FirstLayer_NoRaft_Fill_ExtruderRPM;
        buildConfig->Part_Fill_ExtruderRPM = partProf.Part_Fill_ExtruderRPM;

        // The first-layer temperature follows the raft-name choice. Other names leave it at zero.
        if (raftMatProf.Name == "None")
            buildConfig->Part_FirstLayer_Temperature = partProf.Part_FirstLayer_NoRaft_Temperature;
        else if (raftMatProf.Name.StartsWith("ABS"))
            buildConfig->Part_FirstLayer_Temperature = partProf.Part_FirstLayer_ABSRaft_Temperature;
        else if (raftMatProf.Name.StartsWith("PLA"))
            buildConfig->Part_FirstLayer_Temperature = partProf.Part_FirstLayer_PLARaft_Temperature;

        buildConfig->Part_Temperature = partProf.Part_Temperature;
        // The cast to int drops any fractional part of the fan layer.
        buildConfig->Part_FanOnLayer = (int)partProf.Part_FanOnLayer;
        buildConfig->Part_FanOnPercent = partProf.Part_FanOnPercent;

        // Path-planning values, such as spacing, compensation, boundaries, jump speed and
        // retractions, come only from the part profile. The support and raft profiles do not
        // affect them.
        buildConfig->FillSpacing = partProf.FillSpacing;
        buildConfig->HatchSpacing = partProf.HatchSpacing;
        buildConfig->MinFillVector = partProf.MinFillVector;
        buildConfig->MultipleBoundersOffset = partProf.MultipleBoundersOffset;
        buildConfig->LineWidthCompensation = partProf.LineWidthCompensation;
        buildConfig->NewComp = partProf.NewComp;
        buildConfig->MultipleBoundaries = partProf.MultipleBoundaries;
        buildConfig->RandomizePolylists = partProf.RandomizePolylists;
        buildConfig->JumpSpeed = partProf.JumpSpeed;
        buildConfig->BoundaryEndPointRetraction = partProf.BoundaryEndPointRetraction;
        buildConfig->HatchRetraction = partProf.HatchRetraction;
        buildConfig->FillRetraction = partProf.FillRetraction;
        buildConfig->NewRetraction = partProf.NewRetraction;

        buildConfig->QuickLayerMaxTime = partProf.QuickLayerMaxTime;
        buildConfig->QuickLayerTemperature = partProf.QuickLayerTemperature;
        // Only the quick-layer temperature for support comes from the support profile. The
        // quick-layer time limit, part temperature and dwell come from the part profile.
        buildConfig->QuickLayerSupportTemperature = supProf.QuickLayerTemperature;
        buildConfig->QuickLayerDwellTime = partProf.QuickLayerDwellTime;
    }
}
