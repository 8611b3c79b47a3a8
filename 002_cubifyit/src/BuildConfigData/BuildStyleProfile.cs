using System;
using System.IO;
using System.Xml.Serialization;

namespace BuildConfigData
{
    /// <summary>
    /// A build style: layer thickness, part density, support type, detail accuracy and the names
    /// of the raft, support and three part materials. Each one is kept as XML in
    /// BuildStyleProfilesDirectory, in a file named after it with the extension .axbs.
    /// </summary>
    public class BuildStyleProfile : ICloneable
    {
        /// <summary>
        /// Thick_Layers is the name the default profile is written with; it is THICK.
        /// </summary>
        public enum DensityMode
        {
            HOLLOW,
            THIN,
            MEDIUM,
            THICK,
            SPEED,
            Thick_Layers = THICK
        }

        /// <summary>
        /// The build settings dialog writes LINES and POINTS, the build engine reads Lines and
        /// Points; they are the same values.
        /// </summary>
        public enum SupportType_
        {
            LINES,
            POINTS,
            Touching_Buildplate,
            Lines = LINES,
            Points = POINTS
        }

        public enum DetailAccuracyMode_
        {
            NORMAL,
            TOOTH,
            Normal = NORMAL
        }

        private const string FileExtension = ".axbs";

        private static XmlSerializer serializer = new XmlSerializer(typeof(BuildStyleProfile));

        // The materials named by this profile in the order raft, support, part 1, 2 and 3, and
        // each one's sub-profile for LayerThickness and PartDensityMode. They are not saved.
        private MaterialProfile[] materialProfiles = new MaterialProfile[5];
        private MaterialLayerThicknessDensityProfile[] materialLayerThicknessDensityProfiles = new MaterialLayerThicknessDensityProfile[5];

        public BuildStyleProfile()
        {
            PartMaterialProfileName = new string[3];
        }

        public string Name { get; set; }
        public float LayerThickness { get; set; }
        public DensityMode PartDensityMode { get; set; }
        public SupportType_ SupportType { get; set; }
        public DetailAccuracyMode_ DetailAccuracyMode { get; set; }
        public string RaftMaterialProfileName { get; set; }
        public string SupportMaterialProfileName { get; set; }
        public string[] PartMaterialProfileName { get; set; }

        public static string BuildStyleProfilesDirectory
        {
            get
            {
                return Path.Combine(PrinterConfig.ApplicationDataDirectory, "Build Style Profiles");
            }
        }

        public static string[] GetBuildStyleProfilePaths()
        {
            return Directory.GetFiles(BuildStyleProfilesDirectory, "*" + FileExtension);
        }

        public static string BuildStyleProfilePath(string name)
        {
            return Path.Combine(BuildStyleProfilesDirectory, name + FileExtension);
        }

        public static BuildStyleProfile Load(string path)
        {
            using (FileStream fileStream = File.OpenRead(path))
            {
                return (BuildStyleProfile)serializer.Deserialize(fileStream);
            }
        }

        /// <summary>
        /// Writes directory\Name.axbs, replacing any file there.
        /// </summary>
        public void Save(string directory)
        {
            using (FileStream fileStream = File.Create(Path.Combine(directory, Name + FileExtension)))
            {
                serializer.Serialize(fileStream, this);
            }
        }

        /// <summary>
        /// The copy has its own names but shares the loaded materials and sub-profiles, so edits
        /// made to them before the copy reach builds that run on it.
        /// </summary>
        public object Clone()
        {
            BuildStyleProfile buildStyleProfile = (BuildStyleProfile)MemberwiseClone();

            buildStyleProfile.PartMaterialProfileName = (string[])PartMaterialProfileName.Clone();
            buildStyleProfile.materialProfiles = (MaterialProfile[])materialProfiles.Clone();
            buildStyleProfile.materialLayerThicknessDensityProfiles = (MaterialLayerThicknessDensityProfile[])materialLayerThicknessDensityProfiles.Clone();

            return buildStyleProfile;
        }

        /// <summary>
        /// Loads the five named materials again and keeps each one's sub-profile for the current
        /// layer thickness and density; call it after changing either. A name with no material
        /// file gives null for that material and its sub-profile.
        /// </summary>
        public void LoadMaterials()
        {
            for (int index = 0; index < materialProfiles.Length; index++)
            {
                LoadMaterial(index);
            }
        }

        public MaterialProfile RaftMaterialProfile
        {
            get
            {
                return materialProfiles[Loaded(0)];
            }
        }

        public MaterialProfile SupportMaterialProfile
        {
            get
            {
                return materialProfiles[Loaded(1)];
            }
        }

        public MaterialProfile PartMaterialProfile(int index)
        {
            return materialProfiles[Loaded(index + 2)];
        }

        public MaterialLayerThicknessDensityProfile RaftMaterialLayerThicknessDensityProfile
        {
            get
            {
                return materialLayerThicknessDensityProfiles[Loaded(0)];
            }
        }

        public MaterialLayerThicknessDensityProfile SupportMaterialLayerThicknessDensityProfile
        {
            get
            {
                return materialLayerThicknessDensityProfiles[Loaded(1)];
            }
        }

        /// <summary>
        /// The kept sub-profile: changes made to it stay until LoadMaterials runs again or the
        /// material name changes.
        /// </summary>
        public MaterialLayerThicknessDensityProfile PartMaterialLayerThicknessDensityProfile(int index)
        {
            return materialLayerThicknessDensityProfiles[Loaded(index + 2)];
        }

        string MaterialProfileName(int index)
        {
            if (index == 0)
            {
                return RaftMaterialProfileName;
            }
            else if (index == 1)
            {
                return SupportMaterialProfileName;
            }

            return PartMaterialProfileName[index - 2];
        }

        void LoadMaterial(int index)
        {
            string name = MaterialProfileName(index);

            materialProfiles[index] = null;
            materialLayerThicknessDensityProfiles[index] = null;

            if (name != null && File.Exists(MaterialProfile.MaterialProfilePath(name)))
            {
                materialProfiles[index] = MaterialProfile.Load(name);
                materialLayerThicknessDensityProfiles[index] = materialProfiles[index].GetMaterialLayerThicknessDensityProfile(LayerThickness, PartDensityMode);
            }
        }

        /// <summary>
        /// Loads a material on first use, and again when its name has changed since it was
        /// loaded (a copy given the support material "None", a profile just read from disk).
        /// </summary>
        int Loaded(int index)
        {
            if (materialProfiles[index] == null || materialProfiles[index].Name != MaterialProfileName(index))
            {
                LoadMaterial(index);
            }

            return index;
        }
    }
}
