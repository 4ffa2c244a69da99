/*
 * Finds a HID device by vendor ID, product ID, usage page and usage, keeps one open HidSharp
 * stream to it, and exchanges feature, input and output reports over that stream. The ID list
 * comes from VPID.csv when that file exists, and from a built-in table otherwise; FindTheHids
 * walks the list and blocks, retrying once a second, until a device is found. The fields stmdevice
 * and stmstream carry the open device between calls. The serial-number reads and the input reads
 * call FindTheHids first, while the feature-send, feature-get and output-send methods use whatever
 * stream is already open and return false when there is none. Two WMI queries check USB presence
 * and read a serial from the hub device ID without opening the device.
 */
using System.Collections.Generic;
using HidSharp;
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Management;

namespace CYRAREL
{
    /// <summary>
    /// One parsed sample: the report ID plus two sensor values, named in the same order as stmName.
    /// </summary>
    public class stmdata_struct
    {
        public int reportID;
        public int psensor;
        public int prawdata;
    }
    /// <summary>
    /// One candidate device from VPID.csv. A value of -1 in a usage field means the file did not
    /// give it, and FindSTMHid then substitutes its own defaults.
    /// </summary>
    public class HID_VPID
    {
        public int vid = -1;
        public int pid = -1;
        public int usagepage = -1;
        public int usage = -1;
        public string maker = "";
        /// <summary>
        /// Set only from rows with exactly six columns; every other row keeps false.
        /// </summary>
        public bool newProcotol = false;
    }
    
    public class HID_FUNCTIONS
    {
        /// <summary>
        /// Null when VPID.csv is missing, which makes FindTheHids fall back to _stmUSBInfo. An
        /// empty list means no device is ever tried.
        /// </summary>
        List<HID_VPID> _stmVPID;

