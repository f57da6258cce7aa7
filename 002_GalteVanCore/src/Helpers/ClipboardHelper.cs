/*
 * Puts Unicode text on the Windows clipboard through raw user32 and kernel32 calls. TrySetText
 * wraps SetText in a retry loop. SetText moves the write onto the WPF dispatcher thread when the
 * caller is on another thread. SetClipboardTextNative fills a global memory block and hands it to
 * the clipboard, throwing COMException or ExternalException when a step fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace GalteVan.Core.Helpers;

/// <summary>
/// Windows clipboard writes can temporarily fail when another app owns the
/// clipboard. Retry the native operation without requiring WPF's STA clipboard
/// reentrancy path.
/// </summary>
public static class ClipboardHelper
{
    private const uint CfUnicodeText = 13;
    private const uint GmemMoveable = 0x0002;
    /// <summary>
    /// HRESULT that SetClipboardTextNative puts on its COMException when OpenClipboard fails;
    /// IsClipboardBusy matches it.
    /// </summary>
    private const int CLIPBRD_E_CANT_OPEN = unchecked((int)0x800401D0);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalFree(IntPtr hMem);

    public static bool TrySetText(string text, out string errorMessage)
    {
        Exception lastException = null;
        // Runs up to 30 tries. COMException derives from ExternalException, so a COMException with
        // any other code is caught by the next handler and retried too. Other exception types
        // leave the loop and propagate to the caller.
        for (int attempt = 0; attempt < 30; attempt++)
        {
            try
            {
                SetText(text);
                errorMessage = null;
                return true;
            }
            catch (COMException ex) when (IsClipboardBusy(ex))
            {
                lastException = ex;
            }
            catch (ExternalException ex)
            {
                lastException = ex;
            }
            catch (InvalidOperationException ex)
            {
                lastException = ex;
            }

            // The wait grows by 25 ms per try: 35, 60, 85 ms and so on. The wait also follows the
            // last failure, so all 30 tries take about 11.9 s of sleeping.
            Thread.Sleep(35 + (attempt * 25));
        }

        errorMessage = lastException == null
            ? "Windows clipboard stayed busy."
            : "Windows clipboard stayed busy. " + lastException.Message;
        return false;
    }

    public static void SetText(string text)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Off the dispatcher thread, the write runs synchronously on that thread. With no WPF
        // application, the calling thread does the write.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => SetClipboardTextNative(text));
            return;
        }

        SetClipboardTextNative(text);
    }

    private static bool IsClipboardBusy(COMException ex)
    {
        return ex.ErrorCode == CLIPBRD_E_CANT_OPEN;
    }

    private static void SetClipboardTextNative(string text)
    {
        text ??= string.Empty;
        // UTF-16 needs two bytes per char plus a two-byte terminator, so "abc" needs (3 + 1) * 2 =
        // 8 bytes. checked turns an overflow into OverflowException.
        var byteCount = checked((((UIntPtr)text.Length) + 1) * 2);
        var hglobal = GlobalAlloc(GmemMoveable, byteCount);
        if (hglobal == IntPtr.Zero)
            throw new ExternalException("Could not allocate clipboard memory.");

        var ptr = IntPtr.Zero;
        var opened = false;
        try
        {
            ptr = GlobalLock(hglobal);
            if (ptr == IntPtr.Zero)
                throw new ExternalException("Could not lock clipboard memory.");

            if (text.Length > 0)
                Marshal.Copy(text.ToCharArray(), 0, ptr, text.Length);
            // Writes the terminating zero char right after the text. For empty text it is the
            // block's only content.
            Marshal.WriteInt16(ptr, text.Length * 2, 0);
            // Unlocks before opening, so the clipboard is held only for the empty and set calls.
            // Clearing ptr keeps the finally block from unlocking a second time.
            GlobalUnlock(hglobal);
            ptr = IntPtr.Zero;

            if (!OpenClipboard(IntPtr.Zero))
                throw new COMException("Could not open Windows clipboard.", CLIPBRD_E_CANT_OPEN);
            opened = true;

            if (!EmptyClipboard())
                throw new ExternalException("Could not clear Windows clipboard.");

            if (SetClipboardData(CfUnicodeText, hglobal) == IntPtr.Zero)
                throw new ExternalException("Could not write text to Windows clipboard.");

            // After SetClipboardData succeeds the system owns the block, so the handle is cleared
            // and the finally block does not free it.
            hglobal = IntPtr.Zero;
        }
        finally
        {
            if (ptr != IntPtr.Zero)
                GlobalUnlock(hglobal);
            if (opened)
                CloseClipboard();
            if (hglobal != IntPtr.Zero)
                GlobalFree(hglobal);
        }
    }
}
