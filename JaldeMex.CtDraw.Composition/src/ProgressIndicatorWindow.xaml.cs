/*
 * Shows a modal progress window on a separate STA thread while the caller keeps working and
 * reports progress through the returned host. Each Show method builds a host view model with two
 * progress bars. WaitForProgressIndicatorWindow then queues window creation and blocks until the
 * window has loaded and passed its handle to the host. The window disables its owner while open,
 * re-enables it on closing, and closes itself once the host raises RequestClosing.
 */
using System;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace JaldeMex.CtDraw.Composition
{
    /// <summary>
    /// Interaction logic for ProgressIndicatorWindow.xaml
    /// </summary>
    public partial class ProgressIndicatorWindow
    {
        /// <summary>
        ///     Constructor for the main ProgressIndicatorWindow
        ///     This constructor is not intended to be used directly
        ///     The window is bound to the given host view model and closes when the host requests it
        /// </summary>
        protected ProgressIndicatorWindow(UpdateProgressHostViewModel hostViewModel)
        {
            InitializeComponent();
            ShowInTaskbar = false;

            this.DataContext = hostViewModel;
            // The handler is declared before it is assigned so the lambda can refer to itself and
            // unsubscribe, making it run only once.
            EventHandler requestClosing = null;
            requestClosing = (sender, args) =>
            {
                hostViewModel.RequestClosing -= requestClosing;
                // The host is driven from the calling thread while the window lives on its own STA
                // thread, so Close is posted to the window's dispatcher instead of being called
                // directly.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(Close));
            };
            hostViewModel.RequestClosing += requestClosing;
        }

        public static IUpdateProgressHost ShowUpdateCompositeGeniesProgress(IntPtr owner)
        {
            var updateProgressHostViewModel = new UpdateProgressHostViewModel
            (
                JaldeMex.CtDraw.Composition.Resources.ProgressTitle_UpdateCompositeGenies,
                new ProgressViewModel(
                    JaldeMex.CtDraw.Composition.Resources.ProgressLabel_TotalProgress,
                    JaldeMex.CtDraw.Composition.Resources.ProgressLabel_TotalProgress),
                    new ProgressViewModel(
                        JaldeMex.CtDraw.Composition.Resources.ProgressLabel_UpdatingInstances,
                        JaldeMex.CtDraw.Composition.Resources.ProgressLabel_UpdatingInstances_WithContext)
            );
            WaitForProgressIndicatorWindow(owner, updateProgressHostViewModel);
            return updateProgressHostViewModel;
        }

        public static IUpdateProgressHost ShowPackCompositeGeniesProgress(IntPtr owner)
        {
            var updateProgressHostViewModel = new UpdateProgressHostViewModel
            (
                JaldeMex.CtDraw.Composition.Resources.ProgressTitle_PackCompositeGenies,
                new ProgressViewModel(
                    JaldeMex.CtDraw.Composition.Resources.ProgressLabel_TotalProgress,
                    JaldeMex.CtDraw.Composition.Resources.ProgressLabel_PackingTotalProgress_WithContext),
                new ProgressViewModel(string.Empty, string.Empty) { Visibility = System.Windows.Visibility.Collapsed }
            );
            WaitForProgressIndicatorWindow(owner, updateProgressHostViewModel);
            return updateProgressHostViewModel;
        }

        public static IUpdateProgressHost ShowUpdatePagesProgress(IntPtr owner)
        {
            var updateProgressHostViewModel = new UpdateProgressHostViewModel
            (
                JaldeMex.CtDraw.Composition.Resources.ProgressTitle_UpdatePages,
                new ProgressViewModel(
                    JaldeMex.CtDraw.Composition.Resources.ProgressLabel_UpdatingGraphicItems,
                    JaldeMex.CtDraw.Composition.Resources.ProgressLabel_UpdatingGraphicItems_WithContext),
                new ProgressViewModel
                (
                    JaldeMex.CtDraw.Composition.Resources.ProgressLabel_UpdatingDependency,
                    JaldeMex.CtDraw.Composition.Resources.ProgressLabel_UpdatingDependency_WithContext)
            );
            WaitForProgressIndicatorWindow(owner, updateProgressHostViewModel);
            return updateProgressHostViewModel;
        }

        public void ShowDialog(IntPtr owner)
        {
            var wih = new WindowInteropHelper(this) { Owner = owner };
            // The owner HWND is disabled so the user cannot interact with it while the progress
            // window is open; OnClosing enables it again.
            NativeMethods.EnableWindow(wih.Owner, false);
            ShowDialog();
        }

        public void OnCloseCommand(object sender, System.Windows.RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog closes it, which runs
            // OnClosing and re-enables the owner.
            DialogResult = false;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            var wih = new WindowInteropHelper(this);
            NativeMethods.EnableWindow(wih.Owner, true);
            base.OnClosing(e);
        }

        private static void WaitForProgressIndicatorWindow(IntPtr owner, UpdateProgressHostViewModel host)
        {
            // The event links the two threads: the calling thread waits on it, and the window's
            // Loaded handler sets it once the window handle exists.
            using (var wh = new AutoResetEvent(false))
            {
                var fnCreateWindow = new Action(() =>
                {
                    var progressIndicatorWindow = new ProgressIndicatorWindow(host);
                    System.Windows.RoutedEventHandler windowLoadedEvent = null;
                    windowLoadedEvent = (sender, args) =>
                    {
                        progressIndicatorWindow.Loaded -= windowLoadedEvent;
                        host.SetHostWindow(new WindowInteropHelper(progressIndicatorWindow).Handle);
                        wh.Set();
                    };
                    progressIndicatorWindow.Loaded += windowLoadedEvent;
                    // ShowDialog blocks the STA thread until the window closes, which is why the
                    // caller is released through the event rather than by this call returning.
                    progressIndicatorWindow.ShowDialog(owner);
                });
                // The creation action is queued on the modal request queue without waiting,
                // because waiting for it would last until the dialog closes.
                fnCreateWindow.RunOnSTAThreadAsync();
                wh.WaitOne();
            }
        }

        private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove works only while the left button is down, so the check guards it;
                // marking the event handled stops further processing of the click.
                DragMove();
                e.Handled = true;
            }
        }
    }
}
