/*
 * Loads a G-code file on a BackgroundWorker and turns its extruding moves into triangle meshes for
 * 3D display, kept per layer and per extruder. GcodeFile.ReadFile calls AddG1Point for each move
 * point. AddG1Point opens a new layer whenever Z changes and passes the segment from the previous
 * point to DrawLineSimple, which appends six vertices and two triangles to that extruder's lists
 * in the current layer. Progress is reported as the read percentage rises, and on completion the
 * positions, indices and statistics are handed to the caller's delegate. BeginLoadGcodeFile resets
 * the per-load state before each load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Media3D;
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;
using System.ComponentModel;
using System.Windows.Forms;
using BuildConfigData;

namespace Axon
{
    class GcodeFileLoader
    {
        /// <summary>
        /// The perpendicular offset of each side of a segment from its centre line, so a drawn path
        /// is twice this wide.
        /// </summary>
        const double LineWidth = .1;
        /// <summary>
        /// How far below the layer's Z the lower vertices of a segment are placed.
        /// </summary>
        const double LineDepth = .25;

        /// <summary>
        /// The highest percentage reported so far; progress is raised only when the reader's
        /// percent exceeds it.
        /// </summary>
        private int lastLoadPercent;
        private LoadGcodeFileCompletedEventHandler loadGcodeFileCompletedEventHandler;

        /// <summary>
        /// The Z of the layer currently being filled; -1 makes the first drawn segment open a new
        /// layer.
        /// </summary>
        private double loadGcodeCurrentLayer;
        /// <summary>
        /// 9999 marks that no point has been read yet, so the first point only sets the start of
        /// the next segment.
        /// </summary>
        private double GcodePreviousX;
        private double GcodePreviousY;

        private BackgroundWorker loadThreadBgWorker;
        private GcodeStatistics bfbFileGcodeStatistics;

        /// <summary>
        /// Holds one entry per layer, each an array indexed by extruder number 1 to 3, with slot 0
        /// left null.
        /// </summary>
        List<List<Point3D>[]> loadThreadGcodeLayersPositions;
        /// <summary>
        /// The array for the current (last) layer, which DrawLineSimple appends to.
        /// </summary>
        List<Point3D>[] loadThreadGcodeLayerPositions;
        /// <summary>
        /// Parallel to the positions list: the indices in each extruder's list refer to that
        /// extruder's position list in the same layer.
        /// </summary>
        List<List<int>[]> loadThreadGcodeLayersTriangleIndicies;
        List<int>[] loadThreadGcodeLayerTriangleIndicies;

        internal void BeginLoadGcodeFile(string filePath, ProgressChangedEventHandler progressChangedEventHandler, LoadGcodeFileCompletedEventHandler loadGcodeFileCompletedEventHandler)
        {
            this.loadGcodeFileCompletedEventHandler = loadGcodeFileCompletedEventHandler;

            this.lastLoadPercent = 0;

            this.loadGcodeCurrentLayer = -1;
            this.GcodePreviousX = 9999;
            this.GcodePreviousY = 9999;

            loadThreadGcodeLayersPositions = new List<List<Point3D>[]>();
            loadThreadGcodeLayersTriangleIndicies = new List<List<int>[]>();

            // start loading G-code file in a thread
            loadThreadBgWorker = new BackgroundWorker();
            loadThreadBgWorker.DoWork += LoadGcodeFileThreadProc;
            loadThreadBgWorker.WorkerReportsProgress = true;
            loadThreadBgWorker.ProgressChanged += progressChangedEventHandler;
            loadThreadBgWorker.RunWorkerCompleted += loadThreadBgWorker_RunWorkerCompleted;

            // BackgroundWorker raises ProgressChanged and RunWorkerCompleted on the
            // synchronization context of the thread that calls RunWorkerAsync, so the caller's
            // handlers run there.
            loadThreadBgWorker.RunWorkerAsync(filePath);
        }

        private void LoadGcodeFileThreadProc(Object sender, DoWorkEventArgs stateInfo)
        {
            string filePath = (string)stateInfo.Argument;

            // A missing file is not treated as an error: the worker ends normally and the
            // completion handler receives empty layer lists.
            if (File.Exists(filePath))
            {
                try
                {
                    bfbFileGcodeStatistics = GcodeFile.ReadFile(filePath, AddG1Point);
                }
                catch (ApplicationException e)
                {
                    // On a read failure the lists are dropped so the delegate receives null
                    // instead of a partial mesh; the exception then reaches RunWorkerCompleted as
                    // e.Error.
                    loadThreadGcodeLayersPositions = null;
                    loadThreadGcodeLayersTriangleIndicies = null;
                    throw e;
                }
            }
        }

        void loadThreadBgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A failure is only logged, and the completion delegate is still called.
            if (e.Error != null)
            {
                DiagsLog.WriteLine("Error loading Gcode file", e.Error);
            }

            if (loadGcodeFileCompletedEventHandler != null)
            {
                // send positions and triangle indicies to Main thread
                loadGcodeFileCompletedEventHandler(loadThreadGcodeLayersPositions, loadThreadGcodeLayersTriangleIndicies, bfbFileGcodeStatistics);
            }
        }

        private void AddG1Point(double pointX, double pointY, double pointZ, byte activeExtruder, byte percent)
        {
            // Points with extruder 0 are not drawn but still become the start of the next segment;
            // the sentinel skips the very first point.
            if ((activeExtruder != 0) && (GcodePreviousX != 9999))
            {
                // Z is compared exactly, so any change opens a new layer with empty lists for
                // extruders 1 to 3; for example, Z 0.3, then 0.5, then 0.3 again yields three
                // layers.
                if (loadGcodeCurrentLayer != pointZ)
                {
                    loadThreadGcodeLayerPositions = new List<Point3D>[4];
                    loadThreadGcodeLayerPositions[1] = new List<Point3D>();
                    loadThreadGcodeLayerPositions[2] = new List<Point3D>();
                    loadThreadGcodeLayerPositions[3] = new List<Point3D>();
                    loadThreadGcodeLayersPositions.Add(loadThreadGcodeLayerPositions);

                    loadThreadGcodeLayerTriangleIndicies = new List<int>[4];
                    loadThreadGcodeLayerTriangleIndicies[1] = new List<int>();
                    loadThreadGcodeLayerTriangleIndicies[2] = new List<int>();
                    loadThreadGcodeLayerTriangleIndicies[3] = new List<int>();
                    loadThreadGcodeLayersTriangleIndicies.Add(loadThreadGcodeLayerTriangleIndicies);
                    
                    loadGcodeCurrentLayer = pointZ;
                }

                DrawLineSimple(GcodePreviousX, GcodePreviousY, pointX, pointY, pointZ, activeExtruder);
            }

            GcodePreviousX = pointX;
            GcodePreviousY = pointY;

            // The percent is forwarded only when it rises, so points that repeat a percent post no
            // extra progress message.
            if ((loadThreadBgWorker != null) && (lastLoadPercent < percent))
            {
                lastLoadPercent = percent;
                loadThreadBgWorker.ReportProgress(percent);
            }
        }

        private void DrawLineSimple(double x1, double y1, double x2, double y2, double z, byte activeExtruder)
        {
            double extruderAngle;
            double lineAngle;
            double lineXLen;
            double lineYLen;
            double line1X;
            double line1Y;
            double line2X;
            double line2Y;
            double line3X;
            double line3Y;
            double line4X;
            double line4Y;

            // A segment without length (a Z-only, retract or prime move) has no direction and
            // draws nothing.
            if ((x2 == x1) && (y2 == y1))
                return;

            //add triangle indices for "front" and "back" faces
            extruderAngle = Math.Atan((y2 - y1) / (x2 - x1));
            // Atan gives the segment direction a in (-π/2, π/2), and a vertical segment divides by
            // zero, giving ±infinity and a = ±π/2. Using π − a makes lineXLen equal LineWidth·sin
            // a and lineYLen equal LineWidth·cos a, so (lineXLen, −lineYLen) is perpendicular to
            // the segment.
            lineAngle = Math.PI - extruderAngle;

            lineXLen = LineWidth * Math.Sin(lineAngle);
            lineYLen = -LineWidth * Math.Cos(lineAngle);

            // Corners 1 and 2 are the start and end shifted to one side, and 3 and 4 are the end
            // and start shifted to the other; for example, (0,0) to (10,0) gives a = 0 and corners
            // (0,−0.1), (10,−0.1), (10,0.1) and (0,0.1).
            line1X = x1 + lineXLen;
            line1Y = y1 - lineYLen;

            line2X = x2 + lineXLen;
            line2Y = y2 - lineYLen;

            line3X = x2 - lineXLen;
            line3Y = y2 + lineYLen;

            line4X = x1 - lineXLen;
            line4Y = y1 + lineYLen;

            // Two vertices sit at layer height z (corners 2 and 4) and four at z − LineDepth; they
            // are appended in this order, taking offsets 0 to 5 from the list's current Count.
            Point3D layerTopPositions = new Point3D(line2X, line2Y, z);
            Point3D layerBottomPositions = new Point3D(line4X, line4Y, z);

            Point3D topPositions = new Point3D(line1X, line1Y, z - LineDepth);
            Point3D topFlatPositions = new Point3D(line2X, line2Y, z - LineDepth);

            Point3D bottomPositions = new Point3D(line3X, line3Y, z - LineDepth);
            Point3D bottomFlatPositions = new Point3D(line4X, line4Y, z - LineDepth);
            
            // Indices are taken from Count before the six positions are appended, so this block
            // must stay ahead of the Add calls. Because Atan keeps the offset side fixed whatever
            // the travel direction, a segment running toward −X swaps the first two indices of
            // each triangle, reversing its winding.
            if (x2 - x1 >= 0)
            {
                loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 2);
                loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 3);
                loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 1);

                loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 5);
                loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count);
                loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 4);
            }
            else
            {
                loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 3);
                loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 2);
                loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 1);

                loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count);
                loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 5);
                loadThreadGcodeLayerTriangleIndicies[activeExtruder].Add(loadThreadGcodeLayerPositions[activeExtruder].Count + 4);
            }

            // This order must match the offsets used above: 0 is corner 2 at z, 1 is corner 4 at
            // z, and 2 to 5 are corners 1 to 4 at the lower depth.
            loadThreadGcodeLayerPositions[activeExtruder].Add(layerTopPositions);
            loadThreadGcodeLayerPositions[activeExtruder].Add(layerBottomPositions);
            loadThreadGcodeLayerPositions[activeExtruder].Add(topPositions);
            loadThreadGcodeLayerPositions[activeExtruder].Add(topFlatPositions);
            loadThreadGcodeLayerPositions[activeExtruder].Add(bottomPositions);
            loadThreadGcodeLayerPositions[activeExtruder].Add(bottomFlatPositions);
        }

        /// <summary>
        /// Receives the per-layer position and index lists (null after a read error) and the
        /// statistics returned by GcodeFile.ReadFile.
        /// </summary>
        public delegate void LoadGcodeFileCompletedEventHandler(List<List<Point3D>[]> loadThreadGcodeLayersPositions, List<List<int>[]> loadThreadGcodeLayersTriangleIndicies, GcodeStatistics readGcodeStatistics);
    }
}
