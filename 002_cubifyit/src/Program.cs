/*
 * Turns one or more STL models into a printer build file. Models come from an .xml job, an
 * encrypted .creation file, or a single .stl with -i/-r/-s flags; each is converted to platform
 * units, scaled by shrink factors, rotated and laid out on the platform. Every STL model is then
 * rewritten as a transformed work file, given supports by the native ctl2odf and GenerateDefaults
 * stages, sliced by the native slicer while progress is polled, and added to the native cube
 * writer, which writes a .cube file or, with a build style profile, a .build file. ModelList is
 * the shared state that every stage reads, and generated support models are added to it and
 * removed again before the build returns. NORLAVEXBuild must start each build, since it clears the
 * native abort flags and creates the Blowfish decryptor that ReadCreation relies on. AbortBuild
 * can stop a running build and delete intermediate files, and progress is reported through the
 * OnProgressUpdate event.
 */
using System;
using System.Xml;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Threading;
using BlowFishCSharp;
using Cubify;
using BuildConfigData;

namespace cubifyit
{
    /// <summary>
    /// One instance carries a whole build: the readers fill ModelList, NORLAVEXBuild lays the
    /// models out and writes their work files, and PrintModels drives the native support, slicing
    /// and cube-writing stages over that same list. Only abortPrint and the native abort flags are
    /// reset when a build starts. ModelList is cleared by readXmlFile and readSTLFile but not by
    /// ReadCreation, and listDRMKeyValues is never cleared, so keys gathered by one build stay on
    /// the instance for the next.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Models of the current build, as Model objects in load order. Index 0 decides the output
        /// file name, the platform centre offsets and the units code given to the cube writer.
        /// PrintModels appends generated support models and removes them again before it returns;
        /// that removal and the one in AbortBuild run under a lock on this list.
        /// </summary>
        ArrayList ModelList = new ArrayList();
        /// <summary>
        /// Access keys gathered from key_id elements, in file order and with duplicates kept.
        /// ReadCreation narrows this list to the keys a creation file shares with it, and
        /// PrintModels hands every entry to AddDRM just before the cube file is created.
        /// </summary>
        ArrayList listDRMKeyValues = new ArrayList();
        internal const string keyString = "ENCRYPTION_KEY_PLACEHOLDER"; // Should always be first private value declared.
        /// <summary>
        /// Cast to int and passed as ctl2odf's SupportPattern argument, so these numeric values are
        /// what the native library receives.
        /// </summary>
        private enum SUPPORTTYPE : int{ CURTAIN_SUPPORTS = 0, FINEPOINT_SUPPORTS = 1, UNDEF = 2 };
        /// <summary>
        /// Written by _ctl2odf just before each ctl2odf call; it stays UNDEF only until the first
        /// support generation.
        /// </summary>
        private SUPPORTTYPE m_SupportPattern = SUPPORTTYPE.UNDEF;
 
