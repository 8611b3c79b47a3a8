using System;
using System.IO;
using System.Xml.Serialization;

namespace BuildConfigData
{
    /// <summary>
    /// The printer: its type, how many extruders it has and the material loaded in each. Kept as
    /// XML in PrinterConfig.xml in the product's folder under the local application data folder,
    /// beside the build style and material profile folders.
    /// </summary>
    public class PrinterConfig : ICloneable
    {
        /// <summary>
        /// The order matches the printer type names of the printer setup dialog.
        /// </summary>
        public enum PrinterType_
        {
            CubeX
        }

        /// <summary>
        /// ONE, TWO and THREE are Extruder1, Extruder2 and Extruder3; the values are the extruder
        /// numbers.
        /// </summary>
        public enum Extruder
        {
            Undefined = 0,
            Extruder1 = 1,
            Extruder2 = 2,
            Extruder3 = 3,
            ONE = Extruder1,
            TWO = Extruder2,
            THREE = Extruder3
        }

        private const string FileName = "PrinterConfig.xml";

        private static XmlSerializer serializer = new XmlSerializer(typeof(PrinterConfig));

        /// <summary>
        /// Names the folder under the local application data folder that holds the profiles and
        /// the printer configuration; set before anything is loaded.
        /// </summary>
        public static string ProductName { get; set; }

        internal static string ApplicationDataDirectory
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductName);
            }
        }

        public PrinterType_ PrinterType { get; set; }
        public int NumExtruders { get; set; }
        public MaterialProfile Extruder1MaterialProfile { get; set; }
        public MaterialProfile Extruder2MaterialProfile { get; set; }
        public MaterialProfile Extruder3MaterialProfile { get; set; }
        public bool IsSingleColor { get; set; }

        /// <summary>
        /// Before the first Save there is no file, and the configuration given back has no
        /// material in any extruder.
        /// </summary>
        public static PrinterConfig Load()
        {
            string path = Path.Combine(ApplicationDataDirectory, FileName);

            if (!File.Exists(path))
            {
                return new PrinterConfig();
            }

            using (FileStream fileStream = File.OpenRead(path))
            {
                return (PrinterConfig)serializer.Deserialize(fileStream);
            }
        }

        public void Save()
        {
            using (FileStream fileStream = File.Create(Path.Combine(ApplicationDataDirectory, FileName)))
            {
                serializer.Serialize(fileStream, this);
            }
        }

        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Compares by name with extruder 1 checked first, so a material loaded in several
        /// extruders maps to the lowest one; Undefined for null or no match.
        /// </summary>
        public Extruder GetExtruderFromMaterial(MaterialProfile materialProfile)
        {
            Extruder result = Extruder.Undefined;

            if (materialProfile != null)
            {
                if (materialProfile.Name.CompareTo(Extruder1MaterialProfile.Name) == 0)
                {
                    result = Extruder.Extruder1;
                }
                else if (materialProfile.Name.CompareTo(Extruder2MaterialProfile.Name) == 0)
                {
                    result = Extruder.Extruder2;
                }
                else if (materialProfile.Name.CompareTo(Extruder3MaterialProfile.Name) == 0)
                {
                    result = Extruder.Extruder3;
                }
            }

            return result;
        }
    }
}
