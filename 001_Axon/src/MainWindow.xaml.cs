/*
 * Acts as the code-behind for the main ribbon window. The constructor connects the markup,
 * publishes this window as the static instance, sets the title, queues a version check on the
 * thread pool and fills the help topic table. The Loaded handler then does the rest of the setup:
 * it loads profiles and printer settings, runs a first-run check when no extruder has a material
 * profile, loads the bed and bounding boxes, sets the default view, records the starting text of
 * the transform boxes and sets the icons. If an INI path is given on the command line, it also
 * runs an unattended build. The shell separation buttons all act on one shared Paintbrush that
 * holds its own drawing state. The version check runs off the UI thread, hands any update notice
 * to the dispatcher and writes FirmwareVersion directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Xml;
using Cubify;
using Microsoft.Win32;
using System.Windows.Media.Effects;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
using System.Windows.Controls.Ribbon;
using BuildConfigData;


namespace Axon
{
	// ************************************************************************
	// ************************************************************************
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
	public partial class MainWindow : System.Windows.Controls.Ribbon.RibbonWindow, System.Windows.Markup.IComponentConnector {
		// ************************************************************************
		// ************************************************************************
		internal const string ProductName   = "CubeX";
        private const string WindowTitle  = "CubeX - elneTro";  // Displayed at top left window corner.
        /// <summary>
        /// The version check compares this value as a System.Version against the server's client
        /// version, so it must stay in a form Version can parse. Parts compare as numbers, so
        /// "1.08" is major 1, minor 8, and a server value of "1.10" (minor 10) counts as newer.
        /// </summary>
        private const string Version      = "1.08";
        private const string ReleaseDate  = "1 November 2013";
        private const string WindowTitleMessage = "";

        private const string BuildIniFileSection = "Axon Build";

		private const float MmPerInch = 25.4f;          // Millimetres in one inch.

		// Absolute operatation limits are XYZ axis Limits on the Cube and Z temperature control settings as defined by the firmware.
		private const float GcodeZOffset = -1;

		private const byte MaxMaterials = 3;                 // Maximum materials For the Cube
		private const long MaxGcodeFileSize = 62914560;      // 60MB

		public const double TD_INFINIT = 1.0e+30;

        private const string FirmwareURL        = @"http://downloads.printhub.example/public/cube";
        /// <summary>
        /// XmlReader.Create is given this address and fetches the document itself, so the version
        /// check needs network access.
        /// </summary>
        private const string Cubify_Version_XML = @"http://printhub.example/resource.aspx?link_id=12";

		/// <summary>
		/// This is the Win32 call that reports whether a virtual key is down at the moment of the
		/// call, without going through the window's message queue.
		/// </summary>
		[DllImport("User32.dll")]
		private static extern short GetAsyncKeyState(int vKey);


        /// <summary>
        /// The constructor assigns this before queuing the version check, so code elsewhere can
        /// reach the window. It is null until the constructor has run.
        /// </summary>
        public static MainWindow MainWindowInst { get; set; }
        
        #region Check for HTTP updates

		// Receives the httpvalues from the queued item. This method is run in the background (seperate thread)
		void GetWebClientAndFirwareVersions(Object threadContext)
		{
			// Every exception is swallowed, whether from no network, unreadable XML or a version
			// string Version cannot parse. The check then ends quietly and FirmwareVersion keeps
			// its last value.
			try
			{
				using (XmlReader reader = XmlReader.Create(Cubify_Version_XML))
				{
					string textResults;

					while (reader.Read())
					{
						// The two element tests sit in separate blocks, so both run on each pass
						// of the loop. MoveToContent skips whitespace, comments and processing
						// instructions to reach the next content node before the name is tested.
						if (reader.IsStartElement() || reader.MoveToContent() == XmlNodeType.Element)
						{
							if (reader.Name == "client_version_cubex")
							{
								textResults = reader.ReadString();      // Element contents.
								if(textResults.Length > 0)
								{
									// Version needs two to four numeric parts. A single number
									// such as "2" therefore throws, which lands in the catch and
									// ends the whole check, including any firmware value not yet
									// read.
									Version clientVersionLatest = new Version(textResults);
									Version clientVersionThis   = new Version(Version);

									if (clientVersionLatest > clientVersionThis)
									{
										// This runs on a thread-pool thread, and the dialog must
										// be created on the window's thread, so the notice is
										// posted through the dispatcher. BeginInvoke does not
										// wait, so reading continues at once.
										Dispatcher.BeginInvoke(new Action<string>(DisplayUpdateMessage), textResults);
									}
								}
							}
						}

						if (reader.IsStartElement() || reader.MoveToContent() == XmlNodeType.Element)
						{
							if (reader.Name == "firmware_version_cubex")
							{
								textResults = reader.ReadString();      // Element contents.
								double firmwareVersion;
								// A value is accepted only if it parses as a double. The text
								// itself is stored, not the parsed number, so "1.5" replaces the
								// default "1.00" exactly as written.
								if(textResults.Length > 0 && double.TryParse(textResults, out firmwareVersion))
								{
									FirmwareVersion = textResults;
								}
							}
						}
					}

					reader.Close();
				}
			}
			catch (Exception)
			{
			}
		}


		/// <summary>
		/// This is reached only through the dispatcher post in the version check. The modal dialog
		/// blocks input to this window until it is dismissed.
		/// </summary>
		void DisplayUpdateMessage(string clientVersionLatest)
		{
			string message = "Version: " + clientVersionLatest + " is available on printhub.example";
			new DlgMessage(this, message, false).ShowDialog();
		}
		#endregion

		private bool m_InShellPickMode;

		DiffuseMaterial currentMaterial = new DiffuseMaterial(new SolidColorBrush(Brushes.Blue.Color));

		// Lists used to calculate collision between boundary boxes.
		private  List<ModelVisual3D> boundBoxCollideGeometry = new List<ModelVisual3D>();

		private ModelVisual3D bedGeometryModel3D;
		private ModelVisual3D boundBoxGeometryModel3D;
		/// <summary>
		/// Extruders 1 to 3 each hold two boxes, one for builds without a raft and one for builds
		/// with a raft.
		/// </summary>
		private ModelVisual3D boundBoxE1NoRaftGeometryModel3D;
		private ModelVisual3D boundBoxE1WithRaftGeometryModel3D;
		private ModelVisual3D boundBoxE2NoRaftGeometryModel3D;
		private ModelVisual3D boundBoxE2WithRaftGeometryModel3D;
		private ModelVisual3D boundBoxE3NoRaftGeometryModel3D;
		private ModelVisual3D boundBoxE3WithRaftGeometryModel3D;

		private double maxZ;		// Maximum height of the model on the set on the Z axis.
		private int    currentExtruder;

		private bool buttonsEnabled;

		private ModelVisual3D objectGeometryModel3D;        // Current STL model 3D visual.
		private MeshGeometry3D objectMesh;					// Current STL model read in mesh format.
		private MeshGeometry3D translatedMesh;
		private TranslatedMeshLimits translatedMeshLimits;	// Size of the STL model uding the translatedMesh limits.

		private List<ModelVisual3D> stlShellList = new List<ModelVisual3D>();
		private List<int>	   shellExtruderList = new List<int>();

		private double[] extruderMinZ = new double[4];  //z-value (base) minimum of each extruder's shells
		private string[] shellFilePaths = new string[4];

		private List<Point3D> extruderTranslatedPoints = new List<Point3D>();
		
		/// <summary>
		/// This scales every axis by 25.4, so a model measured in inches shows at millimetre size.
		/// For example, a 2 inch edge becomes 50.8 mm.
		/// </summary>
		private ScaleTransform3D inchUnitsScaleTransform = new ScaleTransform3D(MmPerInch, MmPerInch, MmPerInch);
		private List<string> stlFilePath = new List<string>();

		private int saveStlFileCurrentlyReadPosition;	// STL now used for tri rejection / reconstitution, so can't just copy current STL file 
		private byte saveStlFileCurrentMaterial;

		/// <summary>
		/// The array holds MaxMaterials + 1 = 4 slots, indices 0 to 3. A material number from 1 to
		/// MaxMaterials can therefore be used directly as an index.
		/// </summary>
		private ModelVisual3D[] multiMaterialGeometryModel3D = new ModelVisual3D[MaxMaterials+1];

		List<ModelVisual3D[]> gcodeLayers;	// Save each model on every Z axis to allow single layer viewing.
		int                   gcodeLastLayerSlider;   // Save position of slider so data does not need to be refreshed if no change in layer.

		string exportedBfbFilePath;
		string automatedBuildFilePath;

		private NORLAVEXGcodeBuild      norlavexGcodeBuild;
		private ProgressFirmware   dlgFirmwareProgress;
		private DlgBuildProgress   dlgBuildProgress;

		/// <summary>
		/// RibbonWindow_Loaded sets this to the first profile in the gallery. It stays null if no
		/// build style profiles were loaded.
		/// </summary>
		BuildConfigData.BuildStyleProfile selectedBuildStyleProfile;
		/// <summary>
		/// This is loaded in RibbonWindow_Loaded and then bound as the data context of
		/// GrdPrinterConfig. Until then it is null.
		/// </summary>
		BuildConfigData.PrinterConfig printerConfig;

		/// <summary>
		/// These six strings hold the last text of the translate, scale and rotate boxes. They are
		/// first captured near the end of RibbonWindow_Loaded.
		/// </summary>
		private string previousTranslationX;
		private string previousTranslationY;
		private string previousScalePC;
		private string previousRotateX;
		private string previousRotateY;
		private string previousRotateZ;

		private bool  leftMouseDown;
		private bool  rightMouseDown;
		private bool  isMoveModel;
		private bool  mouseDrag;
		private Point CurrentMousePoint;
		private Point ActualmouseMoveLastPosition;
		private Point mouseMoveLastPosition;
		private Point3D pointOriginal;
		private TranslateTransform3D transOriginal;
		private bool shellFound;
		private ModelsInfo pickModelInfo;
		private Transform3D dragOriginalCameraTransform;
		private Point3D dragOriginalCameraPosition;

		private bool warnSaveBuildFile;
		private bool verifyLoad;

		public int  modelCount;
		public bool creationRaft;
		public bool creationSupports;
		public bool creationFileFlag;

		private BackgroundWorker loadThreadBgWorker;
		private bool openGroupState;
		private System.Windows.Threading.DispatcherTimer dispatcherAssemblyTimer;
		/// <summary>
		/// The constructor creates this unsignalled, so the first WaitOne blocks until a Set. Each
		/// Set releases a single waiter and then resets itself.
		/// </summary>
		private AutoResetEvent _autoLoadResetEvent;

		private bool IsRibbonover;
		private FrameworkElement ElementHover;

		public ArrayList listDRMKeyValues = new ArrayList();
		public Units creationUnits = Units.MM;
		public ArrayList modelsInfoList = new ArrayList();
		public ArrayList modelsInfoGroupList = new ArrayList();

		/// <summary>
		/// This keeps its default until the version check stores a numeric value read from the
		/// server, and that write happens on a thread-pool thread.
		/// </summary>
		public string FirmwareVersion = "1.00";

		private HIDBootLoader.Form1 BootLoader = new HIDBootLoader.Form1();

		private double platform_X_Offset = -30;
		private double ZoomValue = 1;

		/// <summary>
		/// FillTopicIds fills this table as the last step of the constructor.
		/// </summary>
		private Hashtable hashTableTopic = new Hashtable();

		// ************************************************************************
		// ************************************************************************
		public MainWindow(){
			// Buld initilisation called from the windows partial class.
			InitializeComponent();

            // This is assigned before RibbonWindow_Loaded calls PrinterConfig.Load, so the first
            // load already sees the product name.
            BuildConfigData.PrinterConfig.ProductName = Axon.MainWindow.ProductName;

            // Switch to main processing window.
            MainWindowInst = this;

			base.Title = WindowTitle;		// Title at top left of screen.

			// Start the web site version check seperate thread
			ThreadPool.QueueUserWorkItem(new WaitCallback(GetWebClientAndFirwareVersions));

			_autoLoadResetEvent = new AutoResetEvent(false);

			FillTopicIds ( );
		}


		// ************************************************************************
		// Shell separation tab handlers.
		private Paintbrush m_Paintbrush = new Paintbrush();

		/// <summary>
		/// Moves the paintbrush to a state in this window's viewport; the diagnostics button decides
		/// whether the step draws its diagnostics. The tab sets no border filter.
		/// </summary>
		private void SetPaintbrushState(PAINTBRSTATE state) {
			// IsChecked is a nullable bool, so comparing it with true treats an unset or
			// indeterminate toggle as off.
			m_Paintbrush.SetState(state, myViewport, bedGeometryModel3D, false, BtnShellShowDiagn.IsChecked == true);
		}

		/// <summary>
		/// While the tab draws or erases (Init waits for the click that picks the model), the mouse
		/// goes to the paintbrush. Returns true when the left button is down, so the view does not
		/// turn under the brush.
		/// </summary>
		private bool MouseToPaintbrush(MouseEventArgs e) {
			// This depends on the declared order of PAINTBRSTATE. Any state whose value lies from
			// Init to Erase inclusive sends the mouse here, so reordering the enum changes which
			// states capture it.
			if (m_Paintbrush.State < PAINTBRSTATE.Init || m_Paintbrush.State > PAINTBRSTATE.Erase)
				return false;
			// Hit testing runs on every mouse event in these states, whether or not a button is
			// down. The left button state is passed on, and the return value is based on the same
			// state.
			m_Paintbrush.GetHitTestResult_Paintbr(bedGeometryModel3D, myViewport, e.GetPosition(myViewport), e.LeftButton);
			return e.LeftButton == MouseButtonState.Pressed;
		}

		private void BtnShell_Save_Click(object sender, RoutedEventArgs e) {
			SaveFileDialog dlg = new SaveFileDialog();
			dlg.Filter = "STL files|*.stl";
			// ShowDialog returns a nullable bool, so only an explicit true saves. A cancelled or
			// closed dialog leaves the shells untouched.
			if (dlg.ShowDialog() == true)
				m_Paintbrush.SaveShells(dlg.FileName);
		}

		private void BtnShell_ShowModelOnly_Click(object sender, RoutedEventArgs e) {
			m_Paintbrush.ShowModelOnly(myViewport, BtnShellShowModelOnly.IsChecked == true, BtnShellShowDiagn.IsChecked == true);
		}

		private void BtnShell_ShowSelectionOnly_Click(object sender, RoutedEventArgs e) {
			m_Paintbrush.ShowSelectionOnly(myViewport, BtnShellShowSelectionOnly.IsChecked == true, BtnShellShowDiagn.IsChecked == true);
		}

		private void BtnShell_ShowDiagn_Click(object sender, RoutedEventArgs e) {
			// The diagnostics toggle comes first here, followed by the selection-only and
			// model-only toggles. In the two handlers above, the diagnostics state is passed last.
			m_Paintbrush.ShowDiagn(myViewport, BtnShellShowDiagn.IsChecked == true, BtnShellShowSelectionOnly.IsChecked == true, BtnShellShowModelOnly.IsChecked == true);
		}

		private void BtnShell_HideBed_Click(object sender, RoutedEventArgs e) {
			m_Paintbrush.ShowHide_Bed(myViewport, bedGeometryModel3D, BtnShellHideBed.IsChecked == true);
		}

		/// <summary>
		/// The tool buttons from here on only change the paintbrush state through
		/// SetPaintbrushState, except Clear, which acts at once. For states from Init to Erase,
		/// later mouse input reaches the paintbrush through MouseToPaintbrush.
		/// </summary>
		private void BtnShell_NewShell_Click(object sender, RoutedEventArgs e) {
			SetPaintbrushState(PAINTBRSTATE.Init);
		}

		private void BtnShell_Draw_Click(object sender, RoutedEventArgs e) {
			SetPaintbrushState(PAINTBRSTATE.Draw);
		}

		private void BtnShell_Erase_Click(object sender, RoutedEventArgs e) {
			SetPaintbrushState(PAINTBRSTATE.Erase);
		}

		private void BtnShell_Clear_Click(object sender, RoutedEventArgs e) {
			m_Paintbrush.Clear(myViewport);
		}

		private void BtnShell_ExtractShellBorders_Click(object sender, RoutedEventArgs e) {
			SetPaintbrushState(PAINTBRSTATE.ExtractBorder);
		}

		private void BtnShell_GetTriIntersctns_Click(object sender, RoutedEventArgs e) {
			SetPaintbrushState(PAINTBRSTATE.FindTriIntersctns);
		}

		private void BtnShell_CutMesh_Click(object sender, RoutedEventArgs e) {
			SetPaintbrushState(PAINTBRSTATE.CutMesh);
		}

		private void BtnShell_TessellateHoles_Click(object sender, RoutedEventArgs e) {
			SetPaintbrushState(PAINTBRSTATE.TessellateHoles);
		}


		// ************************************************************************
		// Return window to prior size when application last used.
		protected override void OnSourceInitialized(EventArgs e){
			// The base call runs first so the window handle exists. The placement saved in user
			// settings is then applied before the window is first shown.
			base.OnSourceInitialized(e);
			WindowPlacement.SetPlacement(this, Axon.Properties.Settings.Default.MainWindowPlacement);
		}


		// ************************************************************************
		// Called once the controls have been loaded into the Viewport3D.
		private void RibbonWindow_Loaded(object sender, RoutedEventArgs e) {
			// A failure anywhere in this block shows one generic message, logs the exception and
			// skips the rest of the block. The code after the catch still runs.
			try {
                ProfileManager.InitialiseProfiles();

                GalCatProfile.ItemsSource = ProfileManager.LoadBuildStyleProfiles();

                printerConfig = BuildConfigData.PrinterConfig.Load();

				// A configuration with no material profile on any of the three extruders is
				// treated as a first run.
				if(printerConfig.Extruder1MaterialProfile == null && printerConfig.Extruder2MaterialProfile == null && printerConfig.Extruder3MaterialProfile == null)
				{
					FirstRunCheck();
				}

				ribbonSingleShellCheckBox.IsChecked = printerConfig.IsSingleColor;

                // Data context must be set in code otherwise first time call fails as printerConfig not initilised.
				GrdPrinterConfig.DataContext = printerConfig;

				// The bed load has its own handler, so a failure there still lets the bounding
				// boxes, margins, extruder buttons and default view be set up.
				try{
					LoadBed();
				}
				catch (Exception err){
					string message = "Error loading print bed data";
					new DlgMessage(this, message, false).ShowDialog();
					DiagsLog.WriteLine(message, err);
				}

				CreateBoundBoxes();

				ProcessPrintMargins();					// Set buildstyle values for margin during boundary processing

				// Hide the print options.
				EnableExtruderButtons(false);
				SetExtruderButtons();

				ViewDefault();
			}
			catch (Exception err){
				string message = "Error initialising";
				new DlgMessage(this, message, false).ShowDialog();
				DiagsLog.WriteLine(message, err);
			}

            // Assign no commands to the ribbon textboxes
            TxtRotateX.Command = ApplicationCommands.Close;
            TxtRotateX.Command = null;

            TxtRotateY.Command = ApplicationCommands.Close;
            TxtRotateY.Command = null;

            TxtRotateZ.Command = ApplicationCommands.Close;
            TxtRotateZ.Command = null;

            TxtScalePC.Command = ApplicationCommands.Close;
            TxtScalePC.Command = null;

            TxtTranslateX.Command = ApplicationCommands.Close;
            TxtTranslateX.Command = null;

            TxtTranslateY.Command = ApplicationCommands.Close;
            TxtTranslateY.Command = null;


			// These copies are taken from the boxes' text after setup. Because they sit outside
			// the try, they are taken even when initialisation failed.
			previousScalePC     = TxtScalePC.Text;
			previousRotateX     = TxtRotateX.Text;
			previousRotateY     = TxtRotateY.Text;
			previousRotateZ     = TxtRotateZ.Text;
			previousTranslationX= TxtTranslateX.Text;
			previousTranslationY= TxtTranslateY.Text;


			// This line is outside the try block above. If no build style profiles were loaded,
			// none is selected.
			if (GalCatProfile.Items.Count > 0)
				selectedBuildStyleProfile = (BuildConfigData.BuildStyleProfile)(GalCatProfile.Items[0]);

			// Register TxtScalePC etc to get the mouse down event to trigger on textboxes.
			EventManager.RegisterClassHandler(typeof(RibbonTextBox), RibbonTextBox.MouseDownEvent, new RoutedEventHandler(TextBox_GotFocus));

			// This runs outside any try, so an exception thrown while setting the icons would skip
			// the master profile creation and the command-line build that follow.
			SkinCubeX();

            MaterialProfileCreator.CreateMasterProfile();

			// Given an INI file on its command line, Axon builds it unattended and exits.
			string[] commandLine = Environment.GetCommandLineArgs();
			// Only the first argument is checked, and the extension test ignores case. Any other
			// argument, or a first argument not ending in .ini, starts the window normally.
			if (commandLine.Length > 1 && commandLine[1].EndsWith(".ini", StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					// If the unattended build throws, the error is logged and the application
					// shuts down instead of leaving the window open.
					AutomatedBuild(commandLine[1]);
				}
				catch (Exception err)
				{
					DiagsLog.WriteLine("Unattended build error", err);
					Application.Current.Shutdown();
				}
			}
		}


        /// <summary>
        /// This sets each ribbon icon from a relative image path. The file-tab buttons get both
        /// small and large images, the G-code buttons only large ones, and the modify and view
        /// buttons only small ones.
        /// </summary>
        private void SkinCubeX() {
            // Open/Close/Save on the "CubeX File Tab"
            BtnStlOpen.SmallImageSource = new BitmapImage(new Uri("Images/CubeX/Import-32x32.png", UriKind.Relative));

            BtnStlOpenGroup.SmallImageSource = new BitmapImage(new Uri("Images/CubeX/Open-Multi-32x32.png", UriKind.Relative));

            BtnStlClose.SmallImageSource = new BitmapImage(new Uri("Images/CubeX/Close-32x32.png", UriKind.Relative));

            BtnStlCloseAll.SmallImageSource = new BitmapImage(new Uri("Images/CubeX/Close-32x32.png", UriKind.Relative));

            BtnStlSaveAs.SmallImageSource = new BitmapImage(new Uri("Images/CubeX/save-32x32.png", UriKind.Relative));

            BtnStlOpen.LargeImageSource = new BitmapImage(new Uri("Images/CubeX/Import-32x32.png", UriKind.Relative));
                
            BtnStlOpenGroup.LargeImageSource = new BitmapImage(new Uri("Images/CubeX/Open-Multi-32x32.png", UriKind.Relative));

            BtnStlClose.LargeImageSource = new BitmapImage(new Uri("Images/CubeX/Close-32x32.png", UriKind.Relative));
                
            BtnStlCloseAll.LargeImageSource = new BitmapImage(new Uri("Images/CubeX/Close-32x32.png", UriKind.Relative));
                
            BtnStlSaveAs.LargeImageSource = new BitmapImage(new Uri("Images/CubeX/save-32x32.png", UriKind.Relative));

            // Gcode Open/Save/Close
            BtnGcodeOpen.LargeImageSource = new BitmapImage(new Uri("Images/CubeX/Import-32x32.png", UriKind.Relative));
            
            BtnGcodeClose.LargeImageSource = new BitmapImage(new Uri("Images/CubeX/Close-32x32.png", UriKind.Relative));

            BtnGcodeSaveAs.LargeImageSource = new BitmapImage(new Uri("Images/CubeX/save-32x32.png", UriKind.Relative));

            // Modify STL
            RdoScaleMm.SmallImageSource = new BitmapImage(new Uri("Images/CubeX/To-mm-16x16.png", UriKind.Relative));

            RdoScaleInch.SmallImageSource = new BitmapImage(new Uri("Images/CubeX/To-inch-16x16.png", UriKind.Relative));

            BtnScaleUp.SmallImageSource = new BitmapImage(new Uri("Images/CubeX/Scale-16x16.png", UriKind.Relative));

            BtnScaleUndo.SmallImageSource = new BitmapImage(new Uri("Images/CubeX/Scale-16x16.png", UriKind.Relative));

            BtnScaleUndo.SmallImageSource = new BitmapImage(new Uri("Images/CubeX/Revert-32x32.png", UriKind.Relative));

            BtnRotateX.SmallImageSource = new BitmapImage(new Uri("Images/CubeX/X-16x16.png", UriKind.Relative));

            BtnRotateY.SmallImageSource = new BitmapImage(new Uri("Images/CubeX/Y-16x16.png", UriKind.Relative));

            BtnRotateZ.SmallImageSource = new BitmapImage(new Uri("Images/CubeX/Z-16x16.png", UriKind.Relative));

            BtnRotateUndo.SmallImageSource = new BitmapImage(new Uri("Images/CubeX/Revert-16x16.png", UriKind.Relative));

            BtnBuild.LargeImageSource = new BitmapImage(new Uri("Images/CubeX/Build-32x32.png", UriKind.Relative));

            BtnHelp.LargeImageSource = new BitmapImage(new Uri("Images/CubeX/Help-32x32.png", UriKind.Relative));


            // Use these buttons for views
            // Zoom
            BtnZoomIn.LargeImageSource = new BitmapImage(new Uri("Images/CubeX/Zoom-+-32x32.png", UriKind.Relative));

            BtnZoomOut.LargeImageSource = new BitmapImage(new Uri("Images/CubeX/Zoom---32x32.png", UriKind.Relative));

            BtnFittoWindow.LargeImageSource = new BitmapImage(new Uri("Images/CubeX/Fit-to-Screen.png", UriKind.Relative));
            
            // View
            BtnViewTop.SmallImageSource = new BitmapImage(new Uri("Images/CubeX/View-top-16x16.png", UriKind.Relative));

            BtnViewFront.SmallImageSource = new BitmapImage(new Uri("Images/CubeX/View-front-16x16.png", UriKind.Relative));

            BtnViewLeft.SmallImageSource = new BitmapImage(new Uri("Images/CubeX/View-left-16x16.png", UriKind.Relative));

            BtnViewRight.SmallImageSource = new BitmapImage(new Uri("Images/CubeX/View-right-16x16.png", UriKind.Relative));

            // Help
            BtnAbout.LargeImageSource = new BitmapImage(new Uri("Images/CubeX/3DS-icon-32x32.png", UriKind.Relative));
            
            
            // Settings
            BtnPrinterConfig.LargeImageSource = new BitmapImage(new Uri("Images/CubeX/Printer-Configuration-32x32.png", UriKind.Relative));

            BtnBuildSettings.LargeImageSource = new BitmapImage(new Uri("Images/CubeX/Printer-Configuration-32x32.png", UriKind.Relative));

            BtnFirmwareUpdate.LargeImageSource = new BitmapImage(new Uri("Images/CubeX/Printer-Configuration-32x32.png", UriKind.Relative));
            
            // Application Menu
            AppIcon1.Source = new BitmapImage(new Uri("Images/CubeX/Cube-X-256x256.png", UriKind.Relative));
        }
	}
}
