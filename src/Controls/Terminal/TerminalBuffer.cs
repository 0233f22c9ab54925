/*
 * Turns a character stream from a remote host into a grid of styled cells plus a capped scrollback
 * list. Feed pushes each character through Process, a small state machine that hands printable and
 * control characters to ProcessGround and escape sequences to ProcessEscape and ExecuteCsi. Those
 * in turn call the grid helpers to move the cursor, erase, insert, delete and scroll within the
 * scrolling region. The current colours and flags set by SGR are stamped into every printed cell,
 * and lines that scroll off the top of a full-height main screen move into _scrollback, which
 * GetLine joins with the screen into one index space. Changed fires after each Feed and effective
 * Resize, and ResponseNeeded carries replies to status and device-attribute queries.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Mrdp.Controls.Terminal;

/// <summary>
/// VT100 / xterm terminal screen buffer and escape-sequence parser.
/// Handles cursor motion, erase, scrolling regions, SGR colours, and the
/// alternate screen buffer used by full-screen applications (vi, top, less…).
/// </summary>
public class TerminalBuffer
{
    /// <summary>
    /// Once the list grows past this, the oldest line is removed from the front, so each added line
    /// beyond the cap pushes one out.
    /// </summary>
    private const int MaxScrollback = 5000;

    /// <summary>
    /// Index 0 is the oldest line; row arrays are moved here from the screen by reference, not
    /// rebuilt.
    /// </summary>
    private readonly List<TerminalCell[]> _scrollback = new();
    /// <summary>
    /// Indexed [row][col]; scrolling and line insert/delete reorder the row arrays rather than
    /// moving individual cells.
    /// </summary>
    private TerminalCell[][] _screen;
    /// <summary>
    /// Attributes MakeCell stamps into printed cells; _bg also colours the blanks left by erases,
    /// scrolls and inserts.
    /// </summary>
    private int _fg = TerminalCell.DefaultColor, _bg = TerminalCell.DefaultColor;
    private CellFlags _flags;
    /// <summary>
    /// A single save slot shared by ESC 7, CSI s and mode 1049, so a second save overwrites the
    /// first.
    /// </summary>
    private int _savedRow, _savedCol, _savedFg = TerminalCell.DefaultColor, _savedBg = TerminalCell.DefaultColor;
    private CellFlags _savedFlags;
    /// <summary>
    /// Inclusive zero-based rows; line feeds scroll only when the cursor sits exactly on one of
    /// these rows.
    /// </summary>
    private int _regionTop, _regionBottom;
    /// <summary>
    /// Set after writing into the last column so the wrap is deferred to the next printable
    /// character; any cursor movement clears it.
    /// </summary>
    private bool _pendingWrap;

    // Alternate screen (DEC private modes 47 / 1047 / 1049)
    private TerminalCell[][] _mainScreen;
    /// <summary>
    /// Cursor position of the main screen, kept while the alternate screen is shown and restored on
    /// leaving it.
    /// </summary>
    private int _mainRow, _mainCol;

    // Escape-sequence parser state
    private enum ParseState { Ground, Escape, EscapeCharset, Csi, OscString }
    private ParseState _state = ParseState.Ground;
    /// <summary>
    /// Collects CSI parameter bytes (digits, ';', ':') between the introducer and the final byte.
    /// </summary>
    private readonly StringBuilder _seq = new();
    private char _csiPrefix;
    /// <summary>
    /// True when the previous character of a string sequence was ESC, so a following backslash ends
    /// it.
    /// </summary>
    private bool _oscEscape;

    public int Cols { get; private set; }
    public int Rows { get; private set; }
    public int CursorRow { get; private set; }
    public int CursorCol { get; private set; }
    public bool CursorVisible { get; private set; } = true;
    public bool ApplicationCursorKeys { get; private set; }
    public bool BracketedPaste { get; private set; }
    public bool AlternateScreenActive => _mainScreen != null;
    public int ScrollbackCount => _scrollback.Count;

    /// <summary>Total addressable lines: scrollback followed by the screen.</summary>
    public int TotalLines => _scrollback.Count + Rows;

    /// <summary>Fired after the buffer content changes.</summary>
    public event Action Changed;

    /// <summary>Fired when the terminal has data to send back to the remote host.</summary>
    public event Action<string> ResponseNeeded;

    public TerminalBuffer(int cols, int rows)
    {
        // Sizes are clamped, so new TerminalBuffer(0, 0) yields a 2x1 grid.
        Cols = Math.Max(2, cols);
        Rows = Math.Max(1, rows);
        _screen = NewScreen(Cols, Rows);
        _regionBottom = Rows - 1;
    }

    /// <summary>Line by absolute index (0 = oldest scrollback line).</summary>
    public TerminalCell[] GetLine(int absoluteIndex)
    {
        if (absoluteIndex < _scrollback.Count)
            return _scrollback[absoluteIndex];
        // Indices past the scrollback map onto screen rows and are clamped; with 100 scrollback
        // lines and 24 rows, index 130 returns screen row 23.
        return _screen[Math.Clamp(absoluteIndex - _scrollback.Count, 0, Rows - 1)];
    }

    /// <summary>Processes terminal output text (may contain escape sequences).</summary>
    public void Feed(string text)
    {
        // Parser state persists between calls, so an escape sequence split across two Feed calls
        // completes on the second.
        foreach (char ch in text)
            Process(ch);
        Changed?.Invoke();
    }

    private void Process(char ch)
    {
        switch (_state)
        {
            case ParseState.Ground:
                ProcessGround(ch);
                break;
            case ParseState.Escape:
                ProcessEscape(ch);
                break;
            // Consumes and ignores the one designator character after ESC ( ) * or +.
            case ParseState.EscapeCharset:
                _state = ParseState.Ground;
                break;
            case ParseState.Csi:
                // A final byte runs the collected sequence and returns to Ground.
                if (ch >= 0x40 && ch <= 0x7E)
                {
                    ExecuteCsi(ch);
                    _state = ParseState.Ground;
                }
                else if ((ch == '?' || ch == '>' || ch == '=' || ch == '<') && _seq.Length == 0)
                {
                    _csiPrefix = ch;
                }
                else if (ch >= 0x20 && ch <= 0x3F)
                {
                    _seq.Append(ch);
                }
                else if (ch == 0x1B)
                {
                    // ESC abandons the unfinished sequence and starts a new one; other controls
                    // not listed here are dropped.
                    _state = ParseState.Escape;
                }
                else if (ch is '\r' or '\n' or '\b')
                {
                    // Controls may interleave inside a CSI sequence
                    ProcessGround(ch);
                }
                break;
            case ParseState.OscString:
                // String content is discarded; BEL or ESC \ ends it, and _oscEscape is updated
                // after the check so it describes the previous character.
                if (ch == 0x07 || (_oscEscape && ch == '\\'))
                    _state = ParseState.Ground;
                _oscEscape = ch == 0x1B;
                break;
        }
    }

    private void ProcessGround(char ch)
    {
        switch (ch)
        {
            case '\x1B': _state = ParseState.Escape; break;
            case '\r': CursorCol = 0; _pendingWrap = false; break;
            // No carriage return is implied, so the column is kept.
            case '\n' or '\v' or '\f': LineFeed(); break;
            case '\b': if (CursorCol > 0) CursorCol--; _pendingWrap = false; break;
            case '\t':
                // Moves to the next multiple of 8, clamped to the last column; with 80 columns,
                // column 5 goes to 8 and column 78 to 79.
                CursorCol = Math.Min((CursorCol / 8 + 1) * 8, Cols - 1);
                _pendingWrap = false;
                break;
            case '\a': case '\0': case '\x0E': case '\x0F':
                break; // bell / NUL / charset shift controls ignored
            default:
                if (ch >= 0x20)
                    PutChar(ch);
                break;
        }
    }

    private void ProcessEscape(char ch)
    {
        // Defaulting to Ground first means an unrecognised character after ESC is simply dropped.
        _state = ParseState.Ground;
        switch (ch)
        {
            case '[': _seq.Clear(); _csiPrefix = '\0'; _state = ParseState.Csi; break;
            // OSC, DCS, PM, APC and SOS strings are all swallowed until their terminator.
            case ']' or 'P' or '^' or '_' or 'X': _oscEscape = false; _state = ParseState.OscString; break;
            case '(' or ')' or '*' or '+': _state = ParseState.EscapeCharset; break;
            case '7': SaveCursor(); break;
            case '8': RestoreCursor(); break;
            case 'D': LineFeed(); break;
            case 'E': CursorCol = 0; LineFeed(); break;
            case 'M': ReverseLineFeed(); break;
            case 'c': FullReset(); break;
        }
    }

    /// <summary>Splits CSI parameters; missing/blank parameters take the default.</summary>
    private int[] CsiParams(int minCount, int defaultValue)
    {
        // Blank or non-numeric parts keep the default and anything after ':' is dropped; "1;;5"
        // with minCount 2 and default 1 gives [1, 1, 5], and an empty sequence gives [default].
        string[] parts = _seq.ToString().Split(';');
        var result = new int[Math.Max(parts.Length, minCount)];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = defaultValue;
            if (i < parts.Length)
            {
                string p = parts[i].Split(':')[0];
                if (int.TryParse(p, out int v)) result[i] = v;
                else if (p.Length == 0) result[i] = defaultValue;
            }
        }
        return result;
    }

    private void ExecuteCsi(char final)
    {
        // Private sequences only handle set/reset mode; other prefixed finals, and all '>', '='
        // and '<' sequences, are ignored.
        if (_csiPrefix == '?')
        {
            if (final == 'h' || final == 'l')
                SetPrivateModes(CsiParams(1, 0), final == 'h');
            return;
        }
        if (_csiPrefix != '\0') return;

        switch (final)
        {
            // A count of 0 acts as 1, and MoveCursor clamps to the whole screen, not to the
            // scrolling region.
            case 'A': { var p = CsiParams(1, 1); MoveCursor(CursorRow - Math.Max(1, p[0]), CursorCol); break; } // up
            case 'B' or 'e': { var p = CsiParams(1, 1); MoveCursor(CursorRow + Math.Max(1, p[0]), CursorCol); break; } // down
            case 'C' or 'a': { var p = CsiParams(1, 1); MoveCursor(CursorRow, CursorCol + Math.Max(1, p[0])); break; } // forward
            case 'D': { var p = CsiParams(1, 1); MoveCursor(CursorRow, CursorCol - Math.Max(1, p[0])); break; } // backward
            case 'E': { var p = CsiParams(1, 1); MoveCursor(CursorRow + Math.Max(1, p[0]), 0); break; } // next line
            case 'F': { var p = CsiParams(1, 1); MoveCursor(CursorRow - Math.Max(1, p[0]), 0); break; } // prev line
            case 'G' or '`': { var p = CsiParams(1, 1); MoveCursor(CursorRow, Math.Max(1, p[0]) - 1); break; } // column absolute
            // Converts 1-based parameters to 0-based: ESC[5;10H puts the cursor at row 4, column
            // 9, and ESC[H homes it.
            case 'H' or 'f': { var p = CsiParams(2, 1); MoveCursor(Math.Max(1, p[0]) - 1, Math.Max(1, p[1]) - 1); break; } // cursor position
            case 'd': { var p = CsiParams(1, 1); MoveCursor(Math.Max(1, p[0]) - 1, CursorCol); break; } // row absolute
            case 'J': EraseInDisplay(CsiParams(1, 0)[0]); break;
            case 'K': EraseInLine(CsiParams(1, 0)[0]); break;
            case 'L': InsertLines(Math.Max(1, CsiParams(1, 1)[0])); break;
            case 'M': DeleteLines(Math.Max(1, CsiParams(1, 1)[0])); break;
            case '@': InsertChars(Math.Max(1, CsiParams(1, 1)[0])); break;
            case 'P': DeleteChars(Math.Max(1, CsiParams(1, 1)[0])); break;
            case 'X': EraseChars(Math.Max(1, CsiParams(1, 1)[0])); break;
            case 'S': ScrollRegionUp(Math.Max(1, CsiParams(1, 1)[0])); break;
            case 'T': ScrollRegionDown(Math.Max(1, CsiParams(1, 1)[0])); break;
            case 'r':
            {
                // A missing top means row 0 and a missing bottom the last row; ESC[2;20r on 24
                // rows sets rows 1 to 19, while an invalid pair leaves the region unchanged but
                // still homes the cursor.
                var p = CsiParams(2, 0);
                int top = p[0] > 0 ? p[0] - 1 : 0;
                int bottom = p[1] > 0 ? p[1] - 1 : Rows - 1;
                if (top < bottom && bottom < Rows) { _regionTop = top; _regionBottom = bottom; }
                MoveCursor(0, 0);
                break;
            }
            case 'm': ApplySgr(CsiParams(1, 0)); break;
            case 's': SaveCursor(); break;
            case 'u': RestoreCursor(); break;
            // Only status report 6 is answered, with a 1-based position; a cursor at 0,0 replies
            // ESC[1;1R.
            case 'n' when CsiParams(1, 0)[0] == 6:
                ResponseNeeded?.Invoke($"\x1b[{CursorRow + 1};{CursorCol + 1}R");
                break;
            case 'c':
                ResponseNeeded?.Invoke("\x1b[?6c"); // VT102
                break;
        }
    }

    private void SetPrivateModes(int[] modes, bool set)
    {
        // Each parameter is applied independently, so ESC[?1049;25h switches screens and shows the
        // cursor.
        foreach (int m in modes)
        {
            switch (m)
            {
                case 1: ApplicationCursorKeys = set; break;
                case 25: CursorVisible = set; break;
                case 47 or 1047: SetAlternateScreen(set, saveCursor: false); break;
                case 1049: SetAlternateScreen(set, saveCursor: true); break;
                case 2004: BracketedPaste = set; break;
            }
        }
    }

    private void SetAlternateScreen(bool enter, bool saveCursor)
    {
        // Repeated enters or leaves are no-ops, so the saved main grid is never overwritten by a
        // second blank grid.
        if (enter == AlternateScreenActive) return;
        if (enter)
        {
            // For 1049 the save happens before switching, and on leaving the restore runs after
            // the stored row and column are applied, so the saved position wins.
            if (saveCursor) SaveCursor();
            _mainScreen = _screen;
            _mainRow = CursorRow;
            _mainCol = CursorCol;
            _screen = NewScreen(Cols, Rows);
            MoveCursor(0, 0);
        }
        else
        {
            _screen = _mainScreen;
            _mainScreen = null;
            // Clamped to the current size so the restored cursor is always inside the grid.
            CursorRow = Math.Min(_mainRow, Rows - 1);
            CursorCol = Math.Min(_mainCol, Cols - 1);
            if (saveCursor) RestoreCursor();
        }
        _regionTop = 0; _regionBottom = Rows - 1;
        _pendingWrap = false;
    }

    private void ApplySgr(int[] p)
    {
        // Codes apply in order, so "1;31" gives bold then red; an empty ESC[m parses to [0] and
        // resets everything.
        for (int i = 0; i < p.Length; i++)
        {
            int code = p[i];
            switch (code)
            {
                case 0: _fg = TerminalCell.DefaultColor; _bg = TerminalCell.DefaultColor; _flags = CellFlags.None; break;
                case 1: _flags |= CellFlags.Bold; break;
                case 2: _flags |= CellFlags.Dim; break;
                case 4: _flags |= CellFlags.Underline; break;
                case 7: _flags |= CellFlags.Inverse; break;
                case 21 or 22: _flags &= ~(CellFlags.Bold | CellFlags.Dim); break;
                case 24: _flags &= ~CellFlags.Underline; break;
                case 27: _flags &= ~CellFlags.Inverse; break;
                // Standard colours 30-37 map to palette 0-7 and bright 90-97 to 8-15; backgrounds
                // follow the same scheme.
                case >= 30 and <= 37: _fg = code - 30; break;
                case 39: _fg = TerminalCell.DefaultColor; break;
                case >= 40 and <= 47: _bg = code - 40; break;
                case 49: _bg = TerminalCell.DefaultColor; break;
                case >= 90 and <= 97: _fg = code - 90 + 8; break;
                case >= 100 and <= 107: _bg = code - 100 + 8; break;
                case 38 or 48:
                {
                    int color = TerminalCell.DefaultColor;
                    // ESC[38;5;n takes palette index n clamped to 0-255; if the selector or its
                    // values are missing, the colour falls back to DefaultColor and later
                    // parameters are read as ordinary codes.
                    if (i + 1 < p.Length && p[i + 1] == 5 && i + 2 < p.Length)
                    {
                        color = Math.Clamp(p[i + 2], 0, 255);
                        i += 2;
                    }
                    else if (i + 1 < p.Length && p[i + 1] == 2 && i + 4 < p.Length)
                    {
                        int r = Math.Clamp(p[i + 2], 0, 255);
                        int g = Math.Clamp(p[i + 3], 0, 255);
                        int b = Math.Clamp(p[i + 4], 0, 255);
                        // Packs RGB under TrueColorFlag; 2;255;128;0 gives TrueColorFlag |
                        // 0xFF8000.
                        color = TerminalCell.TrueColorFlag | (r << 16) | (g << 8) | b;
                        i += 4;
                    }
                    if (code == 38) _fg = color; else _bg = color;
                    break;
                }
            }
        }
    }

    // ---------- Grid helpers ----------

    private static TerminalCell[][] NewScreen(int cols, int rows)
    {
        // Fresh screens use the default background, not the current SGR background.
        var screen = new TerminalCell[rows][];
        for (int r = 0; r < rows; r++)
            screen[r] = BlankLine(cols, TerminalCell.DefaultColor);
        return screen;
    }

    private static TerminalCell[] BlankLine(int cols, int bg)
    {
        var line = new TerminalCell[cols];
        for (int c = 0; c < cols; c++)
            line[c] = TerminalCell.Blank(bg);
        return line;
    }

    private TerminalCell MakeCell(char ch) =>
        new() { Char = ch, Foreground = _fg, Background = _bg, Flags = _flags };

    private void PutChar(char ch)
    {
        // With 80 columns, the 80th character lands in column 79 and sets the flag; the 81st first
        // does CR+LF, then prints at column 0 of the next row.
        if (_pendingWrap)
        {
            _pendingWrap = false;
            CursorCol = 0;
            LineFeed();
        }
        _screen[CursorRow][CursorCol] = MakeCell(ch);
        if (CursorCol == Cols - 1)
            _pendingWrap = true; // stay on last column until next char
        else
            CursorCol++;
    }

    private void MoveCursor(int row, int col)
    {
        CursorRow = Math.Clamp(row, 0, Rows - 1);
        CursorCol = Math.Clamp(col, 0, Cols - 1);
        _pendingWrap = false;
    }

    private void LineFeed()
    {
        _pendingWrap = false;
        // Only the exact region bottom scrolls; a cursor below the region moves down until the
        // last row and then stays put.
        if (CursorRow == _regionBottom)
            ScrollRegionUp(1);
        else if (CursorRow < Rows - 1)
            CursorRow++;
    }

    private void ReverseLineFeed()
    {
        _pendingWrap = false;
        // Mirrors LineFeed: only the exact region top scrolls down.
        if (CursorRow == _regionTop)
            ScrollRegionDown(1);
        else if (CursorRow > 0)
            CursorRow--;
    }

    private void ScrollRegionUp(int n)
    {
        // Capping at the region height means a huge count just blanks the whole region.
        n = Math.Min(n, _regionBottom - _regionTop + 1);
        for (int i = 0; i < n; i++)
        {
            // Only a region starting at row 0 of the main screen feeds scrollback; on the
            // alternate screen or within an inset region, lines scrolled out are discarded.
            if (_regionTop == 0 && !AlternateScreenActive)
            {
                _scrollback.Add(_screen[0]);
                if (_scrollback.Count > MaxScrollback)
                    _scrollback.RemoveAt(0);
            }
            for (int r = _regionTop; r < _regionBottom; r++)
                _screen[r] = _screen[r + 1];
            // The new bottom row takes the current background.
            _screen[_regionBottom] = BlankLine(Cols, _bg);
        }
    }

    private void ScrollRegionDown(int n)
    {
        n = Math.Min(n, _regionBottom - _regionTop + 1);
        for (int i = 0; i < n; i++)
        {
            for (int r = _regionBottom; r > _regionTop; r--)
                _screen[r] = _screen[r - 1];
            _screen[_regionTop] = BlankLine(Cols, _bg);
        }
    }

    private void EraseInDisplay(int mode)
    {
        // The cursor is not moved; mode 1 includes the cursor cell, and modes other than 0 to 3 do
        // nothing.
        switch (mode)
        {
            case 0: // cursor to end
                EraseInLine(0);
                for (int r = CursorRow + 1; r < Rows; r++)
                    _screen[r] = BlankLine(Cols, _bg);
                break;
            case 1: // start to cursor
                EraseInLine(1);
                for (int r = 0; r < CursorRow; r++)
                    _screen[r] = BlankLine(Cols, _bg);
                break;
            case 2 or 3: // whole screen (3 also clears scrollback)
                for (int r = 0; r < Rows; r++)
                    _screen[r] = BlankLine(Cols, _bg);
                if (mode == 3) _scrollback.Clear();
                break;
        }
    }

    private void EraseInLine(int mode)
    {
        var line = _screen[CursorRow];
        // Ranges are inclusive, so mode 1 clears the cursor cell too; unknown modes behave like 0.
        var (from, to) = mode switch
        {
            1 => (0, CursorCol),
            2 => (0, Cols - 1),
            _ => (CursorCol, Cols - 1)
        };
        for (int c = from; c <= to; c++)
            line[c] = TerminalCell.Blank(_bg);
    }

    private void InsertLines(int n)
    {
        // Insert and delete only act when the cursor is inside the region; lines pushed past the
        // region bottom are lost.
        if (CursorRow < _regionTop || CursorRow > _regionBottom) return;
        n = Math.Min(n, _regionBottom - CursorRow + 1);
        for (int i = 0; i < n; i++)
        {
            for (int r = _regionBottom; r > CursorRow; r--)
                _screen[r] = _screen[r - 1];
            _screen[CursorRow] = BlankLine(Cols, _bg);
        }
        CursorCol = 0;
        _pendingWrap = false;
    }

    private void DeleteLines(int n)
    {
        if (CursorRow < _regionTop || CursorRow > _regionBottom) return;
        n = Math.Min(n, _regionBottom - CursorRow + 1);
        for (int i = 0; i < n; i++)
        {
            for (int r = CursorRow; r < _regionBottom; r++)
                _screen[r] = _screen[r + 1];
            _screen[_regionBottom] = BlankLine(Cols, _bg);
        }
        CursorCol = 0;
        _pendingWrap = false;
    }

    private void InsertChars(int n)
    {
        // Cells shifted past the right edge are lost; with 10 columns, cursor at 7 and n = 5, n
        // becomes 3, nothing shifts and columns 7-9 are blanked.
        n = Math.Min(n, Cols - CursorCol);
        var line = _screen[CursorRow];
        for (int c = Cols - 1; c >= CursorCol + n; c--)
            line[c] = line[c - n];
        for (int c = CursorCol; c < Math.Min(CursorCol + n, Cols); c++)
            line[c] = TerminalCell.Blank(_bg);
    }

    private void DeleteChars(int n)
    {
        n = Math.Min(n, Cols - CursorCol);
        var line = _screen[CursorRow];
        // Shifts the rest of the line left by n and fills the freed right-hand cells with blanks
        // in the current background.
        for (int c = CursorCol; c < Cols; c++)
            line[c] = c + n < Cols ? line[c + n] : TerminalCell.Blank(_bg);
    }

    private void EraseChars(int n)
    {
        n = Math.Min(n, Cols - CursorCol);
        var line = _screen[CursorRow];
        // Blanks cells in place without shifting the rest of the line.
        for (int c = CursorCol; c < Math.Min(CursorCol + n, Cols); c++)
            line[c] = TerminalCell.Blank(_bg);
    }

    private void SaveCursor()
    {
        _savedRow = CursorRow;
        _savedCol = CursorCol;
        _savedFg = _fg;
        _savedBg = _bg;
        _savedFlags = _flags;
    }

    private void RestoreCursor()
    {
        // Going through MoveCursor clamps the saved position to the current size and clears a
        // pending wrap.
        MoveCursor(_savedRow, _savedCol);
        _fg = _savedFg;
        _bg = _savedBg;
        _flags = _savedFlags;
    }

    private void FullReset()
    {
        // Drops any alternate screen and starts a blank main screen; the scrollback and the saved
        // cursor slot are kept.
        _screen = NewScreen(Cols, Rows);
        _mainScreen = null;
        _fg = TerminalCell.DefaultColor; _bg = TerminalCell.DefaultColor; _flags = CellFlags.None;
        _regionTop = 0; _regionBottom = Rows - 1;
        CursorVisible = true;
        ApplicationCursorKeys = false;
        BracketedPaste = false;
        _pendingWrap = false;
        MoveCursor(0, 0);
    }

    /// <summary>Resizes the buffer, preserving as much content as possible.</summary>
    public void Resize(int cols, int rows)
    {
        cols = Math.Max(2, cols);
        rows = Math.Max(1, rows);
        // Same minimums as the constructor; an unchanged size returns without firing Changed.
        if (cols == Cols && rows == Rows) return;

        var oldScreen = _screen;
        // Copied to a local because a property cannot be passed by ref.
        int cursorRow = CursorRow;
        // The visible grid feeds scrollback only when it is the main screen.
        _screen = ResizeScreen(oldScreen, cols, rows, pushToScrollback: !AlternateScreenActive, ref cursorRow);
        CursorRow = cursorRow;
        // The hidden main screen shifts by its own saved cursor row, not the alternate screen's.
        if (_mainScreen != null)
            _mainScreen = ResizeScreen(_mainScreen, cols, rows, pushToScrollback: true, ref _mainRow);

        Cols = cols;
        Rows = rows;
        _regionTop = 0; _regionBottom = rows - 1;
        // Columns are truncated, not reflowed, so the cursor column is clamped to the new width.
        CursorRow = Math.Min(CursorRow, rows - 1);
        CursorCol = Math.Min(CursorCol, cols - 1);
        _pendingWrap = false;
        Changed?.Invoke();
    }

    private TerminalCell[][] ResizeScreen(
        TerminalCell[][] old, int cols, int rows, bool pushToScrollback, ref int cursorRow)
    {
        int oldRows = old.Length;
        var result = new TerminalCell[rows][];
        // Rows dropped from the top so the cursor stays visible: shrinking 24 rows to 10 with the
        // cursor on row 15 gives min(14, 6) = 6; with the cursor on row 3 the shift is 0 and
        // bottom rows are dropped instead.
        int shift = Math.Max(0, Math.Min(oldRows - rows, cursorRow + 1 - rows));
        if (pushToScrollback)
        {
            for (int r = 0; r < shift; r++)
            {
                _scrollback.Add(old[r]);
                if (_scrollback.Count > MaxScrollback)
                    _scrollback.RemoveAt(0);
            }
        }
        // The caller's cursor row moves up by the same shift through the ref parameter.
        cursorRow -= shift;
        for (int r = 0; r < rows; r++)
        {
            int src = r + shift;
            if (src < oldRows)
            {
                // Each kept row gets a new array of the new width, truncated or padded with
                // default-background blanks; rows with no old source are blank.
                var line = new TerminalCell[cols];
                int copy = Math.Min(cols, old[src].Length);
                Array.Copy(old[src], line, copy);
                for (int c = copy; c < cols; c++)
                    line[c] = TerminalCell.Blank(TerminalCell.DefaultColor);
                result[r] = line;
            }
            else
                result[r] = BlankLine(cols, TerminalCell.DefaultColor);
        }
        return result;
    }
}
