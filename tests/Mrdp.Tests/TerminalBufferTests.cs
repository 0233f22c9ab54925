/*
 * Feeds escape sequences and text to TerminalBuffer, then checks the cursor position, cell
 * characters and attributes, scrollback and replies. Feed builds a buffer of the given size and
 * writes text into it. Line reads a line by its index counted from the oldest scrollback line, and
 * ScreenRow adds ScrollbackCount so that row 0 is the top of the visible screen.
 */
using Mrdp.Controls.Terminal;

namespace Mrdp.Tests;

public class TerminalBufferTests
{
    private static TerminalBuffer Feed(int cols, int rows, string text)
    {
        var buffer = new TerminalBuffer(cols, rows);
        buffer.Feed(text);
        return buffer;
    }

    /// <summary>The text of a line counted from the oldest scrollback line, trailing blanks trimmed.</summary>
    private static string Line(TerminalBuffer buffer, int absoluteIndex) =>
        new string(buffer.GetLine(absoluteIndex).Select(c => c.Char).ToArray()).TrimEnd();

    private static string ScreenRow(TerminalBuffer buffer, int row) => Line(buffer, buffer.ScrollbackCount + row);

    [Fact]
    public void CursorMovesAreOneBasedAndClampedToTheScreen()
    {
        var b = Feed(80, 24, "\x1b[5;10H");
        // Sequences count from 1 while the cursor properties count from 0, so row 5, column 10
        // reads as (4, 9).
        Assert.Equal((4, 9), (b.CursorRow, b.CursorCol));

        b.Feed("\x1b[0A\x1b[2D");
        // A count of 0 still moves up one row, and 2D moves two columns left, so (4, 9) becomes
        // (3, 7).
        Assert.Equal((3, 7), (b.CursorRow, b.CursorCol));

        b.Feed("\x1b[999;999H");
        Assert.Equal((23, 79), (b.CursorRow, b.CursorCol));

        b.Feed("\x1b[H\x1b[5A\b");
        Assert.Equal((0, 0), (b.CursorRow, b.CursorCol));

        b.Feed("ab\tc");
        // Starting from column 0, ab reaches column 2, the tab jumps to the stop at 8, and c
        // leaves the cursor at 9.
        Assert.Equal((0, 9), (b.CursorRow, b.CursorCol));
    }

    [Fact]
    public void EraseClearsFromTheCursorToTheLineOrScreenEdge()
    {
        var b = Feed(10, 3, "abcdefghij\r\n0123456789\r\nxyz");
        b.Feed("\x1b[2;5H\x1b[K");
        // With the cursor at column 4 of row 1: K erases to the end of the line, 1K from the line
        // start through the cursor, J from the cursor to the screen end, and 2J the whole screen.
        Assert.Equal("0123", ScreenRow(b, 1));

        b.Feed("\x1b[1K");
        Assert.Equal("", ScreenRow(b, 1));
        Assert.Equal("abcdefghij", ScreenRow(b, 0));

        b.Feed("\x1b[J");
        Assert.Equal("", ScreenRow(b, 2));

        b.Feed("\x1b[2J");
        Assert.Equal("", ScreenRow(b, 0));
    }

    [Fact]
    public void WrapIsDeferredUntilTheNextPrintableCharacter()
    {
        var b = Feed(10, 3, "0123456789");
        Assert.Equal((0, 9), (b.CursorRow, b.CursorCol));

        b.Feed("X");
        Assert.Equal("X", ScreenRow(b, 1));

        // A carriage return clears the pending wrap, so the line is overwritten instead.
        b.Feed("\x1b[3;1H0123456789\rY");
        Assert.Equal("Y123456789", ScreenRow(b, 2));
    }

    [Theory]
    [InlineData("\x1b[L")]
    [InlineData("\x1b[M")]
    public void InsertingOrDeletingLinesClearsThePendingWrap(string sequence)
    {
        // The text fills row 1 and leaves a wrap pending. After the line insert or delete, x
        // prints at column 0 of that same row instead of wrapping.
        var b = Feed(10, 4, "\x1b[2;1H0123456789" + sequence + "x");

        Assert.Equal("x", ScreenRow(b, 1));
        Assert.Equal((1, 1), (b.CursorRow, b.CursorCol));
    }

