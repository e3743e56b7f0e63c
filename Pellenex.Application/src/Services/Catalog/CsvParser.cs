/*
 * Parses semicolon-separated text in one pass, tracking whether the current position is inside
 * double quotes. EndField moves the text built so far into the current row. EndRow closes the row
 * and keeps it only if at least one field is non-blank. The first kept row becomes the header,
 * with cells trimmed and a leading byte-order mark removed; later rows become the body exactly as
 * read.
 */
using System.Text;

namespace Pellenex.Application.Services.Catalog;

public static class CsvParser
{
    public static CsvDocument Parse(string content)
    {
        if (content == null) throw new ArgumentNullException("content");
        var rows = new List<IReadOnlyList<string>>();
        var current = new List<string>();
        var sb = new StringBuilder();

        void EndField()
        {
            current.Add(sb.ToString());
            sb.Clear();
        }

        void EndRow()
        {
            EndField();
            if (current.Any((string value) => !string.IsNullOrWhiteSpace(value)))
                rows.Add(current.ToArray());
            current = new List<string>();
        }

        bool quoted = false;
        for (var i = 0; i < content.Length; i++)
        {
            char c = content[i];
            if (quoted)
            {
                // Inside quotes, a doubled quote gives one literal quote, so "a""b" reads as a"b;
                // semicolons and line breaks inside quotes are kept as text.
                if (c == '"')
                {
                    if (i + 1 < content.Length && content[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                        quoted = false;
                }
                else
                    sb.Append(c);
            }
            else if (c == '"' && sb.Length == 0)
                quoted = true;
            else if (c == ';')
                EndField();
            else if (c == '\r' || c == '\n')
            {
                EndRow();
                // Skipping the LF that follows a CR makes CRLF a single break, the same as a lone
                // CR or LF.
                if (c == '\r' && i + 1 < content.Length && content[i + 1] == '\n') i++;
            }
            else
                sb.Append(c);
        }
        if (quoted)
            throw new FormatException("CSV icinde kapanmamis tirnak var");
        // Flushes a last row that was not ended by a line break; after "a;b\n" nothing is pending.
        if (sb.Length > 0 || current.Count > 0)
            EndRow();
        if (rows.Count == 0)
            throw new FormatException("CSV baslik satiri icermiyor");

        var header = rows[0].Select((string value, int index) =>
            index == 0 ? value.TrimStart('\uFEFF').Trim() : value.Trim()).ToArray();
        var body = rows.Skip(1).ToArray();
        return new CsvDocument(header, body);
    }
}