        //HMD
        private readonly byte _ELLALIX_INPUT_MAXSIZE = 2;
        public static readonly int ELLALIX_FEATURE_MAXSIZE = 38;
        /// <summary>
        /// 37 = 32 serial bytes + 1 + 4, per the layout noted here; the copy starts at
        /// ELLALIX_COMMAND_INDEX, so bytes 3 through 39 of the report.
        /// </summary>
        public static readonly int ELLALIX_SERIAL_MAXSIZE = 37; // 32 Customer Serial num. 32+1+4
        public static readonly int ELLALIX_EDID_MAXSIZE = 20; // ELLALIX vendor define using 20 bytes
        public static readonly int ELLALIX_DUT_SERIAL_MAXSIZE = 17;
        public static readonly int ELLALIX_OEM_UPDATER_CMD_INDEX = 1;         // B0 - b6 bCommand, B7 : response
        public static readonly int ELLALIX_OEM_UPDATER_GET_STATUS_INDEX = 2;  // B0 - b6 bStatus,  B7 : response
        public static readonly int ELLALIX_OEM_UPDATER_GET_RESPONSE_INDEX = 3;// response parameters start at this index
        public static readonly int ELLALIX_OEM_UPDATER_SET_PARAM_INDEX = 2;   // parameters start at this index
        private readonly byte _ELLALIX_FEATURE_SERIAL = 0x0A; // Customer Serial num.
        private readonly byte _ELLALIX_FEATURE_REPORT_ID = 0x0B;
        private readonly byte _ELLALIX_FEATURE_ELLALIX_EDID = 0x0C;
        private readonly byte _ELLALIX_FEATURE_DUT_SN = 0x0D;
        public static readonly byte ELLALIX_FEATURE_UPDATER = 0x50;
        public static readonly byte ELLALIX_OUTPUT_REPORT = 0x0E;
        public enum ELLALIX_CMDS : byte
        {
            ELLALIX_BRIGHTNESS = 0x0,
            ELLALIX_FEATURE_DFU = 0x01,
            ELLALIX_FEATURE_DFU_NEW = 0x02,
            ELLALIX_FEATURE_STOP_SENSOR = 0x03,
            ELLALIX_FEATURE_START_SENSOR = 0x04,
            ELLALIX_FEATURE_SELF_TEST_TRIM = 0x05,
            ELLALIX_FEATURE_FW_VER = 0x06,
            ELLALIX_FEATURE_CHECKHDMI = 0x07,
            ELLALIX_FEATURE_RESET_EP1 = 0x08,
            ELLALIX_FEATURE_CX3_BL = 0x09,
            ELLALIX_FEATURE_CX3_RESET = 0x0A,
            ELLALIX_GAMMA_CORRECTION = 0x0B,
            ELLALIX_FEATURE_GET_PSENSOR = 0x0C,
            ELLALIX_FEATURE_SET_PTH = 0x0D,
            ELLALIX_FEATURE_GET_PTH = 0x0E,
            ELLALIX_FEATURE_DOWNLOAD_ANX7688_FW = 0x0F,
            ELLALIX_FEATURE_ANX7688_DOWNLOAD_MODE = 0x10,
            ELLALIX_FEATURE_CHECK_ANX7688_FW = 0x11,
            ELLALIX_FEATURE_DOWNLOAD_ANX7688_GO = 0x12,
            ELLALIX_FEATURE_DOWNLOAD_ANX7688_READY = 0x13,
            ELLALIX_FEATURE_CHECK_ANX7688_FW_GO = 0x14,
            ELLALIX_FEATURE_CHECK_ANX7530_FW = 0x15,
            ELLALIX_FEATURE_DOWNLOAD_ANX7530_GO = 0x16,
            ELLALIX_FEATURE_DOWNLOAD_ANX7530_READY = 0x17,
            ELLALIX_FEATURE_CHECK_ANX7530_FW_GO = 0x18,
            ELLALIX_FEATURE_ANX7530_DOWNLOAD_MODE = 0x19,
            ELLALIX_FEATURE_VID = 0x1A,
            ELLALIX_FEATURE_PID = 0x1B,
            ELLALIX_FEATURE_R_VID = 0x1C,
            ELLALIX_FEATURE_R_PID = 0x1D,
            ELLALIX_FEATURE_USB_ID_SET = 0x1E,
            ELLALIX_FEATURE_DISPLAY_ON = 0x1F,
            ELLALIX_FEATURE_AUTO_DOWNLOAD_ANX7530_FW = 0x20,
            ELLALIX_FEATURE_GET_ANX7530_VER = 0x21,
            ELLALIX_FEATURE_GET_ANX7688_VER = 0x22,
            ELLALIX_FEATURE_SET_HDMI_CONNECT = 0x23,
            ELLALIX_FEATURE_SET_PANEL_ALWAYS_ON = 0x24,
            ELLALIX_FEATURE_SET_HID_VENDOR = 0x25,
            ELLALIX_FEATURE_GET_HID_VENDOR = 0x26,
            ELLALIX_FEATURE_SET_VPID = 0x27,
            ELLALIX_FEATURE_SMT_RESET = 0x28,
            ELLALIX_FEATURE_HDCP_SETTING = 0x29,
            ELLALIX_FEATURE_S_CONTAINERID = 0x2A,
            ELLALIX_FEATURE_R_CONTAINERID = 0x2B,

