/*
 * Accumulates statistics from build-file lines fed through ProcessLine, one line or a
 * newline-separated block at a time. G1 moves add path length and bead volume to whichever
 * extruder an M101/M201/M301 line last made active, M103 stops counting, and ^LayerTime: lines add
 * to the total time. Position, active extruder and the last layer step carry over between calls,
 * so lines must arrive in file order. Grams and cost are only worked out when read, from stored
 * volumes and the names given to SetMaterialParameters, so materials may be set at any time.
 */
using System;
using System.Globalization;

using BuildConfigData;

namespace Axon
{
    /// <summary>
    /// What a build file holds, gathered from its lines: the path each extruder draws, the build
    /// time from the layer-time lines, and the grams and cost of material that makes. Grams and
    /// cost follow the materials last set, so they are right whether the materials are set before
    /// or after the lines.
    /// </summary>
    public class GcodeStatistics
    {
        // A drawn line is one bead wide and one layer high.
        private const double BeadWidthMm = 0.5;
        /// <summary>
        /// Densities are in g/cm³ and prices are per kg; ExtruderGrams divides mm³ by 1000 to get
        /// cm³ before applying a density.
        /// </summary>
        private const double AbsDensityGramsPerCm3 = 1.04;
        private const double PlaDensityGramsPerCm3 = 1.25;
        private const double AbsCostPerKg = 40.0;
        private const double PlaCostPerKg = 45.0;

        /// <summary>
        /// A fixed culture makes numbers parse with a period as the decimal separator whatever the
        /// machine's regional settings are.
        /// </summary>
        private static readonly CultureInfo cultureInfo = new CultureInfo("en-GB", false);

        /// <summary>
        /// Indexed by extruder number 1 to 3; moves made while extruder 0 is active are never
        /// counted, so slot 0 stays empty.
        /// </summary>
        private readonly double[] extruderLengthMm = new double[4];
        private readonly double[] extruderVolumeMm3 = new double[4];
        private readonly string[] extruderMaterialName = new string[4];
        private double buildTimeSeconds;
        /// <summary>
        /// Height of the most recent upward Z step, reused for every later move until Z rises
        /// again; it is 0 until the first rise, so earlier moves add length but no volume.
        /// </summary>
        private double layerHeight;

        // The position and extruder after the last line, handed on by GcodeFile.ReadFile.
        internal double X { get; private set; }
        internal double Y { get; private set; }
        internal double Z { get; private set; }
        internal byte ActiveExtruder { get; private set; }

        public double Extruder1LengthMm { get { return extruderLengthMm[1]; } }
        public double Extruder2LengthMm { get { return extruderLengthMm[2]; } }
        public double Extruder3LengthMm { get { return extruderLengthMm[3]; } }

        public string BuildTime
        {
            get
            {
                TimeSpan buildTime = TimeSpan.FromSeconds(buildTimeSeconds);
                // Hours are printed without wrapping at 24, e.g. 93784 s gives 26:03:04.
                return (int)buildTime.TotalHours + buildTime.ToString(@"\:mm\:ss");
            }
        }

        public string BuildMaterialGramms
        {
            get { return (ExtruderGrams(1) + ExtruderGrams(2) + ExtruderGrams(3)).ToString("0.0"); }
        }

        public string BuildCost
        {
            get
            {
                double cost = 0;
                for (int extruder = 1; extruder <= 3; extruder++)
                {
                    // Grams divided by 1000 gives kg; e.g. 50 g of ABS costs 0.05 × 40.0 = 2.00.
                    cost += ExtruderGrams(extruder) / 1000 * (IsAbs(extruder) ? AbsCostPerKg : PlaCostPerKg);
                }
                return cost.ToString("0.00");
            }
        }

        public void SetMaterialParameters(PrinterConfig printerConfig)
        {
            extruderMaterialName[1] = printerConfig.Extruder1MaterialProfile?.Name;
            extruderMaterialName[2] = printerConfig.Extruder2MaterialProfile?.Name;
            extruderMaterialName[3] = printerConfig.Extruder3MaterialProfile?.Name;
        }

        /// <summary>
        /// Takes one line or a block of lines.
        /// </summary>
        public void ProcessLine(string lines)
        {
            // CRLF input is handled by splitting on '\n' and trimming the '\r' left at the end of
            // each piece.
            foreach (string line in lines.Split('\n'))
            {
                ProcessOneLine(line.TrimEnd('\r'));
            }
        }

        private void ProcessOneLine(string line)
        {
            if (line.StartsWith("G1 "))
            {
                // Axes missing from the line keep the previous position, so 'G1 X10' moves only in
                // X.
                double x = X;
                double y = Y;
                double z = Z;
                foreach (string word in line.Split(' '))
                {
                    if (word.StartsWith("X"))
                        x = double.Parse(word.Substring(1), cultureInfo);
                    else if (word.StartsWith("Y"))
                        y = double.Parse(word.Substring(1), cultureInfo);
                    else if (word.StartsWith("Z"))
                        z = double.Parse(word.Substring(1), cultureInfo);
                }
                // A rise in Z marks a new layer and sets its height: going from Z 0.3 to 0.5 gives
                // 0.2.
                if (z > Z)
                {
                    layerHeight = z - Z;
                }
                if (ActiveExtruder != 0)
                {
                    double length = Math.Sqrt((x - X) * (x - X) + (y - Y) * (y - Y) + (z - Z) * (z - Z));
                    extruderLengthMm[ActiveExtruder] += length;
                    extruderVolumeMm3[ActiveExtruder] += length * BeadWidthMm * layerHeight;
                }
                // The end point becomes the start of the next move even when no extruder is
                // active.
                X = x;
                Y = y;
                Z = z;
            }
            else if (line.StartsWith("M101"))
                ActiveExtruder = 1;
            else if (line.StartsWith("M201"))
                ActiveExtruder = 2;
            else if (line.StartsWith("M301"))
                ActiveExtruder = 3;
            else if (line.StartsWith("M103"))
                ActiveExtruder = 0;
            else if (line.StartsWith("^LayerTime:"))
                buildTimeSeconds += double.Parse(line.Substring("^LayerTime:".Length), cultureInfo);
        }

        private double ExtruderGrams(int extruder)
        {
            return extruderVolumeMm3[extruder] / 1000 * (IsAbs(extruder) ? AbsDensityGramsPerCm3 : PlaDensityGramsPerCm3);
        }

        private bool IsAbs(int extruder)
        {
            // Any name beginning with ABS counts as ABS; a null or other name falls back to PLA
            // density and price.
            return extruderMaterialName[extruder] != null && extruderMaterialName[extruder].StartsWith("ABS");
        }
    }
}
