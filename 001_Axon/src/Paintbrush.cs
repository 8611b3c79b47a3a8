/*
 * Drives a brush-based selection of triangles on a WPF 3D mesh and the native steps that turn the
 * selection into a separate shell. SetState is the public entry point: it records the requested
 * step in m_State and then runs the hit test, border extraction, intersection search, mesh cut or
 * hole tessellation. The mesh goes to PaintbrushShell.dll through P/Invoke as consecutive position
 * triples, so triangle i always means positions 3i to 3i+2. Painted triangle numbers that come
 * back become index triples on overlay visuals that share the model's positions. After a cut or
 * tessellation, CopyCTLtoMeshGeometry reads the native triangles back and rebuilds both the model
 * mesh and the overlay. Visibility helpers add or remove visuals from the viewport's Children, and
 * diagnostic drawers add Petzold.Media3D wireframes, labels and border lines.
 */
using System;
using System.Collections;
using System.Xaml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Input;

using System.IO;
using System.Runtime.InteropServices;

using Petzold.Media3D;


namespace Axon
{
    /// <summary>
    /// The extern entry points are static and take no handle, so every instance drives the same
    /// native calls. Only the WPF visuals, the selection and m_State are kept per instance.
    /// </summary>
    class Paintbrush
    {
        /// <summary>
        /// Colour of the brush dot while erasing. DrawBrushDot swaps the dot's material to this
        /// colour or to m_DrawBrushColor on every call, so the dot always shows the active mode.
        /// </summary>
        private Color m_EraseBrushColor = Color.FromArgb(255, 50, 50, 50);
        /// <summary>
        /// Colour of the dot while drawing. It is also the dot's first material in
        /// InitModelVis3D_PaintbrSlctn and the colour Init uses for the first dot.
        /// </summary>
        private Color m_DrawBrushColor = Color.FromArgb(255, 185, 132, 0);
        
        /// <summary>
        /// Values that CopyCTLtoMeshGeometry compares with the attribute returned by
        /// GetCTLTriangle. Any other attribute value is matched only against the shell number from
        /// GetShellNo.
        /// </summary>
        private enum TRIATTRIBUTE : int 
        {
           /// <summary>
           /// With a positive shell number, triangles carrying this attribute stay in the model
           /// mesh.
           /// </summary>
           SHELL_ORIGINAL_TRI = 0,
           /// <summary>
           /// With shell number 0, triangles carrying this attribute or SHELL_CUT_TRI go into the
           /// selection overlay.
           /// </summary>
           SHELL_SELECTED_TRI = 2147483647,
           SHELL_CUT_TRI      = 2147483646
        };
 
        /// <summary>
        /// Diagnostic wireframes. DrawWireFrame fills the shell one from the selection overlay, and
        /// DestroyAllWireFrames removes both from the viewport and nulls them.
        /// </summary>
        private WireFrame m_MV3D_WireFrame_Model = null;
        private WireFrame m_MV3D_WireFrame_Shell = null;

        /// <summary>
        /// Containers of triangle-number labels, created by DrawTriangleNumbers and dropped by
        /// DestroyAllTriNo.
        /// </summary>
        private ModelVisual3D m_MV3D_TriNo_Model = null;
        private ModelVisual3D m_MV3D_TriNo_Shell = null;

        /// <summary>
        /// Overlay holding the painted triangles. Its mesh takes the selected model's Positions, so
        /// the index triple i*3, i*3+1, i*3+2 names the same triangle i as in the model and in the
        /// native list. After a cut or tessellation, CopyCTLtoMeshGeometry gives it positions of
        /// its own.
        /// </summary>
        public ModelVisual3D m_MV3D_PaintbrSlctn_Tri = null;
        /// <summary>
        /// Hover preview of the brush region, built like the overlay. DrawBrushDot replaces its
        /// index list on every call.
        /// </summary>
        private ModelVisual3D m_MV3D_BrushDot = null;

        /// <summary>
        /// Container of border polylines and markers from DrawConcaveVertices and
        /// DrawFilteredVertices. Both drawers append to it, and DestroyBorderVertices drops it.
        /// </summary>
        private ModelVisual3D m_MV3D_BorderVtx = null;
        /// <summary>
        /// Container of the intersection lines drawn by DrawTriIntersctns.
        /// </summary>
        private ModelVisual3D m_MV3D_TriIntersctns = null;

        /// <summary>
        /// Current step. SetState and Init write it, and the hit test reads it to choose between
        /// hover, Init, painting and erasing. The code compares it with &gt; Init and advances it
        /// with += 1, so it depends on the declared order of PAINTBRSTATE.
        /// </summary>
        private PAINTBRSTATE m_State = new PAINTBRSTATE();
        /// <summary>
        /// Set for the duration of one hit test. A call that arrives while it is set returns null
        /// and does nothing.
        /// </summary>
        private bool m_HitTestBusy = false;

        /// <summary>
        /// Model being painted. Init, the private InitSelectedShell and the SelectedShell setter
        /// change it, and Clear nulls it. CopyCTLtoMeshGeometry writes the cut mesh into it.
        /// </summary>
        private ModelVisual3D m_SelectedModel = null;
        /// <summary>
        /// Overlay visuals of finished shells, appended by TessellateHoles. Both InitSelectedShell
        /// overloads empty it.
        /// </summary>
        private ArrayList m_ShellList = new ArrayList();

        /// <summary>
        /// Set once the native triangle list has been built for the selected model. NewShell and
        /// Init on the same model rebuild it only while this flag is false, and ExtractShellBorder
        /// clears it so the next shell rebuilds from the cut mesh.
        /// </summary>
        private bool m_CTL_SegmTriArrayCreated = false;

        /// <summary>
        /// Setting this only swaps the reference: it sends nothing to the native side and builds no
        /// overlays. The next click compares the hit against it in Init, and NewShell builds
        /// overlays from it.
        /// </summary>
        public ModelVisual3D SelectedShell
        {
           get { return m_SelectedModel; }
           set { m_SelectedModel = value; }
        }

        public PAINTBRSTATE State
        {
           get { return m_State; }
        }
 