            ELLALIX_FEATURE_STM_DOWNLOAD_MODE = 0x2C,
            ELLALIX_FEATURE_DOWNLOAD_STM_GO = 0x2D,
            ELLALIX_FEATURE_DOWNLOAD_STM_READY = 0x2E,
            ELLALIX_FEATURE_CHECK_STM_FW_GO = 0x2F,
            ELLALIX_FEATURE_CHECK_STM_FW = 0x30,
            ELLALIX_FEATURE_ERASE_FLASH = 0x31,
            ELLALIX_FEATURE_R_STM_DOWNLOAD_MODE = 0x32,
            ELLALIX_FEATURE_ANX7688_DPCD_READ = 0x33,
            ELLALIX_FEATURE_SET_PWM_DUTY = 0x34,
            ELLALIX_FEATURE_GET_PWM_DUTY = 0x35,
            ELLALIX_FEATURE_SET_LCD_FOTBRIGHT = 0x36,
            ELLALIX_FEATURE_GET_LCD_FOTBRIGHT = 0x37,
            ELLALIX_FEATURE_SET_PCAL = 0x38,
            ELLALIX_FEATURE_GET_7688_REG = 0x39,
            ELLALIX_FEATURE_GET_7530_REG = 0x3a,
            ELLALIX_FEATURE_SET_BRIDGE_UPDATE = 0x3b,
            ELLALIX_FEATURE_GET_BRIDGE_UPDATE = 0x3c,
            ELLALIX_FEATURE_GET_RECAL_COUNT = 0x3d,
            ELLALIX_FEATURE_GET_EEPROM_END = 0x3e,
            ELLALIX_FEATURE_SET_PSENSOR_A87 = 0x3f,
            ELLALIX_FEATURE_GET_FLASH_END = 0x40,
            ELLALIX_FEATURE_GET_ANX7530_OCM_STATUS = 0x41,
            ELLALIX_FEATURE_ERASE_ANX_FLASH = 0x42,
            ELLALIX_FEATURE_GET_USB_ID_SET = 0x43,
            ELLALIX_FEATURE_GET_EDID_SET = 0x44,
            ELLALIX_FEATURE_GET_HID_VENDOR_SET = 0x45,
            ELLALIX_FEATURE_GET_CONTAINERID_SET = 0x46,
            ELLALIX_FEATURE_GET_ANX7688_OCM_STATUS = 0x47,
            ELLALIX_FEATURE_GET_HWID = 0x48,
            ELLALIX_FEATURE_GET_SWID = 0x49,
            ELLALIX_FEATURE_GET_I2C = 0x4A,
            ELLALIX_FEATURE_SET_I2C = 0x4B,
            ELLALIX_FEATURE_GET_HT8181_SETTING = 0x4C,
            ELLALIX_FEATURE_GET_PSTID = 0x4D,
            ELLALIX_FEATURE_SET_IPD_CAL = 0x4E,    // for W2 user side panel calibration
            ELLALIX_FEATURE_GET_IPD_CAL = 0x4F,    // for W2 user side panel calibration
            ELLALIX_FEATURE_SET_AP_CHECKSUM = 0x50,
            ELLALIX_FEATURE_GET_AP_CHECKSUM = 0x51,
            ELLALIX_FEATURE_GET_TICK = 0x52,    // k file timer counter style
            ELLALIX_FEATURE_PIRUN = 0x53,    // set pirun
            ELLALIX_FEATURE_SET_PSENSOR_interate = 0x54,    // set Psensor iterate count
        };

        /// <summary>
        /// Size of every feature buffer these methods allocate; the property below has an empty
        /// setter, so assignments to it are ignored.
        /// </summary>
        private static int _GETFEATURE_MAXSIZE = 64;
        public static int GETFEATURE_MAXSIZE { get => _GETFEATURE_MAXSIZE; set { } }

        public enum OEM_UPDATER_CMDS : byte
        {
            CMD_REQUEST_DEVICE_INFO = 1,
            CMD_BEGIN_UPDATE = 2,
            CMD_COMMIT_BUFFER = 3,
            CMD_REQUEST_CHECKSUM = 4,
            CMD_COMPLETE_UPDATE = 5,
            CMD_OUTPUT_REPORT_STATUS = 6,
        };

        public enum UPDATER_COMMAND_STATUS : byte
        {
            UPDATER_COMMAND_STATUS_INVALID = 0,
            UPDATER_COMMAND_STATUS_BUSY = 1,
            UPDATER_COMMAND_STATUS_READY = 2,
            UPDATER_COMMAND_STATUS_ERROR = 3,
        };

        public enum ELLALIX_HMD_FREQ : byte
        {
            freq90hz = 1,
            freq60hz = 2,
        }

        /// <summary>
        /// Reads the live device's input report length, so it throws until a device has been found.
        /// The setter discards the value.
        /// </summary>
        public int ELLALIX_INPUT_MAXSIZE
        {
            get => stmdevice.MaxInputReportLength;
            set { }
        }

        public byte ELLALIX_FEATURE_SERIAL
        {
            get => _ELLALIX_FEATURE_SERIAL;
            set { }
        }

        public byte ELLALIX_FEATURE_REPORT_ID
        {
            get => _ELLALIX_FEATURE_REPORT_ID;
            set { }
        }
        public byte ELLALIX_FEATURE_DUT_SN
        {
            get => _ELLALIX_FEATURE_DUT_SN;
            set { }
        }

