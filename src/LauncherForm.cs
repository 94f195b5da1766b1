using System.Diagnostics;

namespace GrokLauncher;

// The launcher window: starts grok in a console titled with a marker token, embeds that console
// in its host panel, keeps it fitted to the panel, and closes it with the launcher.
internal sealed class LauncherForm : Form
{
    private readonly AppSettings _settings;
    // The marker the console is found by; unique so another launcher's console is never taken.
    internal readonly string Token = "GrokLauncher-" + Guid.NewGuid().ToString("N");
    internal readonly Panel HostPanel = new() { Dock = DockStyle.Fill };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 100 };
    internal Process? GuestProcess;
    internal IntPtr ConsoleWindow;
    internal GuestPlacement Placement;

    public LauncherForm(AppSettings settings)
    {
        _settings = settings;
        Text = "Grok";
        ClientSize = new Size(960, 600);
        Controls.Add(HostPanel);
        HostPanel.Resize += (_, _) => FitConsole();
        _timer.Tick += (_, _) => OnTick();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        GuestWindow.WriteConsoleFontProperties(Token, _settings.GrokPath, _settings.FontPoints);
        // A GUI process starting a console program gets a new console window; /k keeps it open
        // with a prompt after grok exits.
        GuestProcess = Process.Start(new ProcessStartInfo("cmd.exe", $"/k title {Token} & \"{_settings.GrokPath}\"")
        {
            UseShellExecute = false,
        });
        _timer.Start();
    }

    private void OnTick()
    {
        if (ConsoleWindow != IntPtr.Zero)
        {
            if (!GuestWindow.IsAlive(ConsoleWindow))
                Close();
            return;
        }

        var console = GuestWindow.FindConsole(GuestProcess, Token);
        if (console == IntPtr.Zero)
            return;
        ConsoleWindow = console;
        GuestWindow.TryEmbed(console, HostPanel.Handle, out Placement);
        GuestWindow.SetConsolePointFont(console, _settings.FontPoints);
        FitConsole();
        GuestWindow.Focus(console);
    }

    private void FitConsole()
    {
        var size = HostPanel.ClientSize;
        GuestWindow.MoveTo(ConsoleWindow, 0, 0, size.Width, size.Height);
        GuestWindow.FitConsoleGrid(ConsoleWindow, 0, 0, size.Width, size.Height);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        GuestWindow.SetVisible(ConsoleWindow, WindowState != FormWindowState.Minimized);
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        GuestWindow.Focus(ConsoleWindow);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        _timer.Stop();
        GuestWindow.ReleaseToDesktop(Placement);
        GuestWindow.CloseAndKill(ConsoleWindow, GuestProcess);
        GuestWindow.DeleteConsoleTitleProperties(Token);
    }
}
