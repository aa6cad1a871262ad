/*
 * Turns a script's bytes into text, in the encoding the portal names or, for Auto, one chosen from
 * a byte order mark or by strict UTF-8 decoding.
 */
using System.Text;

namespace SQLTxtRunner;

public sealed record SqlText(string Text);

public static class SqlFileReader
{
    public static SqlText Decode(byte[] bytes, SqlEncoding encoding)
    {
        var chosen = encoding switch
        {
            SqlEncoding.Utf8 => Encoding.UTF8,
            SqlEncoding.Utf16 => Encoding.Unicode,
            SqlEncoding.Ansi => Encoding.GetEncoding(1252),
            // Auto follows a byte order mark, else takes UTF-8 when the bytes are valid UTF-8.
            _ => bytes switch
            {
                [0xEF, 0xBB, 0xBF, ..] => Encoding.UTF8,
                [0xFF, 0xFE, ..] => Encoding.Unicode,
                [0xFE, 0xFF, ..] => Encoding.BigEndianUnicode,
                _ => IsUtf8(bytes) ? Encoding.UTF8 : Encoding.GetEncoding(1252)
            }
        };
        var text = chosen.GetString(bytes);
        // GetString keeps a byte order mark as U+FEFF, even when the encoding was named
        // explicitly, so it is cut here.
        return new SqlText(text.StartsWith("\uFEFF", StringComparison.Ordinal) ? text.Substring(1) : text);
    }

    private static bool IsUtf8(byte[] bytes)
    {
        // The throwing UTF8Encoding raises on any invalid sequence, so false sends Auto to
        // Windows-1252.
        try { new UTF8Encoding(false, true).GetString(bytes); return true; }
        catch (DecoderFallbackException) { return false; }
    }
}
