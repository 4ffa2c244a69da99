/*
 * Writes a one-row ID file, VPID.csv, for vendor 408 and product B0D6, then runs each
 * HID_FUNCTIONS job once and prints its result. The jobs are both serials, a feature command and
 * read, an input report, an output report, and a plugged and serial check for USB device
 * 0408:B0D6.
 */
using System;
using System.IO;
using CYRAREL;

// A caller of the library: lists the headset in the ID file, then does one of each job.
using (var writer = new CsvFileWriter("VPID.csv"))
{
    writer.WriteRow(new CsvRow { "#VID", "PID", "UsagePage", "Usage", "Maker" });
    writer.WriteRow(new CsvRow { "408", "B0D6", "FF05", "7", "HMD" });
}
// The writer is disposed first, so the ID file is complete before the library is used.
var hid = new HID_FUNCTIONS();

string serial = "", pcba = "";
hid.getserialnum(ref serial, false);
hid.getpcba_sn(ref pcba, false);
Console.WriteLine($"Customer serial: {serial}");
Console.WriteLine($"PCBA serial: {pcba}");

byte[] command = new byte[HID_FUNCTIONS.GETFEATURE_MAXSIZE];
command[hid.ELLALIX_REPORTID_INDEX] = hid.ELLALIX_FEATURE_REPORT_ID;
command[hid.ELLALIX_COMMAND_INDEX] = (byte)HID_FUNCTIONS.ELLALIX_CMDS.ELLALIX_FEATURE_FW_VER;
Console.WriteLine($"Feature command sent: {hid.RequestToSendFeatureReportSTM(command)}");
byte[] answer = new byte[HID_FUNCTIONS.GETFEATURE_MAXSIZE];
// The answer buffer carries the report ID too, which names the feature report to read.
answer[hid.ELLALIX_REPORTID_INDEX] = hid.ELLALIX_FEATURE_REPORT_ID;
Console.WriteLine($"Feature report read: {hid.RequestToGetFeatureReportSTM(ref answer)}, {Convert.ToHexString(answer, 0, 8)}");

byte[] input = new byte[hid.ELLALIX_INPUT_MAXSIZE];
Console.WriteLine($"Input report read: {hid.RequestToGetInputReportSTM(ref input)}, {Convert.ToHexString(input, 0, 8)}");
Console.WriteLine($"Output report sent: {hid.RequestToSendOutReportSTM(new byte[] { HID_FUNCTIONS.ELLALIX_OUTPUT_REPORT, 0x01 })}");

Console.WriteLine($"USB device 0408:B0D6 plugged: {hid.getdevicebyPID_VID(0x0408, 0xB0D6)}");
Console.WriteLine($"USB serial: {hid.getdeviceSNbyPID_VID(0x0408, 0xB0D6)}");

File.Delete("VPID.csv");
