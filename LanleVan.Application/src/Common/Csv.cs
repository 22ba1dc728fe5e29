/*
 * Splits comma-separated text into rows of string fields in a single pass over the characters. The
 * loop tracks whether it is inside quotes. EndRow closes the pending field and row at each line
 * break and once more at the end of the text.
 */
using System.Text;

namespace LanleVan.Application.Common;

public static class Csv
{
    /// <summary>
    /// Rows of comma-separated fields. A quoted field may hold commas, line breaks and doubled
    /// quotes; blank lines are skipped.
    /// </summary>
    public static List<string[]> Parse(string text)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        // Adds the pending field even when it is empty, so a trailing comma yields a final empty
        // field.
        void EndRow()
        {
            row.Add(field.ToString());
            field.Clear();
            // A row holding one empty field is a blank line and is dropped, while ",," still
            // yields three empty fields.
            if (row.Count > 1 || row[0].Length > 0) rows.Add(row.ToArray());
            row = new List<string>();
        }
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                // Inside quotes, a doubled quote becomes one literal quote and skips its partner.
                // Any other quote ends the quoted run.
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
            else if (c == '\n') EndRow();
            else if (c != '\r' && c != '\uFEFF') field.Append(c);
        }
        // Closes the last row even when the text has no final line break.
        EndRow();
        return rows;
    }
}
