using System;
using System.Linq;
using System.IO;

namespace CYRAREL
{
    public class CsvFileReader : StreamReader
    {
        public CsvFileReader(Stream stream) : base(stream)
        {
        }

        public CsvFileReader(string filename) : base(filename)
        {
        }


        /// <summary>
        /// Reuses the caller's row: existing slots are overwritten, extras appended, leftovers
        /// removed, so one CsvRow can serve a whole file.
        /// </summary>
        public bool ReadRow(CsvRow row)
        {
            row.LineText = ReadLine();
            // Only the end of file ends reading; a blank line is a row with one empty field.
            if (row.LineText == null)
                return false;

            int pos = 0;
            int columns = 0;

            while (pos <= row.LineText.Length)
            {
                string value;

                // Special handling for quoted field
                if (pos < row.LineText.Length && row.LineText[pos] == '"')
                {
                    // Skip initial quote
                    pos++;

                    // Parse quoted value
                    int start = pos;
                    // On exit pos sits on the closing quote, or at the end of the line if the
                    // closing quote is missing; an unterminated quoted field keeps the rest of the
                    // line.
                    while (pos < row.LineText.Length)
                    {
                        // Test for quote character
                        if (row.LineText[pos] == '"')
                        {
                            // Found one
                            pos++;

                            // If two quotes together, keep one
                            // Otherwise, indicates end of value
                            if (pos >= row.LineText.Length || row.LineText[pos] != '"')
                            {
                                // Step back onto the closing quote so the Substring below excludes
                                // it; the comma skip further down then moves past it.
                                pos--;
                                break;
                            }
                        }
                        pos++;
                    }
                    value = row.LineText.Substring(start, pos - start);
                    // Doubled quotes collapse to one, so the field "a""b" reads back as a"b.
                    value = value.Replace("\"\"", "\"");
                }
                else
                {
                    // Parse unquoted value
                    int start = pos;
                    while (pos < row.LineText.Length && row.LineText[pos] != ',')
                        pos++;
                    value = row.LineText.Substring(start, pos - start);
                }

                // Add field to list
                if (columns < row.Count)
                    row[columns] = value;
                else
                    row.Add(value);
                columns++;

                // Eat up to and including next comma
                while (pos < row.LineText.Length && row.LineText[pos] != ',')
                    pos++;
                // A trailing comma is followed by a final empty field; "a," gives two columns.
                if (pos == row.LineText.Length)
                    break;
                pos++;
            }
            // Delete any unused items
            while (row.Count > columns)
                row.RemoveAt(columns);

            // Return true if any columns read
            return (row.Count > 0);
        }
    }
}
