/*
 * Checks how profiles are seeded, saved, listed, named, deleted and mapped to extruders, and which
 * values each choice selects. Every test runs against a fresh, empty data folder. The constructor
 * points XDG_DATA_HOME at that folder and calls ProfileManager.InitialiseProfiles. Dispose
 * restores the variable and deletes the folder, so nothing written by one test reaches another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Axon;
using BuildConfigData;
using Xunit;

namespace AxonTests
{
    /// <summary>
    /// Each test gets its own local application data folder: on Linux .NET takes it from
    /// XDG_DATA_HOME on every call, when that folder exists.
    /// </summary>
    public class ProfileManagerTests : IDisposable
    {
        /// <summary>
        /// A random folder under the temp path, so tests never share profile files.
        /// </summary>
        readonly string dataHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Kept so Dispose can put back the caller's value; if the variable was unset this is null,
        /// and setting null removes it again.
        /// </summary>
        readonly string savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public ProfileManagerTests()
        {
            Directory.CreateDirectory(dataHome);
            // Set only after the folder exists, because .NET takes this variable only when its
            // folder is present.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            // As the main window does before anything loads
            PrinterConfig.ProductName = "CubeX";
            // Seeds the stock profiles into the empty folder; ProductName must be set before this
            // call.
            ProfileManager.InitialiseProfiles();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedDataHome);
            Directory.Delete(dataHome, true);
        }

        [Fact]
        public void FirstStartSeedsProfilesAndASecondStartKeepsEdits()
        {
            foreach (string name in AxonDataTypes.SolmeLorMaterialProfiles)
            {
                // Each stock material in the list must now have a file of its own; the name is the
                // message if one is missing.
                Assert.True(File.Exists(MaterialProfile.MaterialProfilePath(name)), name);
            }

            BuildStyleProfile edited = ProfileManager.LoadBuildStyleProfile("Default");
            edited.LayerThickness = 0.1f;
            // The first Save overwrites Default with the new thickness. After the rename, the
            // second Save adds a separate profile named A.
            edited.Save(BuildStyleProfile.BuildStyleProfilesDirectory);
            edited.Name = "A";
            edited.Save(BuildStyleProfile.BuildStyleProfilesDirectory);
            MaterialProfile material = ProfileManager.LoadMaterialProfile("PLA blue");
            material.StandbyTemperature = 1;
            material.Save();

            // A second start must keep both edits rather than seed the stock profiles over them.
            ProfileManager.InitialiseProfiles();

            List<BuildStyleProfile> buildStyleProfiles = ProfileManager.LoadBuildStyleProfiles();
            // Only Default and A, with Default first and still holding 0.1.
            Assert.Equal(2, buildStyleProfiles.Count);
            Assert.Equal("Default", buildStyleProfiles[0].Name);
            Assert.Equal(0.1f, buildStyleProfiles[0].LayerThickness);
            Assert.Equal(1, ProfileManager.LoadMaterialProfile("PLA blue").StandbyTemperature);
        }

        [Fact]
        public void StockMaterialsHoldEveryChoiceOfTheBuildSettings()
        {
            // The five layer thickness choices of the build settings; each material must hold a
            // sub-profile for every one of them combined with every DensityMode value.
            float[] layerThicknesses = { AxonDataTypes.LayerThicknessZ006, AxonDataTypes.LayerThicknessZ01,
                AxonDataTypes.LayerThicknessZ0125, AxonDataTypes.LayerThicknessZ025, AxonDataTypes.LayerThicknessZ05 };
            HashSet<int> materialCodes = new HashSet<int>();

            foreach (MaterialProfile material in ProfileManager.LoadMaterialProfiles())
            {
                // HashSet.Add returns false on a repeat, so this fails if two materials share a
                // material code.
                Assert.True(materialCodes.Add(material.MaterialCode), material.Name);

                foreach (float layerThickness in layerThicknesses)
                {
                    foreach (BuildStyleProfile.DensityMode densityMode in Enum.GetValues(typeof(BuildStyleProfile.DensityMode)))
                    {
                        Assert.NotNull(material.GetMaterialLayerThicknessDensityProfile(layerThickness, densityMode));
                    }
                }
            }
        }

        [Fact]
        public void NewBuildStyleLoadsUnderItsNameAndBadNamesAreRefused()
        {
            ProfileManager.CreateNewBuildStyleProfile(ProfileManager.LoadBuildStyleProfile("Default"), "Fine");

            Assert.Equal("Fine", ProfileManager.LoadBuildStyleProfile("Fine").Name);
            // The empty name is Invalid, and a slash is an IllegalCharacter.
            Assert.Equal(ProfileManager.ProfileNameValidationStatus.Invalid, ProfileManager.ValidateNewBuildStyleProfileName(""));
            Assert.Equal(ProfileManager.ProfileNameValidationStatus.IllegalCharacter, ProfileManager.ValidateNewBuildStyleProfileName("a/b"));
            // "fINE" clashes with "Fine", so the existing-name check ignores case.
            Assert.Equal(ProfileManager.ProfileNameValidationStatus.AlreadyExists, ProfileManager.ValidateNewBuildStyleProfileName("fINE"));
            Assert.Equal(ProfileManager.ProfileNameValidationStatus.Valid, ProfileManager.ValidateNewBuildStyleProfileName("Coarse"));
        }

        [Fact]
        public void DefaultBuildStyleLeadsTheGalleryBesideOneNamedLikeIt()
        {
            ProfileManager.CreateNewBuildStyleProfile(ProfileManager.LoadBuildStyleProfile("Default"), "MyDefault");

            List<string> names = ProfileManager.LoadBuildStyleProfiles().Select(profile => profile.Name).ToList();
            // Default stays at index 0 even when another profile's name contains it.
            Assert.Equal("Default", names[0]);
            Assert.Contains("MyDefault", names);
        }

        [Fact]
        public void OnlyAUsersBuildStyleIsDeleted()
        {
            BuildStyleProfile fine = ProfileManager.CreateNewBuildStyleProfile(ProfileManager.LoadBuildStyleProfile("Default"), "Fine");

            // A profile the user created can be deleted, after which loading it by name gives
            // null.
            Assert.True(ProfileManager.DeleteBuildStyleProfile(fine));
            Assert.Null(ProfileManager.LoadBuildStyleProfile("Fine"));
            // The stock Default build style and the stock ABS white material refuse deletion and
            // stay loadable or on disk.
            Assert.False(ProfileManager.DeleteBuildStyleProfile(ProfileManager.LoadBuildStyleProfile("Default")));
            Assert.NotNull(ProfileManager.LoadBuildStyleProfile("Default"));
            Assert.False(ProfileManager.DeleteMaterialProfile(ProfileManager.LoadMaterialProfile("ABS white")));
            Assert.True(File.Exists(MaterialProfile.MaterialProfilePath("ABS white")));
        }

        [Fact]
        public void PrinterSetupIsSavedAndMapsMaterialsToExtruders()
        {
            PrinterConfig printerConfig = PrinterConfig.Load();
            // A fresh data folder has no material set on extruder 1.
            Assert.Null(printerConfig.Extruder1MaterialProfile);

            printerConfig.NumExtruders = 3;
            printerConfig.Extruder1MaterialProfile = ProfileManager.LoadMaterialProfile("ABS white");
            printerConfig.Extruder2MaterialProfile = ProfileManager.LoadMaterialProfile("PLA blue");
            printerConfig.Extruder3MaterialProfile = ProfileManager.LoadMaterialProfile("PLA white");
            printerConfig.Save();

            PrinterConfig loaded = PrinterConfig.Load();
            MaterialProfile plaBlue = ProfileManager.LoadMaterialProfile("PLA blue");
            Assert.Equal(3, loaded.NumExtruders);
            // The two lookups use different enum members, Extruder2 and TWO, for the same second
            // extruder.
            Assert.Equal(PrinterConfig.Extruder.Extruder2, ProfileManager.GetExtruderFromMaterial(loaded, plaBlue));
            Assert.Equal(PrinterConfig.Extruder.TWO, loaded.GetExtruderFromMaterial(plaBlue));
            // A material set on no extruder gives Undefined.
            Assert.Equal(PrinterConfig.Extruder.Undefined, loaded.GetExtruderFromMaterial(ProfileManager.LoadMaterialProfile("ABS red")));
            // Casting 1 to Extruder selects the extruder whose material is ABS white.
            Assert.Equal("ABS white", ProfileManager.GetMaterialFromExtruder(loaded, (PrinterConfig.Extruder)1).Name);
            Assert.Equal("PLA white", ProfileManager.GetMaterialFromExtruder(loaded, PrinterConfig.Extruder.THREE).Name);
        }

        [Fact]
        public void FirstLayerTemperatureFollowsTheRaft()
        {
            BuildStyleProfile buildStyleProfile = ProfileManager.LoadBuildStyleProfile("Default");
            buildStyleProfile.LoadMaterials();
            MaterialLayerThicknessDensityProfile part = buildStyleProfile.PartMaterialLayerThicknessDensityProfile(0);

            buildStyleProfile.RaftMaterialProfileName = "ABS white";
            // The raft material name picks the first-layer temperature: ABS white picks the ABS
            // raft field, PLA white the PLA raft field, and None the no-raft field.
            int absRaft = ProfileManager.FirstLayerTemperature(buildStyleProfile, part);
            buildStyleProfile.RaftMaterialProfileName = "PLA white";
            int plaRaft = ProfileManager.FirstLayerTemperature(buildStyleProfile, part);
            buildStyleProfile.RaftMaterialProfileName = "None";
            int noRaft = ProfileManager.FirstLayerTemperature(buildStyleProfile, part);

            Assert.Equal(part.Part_FirstLayer_ABSRaft_Temperature, absRaft);
            Assert.Equal(part.Part_FirstLayer_PLARaft_Temperature, plaRaft);
            Assert.Equal(part.Part_FirstLayer_NoRaft_Temperature, noRaft);
            // The three values must differ, so a lookup that read the wrong field would be caught
            // here.
            Assert.Equal(3, new HashSet<int> { absRaft, plaRaft, noRaft }.Count);
        }

        [Fact]
        public void AnEditedSubProfileReachesTheCopyABuildRunsOn()
        {
            BuildStyleProfile buildStyleProfile = ProfileManager.LoadBuildStyleProfile("Default");
            buildStyleProfile.LoadMaterials();
            // As the build settings dialog does for fine feature preservation
            buildStyleProfile.PartMaterialLayerThicknessDensityProfile(0).LineWidthCompensation = 0.01f;

            // As the multi-material build does
            BuildStyleProfile noSupport = (BuildStyleProfile)buildStyleProfile.Clone();
            noSupport.SupportMaterialProfileName = "None";

            // The edit made before Clone shows up in the clone, both through the shortcut accessor
            // and through the part material's lookup by layer thickness and density mode.
            Assert.Equal(0.01f, noSupport.PartMaterialLayerThicknessDensityProfile(0).LineWidthCompensation);
            Assert.Equal(0.01f, noSupport.PartMaterialProfile(0).GetMaterialLayerThicknessDensityProfile(noSupport.LayerThickness, noSupport.PartDensityMode).LineWidthCompensation);
            Assert.Equal("None", noSupport.SupportMaterialProfile.Name);
            // Changing the clone's support material leaves the original's ABS white in place.
            Assert.Equal("ABS white", buildStyleProfile.SupportMaterialProfile.Name);
        }
    }
}