    [Fact]
    public void LinesScrolledOffTheFullScreenGoToScrollbackButNotOffAnInnerRegion()
    {
        var b = Feed(10, 3, "one\r\ntwo\r\nthree\r\nfour");
        Assert.Equal(1, b.ScrollbackCount);
        Assert.Equal("one", Line(b, 0));
        Assert.Equal("four", ScreenRow(b, 2));

        // The scroll region is set to rows 2 and 3, so a line feed at its bottom scrolls only
        // those rows. The line three drops off the region without reaching scrollback.
        b.Feed("\x1b[2;3r\x1b[3;1H\nfive");
        Assert.Equal(1, b.ScrollbackCount);
        Assert.Equal(("two", "four", "five"), (ScreenRow(b, 0), ScreenRow(b, 1), ScreenRow(b, 2)));

        b.Feed("\x1b[r\x1b[3J");
        Assert.Equal(0, b.ScrollbackCount);
    }

    [Fact]
    public void SgrSetsAttributesPaletteAndTrueColours()
    {
        var b = Feed(20, 2, "\x1b[1;4;31;42ma\x1b[0;91;7mb\x1b[38;5;200;48;2;255;128;0mc\x1b[0md");
        var line = b.GetLine(0);

        Assert.Equal((CellFlags.Bold | CellFlags.Underline, 1, 2), (line[0].Flags, line[0].Foreground, line[0].Background));
        Assert.Equal((CellFlags.Inverse, 9), (line[1].Flags, line[1].Foreground));
        // 38;5;200 selects palette entry 200. 48;2 packs the red, green and blue bytes into one
        // number tagged with TrueColorFlag, so 255,128,0 becomes 0xFF8000.
        Assert.Equal((200, TerminalCell.TrueColorFlag | 0xFF8000), (line[2].Foreground, line[2].Background));
        Assert.Equal((CellFlags.None, TerminalCell.DefaultColor, TerminalCell.DefaultColor),
            (line[3].Flags, line[3].Foreground, line[3].Background));
    }

    [Fact]
    public void TheAlternateScreenLeavesTheMainScreenAndCursorAsTheyWere()
    {
        var b = Feed(10, 4, "$ vi\r\n\x1b[?1049h");
        Assert.True(b.AlternateScreenActive);
        Assert.Equal("", ScreenRow(b, 0));

        b.Feed("\x1b[3;3Hedit\x1b[?1049l");
        Assert.False(b.AlternateScreenActive);
        Assert.Equal("$ vi", ScreenRow(b, 0));
        Assert.Equal("", ScreenRow(b, 2));
        // Leaving the alternate screen restores the main screen content and the cursor saved on
        // entry, at the start of row 1.
        Assert.Equal((1, 0), (b.CursorRow, b.CursorCol));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ShrinkingKeepsThePromptOnScreenAndMovesTheTopToScrollback(bool inAlternateScreen)
    {
        var b = new TerminalBuffer(20, 24);
        for (int i = 0; i < 23; i++) b.Feed($"line {i}\r\n");
        b.Feed("$ ");
        if (inAlternateScreen) b.Feed("\x1b[?1049h");

        b.Resize(20, 20);
        if (inAlternateScreen) b.Feed("\x1b[?1049l");

        Assert.Equal(4, b.ScrollbackCount);
        Assert.Equal("line 3", Line(b, 3));
        Assert.Equal("$", ScreenRow(b, 19));
        Assert.Equal((19, 2), (b.CursorRow, b.CursorCol));
    }

    [Fact]
    public void StatusAndDeviceQueriesAreAnswered()
    {
        var replies = new List<string>();
        var b = new TerminalBuffer(80, 24);
        b.ResponseNeeded += replies.Add;

        b.Feed("\x1b[3;7H\x1b[6n\x1b[c\x1b[>c");

        // 6n reports the cursor 1-based as row;col followed by R. c gets one reply, and the
        // secondary query >c gets none.
        Assert.Equal(new[] { "\x1b[3;7R", "\x1b[?6c" }, replies);
    }
}
