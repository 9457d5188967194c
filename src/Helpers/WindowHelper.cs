/*
 * Brings an application window to the front and gives it keyboard focus. It first restores the
 * window on both the WPF and Win32 sides, then uses Win32 foreground calls, and falls back to a
 * WPF-only path if anything throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SpeedMonitor.Helpers;

public static class WindowHelper
{
    /// <summary>
    /// Win32 ShowWindow commands: 9 restores a minimized window, and 5 shows it at its current size
    /// and position.
    /// </summary>
    const int SW_RESTORE = 9;
    const int SW_SHOW = 5;

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr processId);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr hWnd);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    public static void BringToForeground(Window window)
    {
        if (window == null) return;
        try
        {
            // Ensure visible
            if (!window.IsVisible) window.Show();
            
            // WPF WindowState restore
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;

            // The handle stays zero until the window's native source exists. In that case every
            // Win32 step is skipped and only the WPF calls below run.
            var helper = new WindowInteropHelper(window);
            IntPtr hWnd = helper.Handle;
            if (hWnd != IntPtr.Zero)
            {
                // Win32 Restore check
                if (IsIconic(hWnd))
                    ShowWindow(hWnd, SW_RESTORE);
                else
                    ShowWindow(hWnd, SW_SHOW);

                // Attach thread input hack to steal focus securely
                IntPtr activeHWnd = GetForegroundWindow();
                // Passing IntPtr.Zero asks only for the thread id; 0 comes back when there is no
                // foreground window.
                uint activeThreadId = GetWindowThreadProcessId(activeHWnd, IntPtr.Zero);
                uint currentThreadId = GetCurrentThreadId();

                if (activeThreadId != currentThreadId && activeThreadId != 0)
                {
                    // A thread sharing input state with the foreground thread may change the
                    // foreground window, so input is attached only for these two calls and
                    // detached right after.
                    AttachThreadInput(currentThreadId, activeThreadId, true);
                    BringWindowToTop(hWnd);
                    SetForegroundWindow(hWnd);
                    AttachThreadInput(currentThreadId, activeThreadId, false);
                }
                else
                {
                    BringWindowToTop(hWnd);
                    SetForegroundWindow(hWnd);
                }
            }

            window.Activate();
            // Turning Topmost on and then off lifts the window above the others without leaving it
            // pinned.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        }
        catch
        {
            // Fallback
            try 
            {
                // Retries with WPF calls alone, and swallows any error of its own.
                window.Show();
                window.WindowState = WindowState.Normal;
                window.Activate();
                window.Focus();
            } 
            catch { }
        }
    }
}
