/*
 * Finds the guest console window, embeds it in a launcher host window, and sizes, fonts, focuses,
 * releases and closes it, all through Win32 and console APIs. FindConsole searches three ways in
 * turn: by title token, then by console class within the host's process tree, then for any visible
 * window in that tree. TryEmbed strips the frame styles, reparents the window and returns a
 * GuestPlacement, which ReleaseToDesktop later uses to restore it; CloseAndKill ends it along with
 * the host's and the guest owner's process trees. Font and grid changes briefly attach the
 * launcher to the guest's console (AttachConsole/FreeConsole) and work on its CONOUT$ buffer,
 * while font settings are also written under HKCU\Console so new consoles start with them. The
 * static _fitted* fields cache the last successful grid fit, and SetConsolePointFont clears that
 * cache, so a fit after a font change is recomputed.
 */
using System.Runtime.InteropServices;

namespace GrokLauncher;

// Win32 Host / Guest window management: find the grok console by its marker title,
// reparent it into the launcher's host panel, move/resize it, and restore it on close.
internal static class GuestWindow
{
    /// <summary>
    /// Indexes for GetWindowLongPtr and SetWindowLongPtr: the window style and the extended style.
    /// </summary>
    private const int GwlStyle = -16;
    private const int GwlExStyle = -20;

    /// <summary>
    /// Window style bits; TryEmbed clears the frame-related ones and sets WsChild so the console
    /// draws as a borderless child of the host.
    /// </summary>
    private const int WsCaption = 0x00C00000;
    private const int WsThickFrame = 0x00040000;
    private const int WsMinimizeBox = 0x00020000;
    private const int WsMaximizeBox = 0x00010000;
    private const int WsSysMenu = 0x00080000;
    /// <summary>
    /// unchecked is needed because 0x80000000 doesn't fit in int; the cast keeps the bit pattern as
    /// a negative int, matching how TryEmbed edits the style as an int.
    /// </summary>
    private const int WsPopup = unchecked((int)0x80000000);
    private const int WsChild = 0x40000000;
    private const int WsVisible = 0x10000000;

    /// <summary>
    /// ShowWindow commands, and the close message posted by CloseAndKill.
    /// </summary>
    private const int SwHide = 0;
    private const int SwShow = 5;
    private const int WmClose = 0x0010;

    /// <summary>
    /// SetWindowPos flags; TryEmbed combines NoMove, NoSize and NoZOrder with FrameChanged so that
    /// call only makes Windows recompute the frame after a style change.
    /// </summary>
    private const int SwpNoZOrder = 0x0004;
    private const int SwpNoMove = 0x0002;
    private const int SwpNoSize = 0x0001;
    private const int SwpFrameChanged = 0x0020;

