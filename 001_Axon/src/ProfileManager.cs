/*
 * Manages the build style and material profile files on disk. It creates their directories and
 * default contents, loads profiles as a list or by name, checks the names of new profiles, copies
 * and deletes profile files, and maps materials to the three extruders of a PrinterConfig. File
 * paths come from static helpers on BuildStyleProfile and MaterialProfile, which also read and
 * write the file contents. Copy and delete errors of type IOException are caught and reported to
 * the caller as a null or false return value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using BuildConfigData;

namespace Axon
{
    class ProfileManager
    {
        /// <summary>
        /// Also used as a file name: LoadBuildStyleProfiles puts "Default.axbs" first,
        /// DeleteBuildStyleProfile will not delete a profile with this name, and
        /// DefaultBuildStyleProfile gives its profile this name.
        /// </summary>
        internal const string DefaultBuildStyleProfileName = "Default";

        private const int StepsPerExtruderRev = 3200;

        private static readonly CultureInfo cultureInfo = new CultureInfo("en-GB", false);

        /// <summary>
        /// Returns every profile that GetBuildStyleProfilePaths finds, with "Default.axbs" first if
        /// present and the rest in path order. For example, the paths A, Default, B give the list
        /// Default, A, B. An empty path array gives an empty list.
        /// </summary>
        internal static List<BuildStyleProfile> LoadBuildStyleProfiles()
        {
            string[] buildStyleProfilePaths = BuildStyleProfile.GetBuildStyleProfilePaths();
            List<BuildStyleProfile> buildStyleProfiles = new List<BuildStyleProfile>(buildStyleProfilePaths.Length);

            // Always load default BS profile first
            foreach (string buildStyleProfilePath in buildStyleProfilePaths)
            {
                // If the default profile is present then load it first
                if (Path.GetFileName(buildStyleProfilePath) == DefaultBuildStyleProfileName + ".axbs")
                {
                    // The file name comparison is case-sensitive, so a file named "default.axbs"
                    // is not placed first; the second loop loads it as an ordinary profile.
                    buildStyleProfiles.Add(BuildStyleProfile.Load(buildStyleProfilePath));
                    break;
                }
            }

            foreach (string buildStyleProfilePath in buildStyleProfilePaths)
            {
                // Only load non-default profiles
                if (Path.GetFileName(buildStyleProfilePath) != DefaultBuildStyleProfileName + ".axbs")
                {
                    buildStyleProfiles.Add(BuildStyleProfile.Load(buildStyleProfilePath));
                }
            }

            return buildStyleProfiles;
        }

        /// <summary>
        /// Returns null when no file exists at the path built for the name, so callers must check
        /// the result for null.
        /// </summary>
        internal static BuildStyleProfile LoadBuildStyleProfile(string profileName)
        {
            BuildStyleProfile buildStyleProfile = null;

            string buildStyleProfilePath = BuildStyleProfile.BuildStyleProfilePath(profileName);

            if (File.Exists(buildStyleProfilePath))
            {
                buildStyleProfile = BuildStyleProfile.Load(buildStyleProfilePath);
            }

            return buildStyleProfile;
        }

        /// <summary>
        /// Loads every material profile except one whose file name, without its extension, is
        /// exactly "None". MaterialProfile.Load takes the bare name and not the path, so the
        /// extension is stripped before the call.
        /// </summary>
        internal static List<MaterialProfile> LoadMaterialProfiles()
        {
            string[] materialProfilePaths = MaterialProfile.GetMaterialProfilePaths();
            List<MaterialProfile> materialProfiles = new List<MaterialProfile>(materialProfilePaths.Length);

            foreach (string materialProfilePath in materialProfilePaths)
            {
                if (Path.GetFileNameWithoutExtension(materialProfilePath).CompareTo("None") != 0)
                {
                    materialProfiles.Add(MaterialProfile.Load(Path.GetFileNameWithoutExtension(materialProfilePath)));
                }
            }

            return materialProfiles;
        }

        /// <summary>
        /// Unlike LoadBuildStyleProfile, this falls back to the "None" profile when the named file
        /// is missing. It returns null only if loading "None" also gives null.
        /// </summary>
        internal static MaterialProfile LoadMaterialProfile(string profileName)
        {
            MaterialProfile materialProfile = null;

            string materialProfilePath = MaterialProfile.MaterialProfilePath(profileName);

            if (File.Exists(materialProfilePath))
            {
                materialProfile = MaterialProfile.Load(profileName);
            }

            // Also covers the case where Load returned null for a file that does exist.
            if (materialProfile == null)
            {
                materialProfile = MaterialProfile.Load("None");
            }

            return materialProfile;
        }

        /// <summary>
        /// Shared by the name validators and by ValidateNewMaterialLayerThicknes, which uses only
        /// Valid and Invalid to report a number check.
        /// </summary>
        internal enum ProfileNameValidationStatus
        {
            Valid,
            IllegalCharacter,
            AlreadyExists,
            Invalid
        }

        /// <summary>
        /// Runs the checks in order and stops at the first failure: empty name, then characters
        /// that Path.GetInvalidFileNameChars forbids, then a case-insensitive match with the name
        /// of an existing file without its extension. For example, "abs White" gives AlreadyExists
        /// when a file named "ABS white" exists. A null name throws at ToLower.
        /// </summary>
        static ProfileNameValidationStatus ValidateNewProfileName(string profileName, string[] existingProfilePaths)
        {
            ProfileNameValidationStatus result = ProfileNameValidationStatus.Valid;
            // Lowering the name here and each existing name below makes the duplicate check
            // case-insensitive. Lowering does not change the result of the length or character
            // checks.
            profileName = profileName.ToLower();

            if (profileName.Length == 0)
            {
                result = ProfileNameValidationStatus.Invalid;
            }
            else if (profileName.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
            {
                result = ProfileNameValidationStatus.IllegalCharacter;
            }
            else
            {
                string existingProfileName;

                foreach (string existingProfilePath in existingProfilePaths)
                {
                    existingProfileName = Path.GetFileNameWithoutExtension(existingProfilePath);

                    if (existingProfileName.ToLower().CompareTo(profileName) == 0)
                    {
                        result = ProfileNameValidationStatus.AlreadyExists;
                        break;
                    }
                }
            }

            return result;
        }

        internal static ProfileNameValidationStatus ValidateNewBuildStyleProfileName(string profileName)
        {
            // Compares against the files currently in the build style profile directory.
            return ValidateNewProfileName(profileName, BuildStyleProfile.GetBuildStyleProfilePaths());
        }

        internal static ProfileNameValidationStatus ValidateNewMaterialProfileName(string profileName)
        {
            // Compares against the files currently in the material profile directory.
            return ValidateNewProfileName(profileName, MaterialProfile.GetMaterialProfilePaths());
        }

        /// <summary>
        /// Accepts any text that float.TryParse reads with the current culture, including zero and
        /// negative numbers. The value is not checked against the AxonDataTypes layer thickness
        /// constants. For example, "abc" and "" are both Invalid. It never returns IllegalCharacter
        /// or AlreadyExists.
        /// </summary>
        internal static ProfileNameValidationStatus ValidateNewMaterialLayerThicknes(string materialLayerThickness)
        {
            ProfileNameValidationStatus result = ProfileNameValidationStatus.Valid;

            if (materialLayerThickness.Length == 0)
            {
                result = ProfileNameValidationStatus.Invalid;
            }
            else
            {
                float newLayerThickness;

                if (!float.TryParse(materialLayerThickness, out newLayerThickness))
                {
                    result = ProfileNameValidationStatus.Invalid;
                }
            }

            return result;
        }

        /// <summary>
        /// Copies the source profile's file to the new name, loads the copy, gives it the new name
        /// and saves it. File.Copy without an overwrite flag throws IOException when the target
        /// exists, so an existing name returns null and leaves the existing file untouched.
        /// </summary>
        internal static BuildStyleProfile CreateNewBuildStyleProfile(BuildStyleProfile fromBuildStyleProfile, string newBuildStyleProfileName)
        {
            BuildStyleProfile newBuildStyleProfile = null;

            // Generate exisiting and new profile paths
            string buildStyleProfilePath = BuildStyleProfile.BuildStyleProfilePath(fromBuildStyleProfile.Name);
            string newBuildStyleProfilePath = BuildStyleProfile.BuildStyleProfilePath(newBuildStyleProfileName);

            try
            {
                // Copy the source profile to the new profile path
                File.Copy(buildStyleProfilePath, newBuildStyleProfilePath);

                // Loaded by name from the copied path, so the loaded object reflects whatever the
                // source file held.
                newBuildStyleProfile = LoadBuildStyleProfile(newBuildStyleProfileName);

                // As will already have created a bsp with the "new" name - resave under the new name rather
                // than "fromBuildStyleProfile.Name"
                newBuildStyleProfile.Name = newBuildStyleProfileName;
                // Saving after the rename writes the new name into the profile's stored data.
                newBuildStyleProfile.Save(BuildStyleProfile.BuildStyleProfilesDirectory);
            }
            catch (IOException)
            {
            }

            // Null when the copy or the save raised IOException. If only the save failed, the
            // copied file stays on disk.
            return newBuildStyleProfile;
        }

        /// <summary>
        /// Follows the same copy, load, rename and save steps as CreateNewBuildStyleProfile. Here
        /// Save takes no directory argument, and the load step falls back to "None" instead of
        /// returning null.
        /// </summary>
        internal static MaterialProfile CreateNewMaterialProfile(MaterialProfile fromMaterialProfile, string newMaterialProfileName)
        {
            MaterialProfile newMaterialProfile = null;

            // Generate exisiting and new profile paths
            string materialProfilePath = MaterialProfile.MaterialProfilePath(fromMaterialProfile.Name);
            string newMaterialProfilePath = MaterialProfile.MaterialProfilePath(newMaterialProfileName);

            try
            {
                // Copy the source profile to the new profile path
                File.Copy(materialProfilePath, newMaterialProfilePath);

                // If the copied file is not found at the new path, LoadMaterialProfile returns the
                // "None" profile, and the next two lines rename that object and save it under the
                // new name.
                newMaterialProfile = LoadMaterialProfile(newMaterialProfileName);

                // As will already have created a mp with the "new" name - resave under the new name rather
                // than "fromMaterialProfile.Name"
                newMaterialProfile.Name = newMaterialProfileName;
                newMaterialProfile.Save();
            }
            catch (IOException)
            {
            }

            return newMaterialProfile;
        }

        /// <summary>
        /// Returns true only when the profile's name is not exactly "Default" and its file existed
        /// and was deleted. A missing file or an IOException gives false.
        /// </summary>
        internal static bool DeleteBuildStyleProfile(BuildStyleProfile buildStyleProfile)
        {
            bool result = false;

            if (buildStyleProfile.Name.CompareTo(DefaultBuildStyleProfileName) != 0)
            {
                // Generate build style profile path
                string buildStyleProfilePath = BuildStyleProfile.BuildStyleProfilePath(buildStyleProfile.Name);

                if (File.Exists(buildStyleProfilePath))
                {
                    try
                    {
                        File.Delete(buildStyleProfilePath);
                        result = true;
                    }
                    catch (IOException)
                    {
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Built-in materials listed in SolmeLorMaterialProfiles are never deleted, so "None" and
        /// the stock ABS/PLA profiles always stay available.
        /// </summary>
        internal static bool DeleteMaterialProfile(MaterialProfile materialProfile)
        {
            bool result = false;

            if (!AxonDataTypes.SolmeLorMaterialProfiles.Contains(materialProfile.Name))
            {
                // Generate material profile path
                string materialProfilePath = MaterialProfile.MaterialProfilePath(materialProfile.Name);

                // A profile whose file is already gone gives false, even though nothing remains to
                // delete.
                if (File.Exists(materialProfilePath))
                {
                    try
                    {
                        File.Delete(materialProfilePath);
                        result = true;
                    }
                    catch (IOException)
                    {
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Compares the material's name with the three extruder slots in the order 1, 2, 3. If two
        /// slots hold the same material, the lower-numbered extruder is returned. A null profile or
        /// no match gives Undefined.
        /// </summary>
        internal static PrinterConfig.Extruder GetExtruderFromMaterial(PrinterConfig printerConfig, MaterialProfile materialProfile)
        {
            PrinterConfig.Extruder result = PrinterConfig.Extruder.Undefined;

            if (materialProfile != null)
            {
                if (materialProfile.Name.CompareTo(printerConfig.Extruder1MaterialProfile.Name) == 0)
                {
                    result = PrinterConfig.Extruder.Extruder1;
                }
                else if (materialProfile.Name.CompareTo(printerConfig.Extruder2MaterialProfile.Name) == 0)
                {
                    result = PrinterConfig.Extruder.Extruder2;
                }
                else if (materialProfile.Name.CompareTo(printerConfig.Extruder3MaterialProfile.Name) == 0)
                {
                    result = PrinterConfig.Extruder.Extruder3;
                }
            }

            return result;
        }

        /// <summary>
        /// The reverse of GetExtruderFromMaterial. Undefined, or any other value, returns null.
        /// </summary>
        internal static MaterialProfile GetMaterialFromExtruder(PrinterConfig printerConfig, PrinterConfig.Extruder extruder)
        {
            MaterialProfile result = null;

            if (extruder == PrinterConfig.Extruder.Extruder1)
            {
                result = printerConfig.Extruder1MaterialProfile;
            }
            else if (extruder == PrinterConfig.Extruder.Extruder2)
            {
                result = printerConfig.Extruder2MaterialProfile;
            }
            else if (extruder == PrinterConfig.Extruder.Extruder3)
            {
                result = printerConfig.Extruder3MaterialProfile;
            }

            return result;
        }

        /// <summary>
        /// Chooses the part's first-layer temperature from the raft material's name prefix. For
        /// example, raft "PLA blue" gives Part_FirstLayer_PLARaft_Temperature. "None", or any name
        /// that does not start with "ABS" or "PLA", gives the no-raft temperature. The prefix test
        /// is case-sensitive.
        /// </summary>
        internal static int FirstLayerTemperature(BuildStyleProfile buildStyleProfile, MaterialLayerThicknessDensityProfile materialLayerThicknessDensityProfile)
        {
            int temperature = 0;

            // ABS
            if (buildStyleProfile.RaftMaterialProfileName.StartsWith("ABS"))
            {
                temperature = materialLayerThicknessDensityProfile.Part_FirstLayer_ABSRaft_Temperature;
            }
            else if (buildStyleProfile.RaftMaterialProfileName.StartsWith("PLA"))
            {
                temperature = materialLayerThicknessDensityProfile.Part_FirstLayer_PLARaft_Temperature;
            }
            else
            {
                temperature = materialLayerThicknessDensityProfile.Part_FirstLayer_NoRaft_Temperature;
            }

            return temperature;
        }

        /// <summary>
        /// Creates the application data folder and the two profile directories when they are
        /// missing. It then fills each directory with default profiles, but only when the directory
        /// holds no files at all; a directory with any file, even an unrelated one, is left as it
        /// is.
        /// </summary>
        internal static void InitialiseProfiles()
        {
            string applicationDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CubeX");

            if (!Directory.Exists(applicationDataDirectory))
            {
                Directory.CreateDirectory(applicationDataDirectory);
            }
            

            if (!Directory.Exists(BuildStyleProfile.BuildStyleProfilesDirectory))
            {
                DiagsLog.WriteLine("Create BSP directory");

                Directory.CreateDirectory(BuildStyleProfile.BuildStyleProfilesDirectory);

                // The result is only logged for diagnosis. The method carries on either way, and
                // Directory.GetFiles below throws if the directory is still missing.
                if (Directory.Exists(BuildStyleProfile.BuildStyleProfilesDirectory))
                {
                    DiagsLog.WriteLine("BSP directory exists");
                }
                else
                {
                    DiagsLog.WriteLine("BSP directory does not exist");
                }
            }

            // If there are no profiles in the Build Style Profiles folder
            // then save a default profile there
            if (Directory.GetFiles(BuildStyleProfile.BuildStyleProfilesDirectory).Length == 0)
            {
                DiagsLog.WriteLine("Save default BSP");

                // The saved profile's Name is DefaultBuildStyleProfileName, so
                // DeleteBuildStyleProfile will not delete it.
                DefaultBuildStyleProfile().Save(BuildStyleProfile.BuildStyleProfilesDirectory);

                DiagsLog.WriteLine("Saved default BSP");
            }

            if (!Directory.Exists(MaterialProfile.MaterialProfilesDirectory))
            {
                DiagsLog.WriteLine("Create MP directory");

                Directory.CreateDirectory(MaterialProfile.MaterialProfilesDirectory);

                if (Directory.Exists(MaterialProfile.MaterialProfilesDirectory))
                {
                    DiagsLog.WriteLine("MP directory exists");
                }
                else
                {
                    DiagsLog.WriteLine("MP directory does not exist");
                }
            }

            // If there are no profiles in the Material Profiles folder
            // then save a default profile there
            if (Directory.GetFiles(MaterialProfile.MaterialProfilesDirectory).Length == 0)
            {
                DiagsLog.WriteLine("Save default MPs");

                // Writes the set of stock material profiles in a single call.
                MaterialProfileCreator.CreateMaterialProfiles();
            }
        }

        /// <summary>
        /// Create a new default build style profile
        /// </summary>
        static BuildStyleProfile DefaultBuildStyleProfile()
        {
            BuildStyleProfile buildStyleProfile = new BuildStyleProfile();

            buildStyleProfile.Name = DefaultBuildStyleProfileName;
            // 0.25 is one of the fixed thickness values in AxonDataTypes.
            buildStyleProfile.LayerThickness = AxonDataTypes.LayerThicknessZ025;
            buildStyleProfile.PartDensityMode = BuildStyleProfile.DensityMode.Thick_Layers;
            buildStyleProfile.DetailAccuracyMode = BuildStyleProfile.DetailAccuracyMode_.Normal;

            // Support ("Touching Build Platform" i.e., no Support)
            buildStyleProfile.SupportType = BuildStyleProfile.SupportType_.Touching_Buildplate;

            // Fills part material slots 0 to 2. The PartMaterialProfileName collection must
            // already hold at least three entries, or indexing it throws.
            for (byte index = 0; index < 3; index++)
            {
                buildStyleProfile.PartMaterialProfileName[index] = "ABS white";
            }

            // Raft
            buildStyleProfile.RaftMaterialProfileName = "ABS white";

            // Support
            buildStyleProfile.SupportMaterialProfileName = "ABS white";

            return buildStyleProfile;
        }
    }
}
