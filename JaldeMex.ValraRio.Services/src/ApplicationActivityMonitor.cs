/*
 * Measures how long the user has been idle by listening for raw mouse and keyboard input on the
 * main window and reporting the elapsed time on a timer. Raw input is registered, the first
 * WM_INPUT stamps lastActivityTime and unregisters, and each timer tick raises ApplicationInactive
 * with the time since that stamp, then registers again. The hook into the window procedure is
 * installed once in the constructor; Start must be called for ticks to begin, and Stop ends both
 * the ticks and raw input.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using ArchestrA.Visualization.Client.Common;
using Torleren.Platform.Logging;
using JaldeMex.Common.Util;

namespace JaldeMex.ValraRio.Services
{
  public class ApplicationActivityMonitor : IApplicationActivityMonitor
  {
    private readonly DispatcherTimer activityTimer = new DispatcherTimer(DispatcherPriority.Background);

    private IntPtr mainWindow;

    private DateTime lastActivityTime;

    public ApplicationActivityMonitor(Window threadMainWindow)
    {
      ThrowHelper.ThrowIfArgumentNull(threadMainWindow, "threadMainWindow");

      HookUpWndProc(threadMainWindow);
      activityTimer.Tick += OnActivityTimer;
    }

    public event EventHandler<DataEventArgs<TimeSpan>> ApplicationInactive;

    public void Start(TimeSpan activityCheckInterval)
    {
      activityTimer.Interval = activityCheckInterval;
      lastActivityTime = DateTime.Now;
      activityTimer.Start();
    }

    public void Stop()
    {
      activityTimer.Stop();
      UnregisterRawInput();
    }

    // unregister raw input for mouse and keyboard
    private static void UnregisterRawInput()
    {
      var device = new NativeMethods.RawInputDevice[2];
      // Usage page 0x01 with usage 0x02 is the HID generic desktop mouse, and 0x06 below is the
      // keyboard; RIDEV_REMOVE requires a zero target window.
      device[0].usagePage = 0x01;
      device[0].usage = 0x02;
      device[0].flags = NativeMethods.RawInputDeviceFlags.RIDEV_REMOVE;
      device[0].hwndTarget = IntPtr.Zero;
      device[1].usagePage = 0x01;
      device[1].usage = 0x06;
      device[1].flags = NativeMethods.RawInputDeviceFlags.RIDEV_REMOVE;
      device[1].hwndTarget = IntPtr.Zero;

      if (!NativeMethods.RegisterRawInputDevices(device, 2, Marshal.SizeOf(device[0])))
      {
        Logger.Write("UnregisterRawInput() failed", 0, TraceEventType.Information, "Services");
      }
    }

    private void OnActivityTimer(object sender, EventArgs e)
    {
      // Raised on every tick, so subscribers decide what counts as inactive. With a 60 s interval
      // and input first arriving 10 s after the previous tick, this tick reports about 50 s,
      // because later input was not recorded once raw input was removed.
      ApplicationInactive.Raise(this, DataEventArgs.Create(DateTime.Now.Subtract(lastActivityTime)));
      RegisterRawInput();
    }

    private void HookUpWndProc(Window threadMainWindow)
    {
      mainWindow = new WindowInteropHelper(threadMainWindow).Handle;
      var source = PresentationSource.FromVisual(threadMainWindow) as HwndSource;
      if (source != null)
      {
        source.AddHook(WndProc);
      }

      RegisterRawInput();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
    {
      if (msg == NativeMethods.WM_INPUT)
      {
        lastActivityTime = DateTime.Now; // update the last active time
        UnregisterRawInput(); // as we have the time we dont need further inputs
        handled = true;
      }

      return IntPtr.Zero;
    }

    // Register raw input for mouse and keyboard.
    private void RegisterRawInput()
    {
      var device = new NativeMethods.RawInputDevice[2];
      device[0].usagePage = 0x01;
      device[0].usage = 0x02;
      // RIDEV_INPUTSINK delivers WM_INPUT to mainWindow even when it is not in the foreground, so
      // input aimed at other applications also counts as activity.
      device[0].flags = NativeMethods.RawInputDeviceFlags.RIDEV_INPUTSINK;
      device[0].hwndTarget = mainWindow;
      device[1].usagePage = 0x01;
      device[1].usage = 0x06;
      device[1].flags = NativeMethods.RawInputDeviceFlags.RIDEV_INPUTSINK;
      device[1].hwndTarget = mainWindow;

      if (!NativeMethods.RegisterRawInputDevices(device, 2, Marshal.SizeOf(device[0])))
      {
        Logger.Write("RegisterRawInput() failed", 0, TraceEventType.Information, "Services");
      }
    }
  }
}