        /// <summary>
        /// Text of the most recent load or write failure. Each failure overwrites it; callers see
        /// only a nonzero return code, and the same text is logged.
        /// </summary>
        string errorMessage = "";
        string LogFilePath = "";
        /// <summary>
        /// Set only by AbortBuild and cleared when NORLAVEXBuild starts. PrintModels checks it
        /// between models and inside its slice-polling loops, so an abort stops the managed side at
        /// the next check while the native stages are told to stop through their own abort calls.
        /// </summary>
        bool abortPrint = false;
        /// <summary>
        /// Cast to int for ctl2odf's license arguments; LICENSE_OFF is 1.
        /// </summary>
        private enum LICENSE : int{ LICENSE_ON = 0, LICENSE_OFF = 1 };
        /// <summary>
        /// Passed unchanged as the license flag of CreateCubeFile and CreateCubeFile3; it starts
        /// false and no method in this class assigns it.
        /// </summary>
        bool licensKeyEnable = false;
        /// <summary>
        /// Created by NORLAVEXBuild from the unscrambled keyString and used by ReadCreation to
        /// decipher a whole .creation file in place, so ReadCreation must not run on an instance
        /// before NORLAVEXBuild has built this object.
        /// </summary>
        BlowFishCSharp.Blowfish BlowfishDecrypt;
        /// <summary>
        /// Build volume X, Y and Z in the platform's default units, filled by NORLAVEXBuild and
        /// read by autoPartPlacement for row wrapping and centring. The config extents are
        /// multiplied by 25.4 when the default units are MM, so a 6 inch extent becomes 152.4.
        /// </summary>
        public float[] m_PlatformExtents =  new float[3];
        /// <summary>
        /// Sent to the cube writer through SetFirmwareVersion; readXmlFile replaces it with any
        /// firmware_version element, while ReadCreation leaves it as it is.
        /// </summary>
        string FirmwareVersion = "1.00";
        // These are the functions from other built DLLs used by cubifyit
        //VERIFY.DLL
        [DllImport("verify.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern double GetVerifyProgress();
        [DllImport("verify.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ClearVerifyProgress();
        [DllImport("verify.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void verifyAbort(int abortState);
        /// <summary>
        /// The string array is marshalled as an array of ANSI C string pointers, and SizeParamIndex
        /// = 0 tells the marshaller that the first argument carries its length, in the style of
        /// argc and argv.
        /// </summary>
        [DllImport("verify.dll", CallingConvention = CallingConvention.Cdecl)] 
        public static extern int verify( int size , [In, MarshalAs(UnmanagedType.LPArray, 
			ArraySubType=UnmanagedType.LPStr, SizeParamIndex = 0 )] string[] str );
 
        //ZSLICENT.DLL
        [DllImport("zslicent.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void zsliceAbortAPI(  int abort  );  
        /// <summary>
        /// Polled once a second by PrintModels: first until it reaches 1, then until it reaches one
        /// below the total layer count, serving as the numerator of the progress percentage.
        /// </summary>
        [ DllImport("zslicent.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern int  getCurrentLayerAPI(  );
        /// <summary>
        /// Read once per model, after the first layer has been reported; PrintModels uses it as the
        /// progress denominator.
        /// </summary>
        [ DllImport("zslicent.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern int  getTotalLayersAPI(  );
        /// <summary>
        /// Started once per model with the model's crgFileName. PrintModels treats it as returning
        /// while slicing is still under way and follows it with polling, so any caller must also
        /// wait through getSliceStatusAPI or waitForSliceToComplete before the slice file is used.
        /// </summary>
        [ DllImport("zslicent.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern int zsliceAPI( string crgFileName );
        /// <summary>
        /// PrintModels keeps polling while this is zero or negative and stops early on a positive
        /// value; once the slicer has been waited on, its value becomes PrintModels' result, with 0
        /// meaning success.
        /// </summary>
        [ DllImport("zslicent.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern int getSliceStatusAPI();
        /// <summary>
        /// Called with 0 milliseconds by PrintModels once the layer polling has ended.
        /// </summary>
        [ DllImport("zslicent.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern int waitForSliceToComplete( int millisec );
 
        //SUPPORTGENERATION.DLL
        [ DllImport("SupportGeneration.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void AbortGenDefaults( bool  abort);
        /// <summary>
        /// AbortBuild passes true to stop a running ctl2odf, and NORLAVEXBuild passes false at the
        /// start of each build so that an earlier abort does not stop the next run;
        /// AbortGenDefaults is handled the same way.
        /// </summary>
        [ DllImport("SupportGeneration.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void AbortCtl2odf( bool  abort);
        [DllImport("SupportGeneration.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern double GetCtl2odfProgress();
        [DllImport("SupportGeneration.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ClearCtl2odfProgress();
        [DllImport("SupportGeneration.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern double GetGenDefaultsProgress();
        [DllImport("SupportGeneration.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ClearGenDefaultsProgress();
        /// <summary>
        /// _ctl2odf calls this right before every ctl2odf, so the overhang settings from the config
        /// apply to each model's support regions.
        /// </summary>
        [DllImport("SupportGeneration.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetSupportGenerationParams(bool RemoveOverhangRegions, double Overhang_Region_Threshold_MM);
        /// <summary>
        /// Takes an argv-style array, whose layout _ctl2odf builds, plus numeric settings; the
        /// float[,] matrix is marshalled as one contiguous block of floats. The caller treats only
        /// a return of 0 as success.
        /// </summary>
        [ DllImport("SupportGeneration.dll", CallingConvention = CallingConvention.Cdecl ) ] 
        public static extern int ctl2odf( int size , [In, MarshalAs(UnmanagedType.LPArray, 
			ArraySubType=UnmanagedType.LPStr, SizeParamIndex = 0 )] string[] str, int SupportAngle, int GridSize,
			float  BeamCompensation, float ZLayerCompensation, int SupportPattern, 
			float MinimumSupportHeight, float MinZOfPart, int SpecialAlignLicense, 
			int SpecialHearingAidLicense, int Units, bool GenerateCTLfile, float[,] ModelMatr);
        /// <summary>
        /// Same argv convention as ctl2odf, here with four strings; _GenerateDefaults treats only 0
        /// as success, and MaxX, MaxY and MaxZ come straight from the config build extents.
        /// </summary>
        [ DllImport("SupportGeneration.dll", CallingConvention = CallingConvention.Cdecl ) ] 
        public static extern int GenerateDefaults( int size , [In, MarshalAs(UnmanagedType.LPArray, 
			ArraySubType=UnmanagedType.LPStr, SizeParamIndex = 0 )] string[] str, 
			int SupportPattern, int MachineType, int ResinType, float MaxX, float MaxY, float MaxZ,
			float MinimumSupportHeight, float MinZOfPart, float LayerThickness, int SpecialAlignLicense,
			int SpecialHearingAidLicense, int SpecialOptoformLicense );
 
        //CONVERGECUBE.DLL
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_INITIAL_DWELL_TIME( int value );
        /// <summary>
        /// Registers one access key with the cube writer; PrintModels calls it once for each entry
        /// of listDRMKeyValues before the file is created.
        /// </summary>
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void AddDRM(  string Name );
        /// <summary>
        /// Called once per build, just before the DRM keys are added and the cube file is created.
        /// </summary>
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SetFirmwareVersion(  string version );
        /// <summary>
        /// Adds one sliced model to the cube writer. PrintModels calls it once per model, in
        /// ModelList order, right after that model's slice completes, and stops the build on any
        /// nonzero return.
        /// </summary>
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern int AddSliceModel( string fileNamePtr, float fillSpacing, float fillDownSpacing, float fillDownAngle, float hatchSpacing, float minFillVector, 
            float fillRetraction, float hatchRetraction, bool newRetraction,
            float raftBaseSpacing, float raftPlatformSpacing, float raftInterfaceSpacing                                             ); 
        /// <summary>
        /// A value of 1 asks the writer to stop; NORLAVEXBuild sends 0 at the start of every build
        /// to clear an earlier abort.
        /// </summary>
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void ConvergeAbort(  int abort  );  
        /// <summary>
        /// Writes the collected slice models into the named file using the config's platform X and
        /// Y extents and the units of ModelList[0]; PrintModels keeps its return value as the build
        /// result, where 0 is success.
        /// </summary>
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern int CreateCubeFile(  string fileNamePtr , float platformX, float platformY, int units, bool licenseKey  );
        /// <summary>
        /// This and the following SET_ calls push config speeds, temperatures and times into the
        /// cube writer; PrintModels makes them only when no build style profile is in use.
        /// </summary>
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_JUMP_SPEED( float value );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_MIN_LAYER_TIME( int minLayerTime, int QuickLayerMaxTime, int QuickLayerTemperature, int QuickLayerDwellTime );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_DRAW_RAFT_PART_SPEED( float value );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_DRAW_RAFT_PLATFORM_SPEED( float value );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET__CUBE_DRAW_RAFT_SPEED( float value );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_DRAW_FILL_SPEED( float value );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_DRAW_HATCH_SPEED( float value );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_DRAW_SUPPORT_SPEED( float value );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_DRAW_NO_RAFT_FIRSTLAYER_BORDER_SPEED( float value );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_DRAW_NO_RAFT_FIRSTLAYER_FILL_SPEED( float value );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_DRAW_BORDER_SPEED( float value );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_DRAW_SHORT_SPEED( float value );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_DRAW_RAFT_PART_EXTRUDER_SPEED( float value );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_DRAW_RAFT_PLATFORM_EXTRUDER_SPEED( float value );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET__CUBE_DRAW_RAFT_EXTRUDER_SPEED( float value );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_DRAW_FILL_EXTRUDER_SPEED( float value );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_DRAW_HATCH_EXTRUDER_SPEED( float value );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_DRAW_SUPPORT_EXTRUDER_SPEED( float value );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_DRAW_BORDER_EXTRUDER_SPEED( float value );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_DRAW_SHORT_EXTRUDER_SPEED( float value );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_EXTRUDER_1_BUILD_TEMP( int value );
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SET_CUBE_EXTRUDER_2_BUILD_TEMP( int value );
        /// <summary>
        /// Receives the address of a pinned managed buffer and its length, so the buffer must stay
        /// pinned for the whole call; WriteSTL pins each buffer with a GCHandle and frees the
        /// handle right after.
        /// </summary>
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern int SaveEncryptFile(string filename, IntPtr encryptBuffer, Int32 length, string password);
        /// <summary>
        /// Called once in NORLAVEXBuild with the negated X and Y centre of the first model, before
        /// the parts are auto-placed.
        /// </summary>
        [ DllImport("convergecube.dll", CallingConvention = CallingConvention.Cdecl ) ]
        public static extern void SetPlatformCenterOffsets( float x, float y);
 
        /// <summary>
        /// Writes a timestamped line to the console and, when logFile is not empty, appends it to
        /// that file, which File.AppendText creates if it does not exist. NORLAVEXBuild sets
        /// LogFilePath to an empty string, so within this class messages go only to the console.
        /// </summary>
        private void LogMessage( string message, string logFile)
        {
            // Prepend the timestamp
            message = DateTime.Now + ": " + message;
 
            Console.WriteLine(message);
            if (logFile != "")
            {
                // The writer is opened and disposed for every message, so each line is on disk
                // before the next step runs; an I/O error here is not caught and reaches the
                // caller.
                using (StreamWriter w = File.AppendText(logFile))
                {
                    w.WriteLine(message);
                }
            }
        }
 
        /// <summary>
        /// Builds the name of the intermediate STL by replacing everything from the last dot onward
        /// with _build.stl, so C:\parts\gear.stl becomes C:\parts\gear_build.stl in the same
        /// folder. The result always differs from the input, because an extension starts with a dot
        /// and the new suffix starts with an underscore. A name with no dot gives an index of -1,
        /// and Substring then throws ArgumentOutOfRangeException, which readSTLFile and readXmlFile
        /// turn into a load error.
        /// </summary>
        private string WorkFileName( string filename)
        {
            string fileWorkname = "";
            int i = filename.LastIndexOf(".");
            fileWorkname = filename.Substring(0,i);
            fileWorkname += "_build.stl";
            return fileWorkname;
        }
        /// <summary>
        /// Loads one STL named on the command line as the only entry of ModelList. Every slicing
        /// setting is taken from the config except units, raft and supports, which come from the
        /// -i, -r and -s flags. Returns 0 on success and 1 when the STL cannot be read or anything
        /// throws; a failing model is then left out of the list.
        /// </summary>
        private int readSTLFile( string stlFileName, Config config, Units units, bool raft, bool supports)
        {
            int ret = 0;
            // Every model loaded this way has id 0.
            int id = 0;
            float fileDefaultCUBE_LAYER_THICKNESS = config.CUBE_LAYER_THICKNESS;
            MODEL_TYPE fileModelType = MODEL_TYPE.STL;
            int fileCUBE_BOUNDARY = config.MultipleBoundaries;  // could be submitted as a command line arg
            float fileLineCompensation = config.LineWidthCompensation; // could be submitted as a command line arg
            float fileCUBE_BOUNDARY_OFFSET = (float)config.MultipleBoundersOffset; //  could be submitted as a command line arg
            bool fileNewComp = config.NewComp;// could be submitted as a command line arg
            float fileSupportAngle = config.SupportAngleDeg;
            bool fileRandomizeBoundaries = config.RandomizePolylists;
            bool fileNewRetraction = config.CUBE_NEW_RETRACTION;
            float fileHatchRetraction  = config.CUBE_HATCH_RETRACTION;
            float fileFillRetraction = config.CUBE_FILL_RETRACTION;           
            float fileFillSpacing = config.CUBE_FILL_SPACING;
            float fileFillDownSpacing = config.CUBE_FILL_DOWN_SPACING;
            float fileFillMinimum = config.CUBE_MIN_FILL_VECTOR;
            // With override off, PrintModels replaces the border, skin, raft and compensation
            // values set below with the config or profile values.
            bool fileOverrideConfigurationParams = false;
            // With Scale 1 and no rotation or translation, the only transforms applied below are
            // unit conversion and the shrink factors.
            float fileScale = 1.0f;
            float fileTranslateX = 0.0f;
            float fileTranslateY = 0.0f;
            float fileRotateX = 0.0f;
            float fileRotateY = 0.0f;
            float fileRotateZ = 0.0f;
            int fileNumberOfSkins = config.NumberOfSkins;

            LogMessage("Reading STL file: "+ stlFileName, LogFilePath);

            // Drops the models of any earlier build so that the new model becomes ModelList[0],
            // which names the output file.
            ModelList.Clear();
            // Everything from creating the Model to the last transform is inside this try, so any
            // exception becomes errorMessage and a return of 1.
            try
            {
                // Black; only ReadCreation and generated supports take the config colour.
                float[] fileModelColor = {0.0f, 0.0f, 0.0f};
                Model model = new Model(fileModelColor, fileDefaultCUBE_LAYER_THICKNESS, fileModelType, id);
                model.ModelName = stlFileName;
                model.ModelWorkName = WorkFileName( stlFileName);
                model.ModelNameOnly = Path.GetFileName(stlFileName);
                model.ModelUnits = units;

                model.OverrideConfigurationParams = fileOverrideConfigurationParams;
                model.MultipleBorders = fileCUBE_BOUNDARY;
                model.LineWidthCompensation = fileLineCompensation;
                model.MultipleBorderOffset = fileCUBE_BOUNDARY_OFFSET;
                model.NewComp = fileNewComp;
                model.CreateRaft = raft;
                model.CreateSupports = supports;
                model.SupportAngle = fileSupportAngle;
                model.RandomizeBoundaries = fileRandomizeBoundaries;
                model.NewRetraction = fileNewRetraction;
                model.HatchRetraction = fileHatchRetraction;
                model.FillRetraction = fileFillRetraction;
                model.FillDownSpacing = fileFillDownSpacing;
                model.FillSpacing = fileFillSpacing;
                model.FillMinimum = fileFillMinimum;
                model.Scale = fileScale;
                model.RotateX = fileRotateX; 
                model.RotateY = fileRotateY; 
                model.RotateZ = fileRotateZ; 
                model.TranslateX = fileTranslateX;
                model.TranslateY = fileTranslateY;
                model.NumberOfSkins = fileNumberOfSkins;

                LogMessage("Loading model file: "+ model.ModelName, LogFilePath);
                // ReadSTL returns the text OK on success and an error message otherwise. The
                // transforms below run on the Model in both cases, but only a successful one is
                // added to ModelList.
                string loadResult = model.ReadSTL(model.ModelName);
                // When the units differ from the platform's, geometry is scaled by 1/IN_MM for an
                // MM model on an inch platform, or by IN_MM the other way round, and unitScale
                // records the factor used. Here the model keeps its own ModelUnits value, unlike
                // ReadCreation, which relabels it.
                if (model.ModelUnits != config.DefaultUnits) {
                    if (model.ModelUnits == Units.MM) {
                        model.unitScale = 1.0F/model.IN_MM;
                        model.XYZScaleParts(1.0F/model.IN_MM, 1.0F/model.IN_MM, 1.0F/model.IN_MM);
                        // XYZScaleParts, ApplyModelMatrix and ResetMatrixList run as a set in
                        // every transform in this file; the matching field (Scale or the
                        // rotations) is then set back to its neutral value so the same change is
                        // not made a second time.
                        model.ApplyModelMatrix();
                        model.ResetMatrixList();
                        LogMessage("Model units MM, Platform units Inch; Model converted to inch.", LogFilePath);
                    }else {
                        model.unitScale = model.IN_MM;
                        model.XYZScaleParts(model.IN_MM, model.IN_MM, model.IN_MM);
                        model.ApplyModelMatrix();
                        model.ResetMatrixList();
                        LogMessage("Model units Inch, Platform units MM; Model converted to MM.", LogFilePath);
                    }
                }
                if (loadResult != "OK") {
                    LogMessage("Model load error: "+ loadResult, LogFilePath);
                    ret=1;
                    errorMessage = loadResult;
                }else {
                    ModelList.Add(model);
                }
                // The shrink factor is added to the scale minus one, not multiplied: with Scale 1
                // and ShrinkFactorX 1.005 the X factor is 1.005, and with Scale 2 it would be
                // 2.005. In this reader Scale is always 1, so the factors equal the config shrink
                // factors.
                if ((model.Scale != 1.0f) || (config.ShrinkFactorX != 1.0f) || (config.ShrinkFactorY != 1.0f) || (config.ShrinkFactorZ != 1.0f)) {
                    model.XYZScaleParts(model.Scale + config.ShrinkFactorX - 1.0f, model.Scale + config.ShrinkFactorY - 1.0f, model.Scale + config.ShrinkFactorZ - 1.0f);
                    model.ApplyModelMatrix();
                    model.ResetMatrixList();
                    model.Scale = 1.0f;
                }
                // Rotation goes through RotateAboutExtentsCenter with unit scale factors; the
                // angles are then cleared, as Scale is above.
                if (model.RotateX != 0.0F || model.RotateY != 0.0F || model.RotateZ != 0.0F) {
                    model.RotateAboutExtentsCenter(model.RotateX, model.RotateY , model.RotateZ, 1.0, 1.0, 1.0);
                    model.ApplyModelMatrix();
                    model.ResetMatrixList();
                    model.RotateX=0.0F;
                    model.RotateY=0.0F;
                    model.RotateZ=0.0F;
                }
            }catch( Exception e) {
                errorMessage = e.Message;
                LogMessage("Error: " + errorMessage, LogFilePath);
                ret=1;
            }
            return ret;
        }
        /// <summary>
        /// Loads every Model element of an XML job file into ModelList. Top-level settings (units,
        /// raft, supports, support angle, line width compensation) are written into the given
        /// Config, firmware_version into FirmwareVersion, and each key_id is appended to
        /// listDRMKeyValues. Elements inside a Model are collected into locals and turned into a
        /// Model when its end tag is read. Shrink factors come from the passed profile, not the
        /// Config. Returns 0, or 1 if a model failed to load or an exception stopped the reading;
        /// models finished before that stay in ModelList.
        /// </summary>
        private int readXmlFile( string xmlFileName , Config config, MaterialLayerThicknessDensityProfile materialLayerThicknessDensityProfile)
        {
            int returnCode = 0;
            string val;
            bool insideModel = false;
            int id = 0;
            string fileStlname = "";
            Units modelUnits = Units.MM;
            // Starting values for the per-model settings. They are not reset after each Model, so
            // a Model that omits an element takes the value left by the previous Model, for
            // example its scale or rotation.
            float fileDefaultCUBE_LAYER_THICKNESS = 0.25F;
            MODEL_TYPE fileModelType = MODEL_TYPE.STL;
            int fileCUBE_BOUNDARY = 1;
            float fileLineCompensation = 0.0F;
            float fileCUBE_BOUNDARY_OFFSET=0.4F;
            bool fileNewComp = false;
            bool raftOnOff = true;
            bool supportsOnOff = true;
            float fileSupportAngle = 30.0F;
            bool fileRandomizeBoundaries = false;
            bool fileNewRetraction = false;
            float fileHatchRetraction = 0.0F;
            float fileFillRetraction = 0.0F;

            float fileFillSpacing = 0.0F;
            float fileFillDownSpacing = 0.0F;
            float fileFillMinimum = 0.0F;
            bool fileOverrideConfigurationParams = false;
            float fileScale = 1.0F;
            float fileTranslateX = 0.0F;
            float fileTranslateY = 0.0F;
            float fileRotateX = 0.0F;
            float fileRotateY = 0.0F;
            float fileRotateZ = 0.0F;
            int fileNumberOfSkins = 2;

            LogMessage("Reading XML file: "+ xmlFileName, LogFilePath);

            // Clears the models of any earlier build, as readSTLFile does, so the first Model in
            // the file becomes ModelList[0].
            ModelList.Clear();
            // en-GB fixes '.' as the decimal separator whatever the machine's locale; a comma
            // counts as a thousands separator, so "1,5" parses as 15.
            CultureInfo ModelCulture = new CultureInfo("en-GB", false);
            try{
                using (XmlReader xmlReader = XmlReader.Create(xmlFileName)) {
                // Single forward pass over the file. Every block below first re-tests the reader's
                // position, because a ReadString in an earlier block has already moved the reader,
                // and then compares the element name. Top-level names are matched wherever they
                // appear, but per-model fields are taken only while insideModel is true.
                while (xmlReader.Read()) {

                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        // client_version is read past and not stored.
                        if (xmlReader.Name == "client_version") {
                            val = xmlReader.ReadString();
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "firmware_version") {
                            val = xmlReader.ReadString();
                            // firmware_version replaces FirmwareVersion, which is sent to the cube
                            // writer later in the build.
                            FirmwareVersion = val;
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "key_id") {
                            val = xmlReader.ReadString();
                            // Each key_id is appended, with no check for duplicates.
                            listDRMKeyValues.Add(val);
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "default_units") {
                            val = xmlReader.ReadString();
                            // Only the exact text MM selects millimetres; any other value,
                            // including mm or an empty element, selects inches.
                            if (val.CompareTo("MM") == 0){
                                config.DefaultUnits = Units.MM;
                            } else {
                                config.DefaultUnits = Units.Inch;
                            }
                        }
                    }
 
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "default_raft") {
                            val = xmlReader.ReadString();
                            // Convert.ToBoolean accepts True or False in any letter case; other
                            // text throws FormatException, which ends the whole read through the
                            // catch below with a return of 1.
                            config.CreateRaft = Convert.ToBoolean( val);
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "default_supports") {
                            val = xmlReader.ReadString();
                            config.CreateSupports = Convert.ToBoolean( val);
                        }
                    }

                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "default_support_angle") {
                            val = xmlReader.ReadString();
                            // Parsed as a float and cast to int, which drops the fraction: 30.7
                            // becomes 30.
                            config.SupportAngleDeg = (int)Convert.ToSingle( val, ModelCulture);
                        }
                    }

                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "default_linewidth_comp") {
                            val = xmlReader.ReadString();
                            config.LineWidthCompensation = Convert.ToSingle( val, ModelCulture);
                        }
                    }

                    // insideModel is set on a Model start tag and cleared on its end tag, so id,
                    // name, type and the other per-model elements are ignored outside a Model
                    // element.
                    if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Model") {
                        insideModel = true;
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "id") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                id = Convert.ToInt32( val);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "name") {
                            if (insideModel) {
                                // The name is used as given, not joined to the XML file's folder
                                // as ReadCreation does.
                                fileStlname = xmlReader.ReadString();
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "type") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                // Only the exact text STL_SUPPORTS marks a model as ready-made
                                // supports; such a model gets no support generation and no
                                // rewritten work file.
                                if (val.CompareTo("STL_SUPPORTS") == 0){
                                    fileModelType = MODEL_TYPE.STL_SUPPORTS;
                                } else {
                                    fileModelType = MODEL_TYPE.STL;
                                }
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "units") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                if (val.CompareTo("MM") == 0){
                                    modelUnits = Units.MM;
                                } else {
                                    modelUnits = Units.Inch;
                                }
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "override") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                // When true, PrintModels keeps this model's own borders, skins,
                                // compensation, raft and supports instead of the config or profile
                                // values, and _ctl2odf uses its own support angle.
                                fileOverrideConfigurationParams = Convert.ToBoolean( val);
                            }
                        }
                    }

                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "layer_thickness") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileDefaultCUBE_LAYER_THICKNESS = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "supports") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                supportsOnOff = Convert.ToBoolean( val);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "support_angle") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileSupportAngle = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "new_comp") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileNewComp = Convert.ToBoolean( val);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "raft") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                raftOnOff = Convert.ToBoolean( val);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "randomize") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileRandomizeBoundaries = Convert.ToBoolean( val);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "compensation") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileLineCompensation = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "boundaries") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                // Parsed with Convert.ToInt32, so a decimal value such as 2.0
                                // throws and stops the read.
                                fileCUBE_BOUNDARY= Convert.ToInt32(val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "numberOfSkins") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileNumberOfSkins = Convert.ToInt32(val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "offset") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileCUBE_BOUNDARY_OFFSET= Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
 
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "retraction") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileNewRetraction = Convert.ToBoolean( val);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "hatch_retraction") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileHatchRetraction = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "fill_retraction") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileFillRetraction = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "fill_spacing") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileFillSpacing = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "fill_down_spacing") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileFillDownSpacing = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "fill_minimum") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileFillMinimum = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "scale") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileScale = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "translateX") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileTranslateX = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "translateY") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileTranslateY = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "rotateX") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileRotateX = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "rotateY") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileRotateY = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "rotateZ") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileRotateZ = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
 
                    // The end tag completes one model: all values collected since the previous
                    // Model go into a new Model, its STL is loaded and transformed, and it is
                    // added to ModelList if the load returned OK.
                    if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "Model") {
                        insideModel = false;
 
                        float[] ModelColor = {0.0f, 0.0f, 0.0f};
                        // The id read from the file becomes the Model's id.
                        Model model = new Model(ModelColor, fileDefaultCUBE_LAYER_THICKNESS, fileModelType, id);
                        model.ModelName = fileStlname;
                        model.ModelWorkName = WorkFileName( fileStlname);
                        model.ModelNameOnly = Path.GetFileName(fileStlname);
                        model.ModelUnits = modelUnits;

                        model.OverrideConfigurationParams = fileOverrideConfigurationParams;
                        model.MultipleBorders = fileCUBE_BOUNDARY;
                        model.LineWidthCompensation = fileLineCompensation;
                        model.MultipleBorderOffset = fileCUBE_BOUNDARY_OFFSET;

                        model.NewComp = fileNewComp;
                        model.CreateRaft = raftOnOff;
                        model.CreateSupports = supportsOnOff;
                        model.SupportAngle = fileSupportAngle;
                        model.RandomizeBoundaries = fileRandomizeBoundaries;

                        model.NewRetraction = fileNewRetraction;
                        model.HatchRetraction = fileHatchRetraction;
                        model.FillRetraction = fileFillRetraction;
                        model.FillDownSpacing = fileFillDownSpacing;
                        model.FillSpacing = fileFillSpacing;
                        model.FillMinimum = fileFillMinimum;

                        model.Scale = fileScale;
                        model.RotateX = fileRotateX; 
                        model.RotateY = fileRotateY; 
                        model.RotateZ = fileRotateZ; 
                        model.TranslateX = fileTranslateX;
                        model.TranslateY = fileTranslateY;
                        model.NumberOfSkins = fileNumberOfSkins;
                        LogMessage("Loading model file: "+model.ModelName, LogFilePath);
                        string loadResult = model.ReadSTL(model.ModelName);
                        // Same unit conversion as in readSTLFile: MM models on an inch platform
                        // are scaled by 1/IN_MM and inch models on an MM platform by IN_MM.
                        if (model.ModelUnits != config.DefaultUnits) {
                            if (model.ModelUnits == Units.MM) {
                                model.unitScale = 1.0F/model.IN_MM;
                                model.XYZScaleParts(1.0F/model.IN_MM, 1.0F/model.IN_MM, 1.0F/model.IN_MM);
                                model.ApplyModelMatrix();
                                model.ResetMatrixList();
                                LogMessage("Model units MM, Platform units Inch; Model converted to inch.", LogFilePath);
                            }else {
                                model.unitScale = model.IN_MM;
                                model.XYZScaleParts(model.IN_MM, model.IN_MM, model.IN_MM);
                                model.ApplyModelMatrix();
                                model.ResetMatrixList();
                                LogMessage("Model units Inch, Platform units MM; Model converted to MM.", LogFilePath);
                            }
                        }
                        if (loadResult != "OK") {
                            LogMessage("Model load error: "+ loadResult, LogFilePath);
                            returnCode = 1;
                            errorMessage = loadResult;
                        }else {
                            ModelList.Add(model);
                        }
                        // Shrink factors here come from the material profile that NORLAVEXBuild
                        // passes in, which holds copies of the config values when there is no
                        // build style profile. Scale 1.5 with ShrinkFactorZ 1.01 gives a Z factor
                        // of 1.51.
                        if ((model.Scale != 1.0F) ||
                            (materialLayerThicknessDensityProfile.ShrinkFactorX != 1.0F) ||
                            (materialLayerThicknessDensityProfile.ShrinkFactorY != 1.0F) ||
                            (materialLayerThicknessDensityProfile.ShrinkFactorZ != 1.0F)) {
                            model.XYZScaleParts(model.Scale + materialLayerThicknessDensityProfile.ShrinkFactorX - 1.0f, 
                                                model.Scale + materialLayerThicknessDensityProfile.ShrinkFactorY - 1.0f, 
                                                model.Scale + materialLayerThicknessDensityProfile.ShrinkFactorZ - 1.0f);
                            model.ApplyModelMatrix();
                            model.ResetMatrixList();
                            model.Scale = 1.0F;
                        }
                        // Rotations are applied after scaling and are then cleared.
                        if (model.RotateX != 0.0F || model.RotateY != 0.0F || model.RotateZ != 0.0F) {
                            model.RotateAboutExtentsCenter(model.RotateX, model.RotateY , model.RotateZ, 1.0, 1.0, 1.0);
                            model.ApplyModelMatrix();
                            model.ResetMatrixList();
                            model.RotateX=0.0F;
                            model.RotateY=0.0F;
                            model.RotateZ=0.0F;
                        }
                    } 
                }
                xmlReader.Close();
                }
            }catch( Exception e) {
                // A parse error, a missing file or malformed XML ends here; models completed
                // before the failure remain in ModelList.
                errorMessage = e.Message;
                LogMessage("Error: " + errorMessage, LogFilePath);
                returnCode = 1;
            }
            return returnCode;
        }
 
        /// <summary>
        /// Runs native support-region generation for one model and returns true when ctl2odf
        /// returns 0. The argv-style array holds a program name, the model's CTL file, -p, the
        /// support style file and the model's work STL. Whether a build style profile is present
        /// decides which style file and which support angle are used.
        /// </summary>
        private bool _ctl2odf(Model model, Config m_Config, BuildStyleProfile buildStyleProfile, byte partIndex)
        {
            bool success;
            int returnCode;
            string[] string_data = new string[5];
            string_data[0] = "ctl2odfMain";
            string_data[1] = model.CTLFileName;
            string_data[2] = "-p";

            string supportTypePath = string.Empty;
            // Without a profile, the config's support style file is looked up in the folder of the
            // running assembly. With a profile, the Lines or Points file of its support material
            // profile is used. If that profile is null or the type is neither, the path stays
            // empty and ctl2odf receives an empty string.
            if (buildStyleProfile == null)
            {
                supportTypePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), m_Config.SupportStyleFile);
            }
            else if (buildStyleProfile.SupportMaterialLayerThicknessDensityProfile != null)
            {
                if (buildStyleProfile.SupportType == BuildStyleProfile.SupportType_.Lines)
                {
                    supportTypePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), buildStyleProfile.SupportMaterialLayerThicknessDensityProfile.SupportTypeLinesFileName);
                }
                else if (buildStyleProfile.SupportType == BuildStyleProfile.SupportType_.Points)
                {
                    supportTypePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), buildStyleProfile.SupportMaterialLayerThicknessDensityProfile.SupportTypePointsFileName);
                }
            }
            string_data[3] = supportTypePath;
            string_data[4] = model.ModelWorkName;

            int SupportAngle;
            // Order of precedence: the model's own angle when it overrides, then the config angle
            // when there is no profile, then the part profile's angle. Float angles are truncated,
            // so 45.9 becomes 45.
            if (model.OverrideConfigurationParams)
            {
                SupportAngle = (int)model.SupportAngle;
            }
            else if (buildStyleProfile == null)
            {
                SupportAngle = m_Config.SupportAngleDeg;
            }
            else
            {
                SupportAngle = (int)buildStyleProfile.PartMaterialLayerThicknessDensityProfile( partIndex).Support_AngleDeg;
            }

            // GridSize always comes from the config, even with a profile; beam and Z layer
            // compensation, minimum support height and minimum part Z are all passed as 0.
            int GridSize = m_Config.GridSize;
            float BeamCompensation = 0.0F;
            float ZLayerCompensation = 0.0F;
            string supportStyleExtension = ".srg";      
            if (supportStyleExtension == ".srg") {
                m_SupportPattern = SUPPORTTYPE.CURTAIN_SUPPORTS;
            }else if (supportStyleExtension == ".frg") {
                m_SupportPattern = SUPPORTTYPE.FINEPOINT_SUPPORTS;
            }
            float MinimumSupportHeight = 0.0F;
            float MinZOfPart = 0.0F;
            // Both license arguments are passed as LICENSE_OFF, value 1.
            LICENSE LicenseAlign = LICENSE.LICENSE_OFF;;
            LICENSE LicenseOptoform = LICENSE.LICENSE_OFF;
            // A freshly built ModelMatrix is passed, not the model's CurrentMatrix; WriteSTL has
            // already applied CurrentMatrix to every vertex of the work STL.
            ModelMatrix matrix= new ModelMatrix();
            SetSupportGenerationParams( m_Config.RemoveOverhangRegions, m_Config.OverhangRegionThresholdMM);
            // 5 is the length of string_data, and the final true is the GenerateCTLfile flag.
            returnCode = ctl2odf(5, string_data, SupportAngle, GridSize, BeamCompensation, ZLayerCompensation, (int)m_SupportPattern, 
				MinimumSupportHeight, MinZOfPart, (int)LicenseAlign, (int)LicenseOptoform, (int)model.ModelUnits, true, matrix.fMatrixData);
            if (returnCode == 0) success = true;
		    else success = false;

            return success;
        }
        /// <summary>
        /// Turns the output of the region step into support geometry and returns true when
        /// GenerateDefaults returns 0. PrintModels calls it only after _ctl2odf has succeeded for
        /// the same model. The build volume passed is the config extents.
        /// </summary>
        private bool _GenerateDefaults(Model model, Config m_Config, BuildStyleProfile buildStyleProfile)
        { 
		    bool success;
            int returnCode;
            string[] string_data = new string[4];
            string_data[0] = "GenerateDefaultsMain";
            string_data[1] = model.ODFFileName;
            string_data[2] = "-p";
            // Here the config's SupportStyleFile is passed as stored, not joined to the assembly
            // folder as _ctl2odf does, and it is used even when a build style profile is given.
            string_data[3] = m_Config.SupportStyleFile;
		    // Pattern 0 has the same value as SUPPORTTYPE.CURTAIN_SUPPORTS.
		    int SupportPattern = 0;
            int MachineType = 23;
            int ResinType = 0;
            float MaxX = m_Config.BuildExtentX;
            float MaxY = m_Config.BuildExtentY;
            float MaxZ = m_Config.BuildExtentZ;
            float MinimumSupportHeight = 0.0F;
            float MinZOfPart = 0.0F;
            float LayerThickness;
            // The config or profile layer thickness is divided by IN_MM, the same factor the
            // readers use for unit conversion.
            if (buildStyleProfile == null)
            {
                LayerThickness = m_Config.CUBE_LAYER_THICKNESS/model.IN_MM;
            }
            else
            {
                LayerThickness = buildStyleProfile.LayerThickness/model.IN_MM;
            }
            // All three license arguments are 1, the same value as LICENSE.LICENSE_OFF.
            int LicenseAlign = 1;
            int LicenseHearingAid = 1;
            int LicenseOptoform = 1;
            returnCode = GenerateDefaults(4, string_data, SupportPattern, MachineType, ResinType, 
			    MaxX, MaxY, MaxZ, MinimumSupportHeight, MinZOfPart, LayerThickness, LicenseAlign, LicenseHearingAid, LicenseOptoform);
            if (returnCode == 0) success = true;
		    else success = false;
		    return success;
        }
        // We use this delegate to define the progress call back
		public delegate void OnProgressUpdateDelegate(string phase, int percent);
        // Now we define the event that externals will be using whenever we want to communicate 
		// with the outside world
        public event OnProgressUpdateDelegate OnProgressUpdate;

        /// <summary>
        /// Runs the native stages for all models in ModelList and writes CubeFileName. Phase one
        /// generates supports for each eligible part, phase two slices every model and adds it to
        /// the cube writer, and phase three sets machine parameters and creates the file. Each
        /// phase runs only if the one before it left ret at 0 and no abort arrived. Support models
        /// are removed from ModelList before the method returns, whatever the outcome. Returns 0 on
        /// success, 1 for a support failure, or the slicer, AddSliceModel or file creation status.
        /// </summary>
        private int PrintModels( string CubeFileName, Config m_Config, PrinterConfig printerConfig, BuildStyleProfile buildStyleProfile, byte partIndex)
        {
            // Support models are gathered here and added to ModelList only after the loop, because
            // adding to an ArrayList while foreach walks it makes the enumerator throw
            // InvalidOperationException.
            ArrayList supportModels = new ArrayList();
            int ret = 0;
            // Stays null without a build style profile; every use below is on a branch that has a
            // profile, except CreateSliceParamsFile, which then receives null.
            MaterialLayerThicknessDensityProfile partProfile = null;
            if (buildStyleProfile != null)
            {
                partProfile = buildStyleProfile.PartMaterialLayerThicknessDensityProfile(partIndex);
            }
            //Create supports
            bool regionsGenerated, supportsGenerated;
            regionsGenerated = supportsGenerated = false;
            // A model is skipped when its own override turns supports off, when there is no
            // profile and the config turns them off, or when the profile's support material is
            // named None. With such a profile, only overriding models with CreateSupports true get
            // supports.
            foreach (Model model in ModelList) {
                if (model.OverrideConfigurationParams) {
                    if (model.CreateSupports == false) {
                        continue;
                    }
                }
                else if( buildStyleProfile == null)
                {
                    if (m_Config.CreateSupports == false) {
                        continue;
                    }
                }
                else if( buildStyleProfile.SupportMaterialProfileName == "None")
                {
                    continue;
                }

                if (abortPrint) break;
                // Models already marked STL_SUPPORTS are supports themselves and get none of their
                // own.
                if (model.ModelType != MODEL_TYPE.STL_SUPPORTS) {
                    regionsGenerated = _ctl2odf( model, m_Config, buildStyleProfile, partIndex);
                    if (regionsGenerated) {
                        LogMessage("Generating supports: "+  model.ModelNameOnly, LogFilePath);
                        // Support generation reports only 0 before the native call and 100 after
                        // it.
                        if( OnProgressUpdate != null)
                        {
                            OnProgressUpdate( "Generating supports", 0);
                        }
                        supportsGenerated = _GenerateDefaults( model, m_Config, buildStyleProfile);
                        if( OnProgressUpdate != null)
                        {
                            OnProgressUpdate( "Generating supports", 100);
                        }
                        if( supportsGenerated) {
                            // The support file name is the work name with its extension replaced:
                            // gear_build.stl gives gear_build_s.stl.
                            string fileWorkName = model.ModelWorkName;
                            fileWorkName = fileWorkName.Remove(fileWorkName.LastIndexOf('.')) + "_s.stl";

                            // Colour bytes become fractions from 0 to 1: a red of 255 gives 1.0
                            // and a red of 128 about 0.502.
                            float[] ModelColor = {m_Config.ModelColor.red/255F, m_Config.ModelColor.green/255F, m_Config.ModelColor.blue/255F};
                            Model supportModel;
                            if (buildStyleProfile == null)
                            {
                                // Supports get id -1 and the config or profile layer thickness.
                                supportModel = new Model(ModelColor, m_Config.CUBE_LAYER_THICKNESS, MODEL_TYPE.STL_SUPPORTS, -1);
                            }
                            else
                            {
                                supportModel = new Model(ModelColor, buildStyleProfile.LayerThickness, MODEL_TYPE.STL_SUPPORTS, -1);
                            }

                            // Name and work name are the same file, so CleanUpPrint deletes it
                            // through the work-name check; its STL_SUPPORTS check on ModelName
                            // then finds no file, and FileInfo.Delete does nothing for a missing
                            // file.
                            supportModel.ModelName = fileWorkName;
                            supportModel.ModelWorkName = fileWorkName;
                            // Units and unitScale are copied from the part the supports belong to.
                            supportModel.ModelUnits = model.ModelUnits;
                            supportModel.unitScale = model.unitScale;
                            supportModels.Add(supportModel);
                            // The ODF and CTL intermediates are deleted as soon as the supports
                            // exist; only IOException is caught, so other errors, such as denied
                            // access, reach the caller.
                            if( m_Config.CubifyCleanUp)
                            {
                                FileInfo ODFfile = new FileInfo( model.ODFFileName);
                                try{
                                    ODFfile.Delete();
                                } catch(  IOException ioErr){
                                    LogMessage("Error deleting intermediate file: " + ioErr.Message, LogFilePath);
                                }
                                FileInfo CTLfile = new FileInfo( model.CTLFileName);
                                try{
                                    CTLfile.Delete();
                                } catch(  IOException ioErr){
                                    LogMessage("Error deleting intermediate file: " + ioErr.Message, LogFilePath);
                                }
                            }
                                
                        }else {
                            // A failure sets ret to 1, but the loop goes on with the remaining
                            // models; slicing is then skipped for all of them.
                            ret=1;
						    LogMessage("Error generating supports.", LogFilePath);
                        }
                    }else {
                        ret=1;
						LogMessage("Error generating support regions.", LogFilePath);
                    }
                    if (abortPrint) break;
                }           
            }

            foreach( Model model in supportModels) {
                ModelList.Add(model);
            }
            
            int shellBorders = 0;
            // Slicing runs only if every support step succeeded.
            if(ret == 0) {
                foreach (Model model in ModelList) {
                    if (abortPrint) break;
                    // Models without override take their raft, borders, offset, compensation,
                    // randomising, skins and new-compensation flag from the config, or from the
                    // part profile when one is given; overriding models keep what the reader set.
                    if (!model.OverrideConfigurationParams) {
                        if (buildStyleProfile == null)
                        {
                            model.CreateRaft = m_Config.CreateRaft;
                            
                            // The border count follows the shell setting: the thin count is the
                            // starting value, and Medium or Thick replace it with their own config
                            // counts.
                            shellBorders = m_Config.CUBE_THIN_SHELL;
                            if (m_Config.OutsideShell == Cubify.OUTSIDESHELL.Medium) {
                                shellBorders = m_Config.CUBE_MEDIUM_SHELL;
                            }
                            else if (m_Config.OutsideShell == Cubify.OUTSIDESHELL.Thick) {
                                shellBorders = m_Config.CUBE_THICK_SHELL;
                            }
                            model.MultipleBorders = shellBorders;
	                        
                            model.MultipleBorderOffset = (float)m_Config.MultipleBoundersOffset;
                            model.LineWidthCompensation = m_Config.LineWidthCompensation;
                            model.RandomizeBoundaries = m_Config.RandomizePolylists;
                            model.NumberOfSkins = m_Config.NumberOfSkins;
                            model.NewComp = m_Config.NewComp;
                        }
                        else
                        {
                            // With a profile, a raft is made unless the raft material is named
                            // None.
                            model.CreateRaft = buildStyleProfile.RaftMaterialProfileName != "None";
                            model.MultipleBorders = partProfile.MultipleBoundaries;
	                        model.MultipleBorderOffset = partProfile.MultipleBoundersOffset;
                            model.LineWidthCompensation = partProfile.LineWidthCompensation;
                            model.RandomizeBoundaries = partProfile.RandomizePolylists;
                            model.NumberOfSkins = partProfile.MultipleSkins;
                            model.NewComp = partProfile.NewComp;

                        }
                    }
                    // The three names are emptied before CreateSliceParamsFile so that
                    // CleanUpPrint, which skips empty names, acts only on names set during this
                    // pass.
                    model.sliMessageFileName ="";
                    model.sliFileName = "";
                    model.crgFileName = "";
                    model.CreateSliceParamsFile(model.ModelWorkName, model.ModelType, partProfile);
                    LogMessage("Preparing: " + model.ModelName, LogFilePath);
                    if( OnProgressUpdate != null)
                    {
                        OnProgressUpdate( "Preparing slice", 0);
                    }
                    // The slicer runs asynchronously. The code waits 2 s, then polls until the
                    // first layer is reported, because the total layer count is read only after
                    // that; a failure the slicer reports, or an abort, ends the wait too.
                    zsliceAPI( model.crgFileName);
                    Thread.Sleep(2000);
                    while( getCurrentLayerAPI() < 1 && getSliceStatusAPI() <= 0 && !abortPrint) Thread.Sleep(1000);
                    int totalLayers = getTotalLayersAPI();
                    float percent = 0.0F;
                    // Percent is the current layer over the total: layer 45 of 180 gives 25. The
                    // loop ends at totalLayers - 1, on a positive slicer status, or on abort.
                    while( getCurrentLayerAPI() < (totalLayers - 1) && getSliceStatusAPI() <= 0 && !abortPrint) {
                        percent = ((float)getCurrentLayerAPI()/totalLayers)*100;
                        if( OnProgressUpdate != null)
                        {
                            OnProgressUpdate( "Slicing layers", (int)percent);
                        }
                        Thread.Sleep(1000);
                    }
                    // On abort the loop ends without adding this model to the writer; the cleanup
                    // block below still runs.
                    if( abortPrint) break;
                    if( OnProgressUpdate != null)
                    {
                        OnProgressUpdate( "Slicing layers", 100);
                    }

                    waitForSliceToComplete( 0);
                    // The slicer status replaces ret. A nonzero value ends the loop, and no output
                    // file is written.
                    ret = getSliceStatusAPI();
                    if( abortPrint || ret != 0) break;
                    if (ret == 0) {
                        if (buildStyleProfile == null)
                        {
                            float fillSpacingToUse = 0.0f;
                            // Fill spacing follows the PrintFill setting: High takes
                            // CUBE_LOW_HATCH, SemiSolid takes CUBE_HIGH_HATCH, and any other value
                            // takes CUBE_MEDIUM_HATCH.
                            if (m_Config.PrintFill == PRINTFILL.High) {
                                fillSpacingToUse = m_Config.CUBE_LOW_HATCH;
                            } else if (m_Config.PrintFill == PRINTFILL.SemiSolid) {
                                fillSpacingToUse = m_Config.CUBE_HIGH_HATCH;
                            } else {
                                fillSpacingToUse = m_Config.CUBE_MEDIUM_HATCH;
                            }
                            LogMessage("Adding Slice File: " + model.sliFileName, LogFilePath);
                            // Without a profile, the three raft spacings are fixed at 4, 2 and 1.
                            ret = AddSliceModel(
                                model.sliFileName,
                                m_Config.CUBE_FILL_SPACING,
                                m_Config.CUBE_FILL_DOWN_SPACING,
                                m_Config.CUBE_FILL_DOWN_ANGLE,
                                fillSpacingToUse,
                                m_Config.CUBE_MIN_FILL_VECTOR,
                                m_Config.CUBE_FILL_RETRACTION,
                                m_Config.CUBE_HATCH_RETRACTION,
                                m_Config.CUBE_NEW_RETRACTION,
                                4.0F, 2.0F, 1.0F //raft base, raft platform, raft interface
                                );
                        }
                        else
                        {
                            LogMessage("Adding Slice File: " + model.sliFileName, LogFilePath);
                            // With a profile, fill and retraction values come from the part
                            // profile and raft spacings from the raft profile.
                            ret = AddSliceModel(
                                model.sliFileName,
                                partProfile.FillSpacing,
                                partProfile.DownSpacing,
                                partProfile.FillDownAngle,
                                partProfile.HatchSpacing,
                                partProfile.MinFillVector,
                                partProfile.FillRetraction,
                                partProfile.HatchRetraction,
                                partProfile.NewRetraction,
                                buildStyleProfile.RaftMaterialLayerThicknessDensityProfile.Raft_Platform_Spacing,
                                buildStyleProfile.RaftMaterialLayerThicknessDensityProfile.Raft_Spacing,
                                buildStyleProfile.RaftMaterialLayerThicknessDensityProfile.Raft_Interface_Spacing
                                );
                        }

                        if( abortPrint) break;
                        // A nonzero AddSliceModel result is logged and stops the loop; ret keeps
                        // the value, so no file is created.
                        if (ret != 0) {
                            LogMessage("Slice File Load Error: " + ret.ToString() + " " + model.sliFileName, LogFilePath);
                            break;
                        }
                    }
                }
            }
            
            if( !abortPrint && ret == 0)
            {
                // The SET_ calls apply only without a profile; with one, CreateCubeFile3 receives
                // the printer config and profiles instead.
                if (buildStyleProfile == null)
                {
                    SET_CUBE_MIN_LAYER_TIME(m_Config.CUBE_MIN_LAYER_TIME, m_Config.QuickLayerMaxTime, m_Config.QuickLayerTemperature, m_Config.QuickLayerDwellTime);
                    SET_CUBE_JUMP_SPEED( m_Config.CUBE_JUMP_SPEED);
                    SET_CUBE_DRAW_RAFT_PART_SPEED( m_Config.CUBE_DRAW_RAFT_PART_SPEED);
                    SET_CUBE_DRAW_RAFT_PLATFORM_SPEED( m_Config.CUBE_DRAW_RAFT_PLATFORM_SPEED);
                    SET__CUBE_DRAW_RAFT_SPEED( m_Config.CUBE_DRAW_RAFT_SPEED);
                    SET_CUBE_DRAW_FILL_SPEED( m_Config.CUBE_DRAW_FILL_SPEED);
                    SET_CUBE_DRAW_HATCH_SPEED( m_Config.CUBE_DRAW_HATCH_SPEED);
                    SET_CUBE_DRAW_SUPPORT_SPEED( m_Config.CUBE_DRAW_SUPPORT_SPEED);
                    SET_CUBE_DRAW_BORDER_SPEED( m_Config.CUBE_DRAW_BORDER_SPEED);
                    SET_CUBE_DRAW_SHORT_SPEED( m_Config.CUBE_DRAW_SHORT_SPEED);
                    SET_CUBE_INITIAL_DWELL_TIME( m_Config.CUBE_INITIAL_DWELL_TIME);
                    SET_CUBE_DRAW_NO_RAFT_FIRSTLAYER_BORDER_SPEED( m_Config.CUBE_DRAW_NO_RAFT_FIRSTLAYER_BORDER_SPEED);
                    SET_CUBE_DRAW_NO_RAFT_FIRSTLAYER_FILL_SPEED( m_Config.CUBE_DRAW_NO_RAFT_FIRSTLAYER_FILL_SPEED);
                    SET_CUBE_DRAW_RAFT_PART_EXTRUDER_SPEED( m_Config.CUBE_DRAW_RAFT_PART_EXTRUDER_SPEED);
                    SET_CUBE_DRAW_RAFT_PLATFORM_EXTRUDER_SPEED( m_Config.CUBE_DRAW_RAFT_PLATFORM_EXTRUDER_SPEED);
                    SET__CUBE_DRAW_RAFT_EXTRUDER_SPEED( m_Config.CUBE_DRAW_RAFT_EXTRUDER_SPEED);
                    SET_CUBE_DRAW_FILL_EXTRUDER_SPEED( m_Config.CUBE_DRAW_FILL_EXTRUDER_SPEED);
                    SET_CUBE_DRAW_HATCH_EXTRUDER_SPEED( m_Config.CUBE_DRAW_HATCH_EXTRUDER_SPEED);
                    SET_CUBE_DRAW_SUPPORT_EXTRUDER_SPEED( m_Config.CUBE_DRAW_SUPPORT_EXTRUDER_SPEED);
                    SET_CUBE_DRAW_BORDER_EXTRUDER_SPEED( m_Config.CUBE_DRAW_BORDER_EXTRUDER_SPEED);
                    SET_CUBE_DRAW_SHORT_EXTRUDER_SPEED( m_Config.CUBE_DRAW_SHORT_EXTRUDER_SPEED);
                    SET_CUBE_EXTRUDER_1_BUILD_TEMP( m_Config.CUBE_EXTRUDER_1_BUILD_TEMP);
                    SET_CUBE_EXTRUDER_2_BUILD_TEMP( m_Config.CUBE_EXTRUDER_2_BUILD_TEMP);
                }

                // The firmware version and every DRM key are registered before the file is
                // created.
                SetFirmwareVersion(  FirmwareVersion);
                foreach( String drmKey in listDRMKeyValues) {
                    AddDRM( drmKey);
                }

                LogMessage("Generating cube file: " + CubeFileName, LogFilePath);
                // ModelList[0] decides the units code sent to the writer for the whole file.
                Model modelInfo = (Model)ModelList[0];
                int createStatus;
                if (buildStyleProfile == null)
                {
                    createStatus = CreateCubeFile( CubeFileName, m_Config.BuildExtentX, m_Config.BuildExtentY, 
                        (int)modelInfo.ModelUnits, licensKeyEnable);
                }
                else
                {
                    // With a profile, the file is written by CreateCubeFile3 of a new
                    // CWindowsBuildSystemInterfaceApp, which also receives the printer config, the
                    // profile and the part index.
                    CWindowsBuildSystemInterfaceApp buildApp = new CWindowsBuildSystemInterfaceApp();
                    createStatus = buildApp.CreateCubeFile3( CubeFileName, m_Config.BuildExtentX, m_Config.BuildExtentY,
                        (int)modelInfo.ModelUnits, licensKeyEnable, printerConfig, buildStyleProfile, partIndex);
                }
                ret = createStatus;

                if (createStatus == 0)
                {
                    LogMessage("Process completed successfully", LogFilePath);
                }

                //If we were not told to abort the build, and it wasn't aborted while preparing and constructing the model then set the progress to 100
                if (!abortPrint && ret == 0 && OnProgressUpdate != null)
                {
                    // Listeners get the Build complete phase, with percent 0, only when the file
                    // was created without an abort.
                    OnProgressUpdate( "Build complete", 0);
                }            
            }

            // The two-second pause runs on every path, success, failure or abort, before cleanup.
            Thread.Sleep(2000);
            
            // An abort cleans up too, on the caller's thread: one at a time over ModelList.
            lock (ModelList) {
                // Intermediate files are deleted here only when CubifyCleanUp is set, while
                // AbortBuild deletes them regardless.
                if( m_Config.CubifyCleanUp) {
                    CleanUpPrint();
                }
                //Remove supports
                for (int i = ModelList.Count-1; i >= 0; i--) {
                    Model modelInfo = (Model) ModelList[i];
                    if (modelInfo.ModelType == MODEL_TYPE.STL_SUPPORTS) {
                        ModelList.RemoveAt(i);
                    }
                }
            }

            return ret;
        }
        /// <summary>
        /// Stops a build that is running. abortPrint is set first so PrintModels' loops stop at
        /// their next check; then ctl2odf, GenerateDefaults, the slicer and the cube writer are
        /// each told to stop, with 500 ms between calls, about two seconds in all. Intermediate
        /// files are then deleted whatever CubifyCleanUp says, and support models are removed from
        /// ModelList under its lock.
        /// </summary>
        public void AbortBuild()
        {
            abortPrint = true; 
            AbortCtl2odf( true);
            Thread.Sleep(500);
            AbortGenDefaults( true);
            Thread.Sleep(500);
            zsliceAbortAPI(  1 );
            Thread.Sleep(500);
            ConvergeAbort(  1  );
            Thread.Sleep(500);
            // The lock serialises this block with PrintModels' own cleanup block; the build's
            // other loops over ModelList do not take it.
            lock (ModelList) {
                CleanUpPrint();
                //Remove supports
                for (int i = ModelList.Count-1; i >= 0; i--) {
                    Model modelInfo = (Model)ModelList[i];
                    if (modelInfo.ModelType == MODEL_TYPE.STL_SUPPORTS) {
                        ModelList.RemoveAt(i);
                    } 
                }
            }
        }

        /// <summary>
        /// Deletes each model's work STL, slice message, slice and crg files when their names are
        /// set, plus the file named by ModelName for support models. Both callers hold the lock on
        /// ModelList. FileInfo.Delete does nothing for a missing file, and only IOException is
        /// caught and logged, so other exceptions propagate.
        /// </summary>
        private void CleanUpPrint()
        {
            foreach (Model model in ModelList)
            {
                if (model.ModelWorkName != "")
                {
                    FileInfo STLworkFile = new FileInfo(model.ModelWorkName);
                    try
                    {
                        STLworkFile.Delete();
                    }
                    catch (IOException ioErr)
                    {
                        LogMessage("Error deleting intermediate file: " + ioErr.Message, LogFilePath);
                    }
                }
                if (model.sliMessageFileName != "")
                {
                    FileInfo sliMessageFile = new FileInfo(model.sliMessageFileName);
                    try
                    {
                        sliMessageFile.Delete();
                    }
                    catch (IOException ioErr)
                    {
                        LogMessage("Error deleting intermediate file: " + ioErr.Message, LogFilePath);
                    }
                }
                if (model.sliFileName != "")
                {
                    FileInfo sliFile = new FileInfo(model.sliFileName);
                    try
                    {
                        sliFile.Delete();
                    }
                    catch (IOException ioErr)
                    {
                        LogMessage("Error deleting intermediate file: " + ioErr.Message, LogFilePath);
                    }
                }
                if (model.crgFileName != "")
                {
                    FileInfo crgFile = new FileInfo(model.crgFileName);
                    try
                    {
                        crgFile.Delete();
                    }
                    catch (IOException ioErr)
                    {
                        LogMessage("Error deleting intermediate file: " + ioErr.Message, LogFilePath);
                    }
                }
                // For a model of type STL_SUPPORTS, the file named by ModelName is deleted too:
                // for generated supports that is the _s.stl file, and for a model given that type
                // in a job file it is the file the model was loaded from.
                if (model.ModelType == MODEL_TYPE.STL_SUPPORTS)
                {
                    FileInfo STLSupportsFile = new FileInfo(model.ModelName);
                    try
                    {
                        STLSupportsFile.Delete();
                    }
                    catch (IOException ioErr)
                    {
                        LogMessage("Error deleting intermediate file: " + ioErr.Message, LogFilePath);
                    }
                }
            }
        }
        /// <summary>
        /// Lays the models out in rows on the platform and then centres the group. The row height
        /// is the largest Y size of any model. Models go left to right with xSpacing between them,
        /// and a model that would pass the platform's X extent starts a new row. Each model is
        /// moved in Z by its negated minimum Z plus 0.0001.
        /// </summary>
        private void autoPartPlacement(float xSpacing, float ySpacing)
        {
            float x = 0.0F;
            float y = 0.0F;
            float modelHeightY = -1.0e30F;
            foreach (Model model in ModelList)
            {
                if ((model.MaxExtents[1] - model.MinExtents[1]) > modelHeightY)
                {
                    modelHeightY = model.MaxExtents[1] - model.MinExtents[1];
                }
            }
            float minx, miny, maxx;
            foreach (Model model in ModelList)
            {
                minx = model.MinExtents[0];
                miny = model.MinExtents[1];
                maxx = model.MaxExtents[0];
                // Example with a platform 150 wide and spacing 5: a part 60 wide goes at x 0 and x
                // becomes 65; a part 70 wide fits at 65 because 135 is within 150, and x becomes
                // 140; a part 20 wide would reach 160, so y grows by the row height plus 5 and x
                // restarts at 0.
                if ((x + (maxx - minx)) > m_PlatformExtents[0])
                {
                    y += modelHeightY + ySpacing;
                    x = 0.0F;
                }
                // The move places the model's minimum X and Y corner at the current x and y.
                model.RelativeTranslate(x - minx, y - miny, -model.MinExtents[2]+0.0001F);
                x += (maxx - minx) + xSpacing;
            }

            //Recenter based on extents
            float minXGlobal = 1.0e30F;
            // Centring moves the middle of the combined X and Y extents to the platform centre: if
            // the models span X 0 to 135 on a platform 150 wide, xOffset is 75 - 67.5 = 7.5. With
            // an empty ModelList the loops do nothing.
            float minYGlobal = 1.0e30F;
            float maxXGlobal = -1.0e30F;
            float maxYGlobal = -1.0e30F;
            float xOffset, yOffset;
            foreach (Model model in ModelList)
            {
                if (model.MinExtents[0] < minXGlobal)
                {
                    minXGlobal = model.MinExtents[0];
                }
                if (model.MinExtents[1] < minYGlobal)
                {
                    minYGlobal = model.MinExtents[1];
                }
                if (model.MaxExtents[0] > maxXGlobal)
                {
                    maxXGlobal = model.MaxExtents[0];
                }
                if (model.MaxExtents[1] > maxYGlobal)
                {
                    maxYGlobal = model.MaxExtents[1];
                }
            }
            xOffset = m_PlatformExtents[0] / 2 - (maxXGlobal + minXGlobal) / 2;
            yOffset = m_PlatformExtents[1] / 2 - (maxYGlobal + minYGlobal) / 2;

            foreach (Model model in ModelList)
            {
                model.RelativeTranslate(xOffset, yOffset);
            }
        }

        /// <summary>
        /// Writes the model's triangles, transformed by CurrentMatrix, to its work file and returns
        /// OK or the exception message. Output goes out in buffers: first a header buffer, then one
        /// buffer per chunk of facets, each padded with zeros to a multiple of 8 bytes. Each buffer
        /// is pinned and passed to SaveEncryptFile with the work file name and the unscrambled key,
        /// and is also written by the BinaryWriter that holds the file open. The model's modified
        /// flags are cleared whether or not the write succeeds.
        /// </summary>
        private string WriteSTL(Model model)
        {
            Triangle tri;
            BinaryWriter Writer =null;

            float[] vertex = new float[3];
            float[] transformedVertex = new float[3];
            int size;
            int i, j;
            int facetsLeft;
            int chunk;
            byte[] bytes;

            // The 84-byte array holds the model's 80 header bytes followed by four zero bytes; the
            // triangle count is then appended, so the first buffer is 88 bytes, already a multiple
            // of 8.
            byte[] header = new byte[84];
            for(  i = 0; i < 84; i++) {
                header[i] = 0;
            }
            for( i = 0; i < 80; i++) {
                header[i] = model.m_header[i];
            }
            // Facets are written in chunks of 0x4000 (16384). A model with 40000 triangles is
            // written as 16384 + 16384 + 7232. Facet index i + chunk * writeSize walks through
            // m_Triangles in order.
            int writeSize = 0x4000;		
            vertex[0] = vertex[1] = vertex[2] = 0.0f;

            MemoryStream memStream = new MemoryStream();
           
            try {
                // FileMode.Create truncates any existing work file of the same name.
                using (Writer = new BinaryWriter(File.Open(model.ModelWorkName, FileMode.Create)))
                {
                    memStream.Write(header, 0, 84);
                    size =  80;

                    bytes = BitConverter.GetBytes(model.m_NumberOfTriangles);
                    memStream.Write(bytes, 0, 4);
                    size += 4;

                    //prepare data for encryption
                    bytes = memStream.ToArray();
                    // Pinned so the address handed to native code stays valid while the buffer is
                    // read; the handle is freed right after the writes.
                    GCHandle gch = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                    IntPtr bufferAddress = gch.AddrOfPinnedObject();
                    SaveEncryptFile(model.ModelWorkName, bufferAddress, bytes.Length, (BlowFishCSharp.Blowfish.UnScrambleKey(keyString)));
                    Writer.Write(bytes, 0, bytes.Length);
                    gch.Free();

                    facetsLeft = model.m_NumberOfTriangles;
                    int numberOfFacets = 0;
                    chunk = 0;
                    while (facetsLeft > 0)
                    {
                        if (facetsLeft > writeSize)
                        {
                            numberOfFacets = writeSize;
                            facetsLeft -= writeSize;
                        }
                        else
                        {
                            numberOfFacets = facetsLeft;
                            facetsLeft = 0;
                        }

                        // clear the memory stream for each loop
                        memStream.Seek(0, SeekOrigin.Begin);
                        // Truncating the stream keeps each buffer to the facets of its own chunk.
                        memStream.SetLength(0);

                        // loop through all the polygons in the group.
                        size = 0;
                        for (i = 0; i < numberOfFacets; i++)
                        {

                            tri = new Triangle(model.m_Triangles[i + chunk * writeSize]);

                            for (j = 0; j < 3; j++)
                            {
                                vertex[0] = tri.Vertices[j].x;
                                vertex[1] = tri.Vertices[j].y;
                                vertex[2] = tri.Vertices[j].z;
                                // Each vertex goes through CurrentMatrix, so placement moves not
                                // yet baked into the triangles still reach the file geometry.
                                model.CurrentMatrix.GetTransformedVertex(vertex, transformedVertex);
                                tri.Vertices[j].x = transformedVertex[0];
                                tri.Vertices[j].y = transformedVertex[1];
                                tri.Vertices[j].z = transformedVertex[2];
                            }
                            // The normal is recomputed from the moved vertices, because a rotation
                            // changes it.
                            tri.normal = tri.find_normal();

                            bytes = BitConverter.GetBytes(tri.normal.x);
                            memStream.Write(bytes, 0, 4);

                            bytes = BitConverter.GetBytes(tri.normal.y);
                            memStream.Write(bytes, 0, 4);

                            bytes = BitConverter.GetBytes(tri.normal.z);
                            memStream.Write(bytes, 0, 4);

                            // Each facet takes 50 bytes: three floats of normal, nine floats of
                            // vertices and a two-byte attribute.
                            for (j = 0; j < 3; j++)
                            {
                                bytes = BitConverter.GetBytes(tri.Vertices[j].x);
                                memStream.Write(bytes, 0, 4);
                                bytes = BitConverter.GetBytes(tri.Vertices[j].y);
                                memStream.Write(bytes, 0, 4);
                                bytes = BitConverter.GetBytes(tri.Vertices[j].z);
                                memStream.Write(bytes, 0, 4);
                            }

                            bytes = BitConverter.GetBytes(tri.attribute);
                            memStream.Write(bytes, 0, 2);
                            size += 50;
                        }

                        // pad with 0's to get a size divisible by 8

                        int remainAfter8 = (size & 7);
                        byte[] zeroByte = new byte[1];
                        zeroByte[0] = 0;
                        if (remainAfter8 > 0)
                        {
                            for (int k = 0; k < (8 - remainAfter8); k++)
                            {
                                memStream.Write(zeroByte, 0, 1);
                                size++;
                            }
                        }

                        bytes = memStream.ToArray();
                        gch = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                        bufferAddress = gch.AddrOfPinnedObject();
                        SaveEncryptFile(model.ModelWorkName, bufferAddress, bytes.Length, (BlowFishCSharp.Blowfish.UnScrambleKey(keyString)));             
                        Writer.Write(bytes, 0, bytes.Length);
                        gch.Free();
                        chunk++;

                    }
                }
            }catch( Exception e) {
                // On failure the writer and memory stream are closed here and the message is
                // returned; NORLAVEXBuild stops the build when it gets it.
                if (Writer != null) Writer.Close();
                memStream.Close();
                memStream.Dispose();
                return( e.Message);
            }finally{
                // The finally block clears both modified flags on success and failure alike.
                model.ModifiedExtentState = false;
                model.ModifiedState = false;
            }

            Writer.Close();
            memStream.Close();
            memStream.Dispose();
            return"OK";
        }
        /// <summary>
        /// Loads models from an encrypted .creation file and adds them to ModelList without
        /// clearing it. The whole file is deciphered in place with BlowfishDecrypt, so
        /// NORLAVEXBuild must have created that first. The deciphered data is a 4-byte XML length,
        /// the XML model list, then the binary STL data of the models one after another in XML
        /// order. Exceptions from opening, deciphering or XML parsing are not caught here. Returns
        /// 0, or 1 for a bad header, a DRM mismatch or a failed model load.
        /// </summary>
        public int ReadCreation(string filename, Config m_Config)
        {
            int ret = 0;
            String val;
            BinaryReader Reader = null;
            byte[] byteArray = null;   
            MemoryStream xmlMemStream = new MemoryStream();
            MemoryStream stlMemStream = new MemoryStream();
            byte[] headerArray = new byte[4];

            ArrayList objList = new ArrayList(); 
            ArrayList fileModels = new ArrayList();
            using (Reader = new BinaryReader(File.Open(filename, FileMode.Open)))
            {
                int length = (int)Reader.BaseStream.Length;  //Get the length of the file.
                byteArray = Reader.ReadBytes(length);              //Read all bytes from the file into a byte array.
                // Deciphering works on the buffer in place over its full length.
                BlowfishDecrypt.Decipher(byteArray, length);
                Reader.Close();

                stlMemStream.Write(byteArray, 0, length);
                stlMemStream.Seek(0, SeekOrigin.Begin);
                stlMemStream.Read(headerArray, 0, 4);
                // The length is read with BitConverter in the machine's byte order and must lie
                // between 0 and the file length minus 4: in a 1000-byte file, 996 is accepted and
                // 997 rejected.
                int xmlSize = BitConverter.ToInt32(headerArray, 0);
                if (xmlSize < 0 || xmlSize > length - 4) {
                    errorMessage = "Invalid creation file header.";
                    LogMessage("Error: " + errorMessage, LogFilePath);
                    return 1;
                }
                byte[] xmlBytes = new byte[xmlSize];
                // After this read the stream sits at the first byte of STL data, where the
                // ReadBinarySTL calls below carry on.
                stlMemStream.Read(xmlBytes, 0, xmlSize);

                xmlMemStream.Write(xmlBytes, 0, xmlSize);
                xmlMemStream.Seek(0, SeekOrigin.Begin);

                string fileStlname = "";
                bool insideModel = false;
                Units modelUnits = Units.MM;
                // As in readXmlFile, these values are not reset between Model elements, so an
                // omitted element keeps the previous Model's value.
                float fileDefaultCUBE_LAYER_THICKNESS = 0.25F;
                MODEL_TYPE fileModelType = MODEL_TYPE.STL;
                int fileCUBE_BOUNDARY = 1;
                float fileLineCompensation = 0.0F;
                float fileCUBE_BOUNDARY_OFFSET=0.4F;
                bool fileNewComp = false;
                bool raftOnOff = true;
                bool supportsOnOff = true;
                float fileSupportAngle = 30.0F;
                bool fileRandomizeBoundaries = false;
                bool fileNewRetraction = false;
                float fileHatchRetraction = 0.0F;
                float fileFillRetraction = 0.0F;
                float fileFillDownSpacing = 0.0F;
                float fileFillDownAngle = 0.0F;
                float fileFillSpacing = 0.0F;
                float fileFillMinimum = 0.0F;
                bool fileOverrideConfigurationParams = false;
                float fileScale = 1.0F;
                float fileTranslateX = 0.0F;
                float fileTranslateY = 0.0F;
                float fileRotateX = 0.0F;
                float fileRotateY = 0.0F;
                float fileRotateZ = 0.0F;
                Units ModelUnitFromFile = Units.MM;
                int fileNumberOfSkins = 2;
                // en-GB is used so that decimal values in the creation file always parse with '.'
                // as the separator, whatever the machine's locale.
                CultureInfo ModelCulture = new CultureInfo("en-GB", false);

                using (XmlReader xmlReader = XmlReader.Create(xmlMemStream)) {
                while (xmlReader.Read()) {

                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "client_version") {
                            val = xmlReader.ReadString();
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "firmware_version") {
                            // firmware_version is read past, and FirmwareVersion keeps its current
                            // value.
                            val = xmlReader.ReadString();
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "key_id") {
                            val = xmlReader.ReadString();
                            // The file's keys go to objList first and reach listDRMKeyValues only
                            // through the DRM check after parsing.
                            objList.Add(val);
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "default_units") {
                            val = xmlReader.ReadString();
                            if (val.CompareTo("MM") == 0){
                                ModelUnitFromFile = Units.MM;
                            } else {
                                ModelUnitFromFile = Units.Inch;
                            }
                        }
                    }

                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "default_raft") {
                            val = xmlReader.ReadString();
                            // The raft, supports and support angle defaults are written into the
                            // config passed in.
                            m_Config.CreateRaft = Convert.ToBoolean( val);
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "default_supports") {
                            val = xmlReader.ReadString();
                            m_Config.CreateSupports = Convert.ToBoolean( val);
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "default_support_angle") {
                            val = xmlReader.ReadString();
                            m_Config.SupportAngleDeg = (int)Convert.ToSingle( val, ModelCulture);
                        }
                    }

                    if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Model") {
                            insideModel = true;
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "id") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                // The id is parsed, so a non-number throws, but the value is
                                // discarded; the Model is numbered from ModelList.Count + 1
                                // instead.
                                Convert.ToInt32( val);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "name") {
                            if (insideModel) {
                                fileStlname = xmlReader.ReadString();
                                // Only the file part of the stored name is kept, placed in the
                                // creation file's folder: parts\gear.stl inside C:\jobs\a.creation
                                // becomes C:\jobs\gear.stl.
                                fileStlname = Path.Combine(Path.GetDirectoryName( filename), Path.GetFileName( fileStlname));
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "type") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                if (val.CompareTo("STL_SUPPORTS") == 0){
                                    fileModelType = MODEL_TYPE.STL_SUPPORTS;
                                } else {
                                    fileModelType = MODEL_TYPE.STL;
                                }
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "units") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                if (val.CompareTo("MM") == 0){
                                    modelUnits = Units.MM;
                                } else {
                                    modelUnits = Units.Inch;
                                }
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "override") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileOverrideConfigurationParams = Convert.ToBoolean( val);
                            }
                        }
                    }

                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "layer_thickness") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileDefaultCUBE_LAYER_THICKNESS = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "supports") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                supportsOnOff = Convert.ToBoolean( val);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "support_angle") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileSupportAngle = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "new_comp") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileNewComp = Convert.ToBoolean( val);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "raft") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                raftOnOff = Convert.ToBoolean( val);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "randomize") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileRandomizeBoundaries = Convert.ToBoolean( val);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "compensation") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileLineCompensation = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "boundaries") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileCUBE_BOUNDARY= Convert.ToInt32(val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "numberOfSkins") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileNumberOfSkins = Convert.ToInt32(val, ModelCulture);
                            }
                        }
                    }

                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "offset") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileCUBE_BOUNDARY_OFFSET= Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "retraction") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileNewRetraction = Convert.ToBoolean( val);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "hatch_retraction") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileHatchRetraction = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "fill_retraction") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileFillRetraction = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "fill_down_spacing") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileFillDownSpacing = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "fill_down_angle") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileFillDownAngle = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }

                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "fill_spacing") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileFillSpacing = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "fill_minimum") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileFillMinimum = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "scale") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileScale = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "translateX") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileTranslateX = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "translateY") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileTranslateY = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "rotateX") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileRotateX = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "rotateY") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileRotateY = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }
                    if (xmlReader.IsStartElement() || xmlReader.MoveToContent() == XmlNodeType.Element) {
                        if (xmlReader.Name == "rotateZ") {
                            if (insideModel) {
                                val = xmlReader.ReadString();
                                fileRotateZ = Convert.ToSingle( val, ModelCulture);
                            }
                        }
                    }

                    // At the end tag a Model is created and queued in fileModels, not yet in
                    // ModelList; its STL data is read only after the DRM check.
                    if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "Model") {
                        insideModel = false;
                        //Check for duplicate model name
                        bool duplicateModel = false;
                        // A model whose work name matches one already loaded is skipped, with a
                        // log line.
                        foreach( Model m in ModelList) {
                            if(WorkFileName(fileStlname) == m.ModelWorkName) {
                                duplicateModel = true;
                                break;
                            }
                        }
                        if( duplicateModel) {
                                val = Path.GetFileNameWithoutExtension(fileStlname);
                                LogMessage( val + "\r is already loaded", LogFilePath);
                        }else {
                            // Unlike the other readers, these models take the config colour.
                            float[] ModelColor = {m_Config.ModelColor.red/255F, m_Config.ModelColor.green/255F, m_Config.ModelColor.blue/255F};
                            Model model = new Model(ModelColor, fileDefaultCUBE_LAYER_THICKNESS, fileModelType, ModelList.Count+1);
                            model.ModelName = fileStlname;
                            model.ModelWorkName = WorkFileName( fileStlname);
                            model.ModelNameOnly = Path.GetFileName(fileStlname);
                            model.ModelUnits = modelUnits;

                            model.OverrideConfigurationParams = fileOverrideConfigurationParams;
                            model.MultipleBorders = fileCUBE_BOUNDARY;
                            model.LineWidthCompensation = fileLineCompensation;
                            model.MultipleBorderOffset = fileCUBE_BOUNDARY_OFFSET;

                            model.CreateRaft = raftOnOff;
                            model.NewComp = fileNewComp;
                            model.CreateSupports = supportsOnOff;
                            model.SupportAngle = fileSupportAngle;
                            model.RandomizeBoundaries = fileRandomizeBoundaries;

                            model.NewRetraction = fileNewRetraction;
                            model.HatchRetraction = fileHatchRetraction;
                            model.FillRetraction = fileFillRetraction;
                            model.FillSpacing = fileFillSpacing;
                            model.FillMinimum = fileFillMinimum;

                            model.Scale = fileScale;
                            model.RotateX = fileRotateX; 
                            model.RotateY = fileRotateY; 
                            model.RotateZ = fileRotateZ; 
                            model.TranslateX = fileTranslateX;
                            model.TranslateY = fileTranslateY;
                            model.CreationFile = true;
                            model.NumberOfSkins = fileNumberOfSkins;
                            model.FillDownSpacing = fileFillDownSpacing;
                            model.FillDownAngle = fileFillDownAngle;

                            // Each model receives every key found in the file.
                            foreach( string key in objList) {
                                model.AddDRM( key);
                            }

                            fileModels.Add(model);
    
                        }
                    } 
                }
                }

                // DRM check. A file with keys loads only if it shares a key with the keys already
                // held, and the held list is then cut down to the keys this file has: held A, B
                // and C with file keys B and D match on B and leave only B. With no keys held, the
                // file's keys are adopted; a file without keys changes nothing. A mismatch loads
                // no models and returns 1.
                bool loadFlag = true;
                if (objList.Count > 0) {
                    if (listDRMKeyValues.Count > 0) {
                        bool match = false;
                        foreach (string key in listDRMKeyValues) {
                            foreach (string key2 in objList) {
                                if (key.CompareTo(key2) == 0) {
                                    match = true;
                                    break;
                                }
                            }
                            if (match) break;
                        }
                        if( match) {
                            bool dgeDRM = false;
                            // Walks from the end so that RemoveAt leaves the unvisited indexes in
                            // place.
                            for (int i = listDRMKeyValues.Count-1; i >= 0; i--) {
                                dgeDRM = false;
                                string key1 = (string)listDRMKeyValues[i];
                                foreach (string key2 in objList) {
                                    if (key1.CompareTo(key2) == 0) {
                                        dgeDRM = true;
                                        break;
                                    }
                                }
                                if (!dgeDRM) {
                                 listDRMKeyValues.RemoveAt(i);
                                }
                            }
                        }else {
                            LogMessage("DRM incompatibility. Models not loaded.", LogFilePath);
                            ret=1;
                            loadFlag = false;
                        }
                    } else {
                        foreach( string key in objList) {
                            listDRMKeyValues.Add(key);
                        }
                    }
                }
                if( loadFlag) {
                    foreach( Model model in fileModels) {
                        // Models read their STL data in the order they appeared in the XML, each
                        // starting where the previous one stopped in the shared stream.
                        string loadResult = model.ReadBinarySTL(ref stlMemStream);
                        if (loadResult != "OK") {
                            LogMessage("Model load error: "+ loadResult, LogFilePath);
                            ret=1;
                            errorMessage = loadResult;
                        }else {
                            ModelList.Add(model);
                        }
                        // This checks the model's own units against the platform. The model is
                        // then labelled with the platform units so it is not converted again.
                        if (model.ModelUnits != m_Config.DefaultUnits) {
                            if (model.ModelUnits == Units.MM) {
                                model.unitScale = 1.0F/model.IN_MM;
                                model.XYZScaleParts(1.0F/model.IN_MM, 1.0F/model.IN_MM, 1.0F/model.IN_MM);
                                model.ApplyModelMatrix();
                                model.ResetMatrixList();
                                LogMessage("Model units MM, Platform units Inch; Model converted to inch.", LogFilePath);
                            }else {
                                model.unitScale = model.IN_MM;
                                model.XYZScaleParts(model.IN_MM, model.IN_MM, model.IN_MM);
                                model.ApplyModelMatrix();
                                model.ResetMatrixList();
                                LogMessage("Model units Inch, Platform units MM; Model converted to MM.", LogFilePath);
                            }
                        }
                        model.ModelUnits = m_Config.DefaultUnits;
                        if ((model.Scale != 1.0F) ||
                            (m_Config.ShrinkFactorX != 1.0F) ||
                            (m_Config.ShrinkFactorY != 1.0F) ||
                            (m_Config.ShrinkFactorZ != 1.0F)) {
                            // Shrink factors come from the config and are added to the scale as in
                            // the other readers.
                            model.XYZScaleParts(model.Scale + m_Config.ShrinkFactorX - 1.0f, model.Scale + m_Config.ShrinkFactorY - 1.0f, model.Scale + m_Config.ShrinkFactorZ - 1.0f);
                            model.ApplyModelMatrix();
                            model.ResetMatrixList();
                            model.Scale = 1.0F;
                        }
                        if (model.RotateX != 0.0F || model.RotateY != 0.0F || model.RotateZ != 0.0F) {
                            model.RotateAboutExtentsCenter(model.RotateX, model.RotateY , model.RotateZ, 1.0, 1.0, 1.0);
                            model.ApplyModelMatrix();
                            model.ResetMatrixList();
                            model.RotateX=0.0F;
                            model.RotateY=0.0F;
                            model.RotateZ=0.0F;
                        }
                    }
                }
                stlMemStream.Close();
                return ret;
            }
        }
 
        /// <summary>
        /// Convenience overload that wraps a single path in a one-element argument array; Main uses
        /// it with an empty string.
        /// </summary>
        public int NORLAVEXBuild(string configFilePath, PrinterConfig printerConfig, BuildStyleProfile buildStyleProfile, byte partIndex)
        {
            string[] args = { configFilePath };
            return NORLAVEXBuild(args, printerConfig, buildStyleProfile, partIndex);
        }
        /// <summary>
        /// Runs a whole build from an argument list whose first entry is an .xml, .creation or .stl
        /// file, with the extension's letter case ignored; further entries matter only for .stl. It
        /// resets the abort state, creates the decryptor, loads the config, reads the models,
        /// places them, writes their work STLs and calls PrintModels, naming the output after the
        /// first model. With no arguments or an unknown extension no models are read, and 0 is
        /// returned unless ModelList still holds models from an earlier call.
        /// </summary>
        public int NORLAVEXBuild(string[] args, PrinterConfig printerConfig, BuildStyleProfile buildStyleProfile, byte partIndex)
        {
            // ScrambleKey runs before keyString is unscrambled, both here and later in WriteSTL.
            BlowFishCSharp.Blowfish.ScrambleKey("SCRAMBLE_KEY_PLACEHOLDER");
            abortPrint = false;
            // Each native stage's abort flag is cleared so that an earlier AbortBuild does not
            // stop this run.
            zsliceAbortAPI(0);
            AbortCtl2odf(false);
            AbortGenDefaults(false);
            ConvergeAbort(0);
            // The ASCII bytes of the unscrambled key make up the key of the decryptor that
            // ReadCreation uses.
            byte[] keyBytes = System.Text.Encoding.ASCII.GetBytes(BlowFishCSharp.Blowfish.UnScrambleKey( Program.keyString));
            BlowfishDecrypt = new BlowFishCSharp.Blowfish( keyBytes);
            Config m_Config = Config.Load();
            int returnCode = 0;
            // An empty log path keeps LogMessage to the console.
            LogFilePath = string.Empty;
            if (args != null && args.Length > 0) {
				string pathName = args[0];
			    string extension = System.IO.Path.GetExtension(pathName);
            
                if (string.Compare(extension, ".xml", true) == 0) {
                    // With no build style profile the shrink factors come from the config, as for .stl and .creation.
                    returnCode = readXmlFile(pathName, m_Config, (buildStyleProfile != null) ? buildStyleProfile.PartMaterialLayerThicknessDensityProfile( partIndex) :
                        new MaterialLayerThicknessDensityProfile { ShrinkFactorX = m_Config.ShrinkFactorX, ShrinkFactorY = m_Config.ShrinkFactorY, ShrinkFactorZ = m_Config.ShrinkFactorZ });
                    // A failed XML read is not returned as a code: it prints a message and throws
                    // ApplicationException to the caller, and from Main that ends the process.
                    if (returnCode>0) {
                        Console.WriteLine( "Abort CubifyIt");
                        throw new System.ApplicationException( "Error reading config file");
                    }

                }
                else if (string.Compare(extension, ".creation", true) == 0) {
                    // A ReadCreation result of 1 does not stop the run; any models that did load
                    // are still placed and built, and returnCode is replaced by PrintModels'
                    // result when ModelList is not empty. The same holds for readSTLFile below.
                    returnCode = ReadCreation(pathName, m_Config);
                }
                else if (string.Compare(extension, ".stl", true) == 0) {
				    Units modelUnits = Units.MM;
					bool useRaft = false;
					bool useSupports = false;
					// Flags after the file name, in any order and letter case: -i for inches, -r
					// for a raft, -s for supports; anything else is ignored. The arguments
					// part.stl -i -s load the part in inches with supports and no raft.
					for (int index = 1; index < args.Length; index++) {
						if (string.Compare( args[index], "-i", true) == 0) {
							modelUnits = Units.Inch;
							continue;
						}
						if (string.Compare( args[index], "-r", true) == 0) {
							useRaft = true;
							continue;
						}
						if (string.Compare( args[index], "-s", true) == 0) {
							useSupports = true;
							continue;
						}
					}
                    returnCode = readSTLFile(pathName, m_Config, modelUnits, useRaft, useSupports);
                }
                // Config extents and spacings are taken as inches, and for an MM platform they are
                // scaled by 25.4, so a 6 inch extent becomes 152.4.
                float baseUnits = 1.0F;
                if (m_Config.DefaultUnits == Units.MM) {
                    baseUnits = 25.4F;
                }
                m_PlatformExtents[0] = m_Config.BuildExtentX * baseUnits;
                m_PlatformExtents[1] = m_Config.BuildExtentY * baseUnits;
                m_PlatformExtents[2] = m_Config.BuildExtentZ * baseUnits;
                if (ModelList.Count > 0) {
                    // The offsets are the negated X and Y centre of the first model before
                    // auto-placement: X from 10 to 30 gives -20.
                    float xMin = ((Model)ModelList[0]).MinExtents[0];
                    float xMax = ((Model)ModelList[0]).MaxExtents[0];
                    float yMin = ((Model)ModelList[0]).MinExtents[1];
                    float yMax = ((Model)ModelList[0]).MaxExtents[1];
                    SetPlatformCenterOffsets(-1.0f*(xMin + (xMax-xMin)/2), -1.0f*(yMin + (yMax-yMin)/2));
                }


                autoPartPlacement((m_Config.CUBE_AUTO_PLACE_XSPACING * baseUnits), (m_Config.CUBE_AUTO_PLACE_YSPACING * baseUnits));

                if( ModelList.Count > 0) {
                    foreach (Model model in ModelList) {
                        // Only STL models get a work file; STL_SUPPORTS models are used from their
                        // own file. The first write error returns 1 at once, before PrintModels
                        // and its cleanup.
                        if (model.ModelType == MODEL_TYPE.STL) {
                            string writeResult = WriteSTL(model);
                            if (writeResult != "OK") {
                                errorMessage = writeResult;
                                LogMessage("Error: " + errorMessage, LogFilePath);
                                return 1;
                            }
                        }
                    }
                    Model firstModel = (Model)ModelList[0];
                    string buildFileName = firstModel.ModelName;
                    buildFileName = Path.GetFileName(buildFileName);
                    //If there is no build style profile specified we default to the old build style Cube2
                    if (buildStyleProfile == null)
                    {
                        // gear.stl becomes gear.cube in the folder of the input path, which for an
                        // XML job is the job file's folder.
                        buildFileName = buildFileName.Remove(buildFileName.LastIndexOf('.')) + ".cube";
                        buildFileName = Path.Combine(Path.GetDirectoryName(pathName), buildFileName);
                        returnCode = PrintModels( buildFileName, m_Config, null, null, 0);
                    }
                    else
                    {
                        //Rather than using cube as a file extension we use build for the build style file
                        buildFileName = buildFileName.Remove(buildFileName.LastIndexOf('.')) + ".build";
                        // With a profile, the .build file goes into the first model's own folder
                        // instead: D:\parts\gear.stl gives D:\parts\gear.build.
                        buildFileName = Path.Combine(Path.GetDirectoryName(firstModel.ModelName), buildFileName);

                        returnCode = PrintModels(buildFileName, m_Config, printerConfig, buildStyleProfile, partIndex);
                    }
                }
            }
            // Listeners get Build aborted only when AbortBuild set the flag during this call.
            if( abortPrint && OnProgressUpdate != null) {
                OnProgressUpdate("Build aborted", 0);
            }

            return returnCode;
        }
	    /// <summary>
	    /// The process exit code is NORLAVEXBuild's return code, where 0 means success.
	    /// </summary>
	    static int Main(string[] args)
        {
            
            // A command line with no arguments gives an empty args array, so no models are read
            // and the exit code is 0.
            Program program = new Program();
            if (args != null)
            {
                return program.NORLAVEXBuild(args, null, null, 0);
            }
            // Reached only if args is null; the empty path matches no extension, so no build runs.
            return program.NORLAVEXBuild(string.Empty, null, null, 0);
        }

    }
}
