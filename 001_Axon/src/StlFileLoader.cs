/*
 * Loads mesh vertex positions from an STL file, or from each model in a .creation archive, either
 * on a BackgroundWorker or synchronously. Both paths run the private LoadStlFile, which fills
 * loadThreadStlMeshPositions through the AddVertexPoints callback, and then LoadStlFileCompleted,
 * which passes the positions to the caller's handler. Load and completion share the instance
 * fields, so an instance carries one load at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Media3D;
using Cubify;

namespace Axon
{
    internal class StlFileLoader
    {
        /// <summary>
        /// Receives the positions and a null model for a plain STL, or is called once per model
        /// with that model's positions for an archive.
        /// </summary>
        public delegate void LoadStlFileCompletedEventHandler(List<Point3D> loadThreadStlMeshPositions, Model model);

        /// <summary>
        /// Highest percent reported so far; progress is raised only when the reader's percent
        /// rises, so there is at most one report per step.
        /// </summary>
        int lastLoadPercent;
        LoadStlFileCompletedEventHandler loadStlFileCompletedEventHandler;
        BackgroundWorker loadThreadBgWorker;
        List<Point3D> loadThreadStlMeshPositions;
        public bool creationFileFlag;  // added when we have multiple files open
        CreationFileReader creationFile;

        // load stl file on background thread, report results on UI thread via ui callbacks
        internal void BeginLoadStlFile(
            string filePath,
            ProgressChangedEventHandler progressChangedEventHandler,
            LoadStlFileCompletedEventHandler loadStlFileCompletedEventHandler)
        {
            // Kept for the completion event, which fires after DoWork has finished.
            this.loadStlFileCompletedEventHandler = loadStlFileCompletedEventHandler;
            this.lastLoadPercent = 0;

            this.loadThreadBgWorker = new BackgroundWorker();
            this.loadThreadBgWorker.DoWork +=
                new DoWorkEventHandler(loadThreadBgWorker_DoWork);
            this.loadThreadBgWorker.WorkerReportsProgress = true;
            this.loadThreadBgWorker.ProgressChanged += progressChangedEventHandler;
            this.loadThreadBgWorker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(loadThreadBgWorker_RunWorkerCompleted);
            // The path travels as the worker argument and is read back in DoWork.
            this.loadThreadBgWorker.RunWorkerAsync(filePath);
        }


        void loadThreadBgWorker_DoWork(object sender, DoWorkEventArgs stateInfo)
        {
            LoadStlFile(stateInfo.Argument as string);
        }

        void loadThreadBgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception from the worker arrives in e.Error and is logged. Completion still runs
            // with whatever positions the failed load left, which is null after an
            // ApplicationException.
            if (e.Error != null)
            {
                DiagsLog.WriteLine("Error loading STL file", e.Error);
            }
            LoadStlFileCompleted(this.loadStlFileCompletedEventHandler);
        }

        /// <summary>
        /// Synchronous path: the worker of a previous async load is dropped, so no progress is
        /// reported through it.
        /// </summary>
        internal void LoadStlFile(
            string filePath,
            LoadStlFileCompletedEventHandler loadStlFileCompletedEventHandler)
        {
            this.loadThreadBgWorker = null;
            LoadStlFile(filePath);
            LoadStlFileCompleted(loadStlFileCompletedEventHandler);
        }

        /// <summary>
        /// Clears the archive state first, because LoadStlFileCompleted chooses what to deliver
        /// from creationFileFlag.
        /// </summary>
        private void LoadStlFile(string filePath)
        {
            try
            {
                creationFile = null;
                creationFileFlag = false;

              string ext = Path.GetExtension(filePath);
              if (String.Compare(ext, ".creation", true) == 0)
              {
                 creationFileFlag = true;
                 creationFile = new CreationFileReader();

                 creationFile.ReadCreation(filePath);
                 float scaleFactor = 1.0f;
                 // Inch archives are scaled by 25.4 so positions come out in millimetres.
                 if (creationFile.Units == Units.Inch)
                    scaleFactor = 25.4f;

                 if (creationFile.loadModels) //if we are going to attempt to load the active item, try to lod stl
                 {
                    foreach (Model m in creationFile.localModelList)
                    {
                       // Each model gets its own list; AddVertexPoints appends to whichever list
                       // this field holds at the time.
                       this.loadThreadStlMeshPositions = new List<Point3D>();
                       //load stl file data from creation archive - calls AddVertexPoints
                       StlFileReaderWriter.ReadBinaryStlFile(ref creationFile.modelStream, AddVertexPoints, scaleFactor);
                       m.LoadThreadStlMeshPositions = this.loadThreadStlMeshPositions;
                    }
                 }

                 // The archive stream is closed whether or not models were loaded.
                 creationFile.modelStream.Close();
              }
              else
              {
                 this.loadThreadStlMeshPositions = new List<Point3D>();
                 // first try to read as ascii stl file
                 bool fileRead = StlFileReaderWriter.ReadAsciiStlFile(filePath, AddVertexPoints);
                 if (!fileRead)
                 {
                    // then try to read as binary stl file
                    fileRead = StlFileReaderWriter.ReadBinaryStlFile(filePath, AddVertexPoints);
                 }

              }
            }
            catch (ApplicationException ex)
            {
                // Positions are nulled so completion passes on no half-filled list, then the
                // exception goes back to the worker or the synchronous caller.
                this.loadThreadStlMeshPositions = null;
                throw ex;
            }
        }

        private void AddVertexPoints(
            double pointX,
            double pointY,
            double pointZ,
            byte percent)
        {
            this.loadThreadStlMeshPositions.Add(new Point3D(pointX, pointY, pointZ));

            // report progress on load thread
            if (this.loadThreadBgWorker != null &&
                this.lastLoadPercent < percent)
            {
                this.lastLoadPercent = percent;
                this.loadThreadBgWorker.ReportProgress(percent);
            }
        }

        private void LoadStlFileCompleted(
            LoadStlFileCompletedEventHandler loadStlFileCompletedEventHandler)
        {
            // With a null handler nothing is delivered.
            if (loadStlFileCompletedEventHandler != null)
            {
                if (!creationFileFlag)
                {
                    //signal UI thread that loading has completed
                    loadStlFileCompletedEventHandler(this.loadThreadStlMeshPositions, null);
                }
                else
                {
                   // Archive settings are placed on the main window before any model is delivered,
                   // so handlers see them already set.
                   MainWindow.MainWindowInst.listDRMKeyValues = creationFile.localListDRMKeyValues;
                   MainWindow.MainWindowInst.creationRaft = creationFile.Raft;
                   MainWindow.MainWindowInst.creationSupports = creationFile.Supports;
                   MainWindow.MainWindowInst.creationUnits = creationFile.Units;
                   MainWindow.MainWindowInst.creationFileFlag = creationFileFlag;

                   foreach(Model model in creationFile.localModelList)
                   {
                     // One callback per model, each with the positions loaded for it.
                     loadStlFileCompletedEventHandler(model.LoadThreadStlMeshPositions, model);
                   }
                }

            }
        }
    }
}
