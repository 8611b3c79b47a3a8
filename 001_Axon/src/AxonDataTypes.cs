/*
 * Holds constants shared by the profile code: the names of the built-in material profiles, a
 * material type enum, one profile name and a fixed set of layer thickness values.
 */
using System.Collections.Generic;

namespace Axon
{
    public class AxonDataTypes
    {
        /// <summary>
        /// Names that DeleteMaterialProfile refuses to delete. The "None" entry is also the profile
        /// that LoadMaterialProfile loads when a named profile has no file.
        /// </summary>
        internal static readonly List<string> SolmeLorMaterialProfiles = new List<string>() 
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

        public enum MaterialType
        {
            ABS,
            PLA,
            None
        }

        internal const string DynamicSkeinforgeProfileName = "Current";
        internal const float LayerThicknessZ006 = 0.06f;
        internal const float LayerThicknessZ01 = 0.1f;
        internal const float LayerThicknessZ0125 = 0.125f;
        /// <summary>
        /// The default build style profile uses this value as its layer thickness.
        /// </summary>
        internal const float LayerThicknessZ025 = 0.25f;
        internal const float LayerThicknessZ05 = 0.5f;

    }
}
