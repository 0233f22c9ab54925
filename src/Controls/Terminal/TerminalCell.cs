namespace Mrdp.Controls.Terminal;

/// <summary>One character cell: glyph plus rendering attributes.</summary>
public struct TerminalCell
{
    /// <summary>
    /// -1 means the default color, not a palette index.
    /// </summary>
    public const int DefaultColor = -1;

    /// <summary>Bit 30 of a color slot marks a 24-bit RGB color in the low 24 bits.</summary>
    public const int TrueColorFlag = 1 << 30;

    public char Char;
    public int Foreground;
    public int Background;
    public CellFlags Flags;

    /// <summary>
    /// The caller picks the background so that blanked cells can keep the current background color.
    /// </summary>
    public static TerminalCell Blank(int background) => new()
    {
        Char = ' ',
        Foreground = DefaultColor,
        Background = background,
        Flags = CellFlags.None
    };
}