        /// <summary>
        /// Nothing here assigns this field, so it keeps its default of 0, and the report ID is
        /// written to the first byte of the buffer, as HidSharp feature calls expect.
        /// </summary>
        private byte _ELLALIX_REPORTID_INDEX;
        public byte ELLALIX_REPORTID_INDEX { get => _ELLALIX_REPORTID_INDEX; set { } }
        public byte ELLALIX_COMMAND_INDEX { get => _ELLALIX_COMMAND_INDEX; set { } }
        public byte ELLALIX_PARAM_INDEX { get => _ELLALIX_PARAM_INDEX; set { } }

        private readonly byte _ELLALIX_COMMAND_INDEX = 3;
        private readonly byte _ELLALIX_PARAM_INDEX = 4;

        private string resultfolder;
        /// <summary>
        /// stmCount is the number of these names, 3.
        /// </summary>
        private static readonly string[] stmName = { "ReportID", "Psensor", "Prawdata" };
        private static readonly int stmCount = stmName.Count();
        public List<stmdata_struct> stmdatas;

        //HMD
        private HidSharp.HidDevice stmdevice;
        private HidSharp.HidStream stmstream;
        private static DateTime starttime;

        /// <summary>
        /// Rows are vid, pid, usage page and usage, in the order FindTheHids passes them to
        /// FindSTMHid. They are tried top to bottom only when VPID.csv was not loaded.
        /// </summary>
        private int[,] _stmUSBInfo = { {0x408 ,0xB0D6,0xFF05,0x7},   // STM32L432K  ELLALIX HID
                                      {0x3F0 ,0xC6A,0xFF03,0x5},      // W2  ELLALIX HID,
                                      {0x408 ,0xB0D6,0xFF99,0x88}    // STM32L432K+ST43 for VID/PID change
                                    };

        /// <summary>
        /// Shared buffer replaced with a new 64-byte array by each serial read; after a call it
        /// holds the last raw report.
        /// </summary>
        public byte[] bytesToread;

        private bool endflag = true;
        public bool endFlagGetSet { get => endflag; set => endflag = value; }

        public double [] calcResult;     // from file
        public double[] stmcalcResult;   // from link

        /// <summary>
        /// Upper bound of the retry loops in the send, get and ref input-report methods.
        /// </summary>
        int RETRYTIMES = 3;
        /// <summary>
        /// Loads VPID.csv by relative path, so the file is looked up in the process working
        /// directory. starttime is static and is reset by every new instance.
        /// </summary>
        public HID_FUNCTIONS() {
            starttime = DateTime.Now;
            stmdatas = new List<stmdata_struct>();
            _stmVPID = getIDsFromFile("VPID.csv");
        }

        /// <summary>
        /// The finalizer releases the HID stream; any exception is swallowed so finalization cannot
        /// fail.
        /// </summary>
        ~HID_FUNCTIONS() {
            try {
                if (stmstream != null) stmstream.Dispose(); 
                
                stmstream = null; 
                stmdevice = null;
            } catch (Exception) { }
        }

        /// <summary>
        /// Find the devices by VID and PID
        /// </summary>
        /// <param name="vid"></param>
        /// <param name="pid"></param>
        private void FindSTMHid(int vid, int pid, int usagepage, int usage) {    
            // A missing usage page or usage becomes 3 or 5 respectively, so a two-column VPID.csv
            // row still selects a single interface of a multi-interface device.
            if (usagepage == -1) usagepage = 3;
            if (usage == -1) usage = 5;
            {
                // stmdevice is overwritten even with null, so a failed search clears any earlier
                // device; callers test it for null afterwards.
                stmdevice = FindTheHid(vid, pid, usagepage, usage);
                if (stmdevice != null)
                {
                    // The stream this replaces is closed first, so repeated searches hold one handle.
                    stmstream?.Dispose();
                    stmdevice.TryOpen(out stmstream);
                }
            }

        }

        /// <summary>
        /// Takes the first device with this vid and pid whose usage page and usage both match. A
        /// usage page of 65535 skips every device, so the result is null.
        /// </summary>
        private HidSharp.HidDevice FindTheHid(int vid, int pid, int usagepage = -1, int usage = -1)
        {
            HidSharp.HidDevice[] foundDevices = HidSharp.DeviceList.Local.GetHidDevices(vid, pid).ToArray();
            HidSharp.HidDevice foundDevice = null;

            foreach (HidSharp.HidDevice dev in foundDevices)
            {
                if (usagepage != 65535)
                {
                    if ((dev.UsagePage == usagepage) && (dev.Usage == usage))
                    {
                        foundDevice = dev;
                        break;
                    }
                }
            }
            return foundDevice;
        }

