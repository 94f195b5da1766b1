using System.Configuration;

namespace GrokLauncher;

// The launcher's settings, read from the appSettings section of the program's config file.
internal sealed class AppSettings
{
    private const int MinFontPoints = 8;
    private const int MaxFontPoints = 36;

    public string GrokPath { get; private set; } = "grok";
    public int FontPoints { get; private set; } = 12;

    public static AppSettings Load()
    {
        var settings = new AppSettings();
        var grokPath = ConfigurationManager.AppSettings["GrokPath"];
        if (!string.IsNullOrWhiteSpace(grokPath))
            settings.GrokPath = grokPath;
        if (int.TryParse(ConfigurationManager.AppSettings["FontPoints"], out var fontPoints))
            settings.FontPoints = fontPoints;
        return settings;
    }

    // A size outside what a console can show is clamped rather than rejected, so a slip in the
    // config file still gives a usable console.
    public static int NormalizeFontPoints(int pointSize)
    {
        return Math.Min(Math.Max(pointSize, MinFontPoints), MaxFontPoints);
    }
}
