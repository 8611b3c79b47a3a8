/*
 * Merges separately sliced G-code files into one encrypted build file: one file for raft and
 * support, and up to three for part materials. Each source is first read into text buffers keyed
 * by Z height, with the raft preamble stored under key 0. MergeGcodeFiles then walks the heights
 * in layerThickness steps and writes each height's buffers. Between buffers from different
 * materials it inserts an extruder-change sequence whose settings ChangeExtruderSetParams resolves
 * from the build style and printer profiles. Every output line goes through FileWriteLine or
 * FileWrite, which encrypt it into the output and also feed a GcodeStatistics; those statistics
 * are returned and supply the material header written after the file is closed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using cubifyit;

namespace Axon
{
    public class NORLAVEXGcodeMerge
    {
        internal const string ScrambledBlowfishKey = "BLOWFISH_KEY_PLACEHOLDER";
        const string CRLF = "\r\n";
        /// <summary>
        /// Motor steps in one extruder revolution. Revolution counts from profiles are multiplied
        /// by it and truncated to int, so 0.25 revs becomes 800 steps.
        /// </summary>
        const int StepsPerExtruderRev = 3200;

        /// <summary>
        /// The three Mn04 lines use the same form as WriteSetExtruderTemperature with temperature 0
        /// and P1, so they set extruders 1 to 3 to 0 without waiting; M542 is the command
        /// WriteEnterRestLocation emits.
        /// </summary>
        string GcodeFooter = "M104 S0 P1\r\n" +
                                    "M204 S0 P1\r\n" +
                                    "M304 S0 P1\r\n" +
                                    "M542"; //rest to home position


        /// <summary>
        /// A fixed en-GB culture with user overrides off, so Z values parse, and RPM and
        /// temperature values print, with a '.' decimal point whatever the machine's regional
        /// settings.
        /// </summary>
        readonly System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo( "en-GB", false );

        /// <summary>
        /// Height step for the merge walk, copied from the build style before any height is
        /// visited.
        /// </summary>
        private float layerThickness;

        /// <summary>
        /// Native entry points in convergecube.dll, called with the C calling convention; arguments
        /// are marshalled by the default P/Invoke rules.
        /// </summary>
        [System.Runtime.InteropServices.DllImport( "convergecube.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
        public static extern void Blowfish( string key );
        [System.Runtime.InteropServices.DllImport( "convergecube.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl )]
        public static extern void BlowfishDecipher( byte[] data, int length );

        /// <summary>
        /// Tracks which component the raft reader is inside, so its second phase keeps only
        /// raft/support lines.
        /// </summary>
        enum LastRaftSupportExtruder
        {
            /// <summary>
            /// State before any component marker has been seen; lines are not stored while in it.
            /// </summary>
            Undefined,
            /// <summary>
            /// Set on component 3 markers; lines are skipped while in this state.
            /// </summary>
            Part,
            /// <summary>
            /// Set on component 1 or 2 markers; only in this state are G1 and extruder on/off lines
            /// stored.
            /// </summary>
            RaftSupport
        }

        /// <summary>
        /// Raft/support text keyed by Z height; key 0 holds the whole preamble up to the end of the
        /// raft. Like the three dictionaries below, it is an instance field that MergeGcodeFiles
        /// never clears, so a second merge on the same instance still finds the earlier heights.
        /// </summary>
        private Dictionary<float, StringBuilder> raftSupportLayers = new Dictionary<float, StringBuilder>( 1000 );
        /// <summary>
        /// Part-material layers keyed by the Z of their last G1 move. Only heights above the raft
        /// top are stored.
        /// </summary>
        private Dictionary<float, StringBuilder> material1Layers = new Dictionary<float, StringBuilder>( 1000 );
        private Dictionary<float, StringBuilder> material2Layers = new Dictionary<float, StringBuilder>( 1000 );
        private Dictionary<float, StringBuilder> material3Layers = new Dictionary<float, StringBuilder>( 1000 );

        /// <summary>
        /// bfbFilePath[0] must name the raft/support file; entries 1 to 3 are the part material
        /// files, and any of them may be null to skip it. Returns the statistics gathered from
        /// every line written to mergeFile.
        /// </summary>
        internal GcodeStatistics MergeGcodeFiles( BuildConfigData.PrinterConfig printerConfig,
                                                    BuildConfigData.BuildStyleProfile buildStyleProfile,
                                                    string[] bfbFilePath, string mergeFile )
        {
            GcodeStatistics gcodeStatistics = new GcodeStatistics();

            // Material parameters are set before any line is processed, so the statistics have
            // them in place from the first written line.
            gcodeStatistics.SetMaterialParameters( printerConfig );

            // The raft reader runs first because it returns the raft's top Z, which the material
            // readers use to drop their own layers at or below that height.
            float lastRaftLayerZ = ReadRaftSupportFile( bfbFilePath[0], raftSupportLayers );
            if( bfbFilePath[1] != null )
                ReadMaterialFile( bfbFilePath[1], material1Layers, lastRaftLayerZ );
            if( bfbFilePath[2] != null )
                ReadMaterialFile( bfbFilePath[2], material2Layers, lastRaftLayerZ );
            if( bfbFilePath[3] != null )
                ReadMaterialFile( bfbFilePath[3], material3Layers, lastRaftLayerZ );

            // Must be set before the loop, whose bound and step both use it.
            layerThickness = buildStyleProfile.LayerThickness;

            // The output stays open for the whole walk and is closed before the header step.
            GcodeFile gcodeWriteFile = GcodeFile.OpenWrite( mergeFile );
            // Holds the name of the profile whose text was written last. An empty value means no
            // extruder has been started yet, so the first WriteChangeExtruder call skips its End
            // block.
            string lastMaterialName = string.Empty;
            // With no raft, the very first printed layer is already a first layer and takes
            // first-layer temperatures. With a raft, the flag is raised later, when the walk
            // reaches the raft top.
            bool firstLayer = ( buildStyleProfile.RaftMaterialProfileName == "None" );

            // Counts heights visited, two per loop pass. It is compared with the fan-on layers and
            // passed to WriteChangeExtruder as the layer number.
            int numLayers = 0;

            // Each pass handles two heights, and the step is rounded to 2 decimals so the sum
            // lands on the same float values that parsing "0.2" or "0.4" gives for the dictionary
            // keys. The loop continues while zHeight is below 200 / layerThickness; with a
            // thickness of 0.25 that bound is 800.
            for( float zHeight = 0; zHeight < 200.0f / layerThickness; zHeight = (float)Math.Round( zHeight + layerThickness, 2 ) )
            {
                // First half of a pass: raft/support, then materials 1, 2 and 3 at the current
                // height.
                if( raftSupportLayers.ContainsKey( zHeight ) )
                {
                    // Key 0 is always present because the raft reader creates it. Only heights
                    // above 0 get a change sequence and a marker.
                    if( zHeight != 0 )
                    {
                        if( lastMaterialName != buildStyleProfile.SupportMaterialProfileName )
                            WriteChangeExtruder( gcodeWriteFile, gcodeStatistics, printerConfig, buildStyleProfile, firstLayer,
                                                    numLayers, lastMaterialName, buildStyleProfile.SupportMaterialProfileName );
                        FileWriteLine( gcodeWriteFile, gcodeStatistics, "## Commence raft/support" );
                        FileWrite( gcodeWriteFile, gcodeStatistics, raftSupportLayers[zHeight].ToString() );
                        lastMaterialName = buildStyleProfile.SupportMaterialProfileName;
                    }
                    else
                    {
                        // The preamble is written as it was read, with no marker and no change
                        // sequence.
                        FileWrite( gcodeWriteFile, gcodeStatistics, raftSupportLayers[zHeight].ToString() );
                        // A positive raft top means a raft was found, so the raft extruder counts
                        // as active. Otherwise the name stays empty and the first change writes
                        // only a Start block.
                        if( lastRaftLayerZ > 0 )
                            lastMaterialName = buildStyleProfile.RaftMaterialProfileName;
                    }
                }
                // Each part block follows the same steps: a fan command on its fan layer, an
                // extruder change if another material was last, a marker, the layer text, then a
                // first-layer temperature revert.
                if( material1Layers.ContainsKey( zHeight ) )
                {
                    // M106 P is written only at the one height whose count equals Part_FanOnLayer;
                    // a Part_FanOnLayer of 0 never fires here. Later changes back to this material
                    // reapply the fan through the >= test in ChangeExtruderSetParams.
                    if( buildStyleProfile.PartMaterialProfile( 0 ).PartFanOn &&
                            buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 0 ).Part_FanOnLayer == numLayers &&
                            buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 0 ).Part_FanOnLayer != 0 )
                        FileWriteLine( gcodeWriteFile, gcodeStatistics, "M106 P" + buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 0 ).Part_FanOnPercent );

                    if( lastMaterialName != buildStyleProfile.PartMaterialProfileName[0] )
                        WriteChangeExtruder( gcodeWriteFile, gcodeStatistics, printerConfig, buildStyleProfile, firstLayer,
                                                numLayers, lastMaterialName, buildStyleProfile.PartMaterialProfileName[0] );
                    FileWriteLine( gcodeWriteFile, gcodeStatistics, "## Commence material 1" );
                    FileWrite( gcodeWriteFile, gcodeStatistics, material1Layers[zHeight].ToString() );

                    // On a first layer the extruder was heated to the first-layer temperature.
                    // When that differs from Part_Temperature, a set-temperature line after the
                    // block restores the normal value for later layers.
                    if( firstLayer && buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 0 ).Part_Temperature !=
                            ProfileManager.FirstLayerTemperature( buildStyleProfile, buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 0 ) ) )
                    {
                        FileWriteLine( gcodeWriteFile, gcodeStatistics, "#Revert first layer temperature" );
                        FileWriteLine( gcodeWriteFile, gcodeStatistics, RevertFirstLayerTemperature( printerConfig, buildStyleProfile, 0 ) );
                    }


                    // Recorded after writing, so the next block compares against the material that
                    // actually printed last.
                    lastMaterialName = buildStyleProfile.PartMaterialProfileName[0];

                }
                // Same steps as material 1, with profile index 1.
                if( material2Layers.ContainsKey( zHeight ) )
                {
                    if( buildStyleProfile.PartMaterialProfile( 1 ).PartFanOn &&
                            buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 1 ).Part_FanOnLayer == numLayers &&
                            buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 1 ).Part_FanOnLayer != 0 )
                        FileWriteLine( gcodeWriteFile, gcodeStatistics, "M106 P" + buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 1 ).Part_FanOnPercent );

                    if( lastMaterialName != buildStyleProfile.PartMaterialProfileName[1] )
                        WriteChangeExtruder( gcodeWriteFile, gcodeStatistics, printerConfig, buildStyleProfile, firstLayer,
                                                numLayers, lastMaterialName, buildStyleProfile.PartMaterialProfileName[1] );
                    FileWriteLine( gcodeWriteFile, gcodeStatistics, "## Commence material 2" );
                    FileWrite( gcodeWriteFile, gcodeStatistics, material2Layers[zHeight].ToString() );

                    if( firstLayer && buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 1 ).Part_Temperature !=
                            ProfileManager.FirstLayerTemperature( buildStyleProfile, buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 1 ) ) )
                    {
                        FileWriteLine( gcodeWriteFile, gcodeStatistics, "#Revert first layer temperature" );
                        FileWriteLine( gcodeWriteFile, gcodeStatistics, RevertFirstLayerTemperature( printerConfig, buildStyleProfile, 1 ) );
                    }

                    lastMaterialName = buildStyleProfile.PartMaterialProfileName[1];

                }
                // Same steps as material 1, with profile index 2.
                if( material3Layers.ContainsKey( zHeight ) )
                {
                    if( buildStyleProfile.PartMaterialProfile( 2 ).PartFanOn &&
                            buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 2 ).Part_FanOnLayer == numLayers &&
                            buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 2 ).Part_FanOnLayer != 0 )
                        FileWriteLine( gcodeWriteFile, gcodeStatistics, "M106 P" + buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 2 ).Part_FanOnPercent );

                    if( lastMaterialName != buildStyleProfile.PartMaterialProfileName[2] )
                        WriteChangeExtruder( gcodeWriteFile, gcodeStatistics, printerConfig, buildStyleProfile, firstLayer,
                                               numLayers, lastMaterialName, buildStyleProfile.PartMaterialProfileName[2] );
                    FileWriteLine( gcodeWriteFile, gcodeStatistics, "## Commence material 3" );
                    FileWrite( gcodeWriteFile, gcodeStatistics, material3Layers[zHeight].ToString() );

                    if( firstLayer && buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 2 ).Part_Temperature !=
                            ProfileManager.FirstLayerTemperature( buildStyleProfile, buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 2 ) ) )
                    {
                        FileWriteLine( gcodeWriteFile, gcodeStatistics, "#Revert first layer temperature" );
                        FileWriteLine( gcodeWriteFile, gcodeStatistics, RevertFirstLayerTemperature( printerConfig, buildStyleProfile, 2 ) );
                    }

                    lastMaterialName = buildStyleProfile.PartMaterialProfileName[2];
                }
                // Once any material has printed at a first-layer height, later heights use normal
                // temperatures.
                if( firstLayer && ( lastMaterialName != string.Empty ) )
                    firstLayer = false;


                // This check runs after the clear. At the raft's top Z the flag ends true, so the
                // next height, the first above the raft, gets first-layer temperatures.
                if( zHeight == lastRaftLayerZ )
                    firstLayer = true;

                // One count for the height just finished, before the second height of the pass is
                // handled.
                numLayers++;

                // Second half of the pass, in reverse order: 3, 2, 1, then raft/support. The last
                // material written at one height is usually the first at the next, so
                // lastMaterialName already matches and no change sequence is written between them.
                // With a thickness of 0.2, the pass that starts at 0 handles 0 and 0.2, and the
                // for step then moves on to 0.4.
                zHeight = (float)Math.Round( zHeight + layerThickness, 2 );
                if( material3Layers.ContainsKey( zHeight ) )
                {
                    if( buildStyleProfile.PartMaterialProfile( 2 ).PartFanOn &&
                            buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 2 ).Part_FanOnLayer == numLayers &&
                            buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 2 ).Part_FanOnLayer != 0 )
                        FileWriteLine( gcodeWriteFile, gcodeStatistics, "M106 P" + buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 2 ).Part_FanOnPercent );

                    if( lastMaterialName != buildStyleProfile.PartMaterialProfileName[2] )
                        WriteChangeExtruder( gcodeWriteFile, gcodeStatistics, printerConfig, buildStyleProfile, firstLayer,
                                                numLayers, lastMaterialName, buildStyleProfile.PartMaterialProfileName[2] );
                    FileWriteLine( gcodeWriteFile, gcodeStatistics, "## Commence material 3" );
                    FileWrite( gcodeWriteFile, gcodeStatistics, material3Layers[zHeight].ToString() );

                    if( firstLayer && buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 2 ).Part_Temperature !=
                            ProfileManager.FirstLayerTemperature( buildStyleProfile, buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 2 ) ) )
                    {
                        FileWriteLine( gcodeWriteFile, gcodeStatistics, "#Revert first layer temperature" );
                        FileWriteLine( gcodeWriteFile, gcodeStatistics, RevertFirstLayerTemperature( printerConfig, buildStyleProfile, 2 ) );
                    }

                    lastMaterialName = buildStyleProfile.PartMaterialProfileName[2];
                }
                if( material2Layers.ContainsKey( zHeight ) )
                {
                    if( buildStyleProfile.PartMaterialProfile( 1 ).PartFanOn &&
                           buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 1 ).Part_FanOnLayer == numLayers &&
                           buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 1 ).Part_FanOnLayer != 0 )

                        FileWriteLine( gcodeWriteFile, gcodeStatistics, "M106 P" + buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 1 ).Part_FanOnPercent );

                    if( lastMaterialName != buildStyleProfile.PartMaterialProfileName[1] )
                        WriteChangeExtruder( gcodeWriteFile, gcodeStatistics, printerConfig, buildStyleProfile, firstLayer,
                                                numLayers, lastMaterialName, buildStyleProfile.PartMaterialProfileName[1] );
                    FileWriteLine( gcodeWriteFile, gcodeStatistics, "## Commence material 2" );
                    FileWrite( gcodeWriteFile, gcodeStatistics, material2Layers[zHeight].ToString() );

                    if( firstLayer && buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 1 ).Part_Temperature !=
                            ProfileManager.FirstLayerTemperature( buildStyleProfile, buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 1 ) ) )
                    {
                        FileWriteLine( gcodeWriteFile, gcodeStatistics, "#Revert first layer temperature" );
                        FileWriteLine( gcodeWriteFile, gcodeStatistics, RevertFirstLayerTemperature( printerConfig, buildStyleProfile, 1 ) );
                    }

                    lastMaterialName = buildStyleProfile.PartMaterialProfileName[1];
                }
                if( material1Layers.ContainsKey( zHeight ) )
                {
                    if( buildStyleProfile.PartMaterialProfile( 0 ).PartFanOn &&
                            buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 0 ).Part_FanOnLayer == numLayers &&
                            buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 0 ).Part_FanOnLayer != 0 )
                        FileWriteLine( gcodeWriteFile, gcodeStatistics, "M106 P" + buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 0 ).Part_FanOnPercent );

                    if( lastMaterialName != buildStyleProfile.PartMaterialProfileName[0] )
                        WriteChangeExtruder( gcodeWriteFile, gcodeStatistics, printerConfig, buildStyleProfile, firstLayer,
                                                numLayers, lastMaterialName, buildStyleProfile.PartMaterialProfileName[0] );
                    FileWriteLine( gcodeWriteFile, gcodeStatistics, "## Commence material 1" );
                    FileWrite( gcodeWriteFile, gcodeStatistics, material1Layers[zHeight].ToString() );

                    if( firstLayer && buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 0 ).Part_Temperature !=
                            ProfileManager.FirstLayerTemperature( buildStyleProfile, buildStyleProfile.PartMaterialLayerThicknessDensityProfile( 0 ) ) )
                    {
                        FileWriteLine( gcodeWriteFile, gcodeStatistics, "#Revert first layer temperature" );
                        FileWriteLine( gcodeWriteFile, gcodeStatistics, RevertFirstLayerTemperature( printerConfig, buildStyleProfile, 0 ) );
                    }

                    lastMaterialName = buildStyleProfile.PartMaterialProfileName[0];
                }
                // No zero case is needed here, because the second height of a pass is always above
                // 0.
                if( raftSupportLayers.ContainsKey( zHeight ) )
                {
                    if( lastMaterialName != buildStyleProfile.SupportMaterialProfileName )
                        WriteChangeExtruder( gcodeWriteFile, gcodeStatistics, printerConfig, buildStyleProfile, firstLayer,
                                               numLayers, lastMaterialName, buildStyleProfile.SupportMaterialProfileName );
                    FileWriteLine( gcodeWriteFile, gcodeStatistics, "## Commence raft/support" );
                    FileWrite( gcodeWriteFile, gcodeStatistics, raftSupportLayers[zHeight].ToString() );
                    lastMaterialName = buildStyleProfile.SupportMaterialProfileName;

                }

                // Counts the second height, so numLayers stays equal to the number of heights
                // visited.
                numLayers++;

                // The same clear-then-set rule as the first half, applied to the second height.
                if( firstLayer && ( lastMaterialName != string.Empty ) )
                    firstLayer = false;
                if( zHeight == lastRaftLayerZ )
                    firstLayer = true;

            }

            // Written after the walk, so it follows the highest layer.
            FileWriteLine( gcodeWriteFile, gcodeStatistics, GcodeFooter );

            // Closed before the header step, which is handed the file path rather than the open
            // file.
            gcodeWriteFile.Close();

            // Runs after every line has passed through the statistics, so the per-extruder lengths
            // it checks are final.
            WriteBuildFileHeaderInfo( printerConfig, buildStyleProfile, mergeFile, gcodeStatistics );

            return gcodeStatistics;
        }

        /// <summary>
        /// Builds the line that sets a part material's extruder back to its normal Part_Temperature
        /// without waiting. The extruder is found by comparing the profile name with the material
        /// names on extruders 1, 2 and 3, in that order. For example, 215 on extruder 2 gives "M204
        /// S215 P1".
        /// </summary>
        string RevertFirstLayerTemperature( BuildConfigData.PrinterConfig printerConfig,
                                                BuildConfigData.BuildStyleProfile buildStyleProfile, int partMaterialIdx )
        {
            string line = string.Empty;
            if( buildStyleProfile.PartMaterialProfile( partMaterialIdx ) != null )
            {
                if( buildStyleProfile.PartMaterialProfile( partMaterialIdx ).Name.CompareTo( printerConfig.Extruder1MaterialProfile.Name ) == 0 )
                    line = "M104 S";
                else if( buildStyleProfile.PartMaterialProfile( partMaterialIdx ).Name.CompareTo( printerConfig.Extruder2MaterialProfile.Name ) == 0 )
                    line = "M204 S";
                else if( buildStyleProfile.PartMaterialProfile( partMaterialIdx ).Name.CompareTo( printerConfig.Extruder3MaterialProfile.Name ) == 0 )
                    line = "M304 S";

            }
            // If the profile is null or no extruder name matches, the prefix stays empty and only
            // the temperature and " P1" are returned.
            line = line + buildStyleProfile.PartMaterialLayerThicknessDensityProfile( partMaterialIdx ).Part_Temperature.ToString( cultureInfo ) + " P1";
            return line;
        }

        /// <summary>
        /// Writes the G-code that parks the previous extruder and brings the next one up to
        /// temperature. The steps run in this order: stop, cool the old extruder toward standby,
        /// wait at the rest location, then heat, prime and set the stop/start retraction for the
        /// new one.
        /// </summary>
        void WriteChangeExtruder( GcodeFile gcodeWriteFile, GcodeStatistics gcodeStatistics,
                                        BuildConfigData.PrinterConfig printerConfig, BuildConfigData.BuildStyleProfile buildStyleProfile,
                                            bool firstPartAndSupportLayer, int layerNumber,
                                            string fromMaterialName, string toMaterialName )
        {
            // A fresh struct starts with every field at zero; fields that ChangeExtruderSetParams
            // does not match keep that value.
            ChangeExtruderParams param = new ChangeExtruderParams();

            ChangeExtruderSetParams( printerConfig, buildStyleProfile, firstPartAndSupportLayer,
                                        layerNumber, fromMaterialName, toMaterialName, ref param );

            //Output Gcode to change the extruders
            if( fromMaterialName != string.Empty )
            {
                // M103 halts extrusion before any temperature or position change.
                WriteStopExturders( gcodeWriteFile, gcodeStatistics );
                FileWriteLine( gcodeWriteFile, gcodeStatistics, "## End " + fromMaterialName );
                // Fans run at 100 during the swap and are switched off again before leaving the
                // rest location.
                WriteSetPartCoolingFans( gcodeWriteFile, gcodeStatistics, 100 );
                // The target extruder starts heating without waiting, so it warms while the old
                // one cools.
                WriteSetExtruderTemperature( gcodeWriteFile, gcodeStatistics, param.toExtruderNum, param.toExtruderBuildTemperature, false );
                // With a standby of 150 this writes S170. Standby+20 is the value the next wait
                // uses.
                WriteSetExtruderTemperature( gcodeWriteFile, gcodeStatistics, param.fromExtruderNum, param.fromStandbyTemperature + 20, false );

                // M542 enters the rest location before the blocking wait.
                WriteEnterRestLocation( gcodeWriteFile, gcodeStatistics );
                // Without P1 the line waits until the old extruder reaches standby+20. Only then
                // is the plain standby value set, again without waiting.
                WriteSetExtruderTemperature( gcodeWriteFile, gcodeStatistics, param.fromExtruderNum, param.fromStandbyTemperature + 20, true );
                WriteSetExtruderTemperature( gcodeWriteFile, gcodeStatistics, param.fromExtruderNum, param.fromStandbyTemperature, false );

                WriteSetPartCoolingFans( gcodeWriteFile, gcodeStatistics, 0 );
                WriteLeaveRestLocation( gcodeWriteFile, gcodeStatistics );


            }
            // Also written on the very first change, when no End block preceded it.
            FileWriteLine( gcodeWriteFile, gcodeStatistics, "## Start " + toMaterialName );
            // A non-waiting set, then the rest location, then a waiting set: the extruder heats
            // while moving and is at build temperature before priming.
            WriteSetExtruderTemperature( gcodeWriteFile, gcodeStatistics, param.toExtruderNum, param.toExtruderBuildTemperature, false );
            WriteEnterRestLocation( gcodeWriteFile, gcodeStatistics );
            WriteSetExtruderTemperature( gcodeWriteFile, gcodeStatistics, param.toExtruderNum, param.toExtruderBuildTemperature, true );
            // Primes by PrimeRevs converted to steps at PrimeRPM*10.
            WritePrimeExturder( gcodeWriteFile, gcodeStatistics, param.toExtruderNum, param.toExtruderPrimeRevs, param.toExtruderPrimeRPM );
            // Sets the per-layer prime and reverse step counts that the new extruder uses during
            // the layer's stops and starts.
            WriteReversePrimeStepsRPM( gcodeWriteFile, gcodeStatistics, param.toExtruderStopStartPrimeRevs, param.toExtruderStopStartReverseRevs );
            WriteReversePrimeHoldoff( gcodeWriteFile, gcodeStatistics, param.toExtruderStopStartPrimeHoldoffRevs, param.toExtruderStopStartReverseHoldoffRevs );

            // A zero keeps the fans off, since they were already switched off when leaving the old
            // extruder.
            if( param.toFansOn != 0 )
                WriteSetPartCoolingFans( gcodeWriteFile, gcodeStatistics, param.toFansOn );

            WriteLeaveRestLocation( gcodeWriteFile, gcodeStatistics );

        }

        /// <summary>
        /// Settings for one extruder change, filled by ChangeExtruderSetParams and read by
        /// WriteChangeExtruder. Revolution fields are in revolutions, temperatures in the profiles'
        /// units, and fan in percent.
        /// </summary>
        struct ChangeExtruderParams
        {
            public int fromExtruderNum;
            public int fromStandbyTemperature;
            public float fromExtruderReverseRevs;
            public float fromExtruderReverseRPM;
            public int toExtruderNum;
            public int toExtruderBuildTemperature;
            public float toExtruderPrimeRevs;
            public float toExtruderPrimeRPM;
            public float toExtruderStopStartPrimeRevs;
            public float toExtruderStopStartReverseRevs;
            public float toExtruderStopStartPrimeHoldoffRevs;
            public float toExtruderStopStartReverseHoldoffRevs;
            /// <summary>
            /// Fan percent for the new material, or 0 to leave the fans off.
            /// </summary>
            public int toFansOn;
        }

        /// <summary>
        /// Fills the from fields for the material being left and the to fields for the material
        /// being started, looking each name up against the build style's profile names.
        /// </summary>
        private void ChangeExtruderSetParams( BuildConfigData.PrinterConfig printerConfig,
                                                BuildConfigData.BuildStyleProfile buildStyleProfile,
                                                bool firstPartAndSupportLayer, int layerNumber,
                                                string fromMaterialName, string toMaterialName,
                                                ref ChangeExtruderParams param )
        {
            // An index of -1 means the name is not a part material. A match against a part name
            // sets the index, and the part branch below fills the fields.
            int partMaterialIdx = -1;
            if( fromMaterialName != string.Empty )
            {
                // Part names are checked first, so a name shared with the support or raft profile
                // resolves to the part settings.
                if( fromMaterialName == buildStyleProfile.PartMaterialProfileName[0] )
                    partMaterialIdx = 0;
                else if( fromMaterialName == buildStyleProfile.PartMaterialProfileName[1] )
                    partMaterialIdx = 1;
                else if( fromMaterialName == buildStyleProfile.PartMaterialProfileName[2] )
                    partMaterialIdx = 2;
                else if( fromMaterialName == buildStyleProfile.SupportMaterialProfileName )
                {
                    // The extruder number comes from which printer extruder carries this material;
                    // WriteSetExtruderTemperature builds M{n}04 from it.
                    param.fromExtruderNum = (int)ProfileManager.GetExtruderFromMaterial( printerConfig, buildStyleProfile.SupportMaterialProfile );
                    param.fromStandbyTemperature = buildStyleProfile.SupportMaterialProfile.StandbyTemperature;

                    param.fromExtruderReverseRevs = buildStyleProfile.SupportMaterialProfile.ReverseRevs;
                    param.fromExtruderReverseRPM = buildStyleProfile.SupportMaterialProfile.ReverseRPM;
                }
                else if( fromMaterialName == buildStyleProfile.RaftMaterialProfileName )
                {
                    // Raft is only a possible source: the to lookup below has no raft branch.
                    param.fromExtruderNum = (int)ProfileManager.GetExtruderFromMaterial( printerConfig, buildStyleProfile.RaftMaterialProfile );
                    param.fromStandbyTemperature = buildStyleProfile.RaftMaterialProfile.StandbyTemperature;

                    param.fromExtruderReverseRevs = buildStyleProfile.RaftMaterialProfile.ReverseRevs;
                    param.fromExtruderReverseRPM = buildStyleProfile.RaftMaterialProfile.ReverseRPM;
                }
                if( partMaterialIdx != -1 )
                {

                    param.fromExtruderNum = (int)ProfileManager.GetExtruderFromMaterial( printerConfig, buildStyleProfile.PartMaterialProfile( partMaterialIdx ) );
                    param.fromStandbyTemperature = buildStyleProfile.PartMaterialProfile( partMaterialIdx ).StandbyTemperature;

                    param.fromExtruderReverseRevs = buildStyleProfile.PartMaterialProfile( partMaterialIdx ).ReverseRevs;
                    param.fromExtruderReverseRPM = buildStyleProfile.PartMaterialProfile( partMaterialIdx ).ReverseRPM;
                }
            }
            // Reset so the to lookup starts fresh.
            partMaterialIdx = -1;
            // The target is matched against the part and support names only. A raft name, or any
            // name that matches nothing, leaves the to fields at zero.
            if( toMaterialName == buildStyleProfile.PartMaterialProfileName[0] )
                partMaterialIdx = 0;
            else if( toMaterialName == buildStyleProfile.PartMaterialProfileName[1] )
                partMaterialIdx = 1;
            else if( toMaterialName == buildStyleProfile.PartMaterialProfileName[2] )
                partMaterialIdx = 2;
            else if( toMaterialName == buildStyleProfile.SupportMaterialProfileName )
            {
                param.toExtruderNum = (int)ProfileManager.GetExtruderFromMaterial( printerConfig, buildStyleProfile.SupportMaterialProfile );
                // The firstPartAndSupportLayer flag selects ProfileManager's first-layer
                // temperature in place of the normal one.
                if( !firstPartAndSupportLayer )
                    param.toExtruderBuildTemperature = buildStyleProfile.SupportMaterialLayerThicknessDensityProfile.Support_Temperature;
                else
                    param.toExtruderBuildTemperature = ProfileManager.FirstLayerTemperature( buildStyleProfile, buildStyleProfile.SupportMaterialLayerThicknessDensityProfile );
                param.toExtruderPrimeRevs = buildStyleProfile.SupportMaterialProfile.PrimeRevs;
                param.toExtruderPrimeRPM = buildStyleProfile.SupportMaterialProfile.PrimeRPM;

                // The stop/start values come from the support layer profile, even though the field
                // names begin with Part_.
                param.toExtruderStopStartPrimeRevs = buildStyleProfile.SupportMaterialLayerThicknessDensityProfile.Part_Prime_Revs;
                param.toExtruderStopStartReverseRevs = buildStyleProfile.SupportMaterialLayerThicknessDensityProfile.Part_Reverse_Revs;
                param.toExtruderStopStartPrimeHoldoffRevs = buildStyleProfile.SupportMaterialLayerThicknessDensityProfile.Part_PrimeHoldoff_Revs;
                param.toExtruderStopStartReverseHoldoffRevs = buildStyleProfile.SupportMaterialLayerThicknessDensityProfile.Part_ReverseHoldoff_Revs;

                // Uses >= rather than the main loop's exact match, so switching back to support on
                // any layer at or past the fan layer turns the fan on again.
                if( buildStyleProfile.SupportMaterialProfile.SupportFanOn &&
                        buildStyleProfile.SupportMaterialLayerThicknessDensityProfile.Part_FanOnLayer != 0 &&
                        layerNumber >= buildStyleProfile.SupportMaterialLayerThicknessDensityProfile.Part_FanOnLayer )
                    param.toFansOn = buildStyleProfile.SupportMaterialLayerThicknessDensityProfile.Part_FanOnPercent;
                else
                    param.toFansOn = 0;
            }
            if( partMaterialIdx != -1 )
            {

                // Same resolution as the support branch, using the indexed part profiles.
                param.toExtruderNum = (int)ProfileManager.GetExtruderFromMaterial( printerConfig, buildStyleProfile.PartMaterialProfile( partMaterialIdx ) );
                if( !firstPartAndSupportLayer )
                    param.toExtruderBuildTemperature = buildStyleProfile.PartMaterialLayerThicknessDensityProfile( partMaterialIdx ).Part_Temperature;
                else
                    param.toExtruderBuildTemperature = ProfileManager.FirstLayerTemperature( buildStyleProfile, buildStyleProfile.PartMaterialLayerThicknessDensityProfile( partMaterialIdx ) );
                param.toExtruderPrimeRevs = buildStyleProfile.PartMaterialProfile( partMaterialIdx ).PrimeRevs;
                param.toExtruderPrimeRPM = buildStyleProfile.PartMaterialProfile( partMaterialIdx ).PrimeRPM;

                param.toExtruderStopStartPrimeRevs = buildStyleProfile.PartMaterialLayerThicknessDensityProfile( partMaterialIdx ).Part_Prime_Revs;
                param.toExtruderStopStartReverseRevs = buildStyleProfile.PartMaterialLayerThicknessDensityProfile( partMaterialIdx ).Part_Reverse_Revs;
                param.toExtruderStopStartPrimeHoldoffRevs = buildStyleProfile.PartMaterialLayerThicknessDensityProfile( partMaterialIdx ).Part_PrimeHoldoff_Revs;
                param.toExtruderStopStartReverseHoldoffRevs = buildStyleProfile.PartMaterialLayerThicknessDensityProfile( partMaterialIdx ).Part_ReverseHoldoff_Revs;

                if( buildStyleProfile.PartMaterialProfile( partMaterialIdx ).PartFanOn &&
                        buildStyleProfile.PartMaterialLayerThicknessDensityProfile( partMaterialIdx ).Part_FanOnLayer != 0 &&
                        layerNumber >= buildStyleProfile.PartMaterialLayerThicknessDensityProfile( partMaterialIdx ).Part_FanOnLayer )
                    param.toFansOn = buildStyleProfile.PartMaterialLayerThicknessDensityProfile( partMaterialIdx ).Part_FanOnPercent;
                else
                    param.toFansOn = 0;

            }
        }

        /// <summary>
        /// Splits the raft/support file in two phases. Phase one copies every line up to the end of
        /// the raft into key 0. Phase two buckets the later raft/support moves by Z. Returns the Z
        /// of the last G1 seen before the raft boundary, or 0 if none parsed.
        /// </summary>
        private float ReadRaftSupportFile( string raftSupportFile, Dictionary<float, StringBuilder> raftSupportLayers )
        {
            // Key 0 is created before reading, so it exists even for an empty file.
            raftSupportLayers[0] = new StringBuilder();

            Match G1Match;
            float lastRaftZHeight = 0;
            LastRaftSupportExtruder lastRaftSupportExtruder = LastRaftSupportExtruder.Undefined;
            float zHeight = 0;

            System.IO.StreamReader readFile = GcodeFile.OpenRead( raftSupportFile );
            string line = readFile.ReadLine();
            while( line != null )
            {
                // The Z is tracked on every line, so when the boundary is hit it holds the height
                // of the last raft move.
                G1Match = G1MatchRegex.Match( line );
                if( G1Match.Success )
                {
                    zHeight = float.Parse( G1Match.Groups[1].Value, cultureInfo );
                }
                // Replace keeps the trailing ".0", so "F4200.0" becomes "F30000.0".
                if( line.StartsWith( "G1" ) && line.EndsWith( "F4200.0" ) )
                {
                    //Output Gcode for passing over lower hotend
                    line = line.Replace( "F4200", "F30000" );
                }
                else if( line.StartsWith( "#End component: 3" ) )
                    lastRaftSupportExtruder = LastRaftSupportExtruder.Part;
                else if( line.StartsWith( "#Start component: 1" ) ||
                            line.StartsWith( "#Start component: 2" ) )
                    lastRaftSupportExtruder = LastRaftSupportExtruder.RaftSupport;

                // Every phase-one line, including the boundary line itself, goes into the
                // preamble.
                raftSupportLayers[0].AppendLine( line );

                // The end of component 1, or the start of component 2 or 3, marks the end of the
                // raft.
                if( line.StartsWith( "#End component: 1" ) ||
                        line.StartsWith( "#Start component: 2" ) ||
                            line.StartsWith( "#Start component: 3" ) )
                {
                    lastRaftZHeight = zHeight;
                    // Breaking before ReadLine leaves the boundary line in line, so the second
                    // loop sees it again and sets the component state from it.
                    break;
                }

                line = readFile.ReadLine();
            }

            float lastZHeight = 0;

            // From here on, only lines inside components 1 or 2 are kept; every other line is
            // dropped.
            while( line != null )
            {
                if( line.StartsWith( "#Start component: 3" ) )
                    lastRaftSupportExtruder = LastRaftSupportExtruder.Part;
                else if( line.StartsWith( "#Start component: 1" ) ||
                            line.StartsWith( "#Start component: 2" ) )
                    lastRaftSupportExtruder = LastRaftSupportExtruder.RaftSupport;
                else if( lastRaftSupportExtruder == LastRaftSupportExtruder.RaftSupport )
                {
                    // G1 lines with no matching Z are not stored.
                    if( line.StartsWith( "G1" ) )
                    {
                        if( line.EndsWith( "F4200.0" ) )
                        {
                            //Output Gcode for passing over lower hotend
                            line = line.Replace( "F4200", "F30000" );
                        }

                        G1Match = G1MatchRegex.Match( line );
                        if( G1Match.Success )
                        {
                            float zHeightTemp = float.Parse( G1Match.Groups[1].Value, cultureInfo );

                            // Moves at or below the raft top are already in key 0 and are skipped.
                            if( zHeightTemp > lastRaftZHeight )
                            {
                                // A new builder is created each time Z changes. A height revisited
                                // after a different one gets a fresh builder that replaces its
                                // earlier text.
                                if( zHeightTemp != lastZHeight )
                                {
                                    lastZHeight = zHeightTemp;
                                    raftSupportLayers[zHeightTemp] = new StringBuilder();
                                }
                                raftSupportLayers[zHeightTemp].AppendLine( line );
                            }
                        }
                    }
                    else if( line.StartsWith( "M101" ) ||
                                line.StartsWith( "M201" ) ||
                                line.StartsWith( "M301" ) ||
                                line.StartsWith( "M103" ) )
                    {
                        // Extruder on/off lines attach to the current height, and are dropped
                        // until a height above 0 has been seen.
                        if( lastZHeight > 0 )
                            raftSupportLayers[lastZHeight].AppendLine( line );
                    }
                }
                line = readFile.ReadLine();
            }

            readFile.Close();

            // MergeGcodeFiles compares every height against this value to set firstLayer after the
            // raft.
            return lastRaftZHeight;
        }

        /// <summary>
        /// Collects one part file into layers delimited by "^LayerTime:" lines. Each layer is keyed
        /// by the Z of the last matching G1 before its LayerTime line.
        /// </summary>
        private void ReadMaterialFile( string materialFile, Dictionary<float, StringBuilder> materialLayers, float lastRaftLayerZ )
        {
            Match G1Match;
            float lastZHeight = 0;
            // Accumulates the current layer's kept lines until a LayerTime line closes it.
            StringBuilder layerLines = new StringBuilder();

            System.IO.StreamReader readFile = GcodeFile.OpenRead( materialFile );
            string line = readFile.ReadLine();
            while( line != null )
            {
                if( line.StartsWith( "G1" ) )
                {
                    if( line.EndsWith( "F4200.0" ) )
                    {
                        //Output Gcode for passing over lower hotend
                        line = line.Replace( "F4200", "F30000" );
                    }

                    // Unmatched G1 lines are not kept.
                    G1Match = G1MatchRegex.Match( line );
                    if( G1Match.Success )
                    {
                        float zHeightTemp = float.Parse( G1Match.Groups[1].Value, cultureInfo );
                        if( zHeightTemp != lastZHeight )
                        {
                            lastZHeight = zHeightTemp;
                        }
                        // Only moves, extruder on/off, M108 and #Vector lines are kept; other
                        // lines are discarded.
                        layerLines.AppendLine( line );
                    }
                }
                else if( line.StartsWith( "M101" ) ||
                            line.StartsWith( "M201" ) ||
                            line.StartsWith( "M301" ) ||
                            line.StartsWith( "M103" ) )
                    layerLines.AppendLine( line );
                else if( line.StartsWith( "M108" ) )
                    layerLines.AppendLine( line );
                else if( line.StartsWith( "#Vector" ) )
                    layerLines.AppendLine( line );
                else if( line.StartsWith( "^LayerTime:" ) )
                {
                    // Layers whose Z is at or below the raft top are discarded, because raft
                    // heights are written from the raft file.
                    if( lastZHeight > lastRaftLayerZ )
                    {
                        layerLines.AppendLine( line );
                        // Two layers that end at the same Z store under the same key, and the
                        // later one replaces the earlier.
                        materialLayers[lastZHeight] = layerLines;
                    }
                    // A new builder starts either way. Lines after the last LayerTime line are
                    // never stored.
                    layerLines = new StringBuilder();
                }
                line = readFile.ReadLine();
            }

            readFile.Close();
        }

        /// <summary>
        /// Buckets a part file by Z changes, in the same way as the raft reader's second phase, and
        /// ignores LayerTime boundaries.
        /// </summary>
        private void ReadMaterialFileByZChange( string materialFile, Dictionary<float, StringBuilder> materialLayers, float lastRaftLayerZ )
        {
            Match G1Match;
            float lastZHeight = 0;

            System.IO.StreamReader readFile = GcodeFile.OpenRead( materialFile );
            string line = readFile.ReadLine();
            while( line != null )
            {
                if( line.StartsWith( "G1" ) )
                {
                    if( line.EndsWith( "F4200.0" ) )
                    {
                        //Output Gcode for passing over lower hotend
                        line = line.Replace( "F4200", "F30000" );
                    }

                    G1Match = G1MatchRegex.Match( line );
                    if( G1Match.Success )
                    {
                        float zHeightTemp = float.Parse( G1Match.Groups[1].Value, cultureInfo );
                        // Z above the raft top is required before any bucket is created or
                        // updated.
                        if( zHeightTemp > lastRaftLayerZ )
                        {
                            // A new builder is created on every Z change, so a height revisited
                            // later loses its earlier lines.
                            if( zHeightTemp != lastZHeight )
                            {
                                lastZHeight = zHeightTemp;
                                materialLayers[zHeightTemp] = new StringBuilder();
                            }
                            materialLayers[zHeightTemp].AppendLine( line );
                        }
                    }
                }
                else if( line.StartsWith( "M101" ) ||
                            line.StartsWith( "M201" ) ||
                            line.StartsWith( "M301" ) ||
                            line.StartsWith( "M103" ) )
                {
                    // lastZHeight stays 0 until a move above the raft is seen, so lines before
                    // that are dropped.
                    if( lastZHeight > 0 )
                        materialLayers[lastZHeight].AppendLine( line );
                }
                else if( line.StartsWith( "M108" ) )
                {
                    if( lastZHeight > 0 )
                        materialLayers[lastZHeight].AppendLine( line );
                }
                else if( line.StartsWith( "#Vector" ) )
                {
                    if( lastZHeight > 0 )
                        materialLayers[lastZHeight].AppendLine( line );
                }
                else if( line.StartsWith( "^LayerTime:" ) )
                {
                    if( lastZHeight > 0 )
                        materialLayers[lastZHeight].AppendLine( line );
                }
                line = readFile.ReadLine();
            }

            readFile.Close();
        }

        #region Write Collated Build File

        /// <summary>
        /// Writes the per-extruder material codes into the build file's header, using the finished
        /// statistics.
        /// </summary>
        static void WriteBuildFileHeaderInfo( BuildConfigData.PrinterConfig printerConfig,
                                                BuildConfigData.BuildStyleProfile buildStyleProfile,
                                                    string mergeFile, GcodeStatistics gcodeStatistics )
        {
            printerConfig.GetExtruderFromMaterial( buildStyleProfile.RaftMaterialProfile );
            printerConfig.GetExtruderFromMaterial( buildStyleProfile.SupportMaterialProfile );
            printerConfig.GetExtruderFromMaterial( buildStyleProfile.PartMaterialProfile( 0 ) );
            printerConfig.GetExtruderFromMaterial( buildStyleProfile.PartMaterialProfile( 1 ) );
            printerConfig.GetExtruderFromMaterial( buildStyleProfile.PartMaterialProfile( 2 ) );

            // A code stays 0 for an extruder that extruded nothing.
            int materialCode1 = 0;
            int materialCode2 = 0;
            int materialCode3 = 0;

            // A non-zero extruded length marks the extruder as used, so its material code is
            // recorded.
            if( gcodeStatistics.Extruder1LengthMm != 0 )
                materialCode1 = printerConfig.Extruder1MaterialProfile.MaterialCode;
            if( gcodeStatistics.Extruder2LengthMm != 0 )
                materialCode2 = printerConfig.Extruder2MaterialProfile.MaterialCode;
            if( gcodeStatistics.Extruder3LengthMm != 0 )
                materialCode3 = printerConfig.Extruder3MaterialProfile.MaterialCode;

            // The path is passed because the output file was already closed by the caller.
            NORLAVEXGcodeBuild.WriteBuildFileHeaderMaterialInfo( mergeFile, gcodeStatistics, materialCode1, materialCode2, materialCode3 );
        }

        #endregion

        #region Gcode Components

        /// <summary>
        /// For example, prime 0.25 and reverse 0.5 revs give "M227 P800 S1600".
        /// </summary>
        void WriteReversePrimeStepsRPM( GcodeFile gcodeWriteFile, GcodeStatistics gcodeStatistics, float primeRevs, float reverseRevs )
        {
            FileWriteLine( gcodeWriteFile, gcodeStatistics, "M227 P" + (int)( primeRevs * StepsPerExtruderRev ) + " S" + (int)( reverseRevs * StepsPerExtruderRev ) );
        }

        /// <summary>
        /// Same conversion as M227, for the holdoff distances.
        /// </summary>
        void WriteReversePrimeHoldoff( GcodeFile gcodeWriteFile, GcodeStatistics gcodeStatistics, float primeHoldoffRevs, float reverseHoldoffRevs )
        {
            FileWriteLine( gcodeWriteFile, gcodeStatistics, "M228 P" + (int)( primeHoldoffRevs * StepsPerExtruderRev ) + " S" + (int)( reverseHoldoffRevs * StepsPerExtruderRev ) );
        }

        /// <summary>
        /// Written before every wait or prime, and once more as the last footer command.
        /// </summary>
        void WriteEnterRestLocation( GcodeFile gcodeWriteFile, GcodeStatistics gcodeStatistics )
        {
            FileWriteLine( gcodeWriteFile, gcodeStatistics, "M542" );
        }

        /// <summary>
        /// Paired with each enter in WriteChangeExtruder.
        /// </summary>
        void WriteLeaveRestLocation( GcodeFile gcodeWriteFile, GcodeStatistics gcodeStatistics )
        {
            FileWriteLine( gcodeWriteFile, gcodeStatistics, "M543" );
        }

        /// <summary>
        /// The extruder number is appended to "M55". For example, extruder 2 with 1.5 revs at 20
        /// RPM gives "M552 P4800 S200".
        /// </summary>
        void WritePrimeExturder( GcodeFile gcodeWriteFile, GcodeStatistics gcodeStatistics, int extruderNum, float primeRevs, float primeRPM )
        {
            FileWriteLine( gcodeWriteFile, gcodeStatistics, "M55" + extruderNum + " P" + (int)( primeRevs * StepsPerExtruderRev ) + " S" + ( primeRPM * 10 ).ToString( cultureInfo ) );
        }

        /// <summary>
        /// Same format as the prime command with the "M56" prefix.
        /// </summary>
        void WriteReverseExturder( GcodeFile gcodeWriteFile, GcodeStatistics gcodeStatistics, int extruderNum, float reverseRevs, float reverseRPM )
        {
            FileWriteLine( gcodeWriteFile, gcodeStatistics, "M56" + extruderNum + " P" + (int)( reverseRevs * StepsPerExtruderRev ) + " S" + ( reverseRPM * 10 ).ToString( cultureInfo ) );
        }


        /// <summary>
        /// A zero percent writes M107 instead of M106 S0.
        /// </summary>
        void WriteSetPartCoolingFans( GcodeFile gcodeWriteFile, GcodeStatistics gcodeStatistics, int percent )
        {
            if( percent != 0 )
            {
                FileWriteLine( gcodeWriteFile, gcodeStatistics, "M106 S" + percent );
            }
            else
            {
                FileWriteLine( gcodeWriteFile, gcodeStatistics, "M107" );
            }
        }

        /// <summary>
        /// Extruder 2 at 210 gives "M204 S210 P1". With wait set, P1 is left off, which makes the
        /// printer hold until that temperature is reached.
        /// </summary>
        void WriteSetExtruderTemperature( GcodeFile gcodeWriteFile, GcodeStatistics gcodeStatistics, int extruderNum, int temperature, bool wait )
        {
            string line = "M" + extruderNum + "04 S" + temperature;
            if( !wait )
            {
                line += " P1";
            }
            FileWriteLine( gcodeWriteFile, gcodeStatistics, line );
        }

        /// <summary>
        /// Writes an empty line, which still passes through the statistics.
        /// </summary>
        void WriteStartExtruder( GcodeFile gcodeWriteFile, GcodeStatistics gcodeStatistics )
        {
            FileWriteLine( gcodeWriteFile, gcodeStatistics, "" );
        }

        /// <summary>
        /// M103 is also one of the extruder on/off codes the readers keep from the source files.
        /// </summary>
        void WriteStopExturders( GcodeFile gcodeWriteFile, GcodeStatistics gcodeStatistics )
        {
            FileWriteLine( gcodeWriteFile, gcodeStatistics, "M103" );
        }


        #endregion

        #region File/Gcode utilities

        /// <summary>
        /// Both writers feed the same text to the statistics that they encrypt into the file, so
        /// the statistics match the output.
        /// </summary>
        void FileWriteLine( GcodeFile gcodeWriteFile, GcodeStatistics gcodeStatistics, string line )
        {
            gcodeWriteFile.WriteEncryptedLine( line );
            gcodeStatistics.ProcessLine( line );
        }

        /// <summary>
        /// Used for a stored layer buffer. Its many lines reach the statistics as one string.
        /// </summary>
        void FileWrite( GcodeFile gcodeWriteFile, GcodeStatistics gcodeStatistics, string line )
        {
            gcodeWriteFile.WriteEncrypted( line );
            gcodeStatistics.ProcessLine( line );
        }

        /// <summary>
        /// The group runs from after the last Z in the line up to the last whitespace character.
        /// "G1 X10.0 Y5.0 Z0.3 F4200.0" captures "0.3". A line whose Z value is the final token,
        /// with nothing after it, does not match.
        /// </summary>
        static Regex G1MatchRegex = new Regex( "^G1.*Z(.*)\\s" );

        #endregion

    }
}
