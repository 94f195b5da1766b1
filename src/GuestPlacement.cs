namespace GrokLauncher;

// The guest window's style and screen rectangle before it was embedded, so it can be restored.
internal struct GuestPlacement
{
    public IntPtr Handle;
    public IntPtr Style;
    public IntPtr ExStyle;
    public int Left;
    public int Top;
    public int Width;
    public int Height;
}
