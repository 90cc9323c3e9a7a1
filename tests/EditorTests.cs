/*
 * Checks that AppSettingsService keeps its files in a private temporary folder, and checks the
 * pure text functions of SourceEditorIndentation. xUnit builds a new instance for each test, so
 * each test gets its own empty folder, which Dispose deletes. The indentation tests pass text with
 * a caret or selection offset and compare the returned edit, which holds the new text plus the new
 * selection start and length.
 */
using Xunit;

namespace GScriptStudio.Tests;

public sealed class EditorTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps tests apart and away from the real user settings.
    /// </summary>
    private readonly AppSettingsService settingsService = new()
    {
        SettingsDirectory = Path.Combine(Path.GetTempPath(), "gss-tests-" + Guid.NewGuid().ToString("N"))
    };

    public void Dispose()
    {
        // The folder exists only if a test wrote to it.
        if (Directory.Exists(settingsService.SettingsDirectory))
        {
            Directory.Delete(settingsService.SettingsDirectory, recursive: true);
        }
    }

    [Fact]
    public void WindowLayoutRoundTripsAndKeepsConnectionSettings()
    {
        Assert.Null(settingsService.LoadWindowLayout());
        // The connection settings are saved first, so saving the layout afterwards must leave them
        // as they were.
        settingsService.SaveConnectionSettings(new DeviceConnectionSettings("COM7", 230400));
        var layout = new WindowLayoutSettings(10, 20, 900, 700, 250.5, false, null, true);

        settingsService.SaveWindowLayout(layout);

        Assert.Equal(layout, settingsService.LoadWindowLayout());
        Assert.Equal(new DeviceConnectionSettings("COM7", 230400), settingsService.LoadConnectionSettings());
    }

    [Fact]
    public void SnippetsAreGcsFilesOrderedByNameWithFirstCommentAsDescription()
    {
        Assert.Empty(settingsService.LoadUserSnippets());
        var folder = Path.Combine(settingsService.SettingsDirectory, "snippets");
        Directory.CreateDirectory(folder);
        var square = Path.Combine(folder, "square.gcs");
        // The first comment line, with its marker and outer spaces removed, becomes the
        // description; Code keeps the raw text.
        File.WriteAllText(square, "forward 10\n  //  Draws a square \n// second comment\n");
        // A ";" comment counts too, and names sort without regard to case: plain, square, Zigzag,
        // whereas ordinal order would put "Zigzag" first.
        File.WriteAllText(Path.Combine(folder, "Zigzag.gcs"), "; zig zag\nforward 5");
        File.WriteAllText(Path.Combine(folder, "plain.gcs"), "forward 1");
        // Only .gcs files count as snippets.
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "// not a snippet");

        var snippets = settingsService.LoadUserSnippets();

        Assert.Equal(["plain", "square", "Zigzag"], snippets.Select(snippet => snippet.Name));
        Assert.Equal(["", "Draws a square", "zig zag"], snippets.Select(snippet => snippet.Description));
        Assert.Equal("forward 10\n  //  Draws a square \n// second comment\n", snippets[1].Code);
        Assert.Equal(square, snippets[1].FilePath);
    }

    [Fact]
    public void IndentStopsAtSelectionEndingJustAfterLineBreakAndKeepsSelectedText()
    {
        // The selection 1..7 ends just after the second line break, so "ef" stays untouched; the
        // start moves from 1 to 3 with the two added spaces.
        var text = "ab\r\ncd\r\nef";
        Assert.False(SourceEditorIndentation.SelectionSpansMultipleLines(text, 0, 2));
        Assert.True(SourceEditorIndentation.SelectionSpansMultipleLines(text, 1, 7));

        var edit = SourceEditorIndentation.IndentSelectedLines(text, 1, 7);

        Assert.Equal("  ab\r\n  cd\r\nef", edit.Text);
        Assert.Equal("b\r\n  cd\r\n", edit.Text.Substring(edit.SelectionStart, edit.SelectionLength));
    }

    [Fact]
    public void UnindentRemovesOneLevelPerLineAndALeadingTabAlone()
    {
        // A leading tab alone is one level; otherwise up to two spaces go: " b" becomes "b", five
        // spaces become three, and "d" stays; the result is 13 characters long.
        var text = "\t  a\n b\n     c\nd\n";

        var edit = SourceEditorIndentation.UnindentSelectedLines(text, 0, text.Length);

        Assert.Equal(new SourceEditorIndentationEdit("  a\nb\n   c\nd\n", 0, 13), edit);
    }

    [Theory]
    [InlineData("  a\n  b", 3, "a\n  b", 1)]
    [InlineData("    x", 1, "  x", 0)]
    [InlineData("\n  x", 0, "\n  x", 0)]
    public void UnindentAtACaretOnItsLineBreakOrInsideTheIndentKeepsThatLineAndCaret(string text, int caret, string expectedText, int expectedCaret)
    {
        // In "  a\n  b" the caret at 3 sits on the first line break, so only that line loses its
        // indent and the caret moves to 1; a caret inside "    x" clamps to 0.
        var edit = SourceEditorIndentation.UnindentSelectedLines(text, caret, 0);

        Assert.Equal(new SourceEditorIndentationEdit(expectedText, expectedCaret, 0), edit);
    }

    [Theory]
    [InlineData("abcd", 0, 4, 2)]
    [InlineData("xy\na", 3, 4, 1)]
    [InlineData("\tb", 0, 2, 1)]
    public void TabStopPadsToNextMultipleOfTabSizeCountingTabs(string text, int lineStart, int caret, int expectedSpaces)
    {
        // Stops fall every two columns and a tab reaches the next stop: "abcd" at column 4 pads to
        // 6, and "\tb" puts b at column 3, which pads one space to 4.
        Assert.Equal(new string(' ', expectedSpaces), SourceEditorIndentation.CreateTabStopSpaces(text, lineStart, caret));
    }

    [Theory]
    [InlineData("", 0, "", "")]
    [InlineData("a\n\t b", 5, "\t ", "")]
    [InlineData("    x", 1, "    ", "   x")]
    [InlineData("  a\nb", 3, "  ", "\nb")]
    public void NewLineCopiesTheWholeIndentOfTheCaretLine(string text, int caret, string indent, string rest)
    {
        // The whole leading whitespace is copied even when the caret sits inside it: with "    x"
        // and the caret at 1, four spaces follow the break and "   x" remains.
        var edit = SourceEditorIndentation.InsertIndentedNewLine(text, caret);

        var inserted = Environment.NewLine + indent;
        Assert.Equal(text[..caret] + inserted + rest, edit.Text);
        Assert.Equal(new SourceEditorIndentationEdit(edit.Text, caret + inserted.Length, 0), edit);
    }
}
