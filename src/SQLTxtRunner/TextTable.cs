using System.Globalization;
using System.Text.RegularExpressions;

namespace SQLTxtRunner;

public static class TextTable
{
    public static string Cell(object value) => value switch
    {
        DBNull => "NULL",
        byte[] bytes => "0x" + BitConverter.ToString(bytes).Replace("-", ""),
        DateTime date => date.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        DateTimeOffset date => date.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
    };

    // Control characters become escapes, so a value never breaks the table's lines.
    public static string Escape(string text) => Regex.Replace(text, @"\p{Cc}", match => match.Value switch
    {
        "\r" => @"\r",
        "\n" => @"\n",
        "\t" => @"\t",
        var other => $@"\x{(int)other[0]:X2}"
    });

    // Each cell is left-aligned in its width; a longer one goes on in the same column on further lines.
    public static IEnumerable<string> Row(string[] cells, int[] widths)
    {
        var lines = cells.Select((cell, i) => Math.Max(1, (cell.Length + widths[i] - 1) / widths[i])).Max();
        for (var line = 0; line < lines; line++)
            yield return string.Join(" ", cells.Select((cell, i) =>
                new string(cell.Skip(line * widths[i]).Take(widths[i]).ToArray()).PadRight(widths[i])));
    }
}
