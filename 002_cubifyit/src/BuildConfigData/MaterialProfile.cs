using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace BuildConfigData
{
    /// <summary>
    /// One material: its code, standby temperature, tool-change prime and reverse, fans and glue
    /// dry time, and a sub-profile for each layer thickness and density it can print. Each one is
    /// kept as XML in MaterialProfilesDirectory, in a file named after it with the extension .axmp.
    /// </summary>
    public class MaterialProfile
    {
        private const string FileExtension = ".axmp";

        private static XmlSerializer serializer = new XmlSerializer(typeof(MaterialProfile));

        public MaterialProfile()
        {
            MaterialLayerThicknessDensityProfiles = new List<MaterialLayerThicknessDensityProfile>();
        }

        public string Name { get; set; }
        public int MaterialCode { get; set; }
        public int StandbyTemperature { get; set; }
        public float PrimeRevs { get; set; }
        public float PrimeRPM { get; set; }
        public float ReverseRevs { get; set; }
        public float ReverseRPM { get; set; }
        public bool PartFanOn { get; set; }
        public bool SupportFanOn { get; set; }
        public int GlueDryTime { get; set; }
        public List<MaterialLayerThicknessDensityProfile> MaterialLayerThicknessDensityProfiles { get; set; }

        public static string MaterialProfilesDirectory
        {
            get
            {
                return Path.Combine(PrinterConfig.ApplicationDataDirectory, "Material Profiles");
            }
        }

        public static string[] GetMaterialProfilePaths()
        {
            return Directory.GetFiles(MaterialProfilesDirectory, "*" + FileExtension);
        }

        public static string MaterialProfilePath(string name)
        {
            return Path.Combine(MaterialProfilesDirectory, name + FileExtension);
        }

        /// <summary>
        /// Takes a profile name, not a path; the file must exist.
        /// </summary>
        public static MaterialProfile Load(string name)
        {
            using (FileStream fileStream = File.OpenRead(MaterialProfilePath(name)))
            {
                return (MaterialProfile)serializer.Deserialize(fileStream);
            }
        }

        public void Save()
        {
            Save(MaterialProfilePath(Name));
        }

        internal void Save(string path)
        {
            using (FileStream fileStream = File.Create(path))
            {
                serializer.Serialize(fileStream, this);
            }
        }

        /// <summary>
        /// The first sub-profile with exactly this thickness and density, or null when there is
        /// none.
        /// </summary>
        public MaterialLayerThicknessDensityProfile GetMaterialLayerThicknessDensityProfile(float layerThickness, BuildStyleProfile.DensityMode densityMode)
        {
            foreach (MaterialLayerThicknessDensityProfile materialLayerThicknessDensityProfile in MaterialLayerThicknessDensityProfiles)
            {
                if (materialLayerThicknessDensityProfile.LayerThickness == layerThickness &&
                    materialLayerThicknessDensityProfile.Part_DensityMode == densityMode)
                {
                    return materialLayerThicknessDensityProfile;
                }
            }

            return null;
        }
    }
}
