/*
 * Pins down the pure rules: where BatchParser splits, how SqlMessages formats headers and decides
 * when to stop, how TextTable wraps, escapes and renders cells, and how SqlFileReader's Auto picks
 * an encoding.
 */
using System.Text;

namespace SQLTxtRunner.Tests;

public class RulesTests
{
    [Fact]
    public void ParserSplitsAtGoLinesOnlyOutsideStringsAndComments()
    {
        var script = "SELECT 1\r\n  go 3  -- tres veces\nSELECT 'a\nGO\nb'\n/* comentario\nGO\n*/ SELECT 2 -- it's\nGO\n   \nGO";
        Assert.Equal([new Batch("SELECT 1\n", 1, 3), new Batch("SELECT 'a\nGO\nb'\n/* comentario\nGO\n*/ SELECT 2 -- it's\n", 3, 1)], BatchParser.Parse(script));
        Assert.Empty(BatchParser.Parse(" \nGO\n"));
    }

    [Fact]
    public void MessagesCarryTheirScriptLineAndFatalOnesStop()
    {
        Assert.Equal("hola", SqlMessages.Format(0, 0, 1, "", 3, 10, "hola"));
        Assert.Equal("Mens. 208, Nivel 16, Estado 1, Procedimiento p, Línea 12" + Environment.NewLine + "falta", SqlMessages.Format(208, 16, 1, "p", 3, 10, "falta"));
        Assert.Equal("Mens. 50000, Nivel 5, Estado 2, Línea 10" + Environment.NewLine + "aviso", SqlMessages.Format(50000, 5, 2, null, 0, 10, "aviso"));
        Assert.True(SqlMessages.CanContinue(true, 50000, 19));
        Assert.False(SqlMessages.CanContinue(true, 50000, 20));
        Assert.False(SqlMessages.CanContinue(false, 208, 16));
    }

    [Fact]
    public void CellsAreTextOnOneLineAndLongOnesWrapInTheirColumn()
    {
        // "abcdefghij" at width 4 takes three lines, so the "x" column is padded with blanks on
        // the two lines after its own.
        Assert.Equal(["abcd x  ", "efgh    ", "ij      "], TextTable.Row(["abcdefghij", "x"], [4, 3]));
        Assert.Equal(@"a\r\nb\t\x07", TextTable.Escape("a\r\nb\t\a"));
        Assert.Equal(["NULL", "0x0AFF", "1.5", "2024-01-02T03:04:05"], new object[] { DBNull.Value, new byte[] { 10, 255 }, 1.5m, new DateTime(2024, 1, 2, 3, 4, 5) }.Select(TextTable.Cell));
    }

    [Fact]
    public void AutoFollowsTheByteOrderMarkThenUtf8ThenWindows1252()
    {
        Assert.Equal("SELECT 'ñ'", SqlFileReader.Decode([.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes("SELECT 'ñ'")], SqlEncoding.Auto).Text);
        Assert.Equal("SELECT 'ñ'", SqlFileReader.Decode([.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes("SELECT 'ñ'")], SqlEncoding.Auto).Text);
        Assert.Equal("SELECT 'ñ'", SqlFileReader.Decode(Encoding.UTF8.GetBytes("SELECT 'ñ'"), SqlEncoding.Auto).Text);
        // A lone high byte is not valid UTF-8, so Auto falls back to Windows-1252.
        Assert.Equal("SELECT 'ñ'", SqlFileReader.Decode([.. Encoding.ASCII.GetBytes("SELECT '"), 0xF1, (byte)'\''], SqlEncoding.Auto).Text);
    }
}
