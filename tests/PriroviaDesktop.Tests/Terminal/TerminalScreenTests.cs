using Prirovia.Desktop.Host.Terminal;
using Xunit;

namespace Prirovia.Desktop.Tests.Terminal;

public class TerminalScreenTests
{
    private static string[] Rows(TerminalScreen screen) => [.. Enumerable.Range(0, screen.Rows).Select(screen.TextAt)];

    [Fact]
    public void ControlSequencesDrawStyledRowsHistoryAndTitle()
    {
        var replies = new List<string>();
        var screen = new TerminalScreen(20, 3, replies.Add);
        screen.Write("\u001b]0;build\u0007one\r\ntwo\r\nthree\r\nfour");
        Assert.Equal("build", screen.WindowTitle);
        Assert.Equal(["two", "three", "four"], Rows(screen));
        Assert.Equal("one", string.Concat(screen.HistoryLine(screen.HistorySeq)!.Select(run => run.Text)));

        // Cursor position, colour with bold, and erase to the end of the line.
        screen.Write("\u001b[2;3H\u001b[1;32mX\u001b[0m\u001b[K");
        Assert.Equal([("th", -1, 0), ("X", 2, TerminalScreen.Attr.Bold)], screen.RunsAt(1).Select(run => (run.Text, run.Fg, run.At)));
        screen.Write("\u001b[6n");
        Assert.Equal("\u001b[2;4R", replies.Single());

        // The alternate screen leaves the primary rows as they were.
        screen.Write("\u001b[?1049h\u001b[2J\u001b[Halt");
        Assert.Equal(["alt", "", ""], Rows(screen));
        screen.Write("\u001b[?1049l");
        Assert.Equal(["two", "thX", "four"], Rows(screen));
    }

    [Fact]
    public void WideCharactersTakeTwoCellsAndResizeKeepsTheCursorRow()
    {
        var screen = new TerminalScreen(5, 4);
        screen.Write("中文abc");
        Assert.Equal(["中文a", "bc", "", ""], Rows(screen));
        var epoch = screen.Epoch;
        Assert.True(screen.Resize(3, 1));
        Assert.Equal(["bc"], Rows(screen));
        Assert.Equal(epoch + 1, screen.Epoch);
        // The row above the cursor goes to history as cut, without half of the wide glyph.
        Assert.Equal("中", string.Concat(screen.HistoryLine(screen.HistorySeq)!.Select(run => run.Text)));
    }

    [Fact]
    public void ShrinkingOnTheAlternateScreenKeepsThePrimaryCursorOnItsRow()
    {
        var screen = new TerminalScreen(20, 6);
        screen.Write("a\r\nb\r\nc\r\nd\r\ne\r\nprompt$ ls");
        screen.Write("\u001b[?1049h\u001b[Hvim");
        Assert.True(screen.Resize(8, 3));
        screen.Write("\u001b[?1049lX");
        // The rows above the primary cursor went to history, and output resumes on its row.
        Assert.Equal(["d", "e", "prompt$X"], Rows(screen));
        Assert.Equal("c", string.Concat(screen.HistoryLine(screen.HistorySeq)!.Select(run => run.Text)));
    }
}