        /// <summary>
        /// Every native entry point is declared Cdecl from PaintbrushShell.dll. Building the native
        /// triangle list takes InitCTL, then one AddCTLTri per triangle, then CompleteCTL, in the
        /// order CreateSegmTriangleArray calls them.
        /// </summary>
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "InitCTL", CallingConvention = CallingConvention.Cdecl)]
        public static extern void InitCTL(int NoOfTriangles, int NoOfVertices);
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "AddCTLTri", CallingConvention = CallingConvention.Cdecl)]
        public static extern int AddCTLTri(double Vtx0_X, double Vtx0_Y, double Vtx0_Z, double Vtx1_X, double Vtx1_Y, double Vtx1_Z, double Vtx2_X, double Vtx2_Y, double Vtx2_Z);
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "CompleteCTL", CallingConvention = CallingConvention.Cdecl)]
        public static extern void CompleteCTL();
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "CreateSegmentedTriangleArray", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CreateSegmentedTriangleArray();
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "InitShell", CallingConvention = CallingConvention.Cdecl)]
        public static extern int InitShell();
        /// <summary>
        /// The caller supplies an int buffer and a count passed by ref. Afterwards the code reads
        /// the first count entries as triangle numbers. The seed is a triangle number: the hit's
        /// first vertex index divided by 3.
        /// </summary>
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "AddBrushRegion", CallingConvention = CallingConvention.Cdecl)]
        public static extern void AddBrushRegion(int[] AddedBrushTri, ref int NoOfBrushTriAdded, int SeedTriangleIdx);
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "EraseBrushRegion", CallingConvention = CallingConvention.Cdecl)]
        public static extern void EraseBrushRegion(int[] ErasedBrushTri, ref int NoOfBrushTriErased, int SeedTriangleIdx);
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "GetBrushDotTri", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetBrushDotTri(int[] BrushDotTri, ref int NoOfBrushDotTriAdded, int SeedTriangleIdx);
        /// <summary>
        /// Shares its name with the public instance method ChangePaintbrushSize. The single int
        /// argument selects this extern.
        /// </summary>
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "ChangePaintbrushSize", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ChangePaintbrushSize(int dSize);
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "ClearTriangles", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ClearTriangles();
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "ExtractShellBorders", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ExtractShellBorders(bool EnblFilter);
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "GetNoOfBorders", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetNoOfBorders();
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "GetNoOfConcaveVertices", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetNoOfConcaveVertices(uint BorderIdx);
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "GetConcaveVertices", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetConcaveVertices(uint BorderIdx, float[] Vertices, uint NoOfConcaveVtx);
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "GetNoOfFilteredVertices", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetNoOfFilteredVertices(uint BorderIdx);
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "GetFilteredVertices", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetFilteredVertices(uint BorderIdx, float[] Vertices, uint NoOfFilteredVtx);
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "FindTriIntersctns", CallingConvention = CallingConvention.Cdecl)]
        public static extern int FindTriIntersctns();
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "GetNoOfTriIntersctns", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetNoOfTriIntersctns(uint BorderIdx);
        /// <summary>
        /// The array must hold three doubles per point, sized from GetNoOfTriIntersctns for the
        /// same border.
        /// </summary>
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "GetTriIntersctns", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetTriIntersctns(uint BorderIdx, double[] TriIntersctns);
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "CutMesh", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CutMesh();
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "GetCTL_NoOfTriangles", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetCTL_NoOfTriangles();
        /// <summary>
        /// Nine coordinates and the triangle's attribute come back by ref. CopyCTLtoMeshGeometry
        /// sorts the triangles by that attribute.
        /// </summary>
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "GetCTLTriangle", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetCTLTriangle(int TriIdx, ref double Vtx0_X, ref double Vtx0_Y, ref double Vtx0_Z, ref double Vtx1_X, ref double Vtx1_Y, ref double Vtx1_Z, ref double Vtx2_X, ref double Vtx2_Y, ref double Vtx2_Z, ref int _Attribute);
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "ClearShellAfterCuttingMesh", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ClearShellAfterCuttingMesh();
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "VerifyShellSelection", CallingConvention = CallingConvention.Cdecl)]
        public static extern int VerifyShellSelection();        
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "Update_CTL_Shell", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Update_CTL_Shell();
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "GetShellNo", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetShellNo();

        /// <summary>
        /// Shares its name with the private instance TessellateHoles; the argument lists tell the
        /// two apart.
        /// </summary>
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "TessellateHoles", CallingConvention = CallingConvention.Cdecl)]
        public static extern int TessellateHoles(bool EnblFilter);

        /// <summary>
        /// The file name is marshalled to the native side as an ANSI string.
        /// </summary>
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "Save_Shells", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Save_Shells([In, MarshalAs(UnmanagedType.LPStr)] string FileName);
        
        [DllImportAttribute("PaintbrushShell.dll", EntryPoint = "ClearAfterExtractingBorders", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ClearAfterExtractingBorders();



        /// <summary>
        /// Records NewState in m_State and runs the step for it. The pointer position and left
        /// button are read from Mouse here, and read again in Draw and Erase just before the hit
        /// test. EnblFilter goes to border extraction and tessellation; EnblDiagnostics adds
        /// wireframes, labels and border lines. The return codes of the steps are not passed on to
        /// the caller.
        /// </summary>
        public void SetState(PAINTBRSTATE NewState, Viewport3D myViewport, ModelVisual3D bedGeometryModel3D, bool EnblFilter, bool EnblDiagnostics)
        {
           Point location = Mouse.GetPosition(myViewport);
           MouseButtonState LeftMouseBtn = Mouse.LeftButton;

           switch (NewState)
           {
                // Idle and any value not listed below both reset the visuals and return to Idle.
                case PAINTBRSTATE.Idle:
                {
                    Reset(myViewport);
                    m_State = PAINTBRSTATE.Idle;
                    break;
                }

                case PAINTBRSTATE.Init:
                {
                    m_State = PAINTBRSTATE.Init;
                    // With no model selected yet, Init stays armed, as after a Draw request from
                    // Idle, until a click on the part runs Init through the hit test.
                    if (m_SelectedModel == null)
                        break;
                    // With a model already selected, Init runs NewShell at once and moves to the
                    // next state without waiting for a click.
                    NewShell(myViewport);
                    m_State += 1;
                    break;
                }

                case PAINTBRSTATE.Draw:
                {
                    // From Idle, a Draw request only arms Init; no hit test runs until the next
                    // call.
                    if (m_State == PAINTBRSTATE.Idle)
                    {
                       m_State = PAINTBRSTATE.Init;
                    }
                    else
                    {
                      m_State = PAINTBRSTATE.Draw;
                      location = Mouse.GetPosition(myViewport);
                      LeftMouseBtn = Mouse.LeftButton;
                      // Runs the hit test with the current pointer, so the dot or the paint
                      // follows the event that caused this call.
                      GetHitTestResult_Paintbr(bedGeometryModel3D, myViewport, location, LeftMouseBtn);
                    }
                   break;
                }

                case PAINTBRSTATE.Erase:
                {
                    m_State = PAINTBRSTATE.Erase;
                    location = Mouse.GetPosition(myViewport);
                    LeftMouseBtn = Mouse.LeftButton;
                    GetHitTestResult_Paintbr(bedGeometryModel3D, myViewport, location, LeftMouseBtn);
                    break;
                }

                case PAINTBRSTATE.ExtractBorder:
                {
                   m_State = PAINTBRSTATE.ExtractBorder;
                   ExtractShellBorder(myViewport, bedGeometryModel3D, EnblFilter, EnblDiagnostics);
                   break;
                }

                case PAINTBRSTATE.FindTriIntersctns:
                {
                   m_State = PAINTBRSTATE.FindTriIntersctns;
                   FindTriangleIntersctns(myViewport, EnblDiagnostics);
                   break;
                }

                case PAINTBRSTATE.CutMesh:
                {
                   m_State = PAINTBRSTATE.CutMesh;
                   // The steps ExtractBorder, FindTriIntersctns, CutMesh and TessellateHoles each
                   // run as requested; this method does not check that the step before has run.
                   _CutMesh(myViewport, EnblDiagnostics);
                   break;
                }

                case PAINTBRSTATE.TessellateHoles:
                {
                   m_State = PAINTBRSTATE.TessellateHoles;
                   TessellateHoles(myViewport, EnblFilter, EnblDiagnostics);
                   // Tessellation ends the sequence, so the state falls back to Idle at once.
                   // Reset is not called, so the finished shell stays on screen.
                   m_State = PAINTBRSTATE.Idle;
                   break;
                }

                default:
                {
                    Reset(myViewport);
                    m_State = PAINTBRSTATE.Idle;
                    break;
                }
            }            
        }

        /// <summary>
        /// Starts a new shell on the current model. It drops the diagnostics, restores the model's
        /// full opacity and visibility, builds fresh overlay and dot visuals on it and resets the
        /// native shell. m_SelectedModel must be set, because InitModelVis3D_PaintbrSlctn reads its
        /// Content; SetState checks this before calling.
        /// </summary>
        private void NewShell(Viewport3D myViewport)
        {
            DestroyBorderVertices(myViewport);
            DestroyTriIntersctns(myViewport);
            DestroyAllWireFrames(myViewport);
            DestroyAllTriNo(myViewport);

            if (m_SelectedModel != null)
            {
                ((DiffuseMaterial)((GeometryModel3D)m_SelectedModel.Content).Material).Brush.Opacity = 1;
                ((DiffuseMaterial)((GeometryModel3D)m_SelectedModel.Content).BackMaterial).Brush.Opacity = 1;
                ShowHide_SelectedModel(myViewport, Visibility.Visible);
            }
            // The new overlay takes the model's current Positions, so after a cut it follows the
            // cut mesh.
            InitModelVis3D_PaintbrSlctn(myViewport, m_SelectedModel);
            InitShell();

            // On the first shell the private InitSelectedShell has already sent the mesh and set
            // the flag, so the mesh is not sent twice.
            if(m_CTL_SegmTriArrayCreated == false)
               CreateSegmTriangleArray(m_SelectedModel);
        }

        /// <summary>
        /// Ends painting for this shell and has the native side extract its borders. With
        /// diagnostics on, the concave and filtered border points are drawn, followed by the
        /// shell's wireframe and triangle numbers.
        /// </summary>
        private void ExtractShellBorder(Viewport3D myViewport, ModelVisual3D bedGeometryModel3D, bool EnblFilter, bool EnblDiagnostics)
        {
            m_CTL_SegmTriArrayCreated = false;

            // Without this the dot would stay on screen over the part once painting has ended.
            ShowHide_BrushDot(myViewport, Visibility.Hidden);

            ExtractShellBorders(EnblFilter);

            if (EnblDiagnostics)
            {
               // ClearDiagn true empties the border container first. The filtered pass that
               // follows passes false, so both sets share the container.
               DrawConcaveVertices(myViewport, true, true);
               DrawFilteredVertices(myViewport, false, true);

               DrawWireFrame(myViewport, m_MV3D_PaintbrSlctn_Tri, ref m_MV3D_WireFrame_Shell);
               DrawTriangleNumbers(myViewport, m_MV3D_PaintbrSlctn_Tri, ref m_MV3D_TriNo_Shell);
            }
        }

        /// <summary>
        /// Runs the native intersection search. With diagnostics on, DrawTriIntersctns appends to
        /// any intersection lines already drawn, since ClearDiagn is false.
        /// </summary>
        private void FindTriangleIntersctns(Viewport3D myViewport, bool EnblDiagnostics)
        {
           FindTriIntersctns();

           if(EnblDiagnostics)
              DrawTriIntersctns(myViewport, false);
        }

        /// <summary>
        /// Cuts the native mesh and rebuilds the native triangle list from the result. It then
        /// checks the selection, updates the shell and copies the triangles back into the model and
        /// overlay. Return codes are OR-ed, so any failure leaves Rc nonzero, but codes can merge:
        /// 2 from VerifyShellSelection and 1 from CopyCTLtoMeshGeometry give 3.
        /// </summary>
        private int _CutMesh(Viewport3D myViewport, bool EnblDiagnostics)
        {
           int Rc = 0;

           Rc = CutMesh();        
           ClearShellAfterCuttingMesh();

           Rc |= CreateSegmentedTriangleArray();
           Rc |= VerifyShellSelection();

           Update_CTL_Shell();

           // GetShellNo decides which attribute CopyCTLtoMeshGeometry routes into the overlay; 0
           // routes the selected and cut triangles.
           Rc |= CopyCTLtoMeshGeometry(myViewport,GetShellNo(), EnblDiagnostics);
        
           return Rc;
        }

        /// <summary>
        /// Resends the selected model's triangles and empties the shell list. m_SelectedModel must
        /// be non-null, because CreateSegmTriangleArray reads its Content.
        /// </summary>
        public void InitSelectedShell(Viewport3D myViewport)
        {
           CreateSegmTriangleArray(m_SelectedModel);
           m_ShellList.Clear();          
        }

        /// <summary>
        /// Does the same for a given model, which then becomes the selected one. Init calls this
        /// when the click hits a model other than the current one.
        /// </summary>
        private void InitSelectedShell(ModelVisual3D SelectedShell, Viewport3D myViewport)
        {
           CreateSegmTriangleArray(SelectedShell);           
           m_ShellList.Clear();
           m_SelectedModel = SelectedShell;
        }

        /// <summary>
        /// Handles the first click on the part. A different model rebuilds everything. The same
        /// model resets the native shell and the painted triangles and gets fresh selection and
        /// brush-dot visuals. Both paths show the brush dot at the hit and advance the state.
        /// </summary>
        private void Init(HitTestResult result, ModelVisual3D HitModel, Viewport3D myViewport)
        {
           if ((m_SelectedModel == null) || (m_SelectedModel != HitModel))
           {
              // Sends the hit model's triangles, which also sets m_CTL_SegmTriArrayCreated, then
              // builds overlays on that model and resets the native shell.
              InitSelectedShell(HitModel, myViewport);
              InitModelVis3D_PaintbrSlctn(myViewport, HitModel);
              InitShell();

              // Only mesh hits carry vertex indices. A hit of another kind gets no dot but still
              // advances the state.
              RayMeshGeometry3DHitTestResult meshHit = result as RayMeshGeometry3DHitTestResult;
              if (meshHit != null)
                 DrawBrushDot(myViewport, meshHit.VertexIndex1, meshHit.VertexIndex2, meshHit.VertexIndex3, m_DrawBrushColor);
           }
           else
           {
              // After a cut the model has new positions and the selection holds the finished
              // shell's own, so fresh visuals are built on the model's, leaving the shell shown.
              InitModelVis3D_PaintbrSlctn(myViewport, HitModel);
              InitShell();
              ClearTriangles();
              // Reset runs after the new visuals exist, so it hides and empties those rather than
              // the discarded ones. It also removes the diagnostics and shows the model again.
              Reset(myViewport);
              // The cut mesh is sent to the native side again, as NewShell does, so triangle
              // numbers match.
              if (m_CTL_SegmTriArrayCreated == false)
                 CreateSegmTriangleArray(HitModel);

              RayMeshGeometry3DHitTestResult meshHit = result as RayMeshGeometry3DHitTestResult;
              if (meshHit != null)
                 DrawBrushDot(myViewport, meshHit.VertexIndex1, meshHit.VertexIndex2, meshHit.VertexIndex3, m_DrawBrushColor);
           }

           m_State += 1;
        }

        /// <summary>
        /// Finishes a shell. With the filter off, the native border data is cleared and the shell
        /// updated before tessellating; with it on, those steps are skipped. The result is copied
        /// back as in _CutMesh, and the current overlay is recorded in m_ShellList. The next
        /// InitModelVis3D_PaintbrSlctn replaces the field, so the list keeps the finished visual.
        /// </summary>
        private int TessellateHoles(Viewport3D myViewport, bool EnblFilter, bool EnblDiagnostics)
        {
           if(EnblFilter == false)
           {
              ClearAfterExtractingBorders();
              Update_CTL_Shell();
           }

           // This calls the static extern that takes one bool, not this method.
           int Rc = TessellateHoles(EnblFilter);
           Rc |= CopyCTLtoMeshGeometry(myViewport,GetShellNo(), EnblDiagnostics);

           m_ShellList.Add(m_MV3D_PaintbrSlctn_Tri);

           return Rc;
        }

        /// <summary>
        /// Wraps the hit test in the busy guard. Returns the hit ModelVisual3D, or null when busy
        /// or when nothing was hit.
        /// </summary>
        public ModelVisual3D GetHitTestResult_Paintbr(ModelVisual3D bedGeometryModel3D, Viewport3D myViewport, Point location, MouseButtonState LeftMouseBtn)
        {
            
            ModelVisual3D hitVis = null;
            if (!m_HitTestBusy)
            {
               m_HitTestBusy = true;
               hitVis = GetHitTestResult_Paintbr_(bedGeometryModel3D, myViewport, location, LeftMouseBtn);
               m_HitTestBusy = false;
               return(hitVis);
            }
            return null;
        }


        /// <summary>
        /// Hit-tests the viewport at location and acts on m_State and the left button. With the
        /// button released it only hovers: once past Init it shows the dot in the mode colour over
        /// the part, or hides it elsewhere. With the button pressed, Init picks the model, Draw
        /// adds the brush region, Erase removes it, and otherwise holding T picks single triangles.
        /// Any ModelVisual3D hit is returned, even when nothing was done.
        /// </summary>
        private ModelVisual3D GetHitTestResult_Paintbr_(ModelVisual3D bedGeometryModel3D, Viewport3D myViewport, Point location, MouseButtonState LeftMouseBtn)
        {
            HitTestResult result = VisualTreeHelper.HitTest(myViewport, location);

            if (result != null)
            {
                if (result.VisualHit is ModelVisual3D)
                {
                    ModelVisual3D HitModel = (ModelVisual3D)result.VisualHit;
                    if (LeftMouseBtn == MouseButtonState.Released)
                    {
                       if (m_State > PAINTBRSTATE.Init)
                       {
                          // The part is either the selected model or, when none is selected, any
                          // model other than the bed.
                          if (((m_SelectedModel != null) && (m_SelectedModel == HitModel)) || 
                              ((m_SelectedModel == null) && (HitModel != bedGeometryModel3D)))  // If a triangle of the part is hit 
                          {
                             RayMeshGeometry3DHitTestResult meshHit = result as RayMeshGeometry3DHitTestResult;
                             if (meshHit != null)
                             {
                                if (m_State == PAINTBRSTATE.Draw)
                                   DrawBrushDot(myViewport, meshHit.VertexIndex1, meshHit.VertexIndex2, meshHit.VertexIndex3, m_DrawBrushColor);
                                else if (m_State == PAINTBRSTATE.Erase)
                                   DrawBrushDot(myViewport, meshHit.VertexIndex1, meshHit.VertexIndex2, meshHit.VertexIndex3, m_EraseBrushColor);
                             }
                          }
                          else
                             ShowHide_BrushDot(myViewport,Visibility.Hidden);
                       }
                    }
                    else if ((m_State == PAINTBRSTATE.Init) && (HitModel != bedGeometryModel3D))// If a triangle of the part is hit 
                    {
                          Init(result, HitModel, myViewport);
                    }
                    else if ((m_State == PAINTBRSTATE.Draw) && (m_SelectedModel != null) && (m_SelectedModel == HitModel))
                    {
                       RayMeshGeometry3DHitTestResult meshHit = result as RayMeshGeometry3DHitTestResult;
                       if (meshHit != null)
                       {
                          // Hiding the dot while painting leaves the new triangles visible
                          // underneath.
                          ShowHide_BrushDot(myViewport, Visibility.Hidden);
                          AddBrushTriangles(myViewport, 
                                            HitModel,
                                            meshHit.VertexIndex1,
                                            meshHit.VertexIndex2,
                                            meshHit.VertexIndex3);
                       }
                    }
                    else if ((m_State == PAINTBRSTATE.Erase) && (m_SelectedModel != null) && (m_SelectedModel == HitModel))
                    {
                       RayMeshGeometry3DHitTestResult meshHit = result as RayMeshGeometry3DHitTestResult;
                       if (meshHit != null)
                       {
                          // In erase mode the dot stays on in the erase colour and is redrawn
                          // before the triangles are removed.
                          DrawBrushDot(myViewport, meshHit.VertexIndex1, meshHit.VertexIndex2, meshHit.VertexIndex3, m_EraseBrushColor);
                          EraseBrushTriangles(myViewport,
                                              meshHit.VertexIndex1,
                                              meshHit.VertexIndex2,
                                              meshHit.VertexIndex3);
                       }
                    }
                    else if (Keyboard.IsKeyDown(Key.T))
                    {
                          // The overlay is created on demand, so PickTriangle has index and
                          // position collections to work with.
                          if (m_MV3D_PaintbrSlctn_Tri == null)
                              InitModelVis3D_PaintbrSlctn(myViewport, HitModel);
                          RayMeshGeometry3DHitTestResult meshHit = result as RayMeshGeometry3DHitTestResult;
                          if (meshHit != null)
                          {
                              PickTriangle(HitModel, meshHit.VertexIndex1, meshHit.VertexIndex2, meshHit.VertexIndex3, true);
                          }
                    }
                    return HitModel;
                }
            }            
            return null;
        }

        /// <summary>
        /// Replaces the overlay and the dot with new visuals on Shell's positions and transform;
        /// neither is added to the viewport here. Shell's Content must be a GeometryModel3D with a
        /// MeshGeometry3D and a Transform3DGroup. Every child of that group must be a
        /// TranslateTransform3D, because the foreach casts each child and throws
        /// InvalidCastException on any other type.
        /// </summary>
        private void InitModelVis3D_PaintbrSlctn(Viewport3D myViewport, ModelVisual3D Shell)
        {
            
           if (m_MV3D_PaintbrSlctn_Tri != null)
           {
              ((DiffuseMaterial)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).Material).Brush.Opacity = 1;
              ((DiffuseMaterial)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).BackMaterial).Brush.Opacity = 1;

              m_MV3D_PaintbrSlctn_Tri = null;
           }
           // The old dot is removed from the viewport while the field still refers to it; after
           // the null, only the new dot can be hidden.
           ShowHide_BrushDot(myViewport, Visibility.Hidden);
           m_MV3D_BrushDot = null;

           m_MV3D_PaintbrSlctn_Tri = new ModelVisual3D();

           MeshGeometry3D mesh = new MeshGeometry3D();
 
           // Takes Shell's Positions collection rather than new points, so overlay index i*3
           // addresses the model's position i*3.
           mesh.Positions = ((MeshGeometry3D)((GeometryModel3D)Shell.Content).Geometry).Positions;                
           // Starts with no triangles; painting appends index triples.
           mesh.TriangleIndices = new Int32Collection();

           GeometryModel3D geometry;
           geometry = new GeometryModel3D();
           geometry.Geometry = mesh;
           geometry.Material = new DiffuseMaterial(new SolidColorBrush(Colors.Goldenrod));
           geometry.BackMaterial = new DiffuseMaterial(new SolidColorBrush(Colors.LightGray));
           geometry.Transform = new Transform3DGroup();  
           // The transform group gets the same translation objects, so the overlay sits exactly
           // over the shell.
           foreach(TranslateTransform3D transf in ((Transform3DGroup)((GeometryModel3D)Shell.Content).Transform).Children)
              ((Transform3DGroup)geometry.Transform).Children.Add(transf);

           m_MV3D_PaintbrSlctn_Tri.Content = geometry;

// Init m_MV3D_BrushDot
           m_MV3D_BrushDot = new ModelVisual3D();
 
           mesh = new MeshGeometry3D();
 
           // The dot is built the same way with its own empty index list, so dot indices and
           // overlay indices never mix.
           mesh.Positions = ((MeshGeometry3D)((GeometryModel3D)Shell.Content).Geometry).Positions;                
           mesh.TriangleIndices = new Int32Collection();

           geometry = new GeometryModel3D();
           geometry.Geometry = mesh;
           geometry.Material = new DiffuseMaterial(new SolidColorBrush(m_DrawBrushColor));
           geometry.BackMaterial = new DiffuseMaterial(Brushes.White);
           geometry.Transform = new Transform3DGroup();
           foreach (TranslateTransform3D transf in ((Transform3DGroup)((GeometryModel3D)Shell.Content).Transform).Children)
              ((Transform3DGroup)geometry.Transform).Children.Add(transf);

           m_MV3D_BrushDot.Content = geometry;
        }

        /// <summary>
        /// Empties and hides the overlay and dot but keeps the visuals, so painting can restart on
        /// them. It removes all diagnostics and brings the model back at full opacity. Native state
        /// is left alone.
        /// </summary>
        private void Reset(Viewport3D myViewport)
        {
           if (m_MV3D_PaintbrSlctn_Tri != null)
           {
              ShowHide_PaintbrSlctn_Tri(myViewport, Visibility.Hidden);

              ((MeshGeometry3D)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).Geometry).TriangleIndices.Clear();

              ((DiffuseMaterial)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).Material).Brush.Opacity = 1;
              ((DiffuseMaterial)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).BackMaterial).Brush.Opacity = 1;
           }

           if (m_MV3D_BrushDot != null)
           {
              ShowHide_BrushDot(myViewport, Visibility.Hidden);

              ((MeshGeometry3D)((GeometryModel3D)m_MV3D_BrushDot.Content).Geometry).TriangleIndices.Clear();
           }

           DestroyBorderVertices(myViewport);
           DestroyTriIntersctns(myViewport);
           DestroyAllWireFrames(myViewport);
           DestroyAllTriNo(myViewport);

           if (m_SelectedModel != null)
           {
               ((DiffuseMaterial)((GeometryModel3D)m_SelectedModel.Content).Material).Brush.Opacity = 1;
               ((DiffuseMaterial)((GeometryModel3D)m_SelectedModel.Content).BackMaterial).Brush.Opacity = 1;
               ShowHide_SelectedModel(myViewport, Visibility.Visible);
           }
        }

        /// <summary>
        /// Drops the overlay, the dot and the selection, and returns to Idle. Native state and
        /// m_ShellList are untouched.
        /// </summary>
        public void Clear(Viewport3D myViewport)
        {
           ShowHide_PaintbrSlctn_Tri(myViewport, Visibility.Hidden);
           m_MV3D_PaintbrSlctn_Tri = null;

           ShowHide_BrushDot(myViewport, Visibility.Hidden);
           m_MV3D_BrushDot = null;

           DestroyBorderVertices(myViewport);
           DestroyTriIntersctns(myViewport);
           DestroyAllWireFrames(myViewport);
           DestroyAllTriNo(myViewport);

           m_SelectedModel = null;
           m_State = PAINTBRSTATE.Idle;
        }

        public void SaveShells(string FileName)
        {
           Save_Shells(FileName);
        }

        /// <summary>
        /// Sends Shell's triangles to the native side: InitCTL with the counts, one AddCTLTri per
        /// triangle, CompleteCTL, then CreateSegmentedTriangleArray. Only then is
        /// m_CTL_SegmTriArrayCreated set. Positions are read in consecutive triples and
        /// TriangleIndices only supplies the count, so triangle i must use positions 3i to 3i+2.
        /// Returns 0 on success, 1 when the index count is not a multiple of 3, or the first
        /// nonzero AddCTLTri code. On either failure CompleteCTL is skipped and the flag is not
        /// set.
        /// </summary>
        private int CreateSegmTriangleArray(ModelVisual3D Shell)
        {
           Point3D Vtx0,Vtx1,Vtx2;
           
           Int32Collection Index = ((MeshGeometry3D)((GeometryModel3D)Shell.Content).Geometry).TriangleIndices;
           Point3DCollection Vtx = ((MeshGeometry3D)((GeometryModel3D)Shell.Content).Geometry).Positions;

           // For example, 10 indices fail here before any native call.
           if(Index.Count % 3 != 0)
              return 1;

           int Rc;

           // With 12 indices and 12 positions this is InitCTL(4, 12), followed by AddCTLTri for
           // positions 0-2, 3-5, 6-8 and 9-11.
           InitCTL(Index.Count/3, Vtx.Count);

           // The bound Count-2 skips a trailing partial triple: with 8 positions, i runs 0 and 3,
           // sending two triangles.
           for (int i=0; i<(Vtx.Count-2); i+=3)
           {
              Vtx0 = Vtx[i];
              Vtx1 = Vtx[i+1];
              Vtx2 = Vtx[i+2];

              Rc = AddCTLTri(Vtx0.X, Vtx0.Y, Vtx0.Z, Vtx1.X, Vtx1.Y, Vtx1.Z, Vtx2.X, Vtx2.Y, Vtx2.Z);
              
              if (Rc != 0)
                 return Rc;
           }

           CompleteCTL();

           CreateSegmentedTriangleArray();
           m_CTL_SegmTriArrayCreated = true;

           return 0;
        }

        /// <summary>
        /// Reads every native triangle back and rebuilds two non-indexed meshes, the model's and
        /// the overlay's. With ShellNo &gt; 0 the model keeps attribute-0 triangles and the overlay
        /// gets those whose attribute equals ShellNo. With ShellNo 0 the model gets every triangle
        /// and the overlay gets the selected and cut ones. Example, ShellNo 2 with attributes 0, 2,
        /// 0, 5: the model gets triangles 0 and 2 as positions 0-5, the overlay gets triangle 1 as
        /// positions 0-2, and triangle 3 goes to neither. Returns 1 with no selected model, else 0;
        /// the overlay must already exist.
        /// </summary>
        private int CopyCTLtoMeshGeometry(Viewport3D myViewport, int ShellNo, bool EnblDiagnostics)
        {
           if(m_SelectedModel == null)
               return 1;

           double Vtx0_X,Vtx0_Y,Vtx0_Z;
           double Vtx1_X,Vtx1_Y,Vtx1_Z;
           double Vtx2_X,Vtx2_Y,Vtx2_Z;
           
           Point3D Vtx0,Vtx1,Vtx2;
           int _Attribute=0;
           
           int NoOfTri = GetCTL_NoOfTriangles();

           Int32Collection Index  = new Int32Collection();
           Int32Collection ShellIndex = null;           

           Point3DCollection Vtx      = new Point3DCollection();
           Point3DCollection Vtx_Shel = new Point3DCollection();

           ShellIndex = new Int32Collection();

           int j=0,k=0;
           _Attribute = 0;
           // C# requires ref arguments to be definitely assigned, so the coordinates start at zero
           // before the first native call.
           Vtx2_Z = Vtx2_Y = Vtx2_X = 0; 
           Vtx1_Z = Vtx1_Y = Vtx1_X = 0;
           Vtx0_Z = Vtx0_Y = Vtx0_X = 0;

           for(int i=0; i<NoOfTri; i++)
           {
              GetCTLTriangle(i, ref Vtx0_X, ref Vtx0_Y, ref Vtx0_Z, ref Vtx1_X, ref Vtx1_Y, ref Vtx1_Z, ref Vtx2_X, ref Vtx2_Y, ref Vtx2_Z, ref _Attribute);

              // A negative ShellNo takes the else branch, so every triangle goes to the model. The
              // test below then matches nothing, and the overlay ends up empty.
              if(ShellNo>0)
              {
                 if (_Attribute == (int)TRIATTRIBUTE.SHELL_ORIGINAL_TRI) 
                 {
                    Vtx0 = new Point3D(Vtx0_X, Vtx0_Y, Vtx0_Z);
                    Vtx1 = new Point3D(Vtx1_X, Vtx1_Y, Vtx1_Z);
                    Vtx2 = new Point3D(Vtx2_X, Vtx2_Y, Vtx2_Z);

                    Vtx.Add(Vtx0);
                    Vtx.Add(Vtx1);
                    Vtx.Add(Vtx2);

                    // k counts the kept triangles, so indices stay consecutive: the second kept
                    // triangle gets 3, 4, 5 whatever its native number.
                    Index.Add(0+k*3);
                    Index.Add(1+k*3);
                    Index.Add(2+k*3);
                   k++;
                 }
              }
              else
              {
                    Vtx0 = new Point3D(Vtx0_X, Vtx0_Y, Vtx0_Z);
                    Vtx1 = new Point3D(Vtx1_X, Vtx1_Y, Vtx1_Z);
                    Vtx2 = new Point3D(Vtx2_X, Vtx2_Y, Vtx2_Z);

                    Vtx.Add(Vtx0);
                    Vtx.Add(Vtx1);
                    Vtx.Add(Vtx2);

                    // Here every triangle is added, so i equals k and the indices still run 0, 1,
                    // 2, 3 and on.
                    Index.Add(0+i*3);
                    Index.Add(1+i*3);
                    Index.Add(2+i*3);
                   k++;
              }

              // && binds tighter than ||, so this reads: (ShellNo > 0 and attribute == ShellNo) or
              // (ShellNo == 0 and the attribute is selected or cut). With ShellNo 0 a selected
              // triangle lands in both meshes, because the branch above added it to the model too.
              if ((ShellNo>0) && (_Attribute == ShellNo) || 
                  (ShellNo==0)&& ((_Attribute == (int)TRIATTRIBUTE.SHELL_SELECTED_TRI)||(_Attribute == (int)TRIATTRIBUTE.SHELL_CUT_TRI))
                 ) 
              {
                 Vtx0 = new Point3D(Vtx0_X, Vtx0_Y, Vtx0_Z);
                 Vtx1 = new Point3D(Vtx1_X, Vtx1_Y, Vtx1_Z);
                 Vtx2 = new Point3D(Vtx2_X, Vtx2_Y, Vtx2_Z);

                 Vtx_Shel.Add(Vtx0);
                 Vtx_Shel.Add(Vtx1);
                 Vtx_Shel.Add(Vtx2);
                
                 ShellIndex.Add(0+j*3);
                 ShellIndex.Add(1+j*3);
                 ShellIndex.Add(2+j*3);

                 j++;
              }
          } 
          
          // The model and overlay are taken out of the viewport while their geometry is swapped
          // and added back afterwards, which also places them last in Children.
          ShowHide_SelectedModel(myViewport, Visibility.Hidden);

          ShowHide_PaintbrSlctn_Tri(myViewport, Visibility.Hidden);
          DestroyBorderVertices(myViewport);
          DestroyAllWireFrames(myViewport);
          DestroyAllTriNo(myViewport);
 
          ((MeshGeometry3D)((GeometryModel3D)m_SelectedModel.Content).Geometry).TriangleIndices = Index;
          ((MeshGeometry3D)((GeometryModel3D)m_SelectedModel.Content).Geometry).Positions = Vtx;

          ((MeshGeometry3D)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).Geometry).TriangleIndices = ShellIndex;
          ((MeshGeometry3D)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).Geometry).Positions = Vtx_Shel;

          ShowHide_SelectedModel(myViewport, Visibility.Visible);
          ShowHide_PaintbrSlctn_Tri(myViewport, Visibility.Visible);

          if (EnblDiagnostics)
          {
             DrawWireFrame(myViewport, m_MV3D_PaintbrSlctn_Tri, ref m_MV3D_WireFrame_Shell);
             DrawTriangleNumbers(myViewport, m_MV3D_PaintbrSlctn_Tri, ref m_MV3D_TriNo_Shell);
          }
      
          return 0;
        }


        /// <summary>
        /// Asks the native side for the brush region around the hit triangle and shows it as the
        /// dot in BrushColor. The hit's first vertex index divided by 3 is the triangle number,
        /// because triangle i uses positions 3i to 3i+2: VertexIndex1 27 gives triangle 9. Returns
        /// 1 if the dot visual does not exist yet, else 0.
        /// </summary>
        private int DrawBrushDot(Viewport3D myViewport, int SelectedTri_Vtx1, int SelectedTri_Vtx2, int SelectedTri_Vtx3, Color BrushColor)
        {
            int[] BrushDotTri;
            int NoOfBrushDotTriAdded=0;

            if (m_MV3D_BrushDot == null)
                return 1;

            ((GeometryModel3D)m_MV3D_BrushDot.Content).Material = new DiffuseMaterial(new SolidColorBrush(BrushColor));

            int i, j=0;

            Int32Collection DotTriIndices = ((MeshGeometry3D)((GeometryModel3D)m_MV3D_BrushDot.Content).Geometry).TriangleIndices;


            // One slot per native triangle, so every triangle fits even if the brush covers the
            // whole mesh.
            BrushDotTri = new int[GetCTL_NoOfTriangles()];
            int TriangleIndx = SelectedTri_Vtx1 / 3;
            GetBrushDotTri(BrushDotTri,ref NoOfBrushDotTriAdded, TriangleIndx);

            // The previous region is cleared, so the dot shows only the current one.
            DotTriIndices.Clear();

            for(j=0;j<NoOfBrushDotTriAdded;j++)
            {
               i = BrushDotTri[j];
               // Triangle 9 becomes the indices 27, 28 and 29.
               DotTriIndices.Add(i * 3);
               DotTriIndices.Add(i * 3 + 1);
               DotTriIndices.Add(i * 3 + 2);
            }

            // An empty region hides the dot rather than leaving an empty visual in the viewport.
            if(DotTriIndices.Count > 0)
               ShowHide_BrushDot(myViewport,Visibility.Visible);
            else
               ShowHide_BrushDot(myViewport, Visibility.Hidden);

            return 0;
        }

        /// <summary>
        /// Paints the brush region around the hit triangle into the overlay. The native side
        /// returns triangle numbers, and each becomes an index triple appended to the overlay.
        /// Returns 1 if no overlay exists, else 0. Example: triangles 4 and 7 append 12, 13, 14,
        /// 21, 22 and 23.
        /// </summary>
        private int AddBrushTriangles(Viewport3D myViewport, ModelVisual3D Shell, int SelectedTri_Vtx1, int SelectedTri_Vtx2, int SelectedTri_Vtx3)
        {
            int[] AddedBrushTri;
            int NoOfBrushTriAdded=0;

            if (m_MV3D_PaintbrSlctn_Tri == null)
                return 1;

            int i, j=0;

            Int32Collection TriIndices = ((MeshGeometry3D)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).Geometry).TriangleIndices;

            // Sized like the dot buffer: one slot per native triangle always covers every triangle.
            AddedBrushTri = new int[GetCTL_NoOfTriangles()];
            // Uses the same triangle-number rule as DrawBrushDot.
            int TriangleIndx = SelectedTri_Vtx1 / 3;
            AddBrushRegion(AddedBrushTri,ref NoOfBrushTriAdded, TriangleIndx);

            for(j=0;j<NoOfBrushTriAdded;j++)
            {
                  // This triangle has not been added, so add it at the end of the list 
               i = AddedBrushTri[j];
               TriIndices.Add(i * 3);
               TriIndices.Add(i * 3 + 1);
               TriIndices.Add(i * 3 + 2);
            }

            if(TriIndices.Count > 0)
               ShowHide_PaintbrSlctn_Tri(myViewport,Visibility.Visible);
            else
               ShowHide_PaintbrSlctn_Tri(myViewport, Visibility.Hidden);

            return 0;
        }

        /// <summary>
        /// Removes the brush region around the hit triangle from the overlay.
        /// Int32Collection.Remove drops the first entry equal to each value and does nothing when
        /// the value is missing. Each value i*3+r belongs to one triangle, so erasing triangle 4
        /// removes 12, 13 and 14 wherever they sit in the list. Returns 1 if no overlay exists,
        /// else 0.
        /// </summary>
        private int EraseBrushTriangles(Viewport3D myViewport, int SelectedTri_Vtx1, int SelectedTri_Vtx2, int SelectedTri_Vtx3)
        {
            int[] ErasedBrushTri;
            int NoOfBrushTriErased=0;

            if (m_MV3D_PaintbrSlctn_Tri == null)
                return 1;

            int i, j=0;

            Int32Collection TriIndices = ((MeshGeometry3D)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).Geometry).TriangleIndices;

            ErasedBrushTri = new int[GetCTL_NoOfTriangles()];
            int TriangleIndx = SelectedTri_Vtx1 / 3;
            EraseBrushRegion(ErasedBrushTri,ref NoOfBrushTriErased, TriangleIndx);

            for(j=0;j<NoOfBrushTriErased;j++)
            {
               i = ErasedBrushTri[j];
               TriIndices.Remove(i * 3);
               TriIndices.Remove(i * 3 + 1);
               TriIndices.Remove(i * 3 + 2);
            }

            // Erasing every painted triangle hides the overlay.
            if(TriIndices.Count > 0)
               ShowHide_PaintbrSlctn_Tri(myViewport,Visibility.Visible);
            else
               ShowHide_PaintbrSlctn_Tri(myViewport,Visibility.Hidden);

            return 0;
        }

        /// <summary>
        /// Passes dSize to the native side unchanged, then reruns the hit test at the pointer so
        /// the dot is redrawn at the new size. If LeftMouseBtn is pressed, that hit test also
        /// paints or erases.
        /// </summary>
        public void ChangePaintbrushSize(Viewport3D myViewport, ModelVisual3D bedGeometryModel3D, int dSize, MouseButtonState LeftMouseBtn)
        {
           Point Location = Mouse.GetPosition(myViewport);

           ChangePaintbrushSize(dSize);

           GetHitTestResult_Paintbr(bedGeometryModel3D, myViewport, Location, LeftMouseBtn);
        }

        /// <summary>
        /// Adds the intersection container to the viewport or removes it. The Contains checks keep
        /// it from being added twice or removed when absent, and a null container is ignored. The
        /// ShowHide helpers below follow the same pattern for their own visuals.
        /// </summary>
        private void ShowHide_TriIntersctns(Viewport3D myViewport, Visibility Visiblty)
        {
           if (m_MV3D_TriIntersctns == null)
               return;

           if (Visiblty == Visibility.Visible)
           {
               if (!(myViewport.Children.Contains(m_MV3D_TriIntersctns)))
               {
                  myViewport.Children.Add(m_MV3D_TriIntersctns);
               }
           }
           else
           {
               if (myViewport.Children.Contains(m_MV3D_TriIntersctns))
               {
                  myViewport.Children.Remove(m_MV3D_TriIntersctns);
               }
           }
        }

        /// <summary>
        /// Shell labels first, then model labels; either may be null.
        /// </summary>
        private void ShowHide_AllTriNo(Viewport3D myViewport, Visibility Visiblty)
        {
           ShowHide_TriNo(myViewport, Visiblty, m_MV3D_TriNo_Shell);
           ShowHide_TriNo(myViewport, Visiblty, m_MV3D_TriNo_Model);
        }

        private void ShowHide_TriNo(Viewport3D myViewport, Visibility Visiblty, ModelVisual3D TriNo)
        {
           if (TriNo != null)
           {
              if (Visiblty == Visibility.Visible)
              {
                  if (!(myViewport.Children.Contains(TriNo)))
                  {
                     myViewport.Children.Add(TriNo);
                  }
              }
              else
              {
                  if (myViewport.Children.Contains(TriNo))
                  {
                     myViewport.Children.Remove(TriNo);
                  }
              }
           }
        }

        private void ShowHide_AllWireFrames(Viewport3D myViewport, Visibility Visiblty)
        {
           ShowHide_WireFrame(myViewport, Visiblty, m_MV3D_WireFrame_Shell);
           ShowHide_WireFrame(myViewport, Visiblty, m_MV3D_WireFrame_Model);
        }
 
        private void ShowHide_WireFrame(Viewport3D myViewport, Visibility Visiblty, WireFrame WF)
        {
           if (WF != null)
           {
              if (Visiblty == Visibility.Visible)
              {
                  if (!(myViewport.Children.Contains(WF)))
                  {
                     myViewport.Children.Add(WF);
                  }
              }
              else
              {
                  if (myViewport.Children.Contains(WF))
                  {
                     myViewport.Children.Remove(WF);
                  }
              }
           }
        }

        private void ShowHide_BrushDot(Viewport3D myViewport, Visibility Visiblty)
        {
           if(m_MV3D_BrushDot == null)
               return;

           if (Visiblty == Visibility.Visible)
           {
               if (!(myViewport.Children.Contains(m_MV3D_BrushDot)))
               {
                  myViewport.Children.Add(m_MV3D_BrushDot);
               }
           }
           else
           {
               if (myViewport.Children.Contains(m_MV3D_BrushDot))
               {
                  myViewport.Children.Remove(m_MV3D_BrushDot);
               }
           }
        }

        private void ShowHide_PaintbrSlctn_Tri(Viewport3D myViewport, Visibility Visiblty)
        {
           if (m_MV3D_PaintbrSlctn_Tri == null)
               return;

           if (Visiblty == Visibility.Visible)
           {
               if (!(myViewport.Children.Contains(m_MV3D_PaintbrSlctn_Tri)))
               {
                  myViewport.Children.Add(m_MV3D_PaintbrSlctn_Tri);
               }
           }
           else
           {
               if (myViewport.Children.Contains(m_MV3D_PaintbrSlctn_Tri))
               {
                  myViewport.Children.Remove(m_MV3D_PaintbrSlctn_Tri);
               }
           }
        }

        private void ShowHide_SelectedModel(Viewport3D myViewport, Visibility Visiblty)
        {
           if (m_SelectedModel == null)
               return;

           if (Visiblty == Visibility.Visible)
           {
               if (!(myViewport.Children.Contains(m_SelectedModel)))
               {
                  myViewport.Children.Add(m_SelectedModel);
               }
           }
           else
           {
               if (myViewport.Children.Contains(m_SelectedModel))
               {
                  myViewport.Children.Remove(m_SelectedModel);
               }
           }
        }

        private void ShowHide_BorderVertices(Viewport3D myViewport, Visibility Visiblty)
        {
           if (m_MV3D_BorderVtx == null)
               return;

           if (Visiblty == Visibility.Visible)
           {
               if (!(myViewport.Children.Contains(m_MV3D_BorderVtx)))
               {
                  myViewport.Children.Add(m_MV3D_BorderVtx);
               }
           }
           else
           {
               if (myViewport.Children.Contains(m_MV3D_BorderVtx))
               {
                  myViewport.Children.Remove(m_MV3D_BorderVtx);
               }
           }
        }

        /// <summary>
        /// Unlike the other helpers, this takes a Hide flag: true removes the bed and false adds it
        /// back.
        /// </summary>
        public void ShowHide_Bed(Viewport3D myViewport, ModelVisual3D bedGeometryModel3D, bool Hide)
        {
           if (bedGeometryModel3D == null)
               return;

           if (Hide == true)
           {
               if (myViewport.Children.Contains(bedGeometryModel3D))
               {
                  myViewport.Children.Remove(bedGeometryModel3D);
               }
           }
           else
           {
               if (!(myViewport.Children.Contains(bedGeometryModel3D)))
               {
                  myViewport.Children.Add(bedGeometryModel3D);
               }
           }
        }

        /// <summary>
        /// The container leaves the viewport before the reference is dropped; otherwise it would
        /// stay on screen with no field left to reach it.
        /// </summary>
        private void DestroyTriIntersctns(Viewport3D myViewport)
        {
           ShowHide_TriIntersctns(myViewport, Visibility.Hidden);
           m_MV3D_TriIntersctns = null;
        }

        private void DestroyBorderVertices(Viewport3D myViewport)
        {
           ShowHide_BorderVertices(myViewport, Visibility.Hidden);
           m_MV3D_BorderVtx = null;
        }

        private void DestroyAllWireFrames(Viewport3D myViewport)
        {
           DestroyWireFrame(myViewport, ref m_MV3D_WireFrame_Shell);
           DestroyWireFrame(myViewport, ref m_MV3D_WireFrame_Model);
        }


        /// <summary>
        /// ref lets this null the caller's field. The wireframe's collections and children are
        /// cleared first, so it no longer refers to the shell's data.
        /// </summary>
        private void DestroyWireFrame(Viewport3D myViewport, ref WireFrame WF)
        {
           if (WF != null)
           {
              ShowHide_WireFrame(myViewport, Visibility.Hidden, WF);
              WF.TriangleIndices = null;
              WF.Positions = null;
              WF.Children.Clear();
              WF = null;
           }
        }

        private void DestroyAllTriNo(Viewport3D myViewport)
        {
           DestroyTriNo(myViewport, ref m_MV3D_TriNo_Shell);
           DestroyTriNo(myViewport, ref m_MV3D_TriNo_Model);
        }


        /// <summary>
        /// Removes the labels from the viewport and nulls the caller's field through ref; a null
        /// field just stays null.
        /// </summary>
        private void DestroyTriNo(Viewport3D myViewport, ref ModelVisual3D TriNo)
        {
              ShowHide_TriNo(myViewport, Visibility.Hidden, TriNo);
              TriNo = null;
        }


        /// <summary>
        /// Turns diagnostics on or off. On: dims the model to 0.3 and the overlay to 0.5 while they
        /// are out of the viewport, then shows border lines and intersections, drawing the
        /// intersections if none exist. It then re-adds the model unless ShowPaintbSelectionOnly is
        /// set, the overlay unless ShowModelOnly is set, and then their wireframes and labels. Off:
        /// removes every diagnostic and restores opacity 1, without adding or removing the model or
        /// overlay.
        /// </summary>
        public void ShowDiagn(Viewport3D myViewport, bool ShowDiagn, bool ShowPaintbSelectionOnly, bool ShowModelOnly)
        {
           if (ShowDiagn == true)
           {
               if (m_SelectedModel != null)
               {
                   // Taking the surfaces out and re-adding them after the lines puts them later in
                   // Children. WPF draws 3D children in order, so translucent surfaces drawn last
                   // let the lines behind them show through.
                   ShowHide_SelectedModel(myViewport, Visibility.Hidden); 
                   ((DiffuseMaterial)((GeometryModel3D)m_SelectedModel.Content).Material).Brush.Opacity = 0.3;
                   ((DiffuseMaterial)((GeometryModel3D)m_SelectedModel.Content).BackMaterial).Brush.Opacity = 0.3;
               }
               if(m_MV3D_PaintbrSlctn_Tri != null)
               {
                   ShowHide_PaintbrSlctn_Tri(myViewport, Visibility.Hidden);
                   ((DiffuseMaterial)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).Material).Brush.Opacity = 0.5;
                   ((DiffuseMaterial)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).BackMaterial).Brush.Opacity = 0.5;
               }

               ShowHide_AllWireFrames(myViewport, Visibility.Hidden);
               ShowHide_AllTriNo(myViewport, Visibility.Hidden);

               ShowHide_BorderVertices(myViewport, Visibility.Visible);

               if(m_MV3D_TriIntersctns == null)
                  DrawTriIntersctns(myViewport, false);
               else
                  ShowHide_TriIntersctns(myViewport, Visibility.Visible);


               if(ShowPaintbSelectionOnly == false)
                  ShowHide_SelectedModel(myViewport, Visibility.Visible);

               if(ShowModelOnly == false)
                  ShowHide_PaintbrSlctn_Tri(myViewport, Visibility.Visible);

               if(ShowPaintbSelectionOnly == false)
               {
                  ShowHide_WireFrame(myViewport, Visibility.Visible, m_MV3D_WireFrame_Model);
                  ShowHide_TriNo(myViewport, Visibility.Visible, m_MV3D_TriNo_Model);
               }


               if(ShowModelOnly == false)
               {
                  // The shell wireframe and labels are built the first time and only shown on
                  // later calls.
                  if(m_MV3D_WireFrame_Shell == null)
                     DrawWireFrame(myViewport, m_MV3D_PaintbrSlctn_Tri, ref m_MV3D_WireFrame_Shell);
                  else
                     ShowHide_WireFrame(myViewport, Visibility.Visible, m_MV3D_WireFrame_Shell);

                  if(m_MV3D_TriNo_Shell == null)
                     DrawTriangleNumbers(myViewport, m_MV3D_PaintbrSlctn_Tri, ref m_MV3D_TriNo_Shell);  
                  else
                     ShowHide_TriNo(myViewport, Visibility.Visible, m_MV3D_TriNo_Shell);
               }
            }
            else
            {
               ShowHide_BorderVertices(myViewport, Visibility.Hidden);
               ShowHide_TriIntersctns(myViewport, Visibility.Hidden);
               ShowHide_AllWireFrames(myViewport, Visibility.Hidden);
               ShowHide_AllTriNo(myViewport, Visibility.Hidden);

               if (m_SelectedModel != null)
               {
                  ((DiffuseMaterial)((GeometryModel3D)m_SelectedModel.Content).Material).Brush.Opacity = 1;
                  ((DiffuseMaterial)((GeometryModel3D)m_SelectedModel.Content).BackMaterial).Brush.Opacity = 1;
               }
               if (m_MV3D_PaintbrSlctn_Tri != null)
               {
                   ((DiffuseMaterial)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).Material).Brush.Opacity = 1;
                   ((DiffuseMaterial)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).BackMaterial).Brush.Opacity = 1;
               }
            }
        }

        /// <summary>
        /// Switches between showing only the overlay and showing the model with the overlay. False
        /// with a model removes everything, re-adds border lines and intersections when ShowDiagn
        /// is set, then the model and overlay, then wireframes and labels. That keeps the surfaces
        /// after the lines in Children. False with no model does nothing.
        /// </summary>
        public void ShowSelectionOnly(Viewport3D myViewport, bool ShowPaintbSelectionOnly ,bool ShowDiagn)
        {
            if (ShowPaintbSelectionOnly == true)
            {
               ShowHide_SelectedModel(myViewport, Visibility.Hidden);
               ShowHide_WireFrame(myViewport, Visibility.Hidden, m_MV3D_WireFrame_Model);
               ShowHide_TriNo(myViewport, Visibility.Hidden, m_MV3D_TriNo_Model);
               ShowHide_PaintbrSlctn_Tri(myViewport, Visibility.Visible);
            }
            else if (m_SelectedModel != null)
            {
               ShowHide_PaintbrSlctn_Tri(myViewport, Visibility.Hidden);
               ShowHide_BorderVertices(myViewport, Visibility.Hidden);
               ShowHide_AllWireFrames(myViewport, Visibility.Hidden);
               ShowHide_AllTriNo(myViewport, Visibility.Hidden);
               if (ShowDiagn == true)
               {
                  ShowHide_BorderVertices(myViewport, Visibility.Visible);
                  ShowHide_TriIntersctns(myViewport, Visibility.Visible);
               }

               ShowHide_SelectedModel(myViewport, Visibility.Visible);
               ShowHide_PaintbrSlctn_Tri(myViewport, Visibility.Visible);
               if (ShowDiagn == true)
               {
                  ShowHide_AllWireFrames(myViewport, Visibility.Visible);
                  ShowHide_AllTriNo(myViewport, Visibility.Visible);
               }
            }
        }

        /// <summary>
        /// Mirror of ShowSelectionOnly: true hides the overlay and its diagnostics and shows the
        /// model; false rebuilds the same layered order.
        /// </summary>
        public void ShowModelOnly(Viewport3D myViewport, bool ShowModelOnly, bool ShowDiagn)
        {
            if (ShowModelOnly == true)
            {
               ShowHide_PaintbrSlctn_Tri(myViewport, Visibility.Hidden);
               ShowHide_WireFrame(myViewport, Visibility.Hidden, m_MV3D_WireFrame_Shell);
               ShowHide_TriNo(myViewport, Visibility.Hidden, m_MV3D_TriNo_Shell);
                  ShowHide_SelectedModel(myViewport, Visibility.Visible);
            }
            else if (m_SelectedModel != null)
            {
               ShowHide_PaintbrSlctn_Tri(myViewport, Visibility.Hidden);
               ShowHide_BorderVertices(myViewport, Visibility.Hidden);
               ShowHide_AllWireFrames(myViewport, Visibility.Hidden);
               ShowHide_AllTriNo(myViewport, Visibility.Hidden);
               if (ShowDiagn == true)
               {
                  ShowHide_BorderVertices(myViewport, Visibility.Visible);
                  ShowHide_TriIntersctns(myViewport, Visibility.Visible);
               }

               ShowHide_SelectedModel(myViewport, Visibility.Visible);
               ShowHide_PaintbrSlctn_Tri(myViewport, Visibility.Visible);
               if (ShowDiagn == true)
               {
                  ShowHide_AllWireFrames(myViewport, Visibility.Visible);
                  ShowHide_AllTriNo(myViewport, Visibility.Visible);
               }
            }
        }

        /// <summary>
        /// Draws each border's intersection points into m_MV3D_TriIntersctns in two passes: thin
        /// blue segments joining points in pairs, then thick short marks at the points. The buffer
        /// holds NoOfVtx*3 doubles, read back as x, y, z triples. The model and overlay are dimmed
        /// and hidden while drawing, then re-added with wireframes and labels at the end. Does
        /// nothing if no overlay exists; with ClearDiagn false it appends to existing lines.
        /// </summary>
        private void DrawTriIntersctns(Viewport3D myViewport, bool ClearDiagn)
        {
           Point3D Vtx0, Vtx1;
           WireLines WirePrim;

           if (m_MV3D_PaintbrSlctn_Tri == null)
               return;

           if (m_MV3D_TriIntersctns == null)
              m_MV3D_TriIntersctns = new ModelVisual3D();
           else if (ClearDiagn == true)
              m_MV3D_TriIntersctns.Children.Clear();

           if (m_SelectedModel != null)
           {
              ShowHide_SelectedModel(myViewport, Visibility.Hidden);
              ((DiffuseMaterial)((GeometryModel3D)m_SelectedModel.Content).Material).Brush.Opacity = 0.3;
              ((DiffuseMaterial)((GeometryModel3D)m_SelectedModel.Content).BackMaterial).Brush.Opacity = 0.3;
           }
           
           ShowHide_PaintbrSlctn_Tri(myViewport, Visibility.Hidden);
           ((DiffuseMaterial)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).Material).Brush.Opacity = 0.5;
           ((DiffuseMaterial)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).BackMaterial).Brush.Opacity = 0.5;

           ShowHide_AllWireFrames(myViewport, Visibility.Hidden);
           ShowHide_AllTriNo(myViewport, Visibility.Hidden);

           int NoOfVtx;

           for(uint Border = 0; Border<GetNoOfBorders(); Border++)
           {
              NoOfVtx = GetNoOfTriIntersctns(Border);
              if (NoOfVtx > 0)
              {
                 WirePrim = new WireLines();

                 WirePrim.Color = Colors.Blue;
                 WirePrim.Thickness = 0.003;
                 WirePrim.Rounding = 0;

                 Point3DCollection Vtx = new Point3DCollection();

                 double[] TriIntersctns;
                 TriIntersctns = new double[(uint)NoOfVtx*3];
                 GetTriIntersctns(Border,TriIntersctns);
                                  
                 // Stepping by 6 pairs point 0 with 1, point 2 with 3, and so on. With 5 points
                 // the bound is 12, so i is 0 and 6: the segments are p0–p1 and p2–p3, and p4 is
                 // left out.
                 for(int i=0; i<((NoOfVtx-1)*3); i+=6)
                 {
                    Vtx0 = new Point3D(TriIntersctns[0+i], TriIntersctns[1+i], TriIntersctns[2+i]);
                    Vtx1 = new Point3D(TriIntersctns[3+i], TriIntersctns[4+i], TriIntersctns[5+i]);

                    Vtx.Add(Vtx0);
                    Vtx.Add(Vtx1);
                 }

                 WirePrim.Lines = Vtx;

                 GeometryModel3D vis = (GeometryModel3D)WirePrim.Content;
                 vis.Transform = new Transform3DGroup();
                 // Copying the overlay's translations keeps the lines in the same place as the
                 // shell.
                 foreach (TranslateTransform3D transf in ((Transform3DGroup)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).Transform).Children)
                    ((Transform3DGroup)vis.Transform).Children.Add(transf);

                 m_MV3D_TriIntersctns.Children.Add(WirePrim);
              }
           }

           for(uint Border = 0; Border<GetNoOfBorders(); Border++)
           {
              NoOfVtx = GetNoOfTriIntersctns(Border);
              if (NoOfVtx > 0)
              {
                 WirePrim = new WireLines();

                 WirePrim.Color = Colors.Blue;
                 WirePrim.Thickness = 0.01;
                 WirePrim.Rounding = 4;

                 Point3DCollection Vtx = new Point3DCollection();

                 double[] TriIntersctns;
                 TriIntersctns = new double[(uint)NoOfVtx*3];
                 GetTriIntersctns(Border,TriIntersctns);
                                  
                 // Stepping by 3 puts a mark at every point but the last: with 5 points, i is 0,
                 // 3, 6 and 9, marking p0 to p3.
                 for(int i=0; i<((NoOfVtx-1)*3); i+=3)
                 {
                    Vtx0 = new Point3D(TriIntersctns[0+i], TriIntersctns[1+i], TriIntersctns[2+i]);
                    Vtx1 = new Point3D(TriIntersctns[3+i], TriIntersctns[4+i], TriIntersctns[5+i]);

                    // Turns each segment into a mark 0.002 long, centred on the first point.
                    ConvertToPoint(ref Vtx0, ref Vtx1, 0.001);

                    Vtx.Add(Vtx0);
                    Vtx.Add(Vtx1);
                 }

                 WirePrim.Lines = Vtx;

                 GeometryModel3D vis = (GeometryModel3D)WirePrim.Content;
                 vis.Transform = new Transform3DGroup();
                 foreach (TranslateTransform3D transf in ((Transform3DGroup)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).Transform).Children)
                    ((Transform3DGroup)vis.Transform).Children.Add(transf);

                 m_MV3D_TriIntersctns.Children.Add(WirePrim);
              }
           }


          if (m_MV3D_TriIntersctns.Children.Count > 0)
             ShowHide_TriIntersctns(myViewport, Visibility.Visible);
          else
             ShowHide_TriIntersctns(myViewport, Visibility.Hidden);


           ShowHide_SelectedModel(myViewport, Visibility.Visible);
           ShowHide_PaintbrSlctn_Tri(myViewport, Visibility.Visible);
           ShowHide_AllWireFrames(myViewport, Visibility.Visible);
           ShowHide_AllTriNo(myViewport, Visibility.Visible);
        }

        /// <summary>
        /// Draws each border's concave vertices into m_MV3D_BorderVtx: a thin GreenYellow polyline
        /// through all points, then thick green marks at every point but the last. The model and
        /// overlay are dimmed and hidden first, and are re-added only when ShowShells is true. Does
        /// nothing if no overlay exists.
        /// </summary>
        private void DrawConcaveVertices(Viewport3D myViewport, bool ClearDiagn, bool ShowShells)
        {
           if (m_MV3D_PaintbrSlctn_Tri == null)
               return;

           if (m_MV3D_BorderVtx == null)
              m_MV3D_BorderVtx = new ModelVisual3D();
           else if (ClearDiagn == true)
              m_MV3D_BorderVtx.Children.Clear();

           if (m_SelectedModel != null)
           {
              ShowHide_SelectedModel(myViewport, Visibility.Hidden);
              ((DiffuseMaterial)((GeometryModel3D)m_SelectedModel.Content).Material).Brush.Opacity = 0.3;
              ((DiffuseMaterial)((GeometryModel3D)m_SelectedModel.Content).BackMaterial).Brush.Opacity = 0.3;
           }
           
           ShowHide_PaintbrSlctn_Tri(myViewport, Visibility.Hidden);
           ((DiffuseMaterial)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).Material).Brush.Opacity = 0.5;
           ((DiffuseMaterial)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).BackMaterial).Brush.Opacity = 0.5;

           int NoOfVtx;

           // The native border count is read again on every iteration of each loop.
           for(uint Border = 0; Border<GetNoOfBorders(); Border++)
           {
              NoOfVtx = GetNoOfConcaveVertices(Border);
              if (NoOfVtx > 0)
              {
                 WirePolyline WirePrim = new WirePolyline();

                 WirePrim.Color = Colors.GreenYellow;
                 WirePrim.Thickness = 0.003;
                 WirePrim.Rounding = 0;

                 Point3DCollection Vtx = new Point3DCollection();

                 float[] ConcaveVertices;
                 ConcaveVertices = new float[(uint)NoOfVtx*3];
                 // The buffer holds three floats per vertex, read back as x, y, z triples.
                 GetConcaveVertices(Border,ConcaveVertices,(uint)NoOfVtx);

                 for(int i=0; i<(NoOfVtx*3); i+=3)
                    Vtx.Add(new Point3D(ConcaveVertices[i], ConcaveVertices[1+i], ConcaveVertices[2+i]));
                                  
                 WirePrim.Points = Vtx;

                 GeometryModel3D vis = (GeometryModel3D)WirePrim.Content;
                 vis.Transform = new Transform3DGroup();
                 foreach (TranslateTransform3D transf in ((Transform3DGroup)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).Transform).Children)
                   ((Transform3DGroup)vis.Transform).Children.Add(transf);

                 m_MV3D_BorderVtx.Children.Add(WirePrim);
              }
           }

           for(uint Border = 0; Border<GetNoOfBorders(); Border++)
           {
              NoOfVtx = GetNoOfConcaveVertices(Border);
              if (NoOfVtx > 0)
              {
                 WireLines WirePrim = new WireLines();

                 WirePrim.Color = Colors.Green;
                 WirePrim.Thickness = 0.01;
                 WirePrim.Rounding = 4;

                 Point3DCollection Vtx = new Point3DCollection();
                 Point3D Vtx0, Vtx1;

                 float[] ConcaveVertices;
                 ConcaveVertices = new float[(uint)NoOfVtx*3];
                 GetConcaveVertices(Border,ConcaveVertices,(uint)NoOfVtx);

                 // With 4 vertices the bound is 9, so i is 0, 3 and 6, and p0, p1 and p2 are
                 // marked.
                 for(int i=0; i<((NoOfVtx-1)*3); i+=3)
                 {
                    Vtx0 = new Point3D(ConcaveVertices[0+i], ConcaveVertices[1+i], ConcaveVertices[2+i]);
                    Vtx1 = new Point3D(ConcaveVertices[3+i], ConcaveVertices[4+i], ConcaveVertices[5+i]);

                    ConvertToPoint(ref Vtx0, ref Vtx1, 0.001);

                    Vtx.Add(Vtx0);
                    Vtx.Add(Vtx1);
                 }

                 WirePrim.Lines = Vtx;

                 GeometryModel3D vis = (GeometryModel3D)WirePrim.Content;
                 vis.Transform = new Transform3DGroup();
                 foreach (TranslateTransform3D transf in ((Transform3DGroup)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).Transform).Children)
                    ((Transform3DGroup)vis.Transform).Children.Add(transf);

                 m_MV3D_BorderVtx.Children.Add(WirePrim);
              }
           }


          if (m_MV3D_BorderVtx.Children.Count > 0)
             ShowHide_BorderVertices(myViewport, Visibility.Visible);
          else
             ShowHide_BorderVertices(myViewport, Visibility.Hidden);


          if(ShowShells == true)
          {
           ShowHide_SelectedModel(myViewport, Visibility.Visible);
           ShowHide_PaintbrSlctn_Tri(myViewport, Visibility.Visible);
          }
        }

        /// <summary>
        /// Replaces the pair with a segment 2*Size long, centred on the old Vtx0 and pointing
        /// towards the old Vtx1. Example: Vtx0 (0,0,0), Vtx1 (0,0,5) and Size 0.001 give
        /// (0,0,-0.001) and (0,0,0.001).
        /// </summary>
        private void ConvertToPoint(ref Point3D Vtx0, ref Point3D Vtx1, double Size)
        {
           Vector3D Vector = new Vector3D(Vtx1.X-Vtx0.X,Vtx1.Y-Vtx0.Y,Vtx1.Z-Vtx0.Z);

           Vector.Normalize();
           Vector *= Size;
           
           // Vtx1 must be set before Vtx0 is moved, because both use the original Vtx0.
           Vtx1 = Vtx0 + Vector;
           Vtx0 = Vtx0 - Vector;
        }

        /// <summary>
        /// Works like DrawConcaveVertices but for the filtered vertices, in black.
        /// ExtractShellBorder calls it with ClearDiagn false after the concave pass, so both sets
        /// end up in one container.
        /// </summary>
        private void DrawFilteredVertices(Viewport3D myViewport, bool ClearDiagn, bool ShowShells)
        {
           if (m_MV3D_PaintbrSlctn_Tri == null)
               return;

           if (m_MV3D_BorderVtx == null)
              m_MV3D_BorderVtx = new ModelVisual3D();
           else if (ClearDiagn == true)
              m_MV3D_BorderVtx.Children.Clear();

           if (m_SelectedModel != null)
           {
              ShowHide_SelectedModel(myViewport, Visibility.Hidden);
              ((DiffuseMaterial)((GeometryModel3D)m_SelectedModel.Content).Material).Brush.Opacity = 0.3;
              ((DiffuseMaterial)((GeometryModel3D)m_SelectedModel.Content).BackMaterial).Brush.Opacity = 0.3;
           }
           
           ShowHide_PaintbrSlctn_Tri(myViewport, Visibility.Hidden);
           ((DiffuseMaterial)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).Material).Brush.Opacity = 0.5;
           ((DiffuseMaterial)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).BackMaterial).Brush.Opacity = 0.5;

           int NoOfVtx;

           for(uint Border = 0; Border<GetNoOfBorders(); Border++)
           {
              NoOfVtx = GetNoOfFilteredVertices(Border);
              if (NoOfVtx > 0)
              {
                 WirePolyline WirePrim = new WirePolyline();

                 WirePrim.Color = Colors.Black;
                 WirePrim.Thickness = 0.003;
                 WirePrim.Rounding = 0;

                 Point3DCollection Vtx = new Point3DCollection();

                 float[] FilteredVertices;
                 FilteredVertices = new float[(uint)NoOfVtx*3];
                 GetFilteredVertices(Border,FilteredVertices,(uint)NoOfVtx);

                 for(int i=0; i<(NoOfVtx*3); i+=3)
                    Vtx.Add(new Point3D(FilteredVertices[i], FilteredVertices[1+i], FilteredVertices[2+i]));
                                  
                 WirePrim.Points = Vtx;

                 GeometryModel3D vis = (GeometryModel3D)WirePrim.Content;
                 vis.Transform = new Transform3DGroup();
                 foreach (TranslateTransform3D transf in ((Transform3DGroup)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).Transform).Children)
                    ((Transform3DGroup)vis.Transform).Children.Add(transf);

                 m_MV3D_BorderVtx.Children.Add(WirePrim);
              }
           }

           for(uint Border = 0; Border<GetNoOfBorders(); Border++)
           {
              NoOfVtx = GetNoOfFilteredVertices(Border);
              if (NoOfVtx > 0)
              {
                 WireLines WirePrim = new WireLines();

                 WirePrim.Color = Colors.Black;
                 WirePrim.Thickness = 0.01;
                 WirePrim.Rounding = 4;

                 Point3DCollection Vtx = new Point3DCollection();
                Point3D Vtx0, Vtx1;

                 float[] FilteredVertices;
                 FilteredVertices = new float[(uint)NoOfVtx*3];
                 GetFilteredVertices(Border,FilteredVertices,(uint)NoOfVtx);

                 for(int i=0; i<((NoOfVtx-1)*3); i+=3)
                 {
                    Vtx0 = new Point3D(FilteredVertices[0+i], FilteredVertices[1+i], FilteredVertices[2+i]);
                    Vtx1 = new Point3D(FilteredVertices[3+i], FilteredVertices[4+i], FilteredVertices[5+i]);

                    ConvertToPoint(ref Vtx0, ref Vtx1, 0.001);

                    Vtx.Add(Vtx0);
                    Vtx.Add(Vtx1);
                 }

                 WirePrim.Lines = Vtx;

                 GeometryModel3D vis = (GeometryModel3D)WirePrim.Content;
                 vis.Transform = new Transform3DGroup();
                 foreach (TranslateTransform3D transf in ((Transform3DGroup)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).Transform).Children)
                    ((Transform3DGroup)vis.Transform).Children.Add(transf);

                 m_MV3D_BorderVtx.Children.Add(WirePrim);
              }
           }


          if (m_MV3D_BorderVtx.Children.Count > 0)
             ShowHide_BorderVertices(myViewport, Visibility.Visible);
          else
             ShowHide_BorderVertices(myViewport, Visibility.Hidden);


          if(ShowShells == true)
          {
           ShowHide_SelectedModel(myViewport, Visibility.Visible);
           ShowHide_PaintbrSlctn_Tri(myViewport, Visibility.Visible);
          }
        }

        /// <summary>
        /// Rebuilds the wireframe WF for Shell's triangles and adds it to the viewport. Nothing
        /// happens if Shell is null or its transform is not a Transform3DGroup, and in that case
        /// any old WF stays as it is. Unlike the other transform copies, this one takes every
        /// Transform3D child, not only translations.
        /// </summary>
        private void DrawWireFrame(Viewport3D myViewport, ModelVisual3D Shell, ref WireFrame WF)
        {
           if (Shell == null)
               return;

           if (((GeometryModel3D)Shell.Content).Transform as Transform3DGroup != null)
           {
              DestroyWireFrame(myViewport, ref WF);
           
              WF = new WireFrame();
              WF.Thickness = 0.001;

              // The wireframe uses Shell's own index and position collections.
              WF.TriangleIndices = ((MeshGeometry3D)((GeometryModel3D)Shell.Content).Geometry).TriangleIndices;
              WF.Positions = ((MeshGeometry3D)((GeometryModel3D)Shell.Content).Geometry).Positions;


              
              GeometryModel3D vis = (GeometryModel3D)WF.Content;
              vis.Transform = new Transform3DGroup();
              foreach (Transform3D transf in ((Transform3DGroup)((GeometryModel3D)Shell.Content).Transform).Children)
                 ((Transform3DGroup)vis.Transform).Children.Add(transf);

              // Added without a Contains check; DestroyWireFrame above has already removed any old
              // wireframe.
              myViewport.Children.Add(WF);
           }
        }

        /// <summary>
        /// Places a text label with each triangle's number at its centroid, then adds the label
        /// container to the viewport. Shell must be non-null. Each label lies in its triangle's
        /// plane: the baseline runs along edge v0→v1 and the up direction along v0→v2.
        /// </summary>
        private void DrawTriangleNumbers(Viewport3D myViewport, ModelVisual3D Shell, ref ModelVisual3D MV3D_TriNo)
        {
           Int32Collection Vtx_Idx;
           Point3DCollection Vtx;
           Point3D Vtx_TriNo = new Point3D();

           DestroyTriNo(myViewport, ref MV3D_TriNo);
           MV3D_TriNo = new ModelVisual3D();

           Vtx_Idx  = ((MeshGeometry3D)((GeometryModel3D)Shell.Content).Geometry).TriangleIndices;
           Vtx = ((MeshGeometry3D)((GeometryModel3D)Shell.Content).Geometry).Positions;
            
           for(int i=0;i<(Vtx_Idx.Count-2);i+=3)
           {
              // The number is the triangle's place in the index list: indices 6, 7 and 8 form
              // triangle 2.
              string TriNoText = (i/3).ToString();
              // Tri barycentre
              Point3D Vtx0 = Vtx[Vtx_Idx[i+0]];
              Point3D Vtx1 = Vtx[Vtx_Idx[i+1]];
              Point3D Vtx2 = Vtx[Vtx_Idx[i+2]];

              // Example: corners (0,0,0), (3,0,0) and (0,3,0) give the label origin (1,1,0).
              Vtx_TriNo.X = (Vtx0.X+Vtx1.X+Vtx2.X) / 3;
              Vtx_TriNo.Y = (Vtx0.Y+Vtx1.Y+Vtx2.Y) / 3;
              Vtx_TriNo.Z = (Vtx0.Z+Vtx1.Z+Vtx2.Z) / 3;

              double x1, y1, z1, x2, y2, z2;
              x1 = Vtx1.X-Vtx0.X; y1 = Vtx1.Y-Vtx0.Y; z1 = Vtx1.Z-Vtx0.Z;
              x2 = Vtx2.X-Vtx0.X; y2 = Vtx2.Y-Vtx0.Y; z2 = Vtx2.Z-Vtx0.Z;

              WireText WFTriNo = new WireText();
              WFTriNo.Font = Font.Modern;
              WFTriNo.FontSize = 0.02;
              WFTriNo.Thickness = 0.001;
              
              WFTriNo.Origin      = new Point3D(Vtx_TriNo.X,Vtx_TriNo.Y,Vtx_TriNo.Z);
              WFTriNo.VerticalAlignment   = VerticalAlignment.Center;
              WFTriNo.HorizontalAlignment = HorizontalAlignment.Center;
              WFTriNo.Text = TriNoText;

              WFTriNo.BaselineDirection = new Vector3D(x1,y1,z1);
              WFTriNo.UpDirection = new Vector3D(x2,y2,z2);
            

              GeometryModel3D vis = (GeometryModel3D)WFTriNo.Content;
              vis.Transform = new Transform3DGroup();
              foreach (TranslateTransform3D transf in ((Transform3DGroup)((GeometryModel3D)Shell.Content).Transform).Children)
                 ((Transform3DGroup)vis.Transform).Children.Add(transf);
             

              m_MV3D_TriNo_Shell.Children.Add(WFTriNo);
           }
           
           myViewport.Children.Add(MV3D_TriNo);
        }

        /// <summary>
        /// Writes Shell's positions as text, one line per consecutive triple: the triangle number,
        /// then the three corners to three decimals, such as "0, (1.000 | 2.000 | 3.000), …".
        /// File.CreateText needs the Shell Diagn folder under the user's documents folder to exist
        /// already, and it overwrites any existing file.
        /// </summary>
        private void WriteMeshGeometry3DtoExcel(ModelVisual3D Shell)
        {
           Int32Collection Index = ((MeshGeometry3D)((GeometryModel3D)Shell.Content).Geometry).TriangleIndices;
           Point3DCollection Vtx = ((MeshGeometry3D)((GeometryModel3D)Shell.Content).Geometry).Positions;

           Point3D Vtx0, Vtx1, Vtx2;

           string Path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + @"\Shell Diagn\MeshGeom.csv";
           using (StreamWriter textWriter = File.CreateText(Path))
           {
              textWriter.WriteLine("MeshGeometry3D Positions");
              textWriter.WriteLine("");

              // Positions that are not in full triples are flagged, yet the full triples are still
              // written; the loop bound drops the rest.
              if(Vtx.Count % 3 != 0)
                 textWriter.WriteLine("Incorrect number of Positions");

              for (int i=0; i<(Vtx.Count-2); i+=3)
              {
                 Vtx0 = Vtx[i];
                 Vtx1 = Vtx[i+1];
                 Vtx2 = Vtx[i+2];
              
                 textWriter.WriteLine("{0}, ({1:F3} | {2:F3} | {3:F3}), ({4:F3} | {5:F3} | {6:F3}), ({7:F3} | {8:F3} | {9:F3})",
                                       i/3,
                                       Vtx0.X, Vtx0.Y, Vtx0.Z, 
                                       Vtx1.X, Vtx1.Y, Vtx1.Z, 
                                       Vtx2.X, Vtx2.Y, Vtx2.Z);
              }

              textWriter.Close();
           }
        }


        /// <summary>
        /// Adds the hit triangle to the overlay's index list and builds a closed blue outline and
        /// the triangle's centroid. If VertexIndex1 is already in the list the call ends, so a
        /// triangle is added at most once. The vertex indices come from the hit on Shell and
        /// address the overlay's positions, which match while the overlay shares Shell's positions.
        /// </summary>
        private void PickTriangle(ModelVisual3D Shell, int VertexIndex1, int VertexIndex2, int VertexIndex3, bool DrawTriNo)
        {
           Point3DCollection Vtx = ((MeshGeometry3D)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).Geometry).Positions;
           Int32Collection PaintbrSlctn_Idx = ((MeshGeometry3D)((GeometryModel3D)m_MV3D_PaintbrSlctn_Tri.Content).Geometry).TriangleIndices;

           if (PaintbrSlctn_Idx.Contains(VertexIndex1))
              return;

           Point3D TriangleBarycentre = new Point3D();

           PaintbrSlctn_Idx.Add(VertexIndex1);
           PaintbrSlctn_Idx.Add(VertexIndex2);
           PaintbrSlctn_Idx.Add(VertexIndex3);

           WirePolyline PickedTri = new WirePolyline();

           PickedTri.Color = Colors.Blue;
           PickedTri.Thickness = 2;
           PickedTri.Rounding = 0;

           Point3DCollection TriPoints = new Point3DCollection();

           // The first corner is repeated as a fourth point so the polyline closes.
           TriPoints.Add(new Point3D(Vtx[VertexIndex1].X, Vtx[VertexIndex1].Y, Vtx[VertexIndex1].Z));
           TriPoints.Add(new Point3D(Vtx[VertexIndex2].X, Vtx[VertexIndex2].Y, Vtx[VertexIndex2].Z));
           TriPoints.Add(new Point3D(Vtx[VertexIndex3].X, Vtx[VertexIndex3].Y, Vtx[VertexIndex3].Z));
           TriPoints.Add(new Point3D(Vtx[VertexIndex1].X, Vtx[VertexIndex1].Y, Vtx[VertexIndex1].Z));

           PickedTri.Points = TriPoints;

           TriangleBarycentre.X = (Vtx[VertexIndex1].X+Vtx[VertexIndex2].X+Vtx[VertexIndex3].X)/3;
           TriangleBarycentre.Y = (Vtx[VertexIndex1].Y+Vtx[VertexIndex2].Y+Vtx[VertexIndex3].Y)/3;
           TriangleBarycentre.Z = (Vtx[VertexIndex1].Z+Vtx[VertexIndex2].Z+Vtx[VertexIndex3].Z)/3;

           GeometryModel3D vis = (GeometryModel3D)PickedTri.Content;
           vis.Transform = new Transform3DGroup();
           foreach (TranslateTransform3D transf in ((Transform3DGroup)((GeometryModel3D)Shell.Content).Transform).Children)
              ((Transform3DGroup)vis.Transform).Children.Add(transf);
        }

    }

}
