/*
 * Builds the stock material profiles in code and saves them. CreateMaterialProfile sets the
 * material-wide values and then calls CreateMaterialLayerThicknessDensityProfile once for each of
 * the 5 thicknesses × 5 densities. That gives every material 25 sub-profiles, whose values come
 * from two base numbers, a temperature and a flow factor. The only choice the inputs make is ABS
 * or not, so every non-ABS name, "None" and "Master" included, gets the PLA values.
 */
using System.Collections.Generic;
using System.IO;

namespace BuildConfigData
{
    /// <summary>
    /// Writes the stock material profiles and the master profile. Every profile gets a
    /// sub-profile for each layer thickness and density the build settings offer, with plain
    /// values for ABS when the name starts with "ABS" and for PLA otherwise.
    /// </summary>
    public static class MaterialProfileCreator
    {
        /// <summary>
        /// Master is not in SolmeLorMaterialProfiles, so CreateMasterProfile gives it the code
        /// equal to the list's Count.
        /// </summary>
        private const string MasterProfileName = "Master";

        /// <summary>
        /// Stock material names: written by CreateMaterialProfiles, a material's code is its index
        /// here. Axon's DeleteMaterialProfile refuses to remove them; the match is case-sensitive.
        /// </summary>
        public static readonly List<string> SolmeLorMaterialProfiles = new List<string>() 
        {
            "None", 
            "ABS black", 
            "ABS blue", 
            "ABS green", 
            "ABS red", 
            "ABS white", 
            "ABS yellow", 
            "PLA black", 
            "PLA blue", 
            "PLA green", 
            "PLA purple", 
            "PLA white", 
            "PLA yellow",
            "PLA blue translucent", 
            "PLA clear translucent", 
            "PLA green translucent", 
            "PLA red translucent", 
        };

        // The layer thicknesses of AxonDataTypes and the densities of the build settings dialog.
        private static readonly float[] layerThicknesses = { 0.06f, 0.1f, 0.125f, 0.25f, 0.5f };

        /// <summary>
        /// MEDIUM and SPEED have no branch of their own in the hatch-spacing choice, so both keep
        /// 2.5 mm. SPEED alone raises the speed factor.
        /// </summary>
        private static readonly BuildStyleProfile.DensityMode[] densityModes =
        {
            BuildStyleProfile.DensityMode.HOLLOW,
            BuildStyleProfile.DensityMode.THIN,
            BuildStyleProfile.DensityMode.MEDIUM,
            BuildStyleProfile.DensityMode.THICK,
            BuildStyleProfile.DensityMode.SPEED
        };

        /// <summary>
        /// Writes every stock material into MaterialProfilesDirectory, replacing files of the
        /// same name.
        /// </summary>
        public static void CreateMaterialProfiles()
        {
            // Each material is saved as soon as it is built, so an exception on one file leaves
            // the earlier materials written and the later ones not.
            for (int index = 0; index < SolmeLorMaterialProfiles.Count; index++)
            {
                CreateMaterialProfile(SolmeLorMaterialProfiles[index], index).Save();
            }
        }

        /// <summary>
        /// Writes Master.axmp, the values every stock material starts from, into the product's
        /// folder beside the profile folders, where the material lists do not pick it up. It
        /// takes the code after the stock ones.
        /// </summary>
        public static void CreateMasterProfile()
        {
            // With the 17 stock names, Master gets code 17; the file path is built here instead of
            // taking Save()'s default folder.
            CreateMaterialProfile(MasterProfileName, SolmeLorMaterialProfiles.Count).Save(Path.Combine(PrinterConfig.ApplicationDataDirectory, MasterProfileName + ".axmp"));
        }

