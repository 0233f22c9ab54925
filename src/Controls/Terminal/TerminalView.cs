/*
 * Draws terminal text from a TerminalBuffer, which addresses scrollback and screen lines by one
 * absolute line index. The first visible index is ScrollbackCount minus ScrollOffset, and OnRender
 * draws Rows lines from there, adding the cursor only on the live screen. Mouse down, move and up
 * record the selection as two absolute (line, column) points, so it stays on the same text as the
 * view scrolls. SelectionRange orders those points for both DrawLine and GetSelectedText. Cell
 * colours are either palette indexes or packed RGB, and each distinct colour gets one cached
 * frozen brush.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Mrdp.Controls.Terminal;

/// <summary>
/// Draws a <see cref="TerminalBuffer"/> cell by cell in a monospace font, scrolled back by
/// <see cref="ScrollOffset"/> lines, with a mouse-drag selection. Keys are handled by the owner.
/// </summary>
public class TerminalView : FrameworkElement
{
    public static readonly Color TerminalBackground = Color.FromRgb(0x1E, 0x1E, 0x1E);

    private const double FontSize = 14;
    private static readonly Color DefaultForeground = Color.FromRgb(0xCC, 0xCC, 0xCC);
    private static readonly Color[] Palette = BuildPalette();

    /// <summary>
    /// A font family list: Consolas, falling back to Courier New.
    /// </summary>
    private readonly FontFamily _fontFamily = new("Consolas, Courier New");
    /// <summary>
    /// Grows by one entry for each distinct colour ever drawn and is never cleared.
    /// </summary>
    private readonly Dictionary<Color, Brush> _brushes = new();
    private TerminalBuffer? _buffer;
    /// <summary>
    /// Raw stored value; it can exceed MaxScrollOffset after the history shrinks, so reads go
    /// through ScrollOffset.
    /// </summary>
    private int _scrollOffset;
    // Selection ends as (absolute line, column); the anchor is where the drag began.
    private (int Line, int Col)? _selectionAnchor;
    private (int Line, int Col)? _selectionEnd;

    public TerminalView()
    {
        Focusable = true;
        FocusVisualStyle = null;
        Cursor = Cursors.IBeam;
        UpdateMetrics();
    }

    public event Action? ScrollOffsetChanged;

    public double CellWidth { get; private set; }

    public double CellHeight { get; private set; }

    /// <summary>
    /// At least 1 even at zero size; for example, 300 wide with cells 7.5 wide gives 40 columns.
    /// </summary>
    public int ViewportCols => Math.Max(1, (int)(ActualWidth / CellWidth));

    public int ViewportRows => Math.Max(1, (int)(ActualHeight / CellHeight));

    public TerminalBuffer? Buffer
    {
        get => _buffer;
        set
        {
            _buffer = value;
            // Old offsets and selection points refer to the previous buffer's lines, so both are
            // reset to the live view.
            _scrollOffset = 0;
            ClearSelection();
        }
    }

    public int MaxScrollOffset => _buffer?.ScrollbackCount ?? 0;

    /// <summary>Lines scrolled back into history; 0 shows the live screen. Read clamped, as the history may have shrunk.</summary>
    public int ScrollOffset
    {
        get => Math.Min(_scrollOffset, MaxScrollOffset);
        set
        {
            var clamped = Math.Clamp(value, 0, MaxScrollOffset);
            // Compared with the clamped value, so the event and the redraw happen only when the
            // stored offset changes.
            if (clamped == _scrollOffset) return;
            _scrollOffset = clamped;
            ScrollOffsetChanged?.Invoke();
            InvalidateVisual();
        }
    }

    /// <summary>Measures one cell of the font at the current DPI.</summary>
    public void UpdateMetrics()
    {
        var text = MakeText("M", FontWeights.Normal, DefaultForeground);
        // A monospace "M" gives the cell width; the height is rounded up to a whole unit so rows
        // do not overlap.
        CellWidth = text.WidthIncludingTrailingWhitespace;
        CellHeight = Math.Ceiling(text.Height);
    }

    public void ClearSelection()
    {
        _selectionAnchor = null;
        _selectionEnd = null;
        InvalidateVisual();
    }

    /// <summary>The selected text, one line per row with trailing blanks trimmed; empty without a selection.</summary>
    public string GetSelectedText()
    {
        if (_buffer == null || SelectionRange() is not { } range) return "";
        var ((startLine, startCol), (endLine, endCol)) = range;
        var text = new StringBuilder();
        for (int lineIndex = startLine; lineIndex <= endLine; lineIndex++)
        {
            var line = _buffer.GetLine(lineIndex);
            int from = lineIndex == startLine ? startCol : 0;
            // The end column is clamped so a selection reaching past a shorter line cannot index
            // beyond it.
            int to = lineIndex == endLine ? Math.Min(endCol, line.Length - 1) : line.Length - 1;
            var row = new StringBuilder();
            for (int c = from; c <= to; c++) row.Append(line[c].Char);
            // Separators go between lines, never after the last one.
            if (lineIndex > startLine) text.Append(Environment.NewLine);
            text.Append(row.ToString().TrimEnd());
        }
        return text.ToString();
    }

    private ((int Line, int Col) Start, (int Line, int Col) End)? SelectionRange()
    {
        // A click without a drag leaves anchor equal to end, which counts as no selection.
        if (_selectionAnchor is not { } a || _selectionEnd is not { } b || a == b) return null;
        // Tuples compare by line, then column: anchor (12,5) and end (10,40) give start (10,40)
        // and end (12,5).
        return a.CompareTo(b) <= 0 ? (a, b) : (b, a);
    }

    private (int Line, int Col) HitTest(Point point)
    {
        int top = _buffer!.ScrollbackCount - ScrollOffset;
        // Row and column are clamped, so a drag beyond the edges selects up to the edge cell.
        int row = Math.Clamp((int)(point.Y / CellHeight), 0, _buffer.Rows - 1);
        int col = Math.Clamp((int)(point.X / CellWidth), 0, _buffer.Cols - 1);
        return (top + row, col);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        if (_buffer == null) return;
        // Anchor and end start equal, so nothing is selected until the mouse reaches another cell.
        _selectionAnchor = _selectionEnd = HitTest(e.GetPosition(this));
        // Capturing keeps move events arriving while the drag leaves the control.
        CaptureMouse();
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!IsMouseCaptured || _buffer == null) return;
        _selectionEnd = HitTest(e.GetPosition(this));
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (IsMouseCaptured) ReleaseMouseCapture();
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(BrushFor(TerminalBackground), null, new Rect(RenderSize));
        if (_buffer == null) return;

        int top = _buffer.ScrollbackCount - ScrollOffset;
        var selection = SelectionRange();
        for (int row = 0; row < _buffer.Rows; row++)
            DrawLine(dc, _buffer.GetLine(top + row), top + row, row * CellHeight, selection);

        // CursorRow is a screen row, so the cursor is drawn only when the live screen is shown.
        if (_buffer.CursorVisible && ScrollOffset == 0)
        {
            // Alpha 0x99 keeps the character under the cursor visible.
            var cursor = Color.FromArgb(0x99, DefaultForeground.R, DefaultForeground.G, DefaultForeground.B);
            dc.DrawRectangle(BrushFor(cursor), null, new Rect(
                _buffer.CursorCol * CellWidth, _buffer.CursorRow * CellHeight, CellWidth, CellHeight));
        }
    }

    /// <summary>Draws a line in runs of cells that share colours, attributes and selection.</summary>
    private void DrawLine(DrawingContext dc, TerminalCell[] line, int lineIndex, double y,
        ((int Line, int Col) Start, (int Line, int Col) End)? selection)
    {
        // Both ends of the range are inclusive.
        bool Selected(int col) => selection is { } range
                                  && (lineIndex, col).CompareTo(range.Start) >= 0 && (lineIndex, col).CompareTo(range.End) <= 0;

        int from = 0;
        while (from < line.Length)
        {
            var cell = line[from];
            bool selected = Selected(from);
            int to = from + 1;
            // A run grows while the foreground, background, flags and selection all match the
            // first cell; for example, "ab" in red followed by "c" in blue draws as two runs.
            while (to < line.Length && line[to].Foreground == cell.Foreground && line[to].Background == cell.Background
                   && line[to].Flags == cell.Flags && Selected(to) == selected)
                to++;

            var (fg, bg) = CellColors(cell, selected);
            double x = from * CellWidth, width = (to - from) * CellWidth;
            // The default background is already painted over the whole control by OnRender.
            if (bg != TerminalBackground)
                dc.DrawRectangle(BrushFor(bg), null, new Rect(x, y, width, CellHeight));

            var chars = new char[to - from];
            // Empty '\0' cells draw as spaces so the run's characters line up with their columns.
            for (int c = from; c < to; c++) chars[c - from] = line[c].Char == '\0' ? ' ' : line[c].Char;
            var text = new string(chars);
            // Runs that contain only blanks draw no text, only their background and underline.
            if (!string.IsNullOrWhiteSpace(text))
            {
                var weight = cell.Flags.HasFlag(CellFlags.Bold) ? FontWeights.Bold : FontWeights.Normal;
                dc.DrawText(MakeText(text, weight, fg), new Point(x, y));
            }
            // A one-unit bar in the foreground colour along the bottom of the cells.
            if (cell.Flags.HasFlag(CellFlags.Underline))
                dc.DrawRectangle(BrushFor(fg), null, new Rect(x, y + CellHeight - 1, width, 1));
            from = to;
        }
    }

    private static (Color Fg, Color Bg) CellColors(TerminalCell cell, bool selected)
    {
        var fg = cell.Foreground == TerminalCell.DefaultColor ? DefaultForeground : ToColor(cell.Foreground);
        var bg = cell.Background == TerminalCell.DefaultColor ? TerminalBackground : ToColor(cell.Background);
        // A selected cell shows inverted, so a selected inverse cell shows plain.
        if (cell.Flags.HasFlag(CellFlags.Inverse) != selected) (fg, bg) = (bg, fg);
        // Dim halves each channel after the swap: 0xCC becomes 0x66.
        if (cell.Flags.HasFlag(CellFlags.Dim)) fg = Color.FromRgb((byte)(fg.R / 2), (byte)(fg.G / 2), (byte)(fg.B / 2));
        return (fg, bg);
    }

    private static Color ToColor(int value)
    {
        // The byte casts keep bits 16-23, 8-15 and 0-7 as red, green and blue.
        if ((value & TerminalCell.TrueColorFlag) != 0)
            return Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value);
        // Any other value is a palette index, clamped into 0..255.
        return Palette[Math.Clamp(value, 0, 255)];
    }

    /// <summary>The 16 ANSI colours, the 6x6x6 colour cube and the 24-step grey ramp of xterm.</summary>
    private static Color[] BuildPalette()
    {
        var palette = new Color[256];
        uint[] ansi =
        {
            0x000000, 0xCD0000, 0x00CD00, 0xCDCD00, 0x0000EE, 0xCD00CD, 0x00CDCD, 0xE5E5E5,
            0x7F7F7F, 0xFF0000, 0x00FF00, 0xFFFF00, 0x5C5CFF, 0xFF00FF, 0x00FFFF, 0xFFFFFF,
        };
        for (int i = 0; i < 16; i++)
            palette[i] = Color.FromRgb((byte)(ansi[i] >> 16), (byte)(ansi[i] >> 8), (byte)ansi[i]);
        // Cube entry i has red level i/36, green i/6%6 and blue i%6; palette 196 is i=180, which
        // gives (255,0,0).
        byte[] levels = { 0, 95, 135, 175, 215, 255 };
        for (int i = 0; i < 216; i++)
            palette[16 + i] = Color.FromRgb(levels[i / 36], levels[i / 6 % 6], levels[i % 6]);
        for (int i = 0; i < 24; i++)
        {
            // Greys run from 8 to 238 in steps of 10: entry 232 is 8 and entry 255 is 238.
            var grey = (byte)(8 + 10 * i);
            palette[232 + i] = Color.FromRgb(grey, grey, grey);
        }
        return palette;
    }

    private Brush BrushFor(Color color)
    {
        if (!_brushes.TryGetValue(color, out var brush))
        {
            brush = new SolidColorBrush(color);
            // A frozen brush cannot change, so one instance can be shared by every draw.
            brush.Freeze();
            _brushes[color] = brush;
        }
        return brush;
    }

    /// <summary>
    /// PixelsPerDip comes from this element's DPI, so UpdateMetrics must run again to pick up a DPI
    /// change.
    /// </summary>
    private FormattedText MakeText(string text, FontWeight weight, Color color) =>
        new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(_fontFamily, FontStyles.Normal, weight, FontStretches.Normal),
            FontSize, BrushFor(color), VisualTreeHelper.GetDpi(this).PixelsPerDip);
}
