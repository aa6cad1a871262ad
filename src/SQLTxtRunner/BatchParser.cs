using System.Text;
using System.Text.RegularExpressions;

namespace SQLTxtRunner;

public static class BatchParser
{
    // A separator is a line holding only GO, with an optional repeat count and trailing comment.
    private static readonly Regex Go = new(@"^\s*GO(?:\s+(\d+))?\s*(?:--.*)?$", RegexOptions.IgnoreCase);

    public static List<Batch> Parse(string script)
    {
        var batches = new List<Batch>();
        var text = new StringBuilder();
        var lines = script.Replace("\r\n", "\n").Split('\n');
        var start = 1;
        var inString = false;
        var comment = 0;
        for (var number = 1; number <= lines.Length; number++)
        {
            var line = lines[number - 1];
            // A GO line inside a string literal or a block comment is part of the batch.
            var go = inString || comment > 0 ? Match.Empty : Go.Match(line);
            if (go.Success)
            {
                Add(go.Groups[1].Success ? int.Parse(go.Groups[1].Value) : 1);
                start = number + 1;
                continue;
            }
            text.Append(line).Append('\n');
            for (var i = 0; i < line.Length; i++)
            {
                // '' inside a string closes and reopens it, which leaves the state right.
                if (inString) inString = line[i] != '\'';
                else if (At(line, i, "/*")) { comment++; i++; }
                else if (comment > 0) { if (At(line, i, "*/")) { comment--; i++; } }
                else if (At(line, i, "--")) break;
                else inString = line[i] == '\'';
            }
        }
        Add(1);
        return batches;

        // Batches of only white space are left out.
        void Add(int repeat)
        {
            var batch = text.ToString();
            if (batch.Trim().Length > 0) batches.Add(new Batch(batch, start, repeat));
            text.Clear();
        }
    }

    private static bool At(string line, int index, string token) => string.CompareOrdinal(line, index, token, 0, 2) == 0;
}