        static MaterialProfile CreateMaterialProfile(string name, int materialCode)
        {
            // StartsWith is case-sensitive here, so "abs black" would get the PLA values.
            bool abs = name.StartsWith("ABS");

            MaterialProfile materialProfile = new MaterialProfile();

            materialProfile.Name = name;
            materialProfile.MaterialCode = materialCode;
            // The ABS/PLA choice here and below flips standby temperature, fans and per-layer
            // temperatures; the prime and reverse values and glue time are the same for both.
            materialProfile.StandbyTemperature = abs ? 180 : 150;
            materialProfile.PrimeRevs = 1.5f;
            materialProfile.PrimeRPM = 2.5f;
            materialProfile.ReverseRevs = 1.0f;
            materialProfile.ReverseRPM = 5.0f;
            // ABS warps when cooled, PLA needs the fan
            materialProfile.PartFanOn = !abs;
            materialProfile.SupportFanOn = !abs;
            materialProfile.GlueDryTime = 60;

            // Thickness is the outer loop, so the 25 sub-profiles are ordered 0.06/HOLLOW,
            // 0.06/THIN … 0.5/SPEED, with sub-profile t × 5 + d for thickness index t and density
            // index d.
            foreach (float layerThickness in layerThicknesses)
            {
                foreach (BuildStyleProfile.DensityMode densityMode in densityModes)
                {
                    materialProfile.MaterialLayerThicknessDensityProfiles.Add(CreateMaterialLayerThicknessDensityProfile(layerThickness, densityMode, abs));
                }
            }

            return materialProfile;
        }