    /// <summary>
    /// Signature of the per-window callback that EnumWindows calls; returning false stops the
    /// enumeration.
    /// </summary>
    private delegate bool EnumWindowsProc(IntPtr windowHandle, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr windowHandle, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr windowHandle, System.Text.StringBuilder className, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr windowHandle, System.Text.StringBuilder title, int maxCount);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr windowHandle);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr windowHandle);

    [DllImport("user32.dll")]
    private static extern IntPtr SetParent(IntPtr childHandle, IntPtr parentHandle);

    [DllImport("user32.dll")]
    private static extern bool MoveWindow(IntPtr windowHandle, int left, int top, int width, int height, bool repaint);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr windowHandle, int command);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr windowHandle, int message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr windowHandle, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr windowHandle, IntPtr insertAfter, int left, int top, int width, int height, int flags);

    /// <summary>
    /// Zero is checked first so an unset handle never reaches IsWindow; a handle counts as alive
    /// only while it still names a window.
    /// </summary>
    public static bool IsAlive(IntPtr windowHandle)
    {
        return windowHandle != IntPtr.Zero && IsWindow(windowHandle);
    }

    // Find the console window whose title contains the marker token, falling back to a
    // console window (then any visible window) owned by the host process tree.
    public static IntPtr FindConsole(System.Diagnostics.Process? hostProcess, string titleToken)
    {
        // No host process, an exited one, or one whose state can't be read (HasExited throws, for
        // instance, when the Process object has no associated process) all give IntPtr.Zero.
        if (hostProcess is null)
            return IntPtr.Zero;
        try
        {
            if (hostProcess.HasExited)
                return IntPtr.Zero;
        }
        catch (Exception)
        {
            return IntPtr.Zero;
        }

        // The title search covers every top-level window, so it can also find a console owned by a
        // process outside the host's tree.
        var byToken = FindByTitleToken(titleToken);
        if (byToken != IntPtr.Zero)
            return byToken;

        // The tree is read once and shared by both fallbacks, so they see the same set of process
        // IDs.
        var tree = GetProcessTree(hostProcess.Id);
        var byTree = FindConsoleInTree(tree);
        if (byTree != IntPtr.Zero)
            return byTree;

        // Last resort: the first visible, non-IME top-level window in the tree, whatever its
        // class; this may still be Zero.
        return FindAnyVisibleInTree(tree);
    }

    // Reparent the Guest into the Host as a child window, resized to the host's client area.
    public static bool TryEmbed(IntPtr guestHandle, IntPtr hostHandle, out GuestPlacement original)
    {
        // original is set to default before any early return, so callers always get a value; its
        // zero Handle makes ReleaseToDesktop a no-op.
        original = default;
        if (guestHandle == IntPtr.Zero || hostHandle == IntPtr.Zero)
            return false;
        if (!IsWindow(guestHandle) || !IsWindow(hostHandle))
            return false;

        // The saved size has floors of 640x400, so a console captured tiny or minimized comes back
        // usable; e.g. a 300x200 rect is stored as 640x400, while Left and Top are kept as read.
        GetWindowRect(guestHandle, out var rect);
        original = new GuestPlacement
        {
            Handle = guestHandle,
            Style = GetWindowLongPtr(guestHandle, GwlStyle),
            ExStyle = GetWindowLongPtr(guestHandle, GwlExStyle),
            Left = rect.Left,
            Top = rect.Top,
            Width = Math.Max(rect.Right - rect.Left, 640),
            Height = Math.Max(rect.Bottom - rect.Top, 400),
        };

        // Stop the console drawing while we restyle and reparent it; otherwise it paints
        // its title bar onto the desktop in the window's intermediate position.
        ShowWindow(guestHandle, SwHide);

        // Styles are 32-bit values, so the nint from GetWindowLongPtr is cast to int before the
        // bit edits; the extended style is saved but left unchanged.
        var style = (int)original.Style;
        style &= ~WsCaption;
        style &= ~WsThickFrame;
        style &= ~WsSysMenu;
        style &= ~WsMinimizeBox;
        style &= ~WsMaximizeBox;
        style &= ~WsPopup;
        // WsChild is set and WsPopup cleared together because a window can't be both; with the
        // child style, SetParent gives a real child that is clipped to the host and moves with it.
        style |= WsChild;
        style |= WsVisible;
        // The style is changed before SetParent, so the window already has the child style when it
        // is adopted.
        SetWindowLongPtr(guestHandle, GwlStyle, new IntPtr(style));
        SetParent(guestHandle, hostHandle);
        // With move, size and z-order suppressed, this SetWindowPos only applies FrameChanged,
        // making Windows recompute the non-client area for the stripped styles; placement inside
        // the host is left to MoveTo or FitConsoleGrid.
        SetWindowPos(
            guestHandle,
            IntPtr.Zero,
            0,
            0,
            0,
            0,
            SwpNoZOrder | SwpNoMove | SwpNoSize | SwpFrameChanged);
        // Shown again only after restyle, reparent and frame update are all done, pairing with the
        // hide above.
        ShowWindow(guestHandle, SwShow);

        return true;
    }

    // Closing the Host must close the Guest (and anything it spawned).
    public static void CloseAndKill(IntPtr guestHandle, System.Diagnostics.Process? hostProcess)
    {
        // A set, so an ID that appears in both the host tree and the guest owner's tree is killed
        // once.
        var processIdsToKill = new HashSet<int>();
        if (hostProcess is not null)
        {
            // Reading the host tree is best effort; if it fails, the guest owner's tree below can
            // still be collected.
            try
            {
                processIdsToKill.UnionWith(GetProcessTree(hostProcess.Id));
            }
            catch (Exception)
            {
            }
        }

        // The guest owner's tree is read before WM_CLOSE is posted, because once the console
        // closes its processes may exit and the window no longer leads to them. The owner can be
        // outside the host tree, which is why both sets are merged.
        if (IsAlive(guestHandle))
        {
            GetWindowThreadProcessId(guestHandle, out var owningProcessId);
            processIdsToKill.UnionWith(GetProcessTree((int)owningProcessId));
            // PostMessage only queues the close, so the kills below run right away without waiting
            // for it to be handled.
            PostMessage(guestHandle, WmClose, IntPtr.Zero, IntPtr.Zero);
        }

        foreach (var processId in processIdsToKill)
            TryKill(processId);
    }

    /// <summary>
    /// Any failure, such as a process already gone or access refused, is swallowed so one ID can't
    /// stop the rest of the loop in CloseAndKill.
    /// </summary>
    private static void TryKill(int processId)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(processId);
            // Killing the entire tree also reaches children started after the snapshot
            // GetProcessTree took.
            process.Kill(entireProcessTree: true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Undoes TryEmbed from the GuestPlacement it returned: detaches the window to the desktop,
    /// restores both saved styles and puts the window back at its saved place and size. A zero or
    /// dead handle returns without changes.
    /// </summary>
    public static void ReleaseToDesktop(GuestPlacement original)
    {
        if (original.Handle == IntPtr.Zero || !IsWindow(original.Handle))
            return;

        // A zero parent makes the window top-level again; this happens before the styles are
        // restored, so the captioned style is never applied to a child.
        SetParent(original.Handle, IntPtr.Zero);
        SetWindowLongPtr(original.Handle, GwlStyle, original.Style);
        SetWindowLongPtr(original.Handle, GwlExStyle, original.ExStyle);

        // When no primary screen is reported, the check below uses a 1280x800 area at the origin.
        var workingArea = System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea
            ?? new System.Drawing.Rectangle(0, 0, 1280, 800);
        var left = original.Left;
        var top = original.Top;
        var width = original.Width;
        var height = original.Height;
        var saved = new System.Drawing.Rectangle(left, top, width, height);
        // Only the position is corrected and the size is kept; e.g. a saved rect at (-3000, 100)
        // sized 800x600 misses a working area at (0, 0), so the window reopens at (80, 80) with
        // size 800x600.
        if (!saved.IntersectsWith(workingArea))
        {
            left = workingArea.Left + 80;
            top = workingArea.Top + 80;
        }

        // FrameChanged makes the restored caption and borders take effect; the z-order is kept.
        SetWindowPos(original.Handle, IntPtr.Zero, left, top, width, height, SwpNoZOrder | SwpFrameChanged);
        ShowWindow(original.Handle, SwShow);
    }

    // Write console font properties (FaceName/FontSize) under HKCU\Console for the title
    // token and for the executables whose consoles may host the guest.
    public static void WriteConsoleFontProperties(string titleToken, string grokExePath, int pointSize)
    {
        // Normalized first so the registry path and the runtime path in SetConsolePointFont work
        // from the same value range.
        pointSize = AppSettings.NormalizeFontPoints(pointSize);
        // FontSize keeps the glyph height in the high word and a zero width in the low word. No
        // window is passed, so the system DPI is used; e.g. 12 pt at 96 DPI gives 16 px, stored as
        // 16 << 16 = 1048576.
        var fontSizeValue = PointSizeToPixels(IntPtr.Zero, pointSize) << 16;
        // The same installed face is written to every key below.
        var faceName = PickConsoleFace();
        // A key named after the window title applies to consoles started with that title.
        WriteConsoleKey($"Console\\{titleToken}", faceName, fontSizeValue);
        if (!string.IsNullOrWhiteSpace(grokExePath))
        {
            // Per-executable keys use the full path with each backslash replaced by an underscore;
            // e.g. C:\Tools\grok.exe becomes Console\C:_Tools_grok.exe.
            WriteConsoleKey($"Console\\{System.IO.Path.GetFullPath(grokExePath).Replace('\\', '_')}", faceName, fontSizeValue);
        }
        // The conhost and cmd keys cover consoles that host the guest through those programs.
        var conhostPath = System.IO.Path.Combine(Environment.SystemDirectory, "conhost.exe");
        WriteConsoleKey($"Console\\{System.IO.Path.GetFullPath(conhostPath).Replace('\\', '_')}", faceName, fontSizeValue);
        var cmdPath = System.IO.Path.Combine(Environment.SystemDirectory, "cmd.exe");
        WriteConsoleKey($"Console\\{System.IO.Path.GetFullPath(cmdPath).Replace('\\', '_')}", faceName, fontSizeValue);
        // The Windows-folder form and the unexpanded %SystemRoot% form are written too, since a
        // console may be keyed by either spelling of the cmd path; when two spellings give the
        // same name, the later write simply overwrites that key.
        var cmdWindowsPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "cmd.exe");
        WriteConsoleKey($"Console\\{cmdWindowsPath.Replace('\\', '_')}", faceName, fontSizeValue);
        WriteConsoleKey(@"Console\%SystemRoot%_System32_cmd.exe", faceName, fontSizeValue);
    }

    // Remove the HKCU\Console\<title> key written for the title token.
    public static void DeleteConsoleTitleProperties(string titleToken)
    {
        // A blank token returns without touching the registry.
        if (string.IsNullOrWhiteSpace(titleToken))
            return;
        try
        {
            // throwOnMissingSubKey false makes deleting an absent key a no-op; any other error is
            // swallowed.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKey($"Console\\{titleToken}", throwOnMissingSubKey: false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Opens or creates the subkey and writes face, family, normal weight (400) and size. Any
    /// registry error is swallowed, so one failing key doesn't stop WriteConsoleFontProperties from
    /// writing the rest.
    /// </summary>
    private static void WriteConsoleKey(string subkey, string faceName, int fontSizeValue)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subkey);
            if (key is null)
                return;
            key.SetValue("FaceName", faceName, Microsoft.Win32.RegistryValueKind.String);
            key.SetValue("FontFamily", FontFamilyTrueTypeModern, Microsoft.Win32.RegistryValueKind.DWord);
            key.SetValue("FontPitchAndFamily", FontFamilyTrueTypeModern, Microsoft.Win32.RegistryValueKind.DWord);
            key.SetValue("FontWeight", 400, Microsoft.Win32.RegistryValueKind.DWord);
            key.SetValue("FontSize", fontSizeValue, Microsoft.Win32.RegistryValueKind.DWord);
        }
        catch (Exception)
        {
        }
    }

    // Runtime glyph height via SetCurrentConsoleFontEx (monospace font faces only).
    public static void SetConsolePointFont(IntPtr consoleWindow, int pointSize)
    {
        if (!IsAlive(consoleWindow))
            return;
        pointSize = AppSettings.NormalizeFontPoints(pointSize);
        // New cells make the last fit stale, so the next fit runs even for the same box.
        _fittedWindow = IntPtr.Zero;
        // Candidates are the window's owner and all of its descendants, any of which may be
        // attached to the console; the first one whose console accepts the font ends the loop.
        // HashSet order isn't defined, so which process is tried first can vary.
        var seeds = new HashSet<int>();
        GetWindowThreadProcessId(consoleWindow, out var seedProcessId);
        // An owner ID of 0 means the owner couldn't be read; then no process is tried and the font
        // stays unchanged.
        if (seedProcessId != 0)
        {
            seeds.Add((int)seedProcessId);
            seeds.UnionWith(GetProcessTree((int)seedProcessId));
        }

        foreach (var processId in seeds)
        {
            if (TrySetFontOnProcess((uint)processId, consoleWindow, pointSize))
                return;
        }
    }

    /// <summary>
    /// Attaches the launcher to the console of processId, applies the font through that console's
    /// output buffer, then detaches. Returns false when the attach, the handle lookup or the font
    /// step fails.
    /// </summary>
    private static bool TrySetFontOnProcess(uint processId, IntPtr consoleWindow, int pointSize)
    {
        // A process can be attached to only one console at a time, so any current console is
        // released first; otherwise AttachConsole would fail.
        FreeConsole();
        if (!AttachConsole(processId))
            return false;

        IntPtr handle = IntPtr.Zero;
        var ownHandle = false;
        try
        {
            // CONOUT$ opens the active screen buffer of the console just attached, whatever the
            // launcher's standard output points to.
            handle = CreateFile(
                "CONOUT$",
                GenericRead | GenericWrite,
                FileShareRead | FileShareWrite,
                IntPtr.Zero,
                OpenExisting,
                0,
                IntPtr.Zero);
            if (handle == IntPtr.Zero || handle == new IntPtr(-1))
            {
                // The handle from GetStdHandle isn't owned here, so ownHandle stays false and it
                // isn't closed.
                handle = GetStdHandle(StdOutputHandle);
                ownHandle = false;
            }
            else
            {
                ownHandle = true;
            }

            if (handle == IntPtr.Zero || handle == new IntPtr(-1))
                return false;

            return TryApplyConsoleFonts(handle, consoleWindow, pointSize);
        }
        finally
        {
            // Only a handle this method opened is closed, and FreeConsole always runs so the
            // launcher doesn't stay attached to the guest's console.
            if (ownHandle)
                CloseHandle(handle);
            FreeConsole();
        }
    }

    /// <summary>
    /// Tries each face in turn with heights near the target and returns on the first set that
    /// takes. Because the console may round a requested size, a readback height of at least target
    /// - 4 counts as success; if the readback itself fails, the successful set is trusted.
    /// </summary>
    private static bool TryApplyConsoleFonts(IntPtr outputHandle, IntPtr windowHandle, int pointSize)
    {
        var target = PointSizeToPixels(windowHandle, pointSize);
        var faceNames = new[] { "Consolas", "Lucida Console", "Cascadia Mono", "Courier New" };
        // Tried in the order exact, +1, -1, +2, -2, +4; for a target of 16 that is 16, 17, 15, 18,
        // 14, 20, and 15 and 14 are skipped by the check below.
        short[] candidates =
        {
            target,
            (short)(target + 1),
            (short)(target - 1),
            (short)(target + 2),
            (short)(target - 2),
            (short)(target + 4),
        };

        foreach (var faceName in faceNames)
        {
            foreach (var candidate in candidates)
            {
                // Heights below 16 px are never requested, matching the floor in
                // PointSizeToPixels.
                if (candidate < 16)
                    continue;

                // A width of 0 lets the console choose the cell width for the face; cbSize must
                // hold the struct size or the call fails.
                var font = new CONSOLE_FONT_INFOEX
                {
                    cbSize = (uint)Marshal.SizeOf<CONSOLE_FONT_INFOEX>(),
                    nFont = 0,
                    FontFamily = FontFamilyTrueTypeModern,
                    FontWeight = 400,
                    FaceName = faceName,
                    dwFontSize = new COORD { X = 0, Y = candidate },
                };

                if (!SetCurrentConsoleFontEx(outputHandle, false, ref font))
                    continue;

                // The readback struct gets only cbSize and a non-null FaceName so it can be
                // marshalled; the console fills in the rest.
                var readback = new CONSOLE_FONT_INFOEX { cbSize = font.cbSize, FaceName = string.Empty };
                if (!GetCurrentConsoleFontEx(outputHandle, false, ref readback))
                    return true;

                if (readback.dwFontSize.Y >= target - 4)
                    return true;
            }
        }

        // False once every face and height has failed, which lets SetConsolePointFont try the next
        // process.
        return false;
    }

    /// <summary>
    /// Converts points to pixels as points * DPI / 72, taking the window's DPI, then the system
    /// DPI, then 96. E.g. 10 pt at 96 DPI is 13.33, rounded to 13 and raised to the 16 px floor; 12
    /// pt at 144 DPI is 24.
    /// </summary>
    private static short PointSizeToPixels(IntPtr windowHandle, int pointSize)
    {
        var dpi = 0u;
        if (windowHandle != IntPtr.Zero)
            dpi = GetDpiForWindow(windowHandle);
        if (dpi == 0)
            dpi = GetDpiForSystem();
        if (dpi == 0)
            dpi = 96;

        var pixels = (int)Math.Round(pointSize * dpi / 72.0);
        if (pixels < 16)
            pixels = 16;
        return (short)pixels;
    }

    /// <summary>
    /// Returns the first preferred face that is installed, spelled as the installed family spells
    /// it; if none matches or the font list can't be read, returns Consolas.
    /// </summary>
    private static string PickConsoleFace()
    {
        var preferredFaces = new[] { "Consolas", "Lucida Console", "Cascadia Mono", "Courier New" };
        try
        {
            using var installedFonts = new System.Drawing.Text.InstalledFontCollection();
            foreach (var faceName in preferredFaces)
            {
                foreach (var family in installedFonts.Families)
                {
                    if (family.Name.Equals(faceName, StringComparison.OrdinalIgnoreCase))
                        return family.Name;
                }
            }
        }
        catch (Exception)
        {
        }

        return "Consolas";
    }

    /// <summary>
    /// Console attach and detach, used by both the font path and the grid path.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeConsole();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GetStdHandle(int stdHandle);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateFile(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        IntPtr securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);

    // dwFontSize holds the cell width and glyph height in pixels.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CONSOLE_FONT_INFOEX
    {
        public uint cbSize;
        public uint nFont;
        public COORD dwFontSize;
        public int FontFamily;
        public int FontWeight;
        /// <summary>
        /// FaceName is marshalled inline as 32 UTF-16 characters, the fixed face-name size the
        /// console API uses.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FaceName;
    }

    /// <summary>
    /// Read by TryApplyConsoleGrid, which takes dwFontSize as the pixel size of one character cell.
    /// </summary>
    private struct CONSOLE_FONT_INFO
    {
        public uint nFont;
        public COORD dwFontSize;
    }

    /// <summary>
    /// Cell coordinates or sizes in 16-bit fields, so any column or row count cast into it must fit
    /// in a short.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct COORD
    {
        public short X;
        public short Y;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetCurrentConsoleFont(IntPtr consoleOutput, bool maximumWindow, ref CONSOLE_FONT_INFO font);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetCurrentConsoleFontEx(IntPtr consoleOutput, bool maximumWindow, ref CONSOLE_FONT_INFOEX font);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetConsoleScreenBufferInfo(IntPtr consoleOutput, out CONSOLE_SCREEN_BUFFER_INFO info);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleScreenBufferSize(IntPtr consoleOutput, COORD size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleWindowInfo(IntPtr consoleOutput, bool absolute, ref SMALL_RECT window);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetCurrentConsoleFontEx(IntPtr consoleOutput, bool maximumWindow, ref CONSOLE_FONT_INFOEX font);

    private const int StdOutputHandle = -11;

    /// <summary>
    /// Last window and pixel box fitted successfully, used to skip repeated fits.
    /// </summary>
    private static IntPtr _fittedWindow;
    /// <summary>
    /// These four hold the box of the last fit. _fittedWindow starts at zero and only live windows
    /// reach the fit, so the cache can't match before a first successful fit.
    /// </summary>
    private static int _fittedLeft;
    private static int _fittedTop;
    private static int _fittedWidth;
    private static int _fittedHeight;

    /// <summary>
    /// Inclusive cell bounds: a window 100 columns wide runs from Left 0 to Right 99.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SMALL_RECT
    {
        public short Left;
        public short Top;
        public short Right;
        public short Bottom;
    }

    /// <summary>
    /// The grid fit reads only dwSize, the buffer size in cells, and dwMaximumWindowSize, the
    /// largest window the current font and screen allow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CONSOLE_SCREEN_BUFFER_INFO
    {
        public COORD dwSize;
        public COORD dwCursorPosition;
        public SMALL_RECT srWindow;
        public ushort wAttributes;
        public COORD dwMaximumWindowSize;
    }

    /// <summary>
    /// Access, share and disposition values for opening CONOUT$: read and write, shared with other
    /// users of the buffer, and only if it already exists.
    /// </summary>
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint FileShareRead = 0x00000001;
    private const uint FileShareWrite = 0x00000002;
    private const uint OpenExisting = 3;

    private const int FontFamilyTrueTypeModern = 54;

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr windowHandle);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    // Move and resize the guest window.
    public static void MoveTo(IntPtr windowHandle, int left, int top, int width, int height)
    {
        // A box under 16 px on either side, as a collapsed host panel may give, is ignored and the
        // window keeps its last size.
        if (!IsAlive(windowHandle))
            return;
        if (width < 16 || height < 16)
            return;

        MoveWindow(windowHandle, left, top, width, height, true);
    }

    // Size the console buffer and visible window to whole character cells that fit the pixel box.
    public static void FitConsoleGrid(IntPtr windowHandle, int left, int top, int width, int height)
    {
        if (!IsAlive(windowHandle))
            return;
        if (width < 16 || height < 16)
            return;

        // Same 16 px guard as MoveTo before the cached fit runs.
        FitConsoleToPixels(windowHandle, left, top, width, height);
    }

    /// <summary>
    /// Finds a process attached to the window's console and applies the grid fit through it,
    /// caching the box on success.
    /// </summary>
    private static void FitConsoleToPixels(IntPtr consoleWindow, int left, int top, int pixelWidth, int pixelHeight)
    {
        // The fit is cached per window and pixel box, so repeated layout passes with the same
        // panel box skip the attach/detach round trip. The cache is only set after a successful
        // fit, so a failed attempt is retried on the next call, and a font change clears it.
        if (consoleWindow == _fittedWindow && left == _fittedLeft && top == _fittedTop
            && pixelWidth == _fittedWidth && pixelHeight == _fittedHeight)
            return;
        var seeds = new HashSet<int>();
        GetWindowThreadProcessId(consoleWindow, out var seedProcessId);
        // If the owner can't be read, nothing is attached and the cache stays as it was.
        if (seedProcessId == 0)
            return;
        seeds.Add((int)seedProcessId);
        seeds.UnionWith(GetProcessTree((int)seedProcessId));

        foreach (var processId in seeds)
        {
            if (TryFitConsoleOnProcess((uint)processId, consoleWindow, left, top, pixelWidth, pixelHeight))
            {
                // The cache holds the requested box, not the snapped size passed to MoveWindow, so
                // the next call with the same panel box matches.
                _fittedWindow = consoleWindow;
                _fittedLeft = left;
                _fittedTop = top;
                _fittedWidth = pixelWidth;
                _fittedHeight = pixelHeight;
                return;
            }
        }
    }

    /// <summary>
    /// Same attach, open and detach sequence as TrySetFontOnProcess, applying the grid instead of a
    /// font.
    /// </summary>
    private static bool TryFitConsoleOnProcess(uint processId, IntPtr consoleWindow, int left, int top, int pixelWidth, int pixelHeight)
    {
        FreeConsole();
        if (!AttachConsole(processId))
            return false;

        IntPtr output = IntPtr.Zero;
        var ownHandle = false;
        try
        {
            output = CreateFile(
                "CONOUT$",
                GenericRead | GenericWrite,
                FileShareRead | FileShareWrite,
                IntPtr.Zero,
                OpenExisting,
                0,
                IntPtr.Zero);
            if (output == IntPtr.Zero || output == new IntPtr(-1))
            {
                output = GetStdHandle(StdOutputHandle);
                ownHandle = false;
            }
            else
            {
                ownHandle = true;
            }

            if (output == IntPtr.Zero || output == new IntPtr(-1))
                return false;

            return TryApplyConsoleGrid(output, consoleWindow, left, top, pixelWidth, pixelHeight);
        }
        finally
        {
            if (ownHandle)
                CloseHandle(output);
            FreeConsole();
        }
    }

    /// <summary>
    /// Derives the grid from the current font's cell size, caps it at the largest allowed window,
    /// makes the buffer exactly that size and trims the window's pixel size to whole cells. Returns
    /// false without changes when font or buffer info can't be read or the grid is under 20 columns
    /// or 4 rows.
    /// </summary>
    private static bool TryApplyConsoleGrid(IntPtr outputHandle, IntPtr consoleWindow, int left, int top, int pixelWidth, int pixelHeight)
    {
        var font = new CONSOLE_FONT_INFO();
        if (!GetCurrentConsoleFont(outputHandle, false, ref font))
            return false;

        var cellWidth = font.dwFontSize.X;
        var cellHeight = font.dwFontSize.Y;
        if (cellWidth < 1 || cellHeight < 1)
            return false;

        if (!GetConsoleScreenBufferInfo(outputHandle, out var info))
            return false;

        // Integer division drops partial cells; e.g. an 810x600 box with 8x16 cells gives 101
        // columns and 37 rows.
        var cols = pixelWidth / cellWidth;
        var rows = pixelHeight / cellHeight;
        if (info.dwMaximumWindowSize.X > 0 && cols > info.dwMaximumWindowSize.X)
            cols = info.dwMaximumWindowSize.X;
        if (info.dwMaximumWindowSize.Y > 0 && rows > info.dwMaximumWindowSize.Y)
            rows = info.dwMaximumWindowSize.Y;
        // A grid under 20x4 is rejected, leaving the cache unset so the next call tries again.
        if (cols < 20 || rows < 4)
            return false;

        // The window can't be larger than the buffer, so the buffer is grown first, keeping the
        // larger size on each side, before the window is set.
        var needsBufferGrow = cols > info.dwSize.X || rows > info.dwSize.Y;
        if (needsBufferGrow)
        {
            var grow = new COORD
            {
                X = (short)Math.Max(cols, info.dwSize.X),
                Y = (short)Math.Max(rows, info.dwSize.Y),
            };
            SetConsoleScreenBufferSize(outputHandle, grow);
        }

        var window = new SMALL_RECT
        {
            Left = 0,
            Top = 0,
            Right = (short)(cols - 1),
            Bottom = (short)(rows - 1),
        };
        // Absolute coordinates place the window at the top-left of the buffer.
        if (!SetConsoleWindowInfo(outputHandle, true, ref window))
            return false;

        // Once the window is set, the buffer is cut to exactly the window size, so the grid has no
        // scrollback beyond what is shown; this call's result isn't checked.
        var buffer = new COORD { X = (short)cols, Y = (short)rows };
        SetConsoleScreenBufferSize(outputHandle, buffer);

        // Snap the window's pixel size to match the reported grid exactly.
        var snappedWidth = cols * cellWidth;
        var snappedHeight = rows * cellHeight;
        // Snapped values never exceed the requested box; e.g. 101 x 8 = 808 and 37 x 16 = 592
        // against 810x600 gives 808x592.
        if (snappedWidth > pixelWidth)
            snappedWidth = pixelWidth;
        if (snappedHeight > pixelHeight)
            snappedHeight = pixelHeight;
        // A size too small to move to still counts as a fit, because the console grid itself was
        // applied.
        if (snappedWidth < 16 || snappedHeight < 16)
            return true;

        MoveWindow(consoleWindow, left, top, snappedWidth, snappedHeight, true);
        return true;
    }

    public static void SetVisible(IntPtr windowHandle, bool visible)
    {
        if (!IsAlive(windowHandle))
            return;

        ShowWindow(windowHandle, visible ? SwShow : SwHide);
    }

    /// <summary>
    /// GetAncestor flag for the root window, found by walking the parent chain; for an embedded
    /// console that is the launcher's top-level window.
    /// </summary>
    private const uint GaRoot = 2;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr windowHandle);

    [DllImport("user32.dll")]
    private static extern IntPtr SetFocus(IntPtr windowHandle);

    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint attachFrom, uint attachTo, bool attach);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr windowHandle, uint flags);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    // Bring the console's top-level window to the foreground and give it keyboard focus.
    public static void Focus(IntPtr windowHandle)
    {
        if (!IsAlive(windowHandle))
            return;

        var top = GetAncestor(windowHandle, GaRoot);
        if (top == IntPtr.Zero)
            top = windowHandle;

        // SetFocus only works on windows attached to the calling thread's input, so the launcher's
        // thread is attached to the console window's thread for the two calls and detached in
        // finally.
        var ourThread = GetCurrentThreadId();
        var theirThread = GetWindowThreadProcessId(windowHandle, out _);
        var attached = false;
        try
        {
            // No attach is made when the thread ID is unknown or the window already belongs to
            // this thread.
            if (theirThread != 0 && theirThread != ourThread)
                attached = AttachThreadInput(ourThread, theirThread, true);

            SetForegroundWindow(top);
            SetFocus(windowHandle);
        }
        finally
        {
            if (attached)
                AttachThreadInput(ourThread, theirThread, false);
        }
    }

    /// <summary>
    /// Carries the search input and result into the EnumWindows callbacks; each callback returns
    /// true to go on and false after storing the first match, so Result stays zero when nothing
    /// matches.
    /// </summary>
    private sealed class WindowSearch
    {
        public string? TitleToken;
        public HashSet<int>? ProcessTree;
        public IntPtr Result;

        /// <summary>
        /// A match is visible, not an IME helper, of console class, and has a title containing
        /// TitleToken, ignoring case. TitleToken isn't null because FindByTitleToken sets it before
        /// enumerating.
        /// </summary>
        public bool ByTitle(IntPtr windowHandle, IntPtr lParam)
        {
            if (!IsWindowVisible(windowHandle))
                return true;
            if (IsImeWindow(windowHandle))
                return true;

            var className = new System.Text.StringBuilder(256);
            GetClassName(windowHandle, className, className.Capacity);
            if (!IsConsoleClass(className.ToString()))
                return true;

            var title = new System.Text.StringBuilder(512);
            GetWindowText(windowHandle, title, title.Capacity);
            if (title.ToString().IndexOf(TitleToken!, StringComparison.OrdinalIgnoreCase) < 0)
                return true;

            Result = windowHandle;
            return false;
        }

        /// <summary>
        /// Like ByTitle, but matches on owner instead of title: the owning process ID must be in
        /// ProcessTree.
        /// </summary>
        public bool ByProcessTree(IntPtr windowHandle, IntPtr lParam)
        {
            if (!IsWindowVisible(windowHandle))
                return true;
            if (IsImeWindow(windowHandle))
                return true;

            GetWindowThreadProcessId(windowHandle, out var owningProcessId);
            if (ProcessTree is null || !ProcessTree.Contains((int)owningProcessId))
                return true;

            var className = new System.Text.StringBuilder(256);
            GetClassName(windowHandle, className, className.Capacity);
            if (!IsConsoleClass(className.ToString()))
                return true;

            Result = windowHandle;
            return false;
        }

        /// <summary>
        /// Same as ByProcessTree without the class check, so any visible window in the tree can
        /// match.
        /// </summary>
        public bool AnyVisibleInTree(IntPtr windowHandle, IntPtr lParam)
        {
            if (!IsWindowVisible(windowHandle))
                return true;
            if (IsImeWindow(windowHandle))
                return true;

            GetWindowThreadProcessId(windowHandle, out var owningProcessId);
            if (ProcessTree is null || !ProcessTree.Contains((int)owningProcessId))
                return true;

            Result = windowHandle;
            return false;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Empty or whitespace tokens are rejected, since an empty substring would match every visible
    /// console.
    /// </summary>
    private static nint FindByTitleToken(string titleToken)
    {
        if (string.IsNullOrWhiteSpace(titleToken))
            return IntPtr.Zero;

        var search = new WindowSearch { TitleToken = titleToken };
        EnumWindowsProc callback = search.ByTitle;
        EnumWindows(callback, IntPtr.Zero);
        // The delegate is held in a local and kept alive past EnumWindows so the garbage collector
        // can't reclaim it while native code still calls it.
        GC.KeepAlive(callback);
        return search.Result;
    }

    /// <summary>
    /// An empty tree returns Zero without enumerating windows.
    /// </summary>
    private static nint FindConsoleInTree(HashSet<int> processTree)
    {
        if (processTree.Count == 0)
            return IntPtr.Zero;

        var search = new WindowSearch { ProcessTree = processTree };
        EnumWindowsProc callback = search.ByProcessTree;
        EnumWindows(callback, IntPtr.Zero);
        GC.KeepAlive(callback);
        return search.Result;
    }

    private static nint FindAnyVisibleInTree(HashSet<int> processTree)
    {
        if (processTree.Count == 0)
            return IntPtr.Zero;

        var search = new WindowSearch { ProcessTree = processTree };
        EnumWindowsProc callback = search.AnyVisibleInTree;
        EnumWindows(callback, IntPtr.Zero);
        GC.KeepAlive(callback);
        return search.Result;
    }

    /// <summary>
    /// Process snapshot, used to read each process's parent ID.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

    /// <summary>
    /// dwSize must be set before Process32First; szExeFile is an inline buffer of 260 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32First(nint snapshot, ref PROCESSENTRY32 entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32Next(nint snapshot, ref PROCESSENTRY32 entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    private const uint Th32CsSnapProcess = 0x00000002;

    /// <summary>
    /// Returns rootProcessId plus every descendant found in one process snapshot. The root is added
    /// first, so it is returned even when the snapshot fails.
    /// </summary>
    private static HashSet<int> GetProcessTree(int rootProcessId)
    {
        var ids = new HashSet<int> { rootProcessId };
        var allProcesses = new List<(int ProcessId, int ParentProcessId)>();
        var snapshot = CreateToolhelp32Snapshot(Th32CsSnapProcess, 0);
        if (snapshot == IntPtr.Zero || snapshot == new IntPtr(-1))
            return ids;

        try
        {
            var entry = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32>() };
            if (!Process32First(snapshot, ref entry))
                return ids;
            // All (process, parent) pairs are copied out first, so the snapshot handle is closed
            // before the tree walk.
            do
            {
                allProcesses.Add((
                    ProcessId: (int)entry.th32ProcessID,
                    ParentProcessId: (int)entry.th32ParentProcessID));
            } while (Process32Next(snapshot, ref entry));
        }
        finally
        {
            CloseHandle(snapshot);
        }

        // Passes repeat until one adds nothing, because a child may be listed before its parent
        // joins the tree. E.g. with root 10 and entries (30, 20) then (20, 10), pass one adds 20,
        // pass two adds 30, and pass three adds nothing and stops.
        bool grew;
        do
        {
            grew = false;
            foreach (var process in allProcesses)
            {
                if (!ids.Contains(process.ParentProcessId))
                    continue;
                if (ids.Add(process.ProcessId))
                    grew = true;
            }
        }
        while (grew);

        return ids;
    }

    // IME helper windows are visible and owned by the console's process, so title/tree
    // matching could pick them instead of the real console. Exclude by window class.
    private static bool IsImeWindow(nint windowHandle)
    {
        var className = new System.Text.StringBuilder(256);
        GetClassName(windowHandle, className, className.Capacity);
        var name = className.ToString();
        return name.Equals("IME", StringComparison.OrdinalIgnoreCase)
            || name.Equals("MSCTFIME UI", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only this class name counts as a console window in the title and tree searches.
    /// </summary>
    private static bool IsConsoleClass(string className)
    {
        return className.Equals("ConsoleWindowClass", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A 64-bit process calls the Ptr entry point; in a 32-bit process user32 exports only
    /// GetWindowLong and SetWindowLong, so those are used and the int is widened.
    /// </summary>
    private static nint GetWindowLongPtr(nint windowHandle, int index)
    {
        return IntPtr.Size == 8
            ? GetWindowLongPtr64(windowHandle, index)
            : new IntPtr(GetWindowLong32(windowHandle, index));
    }

    /// <summary>
    /// Same split as GetWindowLongPtr; on 32-bit the value is narrowed to int, which holds all the
    /// style bits.
    /// </summary>
    private static nint SetWindowLongPtr(nint windowHandle, int index, nint newValue)
    {
        return IntPtr.Size == 8
            ? SetWindowLongPtr64(windowHandle, index, newValue)
            : new IntPtr(SetWindowLong32(windowHandle, index, (int)newValue));
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong32(nint windowHandle, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong32(nint windowHandle, int index, int newValue);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
    private static extern nint GetWindowLongPtr64(nint windowHandle, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
    private static extern nint SetWindowLongPtr64(nint windowHandle, int index, nint newValue);
}
