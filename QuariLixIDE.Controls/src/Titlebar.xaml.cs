/*
 * Code-behind for a custom title bar that drives its window through Win32 calls. On first load it
 * adds folder, runtime-manager and about entries to the window's system menu and hooks the window
 * procedure so those entry ids run commands on TitlebarViewModel. It also binds the window title
 * to the view model and registers for events that hide or show the window. The menu opens from the
 * context-menu event or the application button; a chosen entry is posted back as WM_SYSCOMMAND so
 * the same hook handles it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using ArchestrA.Visualization.Client.Application;
using ArchestrA.Visualization.Client.Application.View;
using JaldeMex.Common.Util;
using JaldeMex.ValraRio.Services;
using JaldeMex.ValraRio.Services.EventAggregator;
using Constants = JaldeMex.ValraRio.Controls.NativeMethods;

namespace JaldeMex.ValraRio.Controls
{
    public partial class Titlebar : UserControl
    {
        /// <summary>
        /// Static, so it is shared by every Titlebar in the process: only the first instance to
        /// load runs the setup, and later instances add no menu entries, hook or title binding.
        /// </summary>
        private static bool isLoaded;
        private IntPtr windowHandle;
        private AcfWindow acfWindow;
        public Titlebar()
        {
            Loaded += (sender, args) =>
            {
                if (isLoaded)
                {
                    return;
                }
                isLoaded = true;

                // Get window loading this UserControl Load

                Window window = Window.GetWindow(this);

                if (window == null)
                {
                    return;
                }

                windowHandle = new WindowInteropHelper(window).Handle;
                IntPtr systemMenu = NativeMethods.GetSystemMenu(windowHandle, false);
                // Entry ids 1000 to 1003 and 1 must match the cases in WndProc; separators use id
                // 0.
                NativeMethods.AppendMenu(systemMenu, Constants.MF_SEPARATOR, 0, string.Empty);
                NativeMethods.AppendMenu(systemMenu, Constants.MF_STRING, 1000, Controls.Resources.DataFolder_Label);
                NativeMethods.AppendMenu(systemMenu, Constants.MF_STRING, 1001, Controls.Resources.LogsFolder_Label);
                NativeMethods.AppendMenu(systemMenu, Constants.MF_STRING, 1002, Controls.Resources.ConfigFolder_Label);
                NativeMethods.AppendMenu(systemMenu, Constants.MF_SEPARATOR, 0, string.Empty);
                NativeMethods.AppendMenu(systemMenu, Constants.MF_STRING, 1003, Controls.Resources.RuntimeManager_Label);
                NativeMethods.AppendMenu(systemMenu, Constants.MF_SEPARATOR, 0, string.Empty);
                // The about entry's label depends on an installation check, but its id is 1 in
                // both cases.
                NativeMethods.AppendMenu(systemMenu, Constants.MF_STRING, 1, JaldeMex.SCADASystem.PowerScadaUtilities.IsPowerScadaInstalled() ? Controls.Resources.PowerSCADA_AboutBox_Label : Controls.Resources.AboutBox_Label);

                var source = HwndSource.FromHwnd(windowHandle);
                if (source != null)
                {
                    source.AddHook(this.WndProc);
                }

                // Source is the view model present at load time, so replacing DataContext later
                // leaves the title bound to the old object.
                var binding = new Binding
                {
                    Path = new PropertyPath("TaskbarTitle"),
                    Source = this.DataContext
                };
                BindingOperations.SetBinding(window, Window.TitleProperty, binding);

                var app = App.GetApp(this);
                var serviceProvider = new AppToIServiceProviderAdapter(app);
                var eventAggregatorService = (IEventAggregatorService)serviceProvider.GetService(typeof(IEventAggregatorService));

                // The handlers queue the visibility change onto the UI dispatcher with
                // BeginInvoke, so it runs on the UI thread.
                eventAggregatorService.Register<CollapseIdeMessageEvent>(this, e => DispatcherHelper.UIDispatcher.BeginInvoke(new Action(() =>
                {
                    OnWindowsMessageCollapseIDE();
                })));

                eventAggregatorService.Register<ShowIdeMessageEvent>(this, e => DispatcherHelper.UIDispatcher.BeginInvoke(new Action(() =>
                {
                    OnWindowsMessageShowIDE();
                })));

                this.acfWindow = Window.GetWindow(this) as AcfWindow;
            };

            // The view model is set before InitializeComponent so that markup bindings find it as
            // soon as they are created.
            this.DataContext = new TitlebarViewModel(this);
            InitializeComponent();
        }

        private TitlebarViewModel ViewModel => (TitlebarViewModel)this.DataContext;

        /// <summary>
        /// Only WM_SYSCOMMAND carrying one of the added ids is marked handled; every other message,
        /// including built-in commands such as close or move, goes on to default processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wordParam, IntPtr longParam, ref bool handled)
        {
            if (msg != Constants.WM_SYSCOMMAND)
            {
                return IntPtr.Zero;
            }

            switch (wordParam.ToInt32())
            {
                case 1000:
                    ViewModel.DataFolderCommand.Execute(null);
                    handled = true;
                    break;
                case 1001:
                    ViewModel.LogsFolderCommand.Execute(null);
                    handled = true;
                    break;
                case 1002:
                    ViewModel.ConfigFolderCommand.Execute(null);
                    handled = true;
                    break;
                case 1003:
                    ViewModel.RuntimeManagerCommand.Execute(null);
                    handled = true;
                    break;
                case 1:
                    ViewModel.AboutBoxCommand.Execute(null);
                    handled = true;
                    break;
            }
            return IntPtr.Zero;
        }

        private void OnMoveWindow(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Window window = Window.GetWindow(this);
            // Releasing capture and then sending a left press on the caption lets the system run
            // its normal window drag.
            NativeMethods.ReleaseCapture();
            if (window != null)
            {
                NativeMethods.SendMessage(new WindowInteropHelper(window).Handle, Constants.WM_NCLBUTTONDOWN, Constants.HTCAPTION, 0);
            }
        }

        [ExcludeFromCodeCoverage]
        private void OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                System.Windows.Window window = Window.GetWindow(this);
                if (window == null)
                {
                    return;
                }
                if (window.WindowState == WindowState.Maximized)
                {
                    ViewModel.RestoreCommand.Execute(null);
                }
                else
                {
                    ViewModel.MaximizeCommand.Execute(null);
                }
            }
        }

        private void ShowContextMenu(int x, int y)
        {
            IntPtr menu = NativeMethods.GetSystemMenu(windowHandle, false);
            // TPM_RETURNCMD makes the call return the chosen id instead of sending it; 0 means the
            // menu was dismissed.
            int cmd = NativeMethods.TrackPopupMenuEx(menu, Constants.TPM_RETURNCMD,
                                                     x, y, windowHandle, IntPtr.Zero);

            if (cmd == 0)
            {
                return;
            }

            // Posting the id as WM_SYSCOMMAND sends custom entries through WndProc and built-in
            // entries through default handling.
            NativeMethods.PostMessage(windowHandle, Constants.WM_SYSCOMMAND, new IntPtr(cmd), IntPtr.Zero);
        }

        private void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            System.Drawing.Point cursor;
            NativeMethods.GetCursorPos(out cursor);
            this.ShowContextMenu(cursor.X, cursor.Y);
        }

        private void OnApplicationButtonClick(object sender, RoutedEventArgs e)
        {
            // The title bar's bottom-left corner in screen coordinates, so the menu opens just
            // below the bar.
            var point = PointToScreen(new Point(0, this.ActualHeight));
            this.ShowContextMenu(Convert.ToInt32(point.X), Convert.ToInt32(point.Y));
        }

        private void OnApplicationButtonDoubleClick(object sender, MouseButtonEventArgs e)
        {
            this.ViewModel.CloseCommand.Execute(null);
        }

        private void OnWindowsMessageCollapseIDE()
        {
            this.acfWindow.Visibility = Visibility.Collapsed;
        }

        private void OnWindowsMessageShowIDE()
        {
            this.acfWindow.Visibility = Visibility.Visible;
        }
    }
}