        static MaterialLayerThicknessDensityProfile CreateMaterialLayerThicknessDensityProfile(float layerThickness, BuildStyleProfile.DensityMode densityMode, bool abs)
        {
            // Every temperature in the sub-profile is this base or an offset from it: ABS 250, PLA
            // 210.
            int temperature = abs ? 250 : 210;
            // Speed mode prints 1.5 times faster; the extruder turns faster for thicker layers
            float speed = (densityMode == BuildStyleProfile.DensityMode.SPEED) ? 1.5f : 1.0f;
            // Flow is 1 at 0.25 mm in normal modes; for 0.125 mm in SPEED mode it is 1.5 × 0.125 /
            // 0.25 = 0.75, so Part_Hatch_ExtruderRPM becomes 7.5.
            float flow = speed * layerThickness / 0.25f;
            // At 0.25 mm the line width is 0.55, making FillSpacing 0.55 and LineWidthCompensation
            // 0.275.
            float lineWidth = 0.3f + layerThickness;

            // Wider spacing means sparser hatching: HOLLOW 20, THIN 4, MEDIUM and SPEED 2.5, THICK
            // 1.5 mm.
            float hatchSpacing = 2.5f;
            if (densityMode == BuildStyleProfile.DensityMode.HOLLOW)
            {
                hatchSpacing = 20.0f;
            }
            else if (densityMode == BuildStyleProfile.DensityMode.THIN)
            {
                hatchSpacing = 4.0f;
            }
            else if (densityMode == BuildStyleProfile.DensityMode.THICK)
            {
                hatchSpacing = 1.5f;
            }

            MaterialLayerThicknessDensityProfile profile = new MaterialLayerThicknessDensityProfile();

            profile.LayerThickness = layerThickness;
            profile.Part_DensityMode = densityMode;

            // The raft values below do not depend on thickness, density or material, apart from
            // the temperature.
            profile.Raft_Prime_Revs = 0.5f;
            profile.Raft_Reverse_Revs = 0.25f;
            profile.Raft_PrimeHoldoff_Revs = 0.05f;
            profile.Raft_ReverseHoldoff_Revs = 0.05f;
            profile.Raft_Platform_Speed = 600.0f;
            profile.Raft_Speed = 900.0f;
            profile.Raft_Part_Speed = 1200.0f;
            profile.Raft_Platform_ExtruderRPM = 12.0f;
            profile.Raft_ExtruderRPM = 10.0f;
            profile.Raft_Part_ExtruderRPM = 8.0f;
            profile.Raft_Temperature = temperature;
            profile.Raft_Platform_Spacing = 4.0f;
            profile.Raft_Spacing = 2.0f;
            profile.Raft_Interface_Spacing = 1.0f;

            profile.Support_Prime_Revs = 0.5f;
            profile.Support_Reverse_Revs = 0.25f;
            profile.Support_PrimeHoldoff_Revs = 0.05f;
            profile.Support_ReverseHoldoff_Revs = 0.05f;
            profile.Support_FirstLayer_NoRaft_Speed = 900.0f;
            profile.Support_FirstLayer_ABSRaft_Speed = 900.0f;
            profile.Support_FirstLayer_PLARaft_Speed = 900.0f;
            // The first layer is printed hotter with no raft (+10) than on an ABS raft (+5); for
            // ABS the no-raft first layer gets 260.
            profile.Support_FirstLayer_NoRaft_Temperature = temperature + 10;
            profile.Support_FirstLayer_ABSRaft_Temperature = temperature + 5;
            profile.Support_FirstLayer_PLARaft_Temperature = temperature;
            // At the SPEED factor these become 1350 and 2700; the support RPM follows flow, so it
            // rises with both thickness and speed.
            profile.Support_Short_Speed = 900.0f * speed;
            profile.Support_Speed = 1800.0f * speed;
            profile.Support_ExtruderRPM = 8.0f * flow;
            profile.Support_Temperature = temperature;
            profile.Support_AngleDeg = 45.0f;

            profile.Part_Prime_Revs = 0.5f;
            profile.Part_Reverse_Revs = 0.25f;
            profile.Part_PrimeHoldoff_Revs = 0.05f;
            profile.Part_ReverseHoldoff_Revs = 0.05f;
            profile.Part_FirstLayer_NoRaft_Border_Speed = 600.0f;
            profile.Part_FirstLayer_NoRaft_Fill_Speed = 900.0f;
            profile.Part_FirstLayer_ABSRaft_Border_Speed = 600.0f;
            profile.Part_FirstLayer_ABSRaft_Fill_Speed = 900.0f;
            profile.Part_FirstLayer_PLARaft_Border_Speed = 600.0f;
            profile.Part_FirstLayer_PLARaft_Fill_Speed = 900.0f;
            // Border, hatch and fill speeds scale by the SPEED factor; the border RPM is 8 × flow,
            // while hatch and fill use 10 × flow.
            profile.Part_Border_Speed = 1200.0f * speed;
            profile.Part_Hatch_Speed = 1800.0f * speed;
            profile.Part_Fill_Speed = 1500.0f * speed;
            profile.Part_FirstLayer_NoRaft_Border_ExtruderRPM = 6.0f * layerThickness / 0.25f;
            profile.Part_FirstLayer_NoRaft_Fill_ExtruderRPM = 6.0f * layerThickness / 0.25f;
            profile.Part_Border_ExtruderRPM = 8.0f * flow;
            profile.Part_Hatch_ExtruderRPM = 10.0f * flow;
            profile.Part_Fill_ExtruderRPM = 10.0f * flow;
            profile.Part_FirstLayer_NoRaft_Temperature = temperature + 10;
            profile.Part_FirstLayer_ABSRaft_Temperature = temperature + 5;
            profile.Part_FirstLayer_PLARaft_Temperature = temperature;
            profile.Part_Temperature = temperature;
            // Fan values follow PartFanOn: off for ABS, and for PLA switched on by the
            // sub-profile's fan layer and percent.
            profile.Part_FanOnLayer = abs ? 0.0f : 2.0f;
            profile.Part_FanOnPercent = abs ? 0 : 50;

            profile.FillSpacing = lineWidth;
            profile.DownSpacing = lineWidth;
            profile.FillDownAngle = 45.0f;
            // This is the only slicing value that depends on density mode.
            profile.HatchSpacing = hatchSpacing;
            profile.MinFillVector = 0.5f;
            profile.MultipleBoundaries = 2;
            profile.MultipleBoundersOffset = lineWidth;
            profile.MultipleSkins = 2;
            profile.LineWidthCompensation = lineWidth / 2;
            profile.NewComp = true;
            profile.RandomizePolylists = true;
            profile.JumpSpeed = 3000.0f;
            profile.BoundaryEndPointRetraction = 0.5f;
            profile.HatchRetraction = 0.5f;
            profile.FillRetraction = 0.5f;
            profile.NewRetraction = true;
            profile.ShrinkFactorX = 1.0f;
            profile.ShrinkFactorY = 1.0f;
            profile.ShrinkFactorZ = 1.0f;
            profile.SupportTypeLinesFileName = "SupportLines.srg";
            profile.SupportTypePointsFileName = "SupportPoints.frg";

            profile.QuickLayerMaxTime = 15;
            // This gives ABS 240 and PLA 200.
            profile.QuickLayerTemperature = temperature - 10;
            profile.QuickLayerDwellTime = 5;

            return profile;
        }
    }
}
