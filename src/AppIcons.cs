using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// The window and tray icons, each read once from the embedded Dispatch.AppIcon.ico, so every form
/// shares the same instances.
/// </summary>
internal static class AppIcons
{
    public static readonly Icon Window = Load(new Size(32, 32));
    public static readonly Icon Tray = Load(SystemInformation.SmallIconSize);
    private static Icon Load(Size size)
    {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Dispatch.AppIcon.ico")) return new Icon(stream, size);
    }
}
