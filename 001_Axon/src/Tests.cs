/*
 * Checks a G-code file line by line and throws ApplicationException, naming the line number and
 * text, at the first problem found. A line of the form "G1 X.. Y.. Z.. F.." must have X, Y and Z
 * values that parse as en-GB numbers, and its Z must not be lower than the Z of the previous such
 * line. Every other line is checked for extruder consistency: M104, M204 or M304 marks extruder 1,
 * 2 or 3 as the heated one, and M101/M201/M301 or M551/M552/M553 lines must name that same
 * extruder. The reader is closed before every throw and at the end.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

using Axon;

namespace Axon
{
    class Tests
    {
        /// <summary>
        /// A private set of extruder ids, separate from PrinterConfig.Extruder.
        /// </summary>
        enum Extruder
        {
            Undefined,
            Extruder1,
            Extruder2,
            Extruder3
        }

        public static void VerifySolmelorGcode(string gcodeFilePath)
        {
            StreamReader gcodeStreamReader = File.OpenText(gcodeFilePath);

            string line = gcodeStreamReader.ReadLine();
            int lineNumber = 1;

            // Starts as Undefined, so any extruder command that comes before the first heat
            // command fails the check.
            Extruder heatedExtruder = Extruder.Undefined;
            // Groups 1 to 4 capture the X, Y, Z and F text. The pattern is anchored at the line
            // start, so a move with leading spaces, or a G1 without all four fields such as "G1 Z5
            // F100", goes to the else branch instead.
            Regex regex = new Regex(@"^G1\sX(.*)\sY(.*)\sZ(.*)\sF(.*)");

            // Starts at 0, so a first move with a negative Z fails.
            float currentZ = 0;

            while (line != null)
            {
                Match match = regex.Match(line);

                if (match.Success)
                {
                    try
                    {
                        // The parsed value is discarded; only the FormatException matters. An
                        // empty capture also throws FormatException.
                        float.Parse(match.Groups[1].Value, new CultureInfo("en-GB", false));
                    }
                    catch (FormatException)
                    {
                        gcodeStreamReader.Close();
                        throw new ApplicationException("Gcode line " + lineNumber + ": " + line + " unable to parse X value");
                    }

                    try
                    {
                        float.Parse(match.Groups[2].Value, new CultureInfo("en-GB", false));
                    }
                    catch (FormatException)
                    {
                        gcodeStreamReader.Close();
                        throw new ApplicationException("Gcode line " + lineNumber + ": " + line + " unable to parse Y value");
                    }


                    float thisZ = 0;

                    try
                    {
                        thisZ = float.Parse(match.Groups[3].Value, new CultureInfo("en-GB", false));
                    }
                    catch (FormatException)
                    {
                        gcodeStreamReader.Close();
                        throw new ApplicationException("Gcode line " + lineNumber + ": " + line + " unable to parse Z value");
                    }

                    // An equal Z passes. For example, Z 0.3 followed by 0.3 is accepted, but 0.3
                    // followed by 0.25 throws.
                    if (thisZ < currentZ)
                    {
                        gcodeStreamReader.Close();
                        throw new ApplicationException("Gcode line " + lineNumber + ": " + line + " reducing Z detected");
                    }

                    currentZ = thisZ;

                    try
                    {
                        float.Parse(match.Groups[2].Value, new CultureInfo("en-GB", false));
                    }
                    catch (FormatException)
                    {
                        gcodeStreamReader.Close();
                        throw new ApplicationException("Gcode line " + lineNumber + ": " + line + " unable to parse Y value");
                    }

                }
                else
                {
                    // Detect movement commands made without the correct heating extruder being selected
                    if ((line.StartsWith("M101") && heatedExtruder != Extruder.Extruder1)
                     || (line.StartsWith("M201") && heatedExtruder != Extruder.Extruder2)
                     || (line.StartsWith("M301") && heatedExtruder != Extruder.Extruder3))
                    {
                        gcodeStreamReader.Close();
                        throw new ApplicationException("Gcode line " + lineNumber + ": " + line + " when last heated extruder: " + heatedExtruder.ToString());
                    }
                    
                    // Detect which extruder is currently turned on (if any)
                    if (line.StartsWith("M104"))
                    {
                        heatedExtruder = Extruder.Extruder1;
                    }
                    else if (line.StartsWith("M204"))
                    {
                        heatedExtruder = Extruder.Extruder2;
                    }
                    else if (line.StartsWith("M304"))
                    {
                        heatedExtruder = Extruder.Extruder3;
                    }

                    // Detect heater temerature commands made without the correct heating extruder being selected
                    else
                    {
                        // Reached only when the line is not one of the three heat commands.
                        if ((line.StartsWith("M551") && heatedExtruder != Extruder.Extruder1)
                         || (line.StartsWith("M552") && heatedExtruder != Extruder.Extruder2)
                         || (line.StartsWith("M553") && heatedExtruder != Extruder.Extruder3))
                        {
                            gcodeStreamReader.Close();
                            throw new ApplicationException("Gcode line " + lineNumber + ": " + line + " when last heated extruder: " + heatedExtruder.ToString());
                        }
                    }
                }

                // Line numbers start at 1, so they match the numbers an editor shows for the file.
                line = gcodeStreamReader.ReadLine();
                lineNumber++;
            }

            gcodeStreamReader.Close();
        }


    }

}
