using System.Collections.Generic;
using System.Text;

namespace tUty
{
    /// <summary>
    /// Reads CSV text into one string[] of fields per row. A field may be quoted, "" inside quotes
    /// is one quote, and a quoted field may hold commas and line breaks. CRLF or LF ends a row. A
    /// comma closes the field before it, so the comma-terminated lines this program writes
    /// ("0","msg",) give no empty field after the last comma. Lines with nothing in them give no
    /// row.
    /// </summary>
    public class CSVReader
    {
        public static List<string[]> ParseCSV(string text)
        {
            List<string[]> rows = new List<string[]>();
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool in_quotes = false;
            // True while no field is open: at the start of a line or right after a comma.
            bool closed = true;

            for (int i = 0; i <= text.Length; i++)
            {
                char c = i < text.Length ? text[i] : '\n';
                if (in_quotes && i < text.Length)
                {
                    if (c != '"')
                    {
                        field.Append(c);
                    }
                    else if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        in_quotes = false;
                    }
                }
                else if (c == '"')
                {
                    in_quotes = true;
                    closed = false;
                }
                else if (c == ',')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                    closed = true;
                }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        i++;
                    }
                    if (!closed)
                    {
                        fields.Add(field.ToString());
                    }
                    if (fields.Count > 0)
                    {
                        rows.Add(fields.ToArray());
                    }
                    fields.Clear();
                    field.Clear();
                    closed = true;
                }
                else
                {
                    field.Append(c);
                    closed = false;
                }
            }
            return rows;
        }
    }
}
