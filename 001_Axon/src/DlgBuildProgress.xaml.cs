/*
 * A WPF dialog that shows the progress of a build and its statistics. Worker threads report
 * progress through UpdateBuildProgress and UpdateMultiMaterialBuildProgress. Both methods re-queue
 * themselves onto the UI thread before touching any control. When the phase text begins with
 * "Build complete", the Cancel button is replaced by OK. The dialog result is true only through
 * OK; every other way of closing leaves it false.
 */
using System;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace Axon
{
    /// <summary>
    /// Interaction logic for DlgBuildProgress.xaml
    /// </summary>
    public partial class DlgBuildProgress : Window
    {
        public double MaxLayers { get; set; }
        public BuildConfigData.BuildStyleProfile SelectedBuildStyleProfile { get; set; }
        public string BuildTime { get; set; }
        public string BuildMaterialGramms { get; set; }
        public string BuildCost { get; set; }

        internal void SetBuildStatistics(Axon.GcodeStatistics gcodeStatistics)
        {
            // The statistics grid's bindings read from this object from now on.
            GrdStatistics.DataContext = gcodeStatistics;
        }

        public DlgBuildProgress()
        {
            InitializeComponent();
        }
        public void UpdateBuildProgress(string phase, int percent)
        {
            // When called off the UI thread, the method queues itself asynchronously on the
            // dispatcher and returns at once, so the caller never waits on the UI.
            if (!Dispatcher.CheckAccess())
            {
                DELEGATE_UpdateBuildProgress d = UpdateBuildProgress;
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, d, phase, percent);
                return;
            }

            try
            {
                System.Console.WriteLine(phase + " " + percent);
                // A completion phase ends the build view: the bar is hidden and OK replaces
                // Cancel, which makes a true result reachable.
                if (phase.StartsWith("Build complete"))
                {
                    prgBuildProgressBar.Visibility = System.Windows.Visibility.Hidden;
                    lblBuildProgress.Content = phase;
                    BtnCancelBuild.Visibility = System.Windows.Visibility.Collapsed;
                    BtnOK.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    string buildStr = phase;
                    // A percent of zero or less is left out. For example, ("Slicing", 0) shows
                    // "Slicing" and ("Slicing", 42) shows "Slicing 42%".
                    if(percent > 0)
                    {
                        buildStr += " " + percent.ToString() + "%";
                    }
                    lblBuildProgress.Content = buildStr;
                   
                }
            }
            catch { }
        }

        public void UpdateMultiMaterialBuildProgress(string progress)
        {
            if (!Dispatcher.CheckAccess())
            {
                DELEGATE_UpdateMulitBuildProgress d = UpdateMultiMaterialBuildProgress;
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, d, progress);
                return;
            }
            lblMultiMaterialBuildStatus.Content = progress;
            // The single-phase label is cleared so that only the multi-material status stays
            // visible.
            lblBuildProgress.Content = string.Empty;
        }

        private void InitBuildProgressBox(double layers)
        {
            // Carve is marked as in progress while the other stage labels start blank.
            LblReportCarveTime.Content = "Working...";
            LblReportPrefaceTime.Content = string.Empty;
            LblReportInsetTime.Content = string.Empty;
            LblReportFillTime.Content = string.Empty;
            LblReportSpeedTime.Content = string.Empty;
            LblReportRaftTime.Content = string.Empty;
            BtnOK.Visibility = System.Windows.Visibility.Hidden;
            BtnCancelBuild.Visibility = System.Windows.Visibility.Visible;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing from the title bar or elsewhere keeps any true result set by OK and
            // otherwise forces false.
            if (this.DialogResult != true)
            {
                this.DialogResult = false;
            }
        }

        private void BtnCancelBuild_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
