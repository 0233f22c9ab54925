namespace Mrdp.Controls.Terminal;

/// <summary>SGR rendition attributes of a cell.</summary>
[Flags]
public enum CellFlags
{
    None = 0,
    Bold = 1,
    Dim = 2,
    Underline = 4,
    Inverse = 8
}
