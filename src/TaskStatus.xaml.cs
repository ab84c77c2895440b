/*
 * Shows a small input-transparent status window in the top-right corner of the primary screen,
 * driven by TaskStatusEventMessage objects. Each message first updates TaskStatusViewModel, which
 * is also the DataContext, and the resulting notification and mic-muted flags then decide whether
 * the window is made visible and the start storyboard played, or the end storyboard played.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using GarlanixUIUtilities;
using BridaRo.ViewModel;
using BridaRoBL;

namespace BridaRo
{
    /// <summary>
    /// Interaction logic for TaskStatus.xaml
    /// </summary>
    public partial class TaskStatus : Window
    {
        private readonly TaskStatusViewModel _tsVmodel = new TaskStatusViewModel();

        public TaskStatus()
        {
            this.InitializeComponent();
            Loaded += TaskStatusScreen_Loaded;
            // DataContext is set before Show, so bindings resolve against the view model when the
            // window first appears; constructing a TaskStatus displays it.
            this.DataContext = _tsVmodel;
            this.Show();
        }

        #region Helper methods

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Set window as transparent for input - do not listen to HitTest in XAML to define if transparent or not - the dynamic approach works better when Unity/Chrome use rouded corners
            WindowsServices.SetWindowExTransparent((new WindowInteropHelper(this)).Handle);
        }

        #endregion

        private void TaskStatusScreen_Loaded(object sender, RoutedEventArgs e)
        {
            // Collapses the element named window, not the Window itself, so its content starts out
            // hidden.
            this.window.Visibility = Visibility.Collapsed;

            double screenWidth = SystemParameters.PrimaryScreenWidth;
            double windowWidth = this.Width;

            // Pins the window to the right edge: with a primary screen width of 1920 and a Width
            // of 300, Left becomes 1620.
            Left = screenWidth - windowWidth;
            Top = 0;
            GarlanixTracer.TraceInformation("TaskStatus.TaskStatusScreen_Loaded() - Start");
        }


        public void TaskStatusEventHandle(TaskStatusEventMessage taskStausEventMessage)
        {
            // The view model handles the message first so the flags tested below reflect it.
            _tsVmodel.TaskStatusEventHandle(taskStausEventMessage);

            if ((this._tsVmodel.IsNotificationVisible == true) && (this.Visibility != Visibility.Visible) && (this._tsVmodel.IsMicMuted == true))
            {
                // The start storyboard runs only on a hidden-to-visible change while muted; a
                // repeat message while already visible plays nothing.
                this.Visibility = Visibility.Visible;

                var Start = this.myGrid.FindResource("Storyboard_Start") as Storyboard;
                Start.Begin();
            }
            else if ((this._tsVmodel.IsNotificationVisible == true) && (this.Visibility == Visibility.Visible) && (this._tsVmodel.IsMicMuted == false))
            {
                var End = this.myGrid.FindResource("Storyboard_End") as Storyboard;
                End.Begin();
            }
            else if ((this._tsVmodel.IsNotificationVisible == false) && (this.Visibility == Visibility.Visible))
            {
                var End = this.myGrid.FindResource("Storyboard_End") as Storyboard;
                End.Begin();
            }

        }

        public void HideScreen()
        {
            this.Visibility = Visibility.Collapsed;
        }

        private void End_Action_Completed(object sender, EventArgs e)
        {
            this.Visibility = Visibility.Collapsed;
        }
    }
}
