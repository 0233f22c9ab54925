namespace Mrdp.Models;

/// <summary>How a remote desktop follows the window: resized to fit, or scaled.</summary>
public enum DisplayMode
{
    FitToWindow,
    ScaleToFit
}
