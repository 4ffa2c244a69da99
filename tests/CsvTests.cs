/*
 * Checks CsvFileReader and CsvFileWriter against a temporary file that each xUnit test instance
 * creates and Dispose deletes. Reading splits quoted fields, refills the one CsvRow it is given,
 * returns a blank line as one empty field, and gives false at the end. Writing quotes only fields
 * holding commas or quotes and keeps the written text in LineText, and rows added by an appending
 * writer read back unchanged.
 */
using System;
using System.IO;
using CYRAREL;
using Xunit;

public class CsvTests : IDisposable
{
    readonly string file = Path.GetTempFileName();

    public void Dispose() => File.Delete(file);

    [Fact]
    public void ReadRow_reads_fields_reuses_the_row_and_reads_on_past_a_blank_line()
    {
        // The first line unquotes to a,"b": the enclosing quotes go and each doubled quote inside
        // becomes one.
        File.WriteAllText(file, "\"a,\"\"b\"\"\",c,d\nx,y\n\nafter\n");
        using var reader = new CsvFileReader(file);
        var row = new CsvRow();

        Assert.True(reader.ReadRow(row));
        Assert.Equal(new[] { "a,\"b\"", "c", "d" }, row);
        Assert.True(reader.ReadRow(row));
        Assert.Equal(new[] { "x", "y" }, row);
        Assert.True(reader.ReadRow(row));
        Assert.Equal(new[] { "" }, row);
        Assert.True(reader.ReadRow(row));
        Assert.Equal(new[] { "after" }, row);
        Assert.False(reader.ReadRow(row));
    }

    [Fact]
    public void WriteRow_quotes_commas_and_quotes_and_keeps_the_line()
    {
        var row = new CsvRow { "plain", "a,b", "say \"hi\"" };
        using (var writer = new CsvFileWriter(file))
            writer.WriteRow(row);

        Assert.Equal("plain,\"a,b\",\"say \"\"hi\"\"\"", row.LineText);
        Assert.Equal(row.LineText + Environment.NewLine, File.ReadAllText(file));
    }

    [Fact]
    public void Rows_appended_and_read_back_keep_their_values()
    {
        var first = new CsvRow { "#VID", "PID" };
        var second = new CsvRow { "408", "B0D6", "x,\"y\"", "" };
        using (var writer = new CsvFileWriter(file))
            writer.WriteRow(first);
        // Passing true appends, so second follows first.
        using (var writer = new CsvFileWriter(file, true))
            writer.WriteRow(second);

        using var reader = new CsvFileReader(file);
        var row = new CsvRow();
        Assert.True(reader.ReadRow(row));
        Assert.Equal(first, row);
        Assert.True(reader.ReadRow(row));
        Assert.Equal(second, row);
        Assert.False(reader.ReadRow(row));
    }
}