        /// <summary>
        /// Every pass tries each entry until one is found. On failure it sleeps 1 s, and the
        /// message prints on the 3rd, 6th, 9th… failed pass (errortimeout 2, 5, 8). The loop has no
        /// exit other than a found device.
        /// </summary>
        public void FindTheHids(int overridestmvid=0, int overridestmpid=0) {
            int errortimeout = 0;
            do{
                if (_stmVPID != null)
                    foreach (HID_VPID vpid in _stmVPID) {
                        FindSTMHid(vpid.vid, vpid.pid, vpid.usagepage, vpid.usage);
                        if (stmdevice != null)
                            break;
                    }
                else
                for (int i = 0; i < _stmUSBInfo.GetLength(0); i++) {
                    FindSTMHid(_stmUSBInfo[i, 0], _stmUSBInfo[i, 1], _stmUSBInfo[i, 2], _stmUSBInfo[i, 3]);
                    if (stmdevice != null ) 
                        break;
                }

                if ((stmdevice == null) && ((errortimeout % 3)==2))
                {
                    Console.WriteLine("\nHMD is not found, please check USB connection");
                }
                else if (stmdevice != null) break;
                Thread.Sleep(1000);
                errortimeout++;
            }while(stmdevice == null);
        }


        /// <summary>
        /// Reads VPID.csv through CsvFileReader, one HID_VPID per data row, and returns null (not
        /// an empty list) when the file is absent.
        /// </summary>
        private List<HID_VPID> getIDsFromFile(string filename)
        {
            List<HID_VPID> idlist = new List<HID_VPID>();

            if (!File.Exists(filename))
            {
                Console.WriteLine("\nDesn't have {0} ,use default VID/PIDs", filename);
                return null;
            }
            using (CsvFileReader reader = new CsvFileReader(filename))
            {
                CsvRow row = new CsvRow();
                // Peek returns -1 at end of stream, so this stops before ReadRow would report end
                // of file.
                while (reader.Peek() > -1)
                {
                    reader.ReadRow(row);

                    HID_VPID vpid = new HID_VPID();
                    // Blank lines and lines starting with the #VID header are skipped; columns are
                    // hex except maker and the true/false protocol flag.
                    if (row[0] != "#VID" && row[0] != "")
                    {
                        // Columns are parsed as hex, e.g. "0408" gives 1032. A non-hex value
                        // throws, and the exception propagates out of the constructor.
                        vpid.vid = Convert.ToInt32(row[0], 16);
                        vpid.pid = Convert.ToInt32(row[1], 16);

                        // Four columns leave the maker "N/A"; seven or more leave usage fields at -1.
                        if (row.Count > 3)
                        {
                            // Four or five columns give usage page and usage; a fifth column
                            // supplies the maker.
                            if (row.Count < 6)
                            {
                                vpid.usagepage = Convert.ToInt32(row[2], 16);
                                vpid.usage = Convert.ToInt32(row[3], 16);    
                                vpid.maker = row.Count > 4 ? row[4] : "N/A";
                            } else if (row.Count < 7)
                            {
                                vpid.usagepage = Convert.ToInt32(row[2], 16);
                                vpid.usage = Convert.ToInt32(row[3], 16);    
                                vpid.maker = row[4];
                                vpid.newProcotol = Convert.ToBoolean(row[5]);
                            }
                        } else
                        {
                            vpid.usagepage = -1; 
                            vpid.usage = -1;    
                            vpid.maker = "N/A";
                        }

                        idlist.Add(vpid);
                    }
                }
                
                
            }
            return idlist;
        }
        /// <summary>
        /// Reads the serial feature report, copies 37 bytes starting at the command byte, decodes
        /// them with the system default encoding and cuts at the first NUL. For example, bytes
        /// 'A','B',0,… give "AB", and an all-NUL field gives "none". Returns the raw 37 bytes.
        /// </summary>
        public byte [] getserialnum(ref string serialnum, bool showMsg = true) // 0x0A - Serial Num.
        {
            try
            {
                byte[] getserialnum = new byte[ELLALIX_SERIAL_MAXSIZE];
                bytesToread = new byte[GETFEATURE_MAXSIZE];
                bytesToread[ELLALIX_REPORTID_INDEX] = ELLALIX_FEATURE_SERIAL;

                // Blocks until a device is open, so this call never returns while no device is
                // attached.
                FindTheHids();

                // A failed read returns null, as an exception does, leaving serialnum as it was.
                if (!RequestToGetFeatureReportSTM(ref bytesToread)) return null;
                Array.Copy(bytesToread, ELLALIX_COMMAND_INDEX, getserialnum, 0, ELLALIX_SERIAL_MAXSIZE);

                serialnum = Encoding.Default.GetString(getserialnum);
                int emptyindex = serialnum.IndexOf('\0');
                if (emptyindex != -1) serialnum = serialnum.Substring(0, emptyindex);
                if (serialnum == "") serialnum = "none";
                if (showMsg) Console.Write("Serial num : " + serialnum);
                return getserialnum;
            }
            catch (Exception e)
            {
                // Any exception, including a short report, is printed and turned into a null
                // result.
                Console.WriteLine("\n" + "Name" + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Same flow as getserialnum, but it reads the report with ID 0x0D and keeps 17 bytes; the
        /// message starts on a new line.
        /// </summary>
        public byte[] getpcba_sn(ref string serialnum, bool showMsg = true) // 0x0D - PCBA Serial Num.
        {
            try
            {
                byte[] getserialnum = new byte[ELLALIX_DUT_SERIAL_MAXSIZE];
                bytesToread = new byte[GETFEATURE_MAXSIZE];
                bytesToread[ELLALIX_REPORTID_INDEX] = ELLALIX_FEATURE_DUT_SN;

                FindTheHids();

                if (!RequestToGetFeatureReportSTM(ref bytesToread)) return null;
                Array.Copy(bytesToread, ELLALIX_COMMAND_INDEX, getserialnum, 0, ELLALIX_DUT_SERIAL_MAXSIZE);

                serialnum = Encoding.Default.GetString(getserialnum);
                int emptyindex = serialnum.IndexOf('\0');
                if (emptyindex != -1) serialnum = serialnum.Substring(0, emptyindex);
                if (serialnum == "") serialnum = "none";
                if (showMsg) Console.WriteLine("\nPCBA SN : " + serialnum);
                return getserialnum;
            }
            catch (Exception e)
            {
                Console.WriteLine("\n" + "Name" + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Asks WMI for every USB controller-to-device link and takes the text after the first '='
        /// in Dependent, which holds the device path. The match needs upper-case hex: in
        /// "VID_0408&amp;PID_B0D6" the VID digits sit at offset 4 and the PID digits at offset 13,
        /// so vid 0x408 and pid 0xB0D6 match.
        /// </summary>
        public bool getdevicebyPID_VID(int vid, int pid)
        {
            using ManagementObjectSearcher mngmntObjSearcher =
                  new ManagementObjectSearcher("SELECT * FROM Win32_USBControllerDevice");
            using ManagementObjectCollection collection = mngmntObjSearcher.Get();
            if (collection != null)
            {
                foreach (var usbCtrlDev in collection)
                {
                    string s = usbCtrlDev["Dependent"] as string;
                    string[] d = s.Split(new char[] { '=' });
                    Match m = Regex.Match(d[1], @"VID_[0-9|A-F]{4}&PID_[0-9|A-F]{4}");
                    if (m.Success)
                    {
                        // Both IDs are compared as numbers, so the leading zeros in "0408" do not
                        // matter.
                        if ((Convert.ToUInt16(m.Value.Substring(4, 4), 16) == vid) &&
                            (Convert.ToUInt16(m.Value.Substring(13, 4), 16) == pid))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Searches USB hubs in WMI and returns the third backslash-separated part of the first
        /// DeviceID matching vid and pid. For "USB\VID_0408&amp;PID_B0D6\ABC123" the result is
        /// "ABC123"; it returns "" when nothing matches.
        /// </summary>
        public string getdeviceSNbyPID_VID(int vid, int pid)
        {
            string serialnum = "";
            using ManagementObjectSearcher mngmntObjSearcher =
                  new ManagementObjectSearcher("SELECT * FROM Win32_USBHub");
            using ManagementObjectCollection collection = mngmntObjSearcher.Get();
            if (collection != null)
            {
                foreach (var usbDev in collection)
                {
                    string s = usbDev["DeviceID"] as string;
                    Match m = Regex.Match(s, @"VID_[0-9|A-F]{4}&PID_[0-9|A-F]{4}");
                    if (m.Success)
                    {
                        if ((Convert.ToUInt16(m.Value.Substring(4, 4), 16) == vid) &&
                            (Convert.ToUInt16(m.Value.Substring(13, 4), 16) == pid))
                        {
                            string[] loc = s.Split(new char[] { '\\' });
                            serialnum = loc[2];
                            return serialnum;
                        }
                    }
                }
            }

            return serialnum;
        }

        /// <summary>
        /// Sends bytesToSend as a feature report; byte 0 must already hold the report ID. It
        /// returns false when no stream is open or SetFeature throws.
        /// </summary>
        public bool RequestToSendFeatureReportSTM(byte[] bytesToSend)
        {
            int z = 0;

            for (z = 0; z < RETRYTIMES; z++)
            {
                if (stmstream == null) break;
                
                try
                {
                    stmstream.SetFeature(bytesToSend);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }//for()
            return false;
        }

        /// <summary>
        /// Fills byteToRead in place; its first byte must hold the report ID of the feature wanted.
        /// It does not search for a device, so FindTheHids must have opened a stream first.
        /// </summary>
        public bool RequestToGetFeatureReportSTM(ref byte[] byteToRead)
        {
            int z;

            for (z = 0; z < RETRYTIMES; z++)
            {
                if (stmstream == null) break;
                try
                {
                    // A 100 ms pause precedes each read.
                    Thread.Sleep(100);
                    stmstream.GetFeature(byteToRead);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }//for()
            return false;
        }

        /// <summary>
        /// Searches for the device, then reads one input report into the caller's buffer, trying up
        /// to RETRYTIMES times.
        /// </summary>
        public bool RequestToGetInputReportSTM(ref byte[] byteToRead)
        {
            int z;
            FindTheHids();

            for (z = 0; z < RETRYTIMES; z++)
            {
                try
                {
                    stmstream.Read(byteToRead, 0, byteToRead.Length);
                    return true;
                }
                catch (Exception)
                {
                    Console.Write("\n");
                    Console.WriteLine("  Wait STM Hid report...");
                }
            }//for()
            {
                // On failure every byte after the first is set to 0xFF, so callers see a filled
                // buffer rather than stale data; byte 0 keeps its value.
                for (int idx = 1; idx < byteToRead.Length; idx++)
                {
                    byteToRead[idx] = 0xff;
                }
                return false;
            }
        }
        /// <summary>
        /// At least two reads are tried; null when all of them fail.
        /// </summary>
        public byte[] RequestToGetInputReportSTM(int pretry)
        {
            int z;

            if (pretry < 2) pretry = 2;

            FindTheHids();
            // The buffer takes the device's full input report length, so callers get the report ID
            // byte followed by the payload.
            byte[] _byteToRead = new byte[stmdevice.MaxInputReportLength];
            Thread.Sleep(100);

            for (z = 0; z < pretry; z++)
            {
                try
                {
                    stmstream.Read(_byteToRead, 0, _byteToRead.Length);
                    return _byteToRead;
                }
                catch (Exception)
                {
                    Console.Write("\n");
                    Console.WriteLine("  Wait STM Hid report...");
                }//try()
            }//for()
            return null;
        }
        /// <summary>
        /// Writes bytesToSend as an output report after a 3 ms pause. Byte 0 must hold the report
        /// ID, such as ELLALIX_OUTPUT_REPORT. It returns false when no stream is open or Write
        /// throws.
        /// </summary>
        public bool RequestToSendOutReportSTM(byte[] bytesToSend)
        {
            int z;

            Thread.Sleep(3);

            for (z = 0; z < RETRYTIMES; z++)
            {
                if (stmstream == null) break;

                try
                {
                    stmstream.Write(bytesToSend);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }//for()
            return false;
        }
    }
}
