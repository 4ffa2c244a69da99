/*
 * Runs HID_FUNCTIONS against the simulated headset, taking expected serials and the output log
 * path from HMD_ environment variables. Found calls FindTheHids for tests that need a found
 * device, while the others start from a new instance to show which calls find it themselves and
 * which fail without it. Tests in the HID collection run one at a time, since they share VPID.csv
 * in the working directory, which Dispose deletes after each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CYRAREL;
using Xunit;

// Runs under stubs/hmd/run, which stands in for the headset.
[Collection("HID")]
public class HidTests : IDisposable
{
    public void Dispose() => File.Delete("VPID.csv");

    static HID_FUNCTIONS Found()
    {
        var hid = new HID_FUNCTIONS();
        hid.FindTheHids();
        return hid;
    }

    static byte[] FeatureReport(HID_FUNCTIONS hid)
    {
        var report = new byte[HID_FUNCTIONS.GETFEATURE_MAXSIZE];
        report[hid.ELLALIX_REPORTID_INDEX] = hid.ELLALIX_FEATURE_REPORT_ID;
        return report;
    }

    /// <summary>
    /// Counts the open descriptors of this process that link to a path ending in /hidraw0, as
    /// listed in /proc/self/fd.
    /// </summary>
    static int OpenHidraws() =>
        Directory.GetFiles("/proc/self/fd").Count(fd => new FileInfo(fd).LinkTarget?.EndsWith("/hidraw0") == true);

    [Fact]
    public void FindTheHids_finds_the_headset_and_closes_the_stream_it_replaces()
    {
        var hid = Found();
        int open = OpenHidraws();
        hid.FindTheHids();
        hid.FindTheHids();

        Assert.Equal(64, hid.ELLALIX_INPUT_MAXSIZE);
        // Two more finds leave the count as it was, so each find closes the stream it replaces
        // instead of keeping it open.
        Assert.Equal(open, OpenHidraws());
    }

    [Fact]
    public void getserialnum_reads_the_customer_serial()
    {
        string serial = null;
        // No FindTheHids here: getserialnum finds the headset itself and returns its raw buffer,
        // ELLALIX_SERIAL_MAXSIZE bytes long.
        byte[] bytes = new HID_FUNCTIONS().getserialnum(ref serial);
        Assert.Equal(Environment.GetEnvironmentVariable("HMD_SERIAL"), serial);
        Assert.Equal(HID_FUNCTIONS.ELLALIX_SERIAL_MAXSIZE, bytes.Length);
    }

    [Fact]
    public void getpcba_sn_reads_the_PCBA_serial()
    {
        string serial = null;
        new HID_FUNCTIONS().getpcba_sn(ref serial);
        Assert.Equal(Environment.GetEnvironmentVariable("HMD_PCBA_SN"), serial);
    }

    [Fact]
    public void A_feature_command_comes_back_from_its_report()
    {
        var hid = Found();
        byte[] command = FeatureReport(hid);
        command[hid.ELLALIX_COMMAND_INDEX] = (byte)HID_FUNCTIONS.ELLALIX_CMDS.ELLALIX_FEATURE_FW_VER;
        // Both buffers start with the report ID, so the read fetches what the command set. For n
        // bytes, answer[k+1] must equal command[k] for each k up to n-2.
        byte[] answer = FeatureReport(hid);

        Assert.True(hid.RequestToSendFeatureReportSTM(command));
        Assert.True(hid.RequestToGetFeatureReportSTM(ref answer));
        // HidSharp on Linux lays a feature read out one byte further on than the report was set.
        Assert.Equal(command[..^1], answer[1..]);
    }

    [Fact]
    public void Input_reports_carry_their_ID_and_a_moving_counter()
    {
        var hid = Found();
        var first = new byte[hid.ELLALIX_INPUT_MAXSIZE];

        Assert.True(hid.RequestToGetInputReportSTM(ref first));
        // This overload returns its own buffer. Its 16-bit value at bytes 1 and 2 must differ from
        // the first report's, while byte 0 of each report is 0x01.
        byte[] second = hid.RequestToGetInputReportSTM(2);

        Assert.Equal(0x01, first[0]);
        Assert.Equal(0x01, second[0]);
        Assert.NotEqual(BitConverter.ToUInt16(first, 1), BitConverter.ToUInt16(second, 1));
        Assert.Equal(0x01, new HID_FUNCTIONS().RequestToGetInputReportSTM(2)[0]);
    }

    [Fact]
    public void An_output_report_reaches_the_headset()
    {
        var hid = Found();
        // The last byte follows Environment.TickCount, so a line left in the log by an earlier run
        // is unlikely to match.
        byte[] report = { HID_FUNCTIONS.ELLALIX_OUTPUT_REPORT, 0x12, 0x34, (byte)Environment.TickCount };

        Assert.True(hid.RequestToSendOutReportSTM(report));
        Assert.Contains(Convert.ToHexStringLower(report), File.ReadAllLines(Environment.GetEnvironmentVariable("HMD_OUT_LOG")));
    }

    [Fact]
    public void Feature_reports_fail_before_the_headset_is_found()
    {
        var hid = new HID_FUNCTIONS();
        byte[] report = FeatureReport(hid);

        Assert.False(hid.RequestToSendFeatureReportSTM(report));
        Assert.False(hid.RequestToGetFeatureReportSTM(ref report));
    }

    [Fact]
    public void getdevicebyPID_VID_tells_whether_a_USB_device_is_plugged()
    {
        var hid = new HID_FUNCTIONS();
        Assert.True(hid.getdevicebyPID_VID(0x0408, 0xB0D6));
        Assert.False(hid.getdevicebyPID_VID(0x03F0, 0x0C6A));
    }

    [Fact]
    public void getdeviceSNbyPID_VID_gives_the_USB_serial()
    {
        var hid = new HID_FUNCTIONS();
        Assert.Equal(Environment.GetEnvironmentVariable("HMD_USB_SERIAL"), hid.getdeviceSNbyPID_VID(0x0408, 0xB0D6));
        Assert.Equal("", hid.getdeviceSNbyPID_VID(0x03F0, 0x0C6A));
    }

    [Fact]
    public void The_ID_file_leads_to_the_headset()
    {
        // A blank line and a row without its fifth field still lead to the headset.
        File.WriteAllText("VPID.csv", "#VID,PID,UsagePage,Usage,Maker\n\n408,B0D6,FF05,7\n");
        string serial = null;
        new HID_FUNCTIONS().getserialnum(ref serial);
        Assert.Equal(Environment.GetEnvironmentVariable("HMD_SERIAL"), serial);
    }

    [Fact]
    public void The_ID_file_replaces_the_table()
    {
        // Only 3F0:C6A, which is not plugged, is listed, so the search fails even though 0408:B0D6
        // is plugged.
        File.WriteAllText("VPID.csv", "#VID,PID,UsagePage,Usage,Maker\n3F0,C6A,FF03,5,HMD\n");
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            var hid = new HID_FUNCTIONS();
            // FindTheHids must not return within 3.5 seconds while nothing listed is found, and by
            // then it has printed the not-found message.
            Assert.False(Task.Run(() => hid.FindTheHids()).Wait(3500));
            Assert.Contains("HMD is not found, please check USB connection", output.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }
}
