/*
 * Reads battery history records through IComm, turns the returned hex text into DataTables for
 * display, and saves those tables as Excel or CSV files. Each public Read method sets ShowLoading
 * and starts a worker task. The task calls one IComm read with BMSID, gets back a string of
 * records that each begin with AA55, and passes it to one parser. The parsers split on AA55, check
 * each record's length byte and checksum through CRC_str, and decode fixed big-endian hex fields.
 * Each parser then replaces Data or DataTest with a new table, and flag words become names through
 * the bit tables STATE, WARN and MARK. ShowLoading also works as a busy flag: every read and
 * export returns early while it is set, and the worker clears it at the end.
 */
using Comm;
using ExcelHelper;
using System;
using System.Data;
using System.Threading.Tasks;

namespace DALTANO.Pages
{
    /// <summary>
    /// Stylet screen whose public parameterless methods (ReadAlarmData, ExportData and the like)
    /// and properties are bound by the view; the setters raise change notifications only when the
    /// value actually differs.
    /// </summary>
    public class AlarmViewModel : Stylet.Screen
    {
        /// <summary>
        /// Link used by every read; it must be set before any Read method runs, because the worker
        /// tasks call it without a check.
        /// </summary>
        public IComm Comm
        {
            get { return _comm; }
            set
            {
                if (object.Equals(_comm, value)) return;
                _comm = value;
                OnPropertyChanged(nameof(Comm));
            }
        }

        private Comm.IComm _comm;

        /// <summary>
        /// Names for the 16 bits of the state word, in string order: index 0 is bit 15 and index 15
        /// is bit 0. Entries containing "reserve" are never printed by 解析保护标志位.
        /// </summary>
        public string[] STATE { get; } = new string[] { "reserve16", "reserve15", "reserve14", "reserve13",
            "CHG", "DSG","TI_E","TEMP_E","reserve8","BAL","reserve6","reserve5","TICOMM","reserve3","reserve2","reserve1"};


        /// <summary>
        /// Names for the 16 bits of the alarm word, with index 0 as bit 15, so "TEMP_E" is 0x8000
        /// and "OCWDSG" is 0x0001. Entries containing "reserve" are skipped when printing.
        /// </summary>
        public string[] WARN { get; } = new string[] {
            
            "TEMP_E", "reserve15", "reserve14", "reserve13", "reserve12", "reserve11", "reserve10", "reserve9",
            "reserve8", "reserve7", "reserve6", "OTWMos", "OTWBDSG", "OTWBCHG", "OCWCHG", "OCWDSG",};



        /// <summary>
        /// Names for the 16 bits of the protection word, with index 0 as bit 15. 解析保护标志位 indexes
        /// this array from 0 to 15, so a replacement must keep at least 16 entries. Otherwise every
        /// record with a high low-order bit throws and is dropped by the parser's catch.
        /// </summary>
        public string[] MARK
        {
            get { return _mark; }
            set
            {
                if (object.Equals(MARK, value)) return;
                _mark = value;
                OnPropertyChanged(nameof(MARK));
            }
        }

        /// <summary>
        /// Unlike STATE and WARN, every entry here is a real name, so each set protection bit is
        /// printed.
        /// </summary>
        private string[] _mark= new string[] { "UV", "OV", "OT_Bat", "OT_Mos",
        "UT_CHG", "UT_DSG", "OC_DSG", "OC_CHG", "SCD", "POV", "PUV",
        "UV_T","OV_T","OCD_T","OC2_DSG","OT_BatDSG"};


        /// <summary>
        /// Device address passed as the first argument of every IComm read; starts at 1.
        /// </summary>
        public int BMSID
        {
            get { return _bmsId; }
            set
            {
                if (_bmsId == value) return;
                _bmsId = value;
                OnPropertyChanged(nameof(BMSID));
            }
        }

        private int _bmsId=1;

        /// <summary>
        /// Number of cell voltages expected in each alarm record; 解析数据0 and 解析数据Test use it both to
        /// size columns and to locate where the temperature fields begin.
        /// </summary>
        public int CellCount
        {
            get { return _cellCount; }
            set
            {
                if (_cellCount == value) return;
                _cellCount = value;
                OnPropertyChanged(nameof(CellCount));
            }
        }

        private int _cellCount=10;

        /// <summary>
        /// Busy flag bound to the loading indicator. It is set on the calling thread before
        /// Task.Run, so a second click is rejected even before the worker starts, and it is cleared
        /// at the end of each worker.
        /// </summary>
        public bool ShowLoading
        {
            get { return _showLoading; }
            set
            {
                if (_showLoading == value) return;
                _showLoading = value;
                OnPropertyChanged(nameof(ShowLoading));
            }
        }

        private bool _showLoading;


        /// <summary>
        /// Table shown in the view. Every parser builds a fresh DataTable and assigns it here, so
        /// the object reference changes and the setter raises a notification; rows are never
        /// appended to the old table.
        /// </summary>
        public DataTable Data
        {
            get { return _data; }
            set
            {
                if (object.Equals(_data, value)) return;
                _data = value;
                OnPropertyChanged(nameof(Data));
            }
        }

        private DataTable _data = new DataTable();
        /// <summary>
        /// Summary table filled by 解析数据Test only when BoolReadAlarmData is set, and written out by
        /// ExportTestData.
        /// </summary>
        public DataTable DataTest
        {
            get { return _dataTest; }
            set
            {
                if (object.Equals(_dataTest, value)) return;
                _dataTest = value;
                OnPropertyChanged(nameof(DataTest));
            }
        }

        private DataTable _dataTest=new DataTable();

        /// <summary>
        /// Checks one record's framing. count is the record's own length byte, and data is the
        /// record with its AA55 prefix already removed by the split.
        /// </summary>
        private bool CRC_str(string data, int count)
        {
            try
            {
                // Total frame bytes: 2 for AA55, 1 for the length byte, count payload bytes and 2
                // trailing bytes. For example, a length byte of 0x20 (32) gives 37 bytes, or 74
                // hex characters.
                int len = count + 2 + 1 + 2;
                // The split removed the AA55 header, so it is put back to cover the same bytes the
                // device framed.
                data = "AA55" + data;
                byte[] CRCDataHex = DataConvertUtils.hexStrToByte(data);
                byte[] CRCData = new byte[len];
                // Anything after the counted frame, such as bytes ahead of the next AA55, is cut
                // off here. A record shorter than len makes Array.Copy throw, and the catch turns
                // that into false.
                Array.Copy(CRCDataHex, CRCData, len);
                // The record is kept only when Crc16.Crc returns true for these bytes.
                return Crc16.Crc(CRCData);
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Parses the second run-data format. Each record holds a length byte, a 6-byte time, a
        /// status byte, protection and state words, an SOC byte, seven 2-byte values and then one
        /// 2-byte voltage per cell. The number of cells is taken from the length byte.
        /// </summary>
        private void 解析数据3(string str)
        {
            DataTable dt = new DataTable();
            string[] strSplit = new string[] { "AA55" };
            // Upper-casing lets lower-case input still split on "AA55" and parse as hex.
            str = str.ToUpper();
            // RemoveEmptyEntries drops the empty piece before a leading AA55, so each element
            // starts at a length byte.
            string[] datalist = str.Split(strSplit, StringSplitOptions.RemoveEmptyEntries);

            dt.Columns.Add("Index");
            dt.Columns.Add("Time");
            dt.Columns.Add("Charge flag bit");
            dt.Columns.Add("Protection flag bit");
            dt.Columns.Add("SOC");
            dt.Columns.Add("Total voltage");
            dt.Columns.Add("Real-time current");
            dt.Columns.Add("Maximum current");
            dt.Columns.Add("Maximum cell voltage");
            dt.Columns.Add("Minimum cell voltage");
            dt.Columns.Add("Maximum battery temperature");
            dt.Columns.Add("Minimum battery temperature");
            dt.Columns.Add("Maximum MOS temperature");
            int indexcount = 1;
            for (int j = 0; j < datalist.Length; j++)
            {
                try
                {
                    string item = datalist[j];
                    // Any record containing this hex run is skipped without being numbered.
                    if (item.IndexOf("000102030405") >= 0) continue;
                    int startPos = 0;
                    // First byte of the record (two hex characters) is its payload length; CRC_str
                    // uses it to decide how many bytes to check.
                    ushort length = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    // Records that fail the check are skipped before a row number is taken, so
                    // Index stays continuous over the accepted rows.
                    if (!CRC_str(item, length))
                    {

                        continue;
                    }
                    // Moves past the length byte; from here, startPos always advances by 2 hex
                    // characters per byte read.
                    startPos += 2;
                    DataRow dr = dt.NewRow();
                    dr[0] = indexcount;
                    indexcount++;

                    string date = "";
                    // 解析时间 consumes 6 bytes and returns the new position, 12 characters further
                    // on.
                    startPos = 解析时间(item, startPos, out date);
                    dr[1] = date;

                    // Status byte mapped to a fixed word for 0 to 5 and to "Reset_" plus the
                    // decimal code for 51 to 54; any other code is shown as its decimal number.
                    int statue = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    if (statue == 0) dr[2] = "WorkEnd";
                    else if (statue == 1) dr[2] = "WorkStart";
                    else if (statue == 2) dr[2] = "Working";
                    else if (statue == 3) dr[2] = "Sleep";
                    else if (statue == 4) dr[2] = "Wake";
                    else if (statue == 5) dr[2] = "Reset";
                    else if (statue == 51) dr[2] = "Reset_" + statue;
                    else if (statue == 52) dr[2] = "Reset_" + statue;
                    else if (statue == 53) dr[2] = "Reset_" + statue;
                    else if (statue == 54) dr[2] = "Reset_" + statue;
                    else dr[2] = (statue.ToString() ?? "");

                    // Two bytes joined big-endian: "01" then "02" gives 0x0102 = 258. The state
                    // word that follows is read the same way, and both go to 解析保护标志位.
                    int protect = (ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier) << 8)
                        | ushort.Parse(item.Substring(startPos + 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    int state = (ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier) << 8)
                        | ushort.Parse(item.Substring(startPos + 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    // Protection word and state word are shown together in one cell, as
                    // "mark-state[names]".
                    dr[3] = 解析保护标志位(protect, state);

                    int soc = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    dr[4] = soc + " %";

                    // Unsigned pack voltage in 0.1 V steps: "01F4" = 500 gives "50 V".
                    int dianya = ushort.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[5] = ((dianya * 0.1).ToString() + " V");

                    // Int16.Parse with AllowHexSpecifier reads four hex digits as two's
                    // complement, so current can be negative: "FFF6" = -10 gives "-1 A". The
                    // maximum current and the three temperatures are signed in the same way.
                    int dianliu = Int16.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[6] = ((dianliu * 0.1).ToString() + " A");

                    int zuidadianliu = Int16.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[7] = ((zuidadianliu * 0.1).ToString() + " A");

                    int zuigaoVol = ushort.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[8] = (zuigaoVol.ToString() + " mV");

                    int zuidiVol = ushort.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[9] = (zuidiVol.ToString() + " mV");

                    int zuigaoTemp = Int16.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[10] = (zuigaoTemp.ToString() + " ℃");

                    int zuidiTemp = Int16.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[11] = (zuidiTemp.ToString() + " ℃");

                    int MOStemp = Int16.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[12] = (MOStemp.ToString() + " ℃");

                    // The fixed fields after the length byte take 28 bytes (time 6, status 1, two
                    // flag words 4, SOC 1, eight 2-byte values 16). The rest is cell voltages at 2
                    // bytes each, so a length of 48 gives 10 cells.
                    int cellNum = (length - 28) / 2;

                    // Cell columns are added only while the table still has just its 13 fixed
                    // columns, so the first record that reaches this point fixes the cell count. A
                    // later record with more cells throws on dr[12 + i] and is dropped, and one
                    // with fewer leaves trailing cells empty.
                    if(dt.Columns.Count <= 13)
                    {
                        for (int i = 1; i <= cellNum; i++)
                        {
                            dt.Columns.Add("#" + i);
                        }
                    }
                    // Cell voltages are read as signed 16-bit values and written to columns 13
                    // onward ("#1", "#2", ...).
                    for (int i = 1; i <= cellNum; i++)
                    {
                        int cellVol = Int16.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                        dr[12 + i] = cellVol.ToString() + " mV";
                        startPos += 4;
                    }

                    // The row joins the table only after every field parsed, so a record that
                    // throws part way through leaves no partial row.
                    dt.Rows.Add(dr);
                }
                catch (Exception)
                {
                    // Gives back the number taken by a record that failed after it was numbered,
                    // so the next accepted row reuses it.
                    indexcount--;
                }
            }

            Data = dt;
        }

        /// <summary>
        /// Parses the first run-data format. Its layout matches 解析数据3 up to the maximum MOS
        /// temperature, with no cell voltages. Any bytes after that field are ignored.
        /// </summary>
        private void 解析数据2(string str)
        {
            DataTable dt = new DataTable();
            string[] strSplit = new string[] { "AA55" };
            str = str.ToUpper();
            string[] datalist = str.Split(strSplit, StringSplitOptions.RemoveEmptyEntries);

            dt.Columns.Add("Index");
            dt.Columns.Add("Time");
            dt.Columns.Add("Charge flag bit");
            dt.Columns.Add("Protection flag bit");
            dt.Columns.Add("SOC");
            dt.Columns.Add("Total voltage");
            dt.Columns.Add("Real-time current");
            dt.Columns.Add("Maximum current");
            dt.Columns.Add("Maximum cell voltage");
            dt.Columns.Add("Minimum cell voltage");
            dt.Columns.Add("Maximum battery temperature");
            dt.Columns.Add("Minimum battery temperature");
            dt.Columns.Add("Maximum MOS temperature");

            int indexcount = 1;
            for (int j = 0; j < datalist.Length; j++)
            {
                try
                {
                    string item = datalist[j];
                    if (item.IndexOf("000102030405") >= 0) continue;
                    int startPos = 0;
                    ushort length = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    if (!CRC_str(item, length))
                    {

                        continue;
                    }
                    startPos += 2;
                    DataRow dr = dt.NewRow();
                    dr[0] = indexcount;
                    indexcount++;

                    string date = "";
                    startPos = 解析时间(item, startPos, out date);
                    dr[1] = date;

                    int statue = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    if (statue == 0) dr[2] = "WorkEnd";
                    else if (statue == 1) dr[2] = "WorkStart";
                    else if (statue == 2) dr[2] = "Working";
                    else if (statue == 3) dr[2] = "Sleep";
                    else if (statue == 4) dr[2] = "Wake";
                    else if (statue == 5) dr[2] = "Reset";

                    else if (statue == 51) dr[2] = "Reset_" + statue;
                    else if (statue == 52) dr[2] = "Reset_" + statue;
                    else if (statue == 53) dr[2] = "Reset_" + statue;
                    else if (statue == 54) dr[2] = "Reset_" + statue;
                    else dr[2] = (statue.ToString() ?? "");

                    int protect = (ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier) << 8)
                        | ushort.Parse(item.Substring(startPos + 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    int state = (ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier) << 8)
                        | ushort.Parse(item.Substring(startPos + 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[3] = 解析保护标志位(protect, state);

                    int soc = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    dr[4] = soc + " %";

                    int dianya = ushort.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[5] = ((dianya * 0.1).ToString() + " V");

                    int dianliu = Int16.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[6] = ((dianliu * 0.1).ToString() + " A");

                    int zuidadianliu = Int16.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[7] = ((zuidadianliu * 0.1).ToString() + " A");

                    int zuigaoVol = ushort.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[8] = (zuigaoVol.ToString() + " mV");

                    int zuidiVol = ushort.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[9] = (zuidiVol.ToString() + " mV");

                    int zuigaoTemp = Int16.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[10] = (zuigaoTemp.ToString() + " ℃");

                    int zuidiTemp = Int16.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[11] = (zuidiTemp.ToString() + " ℃");

                    int MOStemp = Int16.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[12] = (MOStemp.ToString() + " ℃");

                    // No length-derived columns here; every row has the same 13 fields.
                    dt.Rows.Add(dr);
                }
                catch
                {
                    indexcount--;
                }
            }

            Data = dt;

        }

        /// <summary>
        /// Parses alarm/protection history into Data. Each record holds a length byte, a 6-byte
        /// time, alarm, protection and state words, an SOC byte, a signed current, CellCount cell
        /// voltages and then the temperatures that fill the rest of the length. Values are stored
        /// as numbers, without unit text.
        /// </summary>
        private void 解析数据0(string str)
        {
            string[] strSplit = new string[] { "AA55" };
            str = str.ToUpper();
            string[] datalist = str.Split(strSplit, StringSplitOptions.RemoveEmptyEntries);

            DataTable dt = new DataTable();
            dt.Columns.Add("Index");
            dt.Columns.Add("Time");
            dt.Columns.Add("Alarm flag bit");
            dt.Columns.Add("Protection flag bit");
            dt.Columns.Add("SOC");
            dt.Columns.Add("Electric current (A)");

            // Voltage columns depend on CellCount at the time of parsing, not on the record, so
            // CellCount must match the device for the temperature offsets below to line up.
            for (int i = 0; i < CellCount; i++)
            {
                dt.Columns.Add("#" + (i + 1) + " Voltage(mv)");
            }

            // Tracks whether the temperature columns still need to be created.
            bool addTempColumns = true;
            int count = 1;

            for (int j = 0; j < datalist.Length; j++)
            {
                try
                {
                    string item = datalist[j];
                    if (item.IndexOf("000102030405") >= 0) continue;
                    int startPos = 0;
                    ushort length = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    if (!CRC_str(item, length))
                    {

                        continue;
                    }
                    DataRow dr = dt.NewRow();
                    dr[0] = count;
                    count++;
                    // Fixed fields take 15 bytes (time 6, three flag words 6, SOC 1, current 2).
                    // With 2 bytes per cell and per temperature, CellCount 10 and length 41 give
                    // (41 - 15 - 20) / 2 = 3 temperatures.
                    int templength = (length - 15 - 2 * CellCount) / 2;
                    // The temperature columns are created from the first record that passes the
                    // CRC only. addTempColumns stays false afterwards, even when that row later
                    // fails to parse.
                    if (addTempColumns)
                    {
                        for (int i = 0; i < templength; i++)
                        {
                            dt.Columns.Add("#" + (i + 1) + " Temperature(℃)");
                        }
                        addTempColumns = false;
                    }
                    startPos += 2;
                    // The time is decoded inline, as byte plus 2000 for the year and one byte for
                    // each of the other parts. Unlike 解析时间, this has no counter form when year and
                    // month are zero.
                    ushort yearold = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    int year = yearold + 2000;
                    int month = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    int day = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    int hour = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    int mintu = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    int second = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    string time = year + "-" + month + "-" + day + " " + hour + ":" + mintu + ":" + second;
                    dr[1] = time;
                    // Alarm word, big-endian like the flag words after it; 解析告警标志位 turns it into
                    // "value[names]".
                    int warn = (ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier) << 8)
                        | ushort.Parse(item.Substring(startPos + 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[2] = 解析告警标志位(warn);

                    int protect = (ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier) << 8)
                        | ushort.Parse(item.Substring(startPos + 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    int state = (ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier) << 8)
                        | ushort.Parse(item.Substring(startPos + 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[3] = 解析保护标志位(protect, state);

                    int soc = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    // SOC is stored as the raw byte value, without the "%" suffix the run-data
                    // parsers add.
                    dr[4] = soc;

                    // Signed current in 0.1 A steps, stored as a double: "FFF6" gives -1.
                    int dianliu = Int16.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[5] = (dianliu * 0.1);

                    for (int i = 0; i < CellCount; i++)
                    {
                        // Cell voltages are parsed unsigned here, while 解析数据3 reads them as
                        // signed.
                        uint vol = uint.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                        startPos += 4;
                        dr[6 + i] = vol;
                    }
                    // Temperature values go after the voltage columns at 6 + CellCount + i. A
                    // record with more temperatures than the first record created columns for
                    // throws on this write and is dropped.
                    for (int i = 0; i < templength; i++)
                    {
                        int temp = Int16.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                        startPos += 4;
                        dr[6 + i + CellCount] = temp;
                    }

                    dt.Rows.Add(dr);
                }
                catch
                {
                    count--;
                }
            }
            Data = dt;
        }

        /// <summary>
        /// When set, an alarm read also builds the DataTest summary from the same raw string.
        /// </summary>
        public bool BoolReadAlarmData
        {
            get { return _boolReadAlarmData; }
            set
            {
                if (_boolReadAlarmData == value) return;
                _boolReadAlarmData = value;
                OnPropertyChanged(nameof(BoolReadAlarmData));
            }
        }

        private bool _boolReadAlarmData;

        /// <summary>
        /// Builds a summary of the alarm records in the same layout as 解析数据0. For each record it
        /// stores only which cell had the highest and lowest voltage and which sensor had the
        /// highest and lowest temperature, not the values themselves. The result goes to DataTest
        /// rather than Data.
        /// </summary>
        private void 解析数据Test(string str)
        {
            string[] strSplit = new string[] { "AA55" };
            str = str.ToUpper();
            string[] datalist = str.Split(strSplit, StringSplitOptions.RemoveEmptyEntries);

            DataTable dt = new DataTable();
            dt.Columns.Add("Index");
            dt.Columns.Add("Time");
            dt.Columns.Add("Alarm flag bit");
            dt.Columns.Add("Protection flag bit");
            dt.Columns.Add("SOC");
            dt.Columns.Add("Electric current (A)");
            dt.Columns.Add("highVol");
            dt.Columns.Add("lowVol");
            dt.Columns.Add("highTemp");
            dt.Columns.Add("lowTemp");
            int count = 1;

            for (int j = 0; j < datalist.Length; j++)
            {
                try
                {
                    string item = datalist[j];
                    if (item.IndexOf("000102030405") >= 0) continue;
                    int startPos = 0;
                    ushort length = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    if (!CRC_str(item, length))
                    {

                        continue;
                    }
                    DataRow dr = dt.NewRow();
                    dr[0] = count;
                    count++;
                    // Same temperature-count formula as 解析数据0, so CellCount must match the device
                    // here too.
                    int templength = (length - 15 - 2 * CellCount) / 2;
                    startPos += 2;
                    ushort yearold = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    int year = yearold + 2000;
                    int month = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    int day = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    int hour = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    int mintu = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    int second = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    string time = year + "-" + month + "-" + day + " " + hour + ":" + mintu + ":" + second;
                    dr[1] = time;
                    int warn = (ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier) << 8)
                        | ushort.Parse(item.Substring(startPos + 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[2] = 解析告警标志位(warn);

                    int protect = (ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier) << 8)
                        | ushort.Parse(item.Substring(startPos + 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    int state = (ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier) << 8)
                        | ushort.Parse(item.Substring(startPos + 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[3] = 解析保护标志位(protect, state);

                    int soc = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    dr[4] = soc;

                    int dianliu = Int16.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 4;
                    dr[5] = (dianliu * 0.1);
                    // Indexes start at 0 and are zero-based cell positions; with CellCount 0, both
                    // voltage columns stay "Ｖ0".
                    uint volMax = 0, volMin = 0;
                    int indexMaxVol = 0, indexMinVol = 0;
                    for (int i = 0; i < CellCount; i++)
                    {
                        uint vol = uint.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                        startPos += 4;
                        // The first cell seeds both extremes. The strict comparisons below keep
                        // the earliest cell on ties: voltages 3300, 3350, 3350, 3290 give highest
                        // "Ｖ1" and lowest "Ｖ3".
                        if (i == 0)
                        {
                            volMax = vol;
                            volMin = vol;
                        }
                        else
                        {
                            if (vol > volMax)
                            {
                                volMax = vol;
                                indexMaxVol = i;
                            }
                            if (vol < volMin)
                            {
                                volMin = vol;
                                indexMinVol = i;
                            }
                        }
                    }

                    // Written with full-width letters followed by the zero-based index.
                    dr[6] = ("Ｖ" + indexMaxVol);
                    dr[7] = ("Ｖ" + indexMinVol);

                    int tempMax = 0, tempMin = 0;
                    int indexMaxTemp = 0, indexMinTemp = 0;
                    // Temperatures use the same scan; with no temperature fields in a record, both
                    // columns show "Ｔ0".
                    for (int i = 0; i < templength; i++)
                    {
                        int temp = Int16.Parse(item.Substring(startPos, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                        startPos += 4;
                        if (i == 0)
                        {
                            tempMax = temp;
                            tempMin = temp;
                        }
                        else
                        {
                            if (temp > tempMax)
                            {
                                tempMax = temp;
                                indexMaxTemp = i;
                            }
                            if (temp < tempMin)
                            {
                                tempMin = temp;
                                indexMinTemp = i;
                            }
                        }
                    }
                    dr[8] = ("Ｔ" + indexMaxTemp);
                    dr[9] = ("Ｔ" + indexMinTemp);

                    dt.Rows.Add(dr);
                }
                catch
                {
                    count--;
                }
            }

            // Assigned to DataTest, leaving Data as built by 解析数据0 in the same read.
            DataTest = dt;
        }

        /// <summary>
        /// Parses charge history into Data. Each record holds a length byte, a 6-byte start time, a
        /// 6-byte end time and a 2-byte capacity.
        /// </summary>
        private void 解析数据1(string str)
        {
            DataTable dt = new DataTable();

            string[] strSplit = new string[] { "AA55" };
            // This parser does not upper-case the input, so only upper-case "AA55" splits records
            // here.
            string[] datalist = str.Split(strSplit, StringSplitOptions.RemoveEmptyEntries);

            dt.Columns.Add("Index");
            dt.Columns.Add("Start Time");
            dt.Columns.Add("End Time");
            dt.Columns.Add("Charging capacity(Ah)");
            int count = 1;

            for (int j = 0; j < datalist.Length; j++)
            {
                try
                {
                    string item = datalist[j];
                    if (item.IndexOf("000102030405") >= 0) continue;
                    int startPos = 0;
                    ushort length = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    if (!CRC_str(item, length))
                    {

                        continue;
                    }
                    DataRow dr = dt.NewRow();
                    dr[0] = count;
                    count++;
                    startPos += 2;
                    // Start time: one byte each for year (plus 2000), month, day, hour, minute and
                    // second, printed without zero padding, such as "2023-5-7 8:3:9".
                    ushort yearold = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    int year = yearold + 2000;
                    int month = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    int day = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    int hour = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    int mintu = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    int second = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    string time = year + "-" + month + "-" + day + " " + hour + ":" + mintu + ":" + second;
                    dr[1] = time;


                    // End time follows immediately in the same 6-byte form.
                    ushort yearold2 = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    int year2 = yearold2 + 2000;
                    int month2 = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    int day2 = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    int hour2 = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    int mintu2 = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    int second2 = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    string time2 = year2 + "-" + month2 + "-" + day2 + " " + hour2 + ":" + mintu2 + ":" + second2;
                    dr[2] = time2;

                    // Capacity arrives as a high byte then a low byte.
                    ushort capacityHigh = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    ushort capacityLow = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    startPos += 2;
                    // Big-endian join, then ×0.01 Ah below: bytes 04 D2 give 1234, shown as 12.34.
                    int capacity = (capacityHigh << 8) | capacityLow;

                    dr[3] = (capacity * 0.01);
                    dt.Rows.Add(dr);
                }
                catch
                {
                    count--;
                }
            }
            Data = dt;
        }

        /// <summary>
        /// Turns a 16-bit alarm word into its decimal value followed by the names of the set bits
        /// in brackets, with the names joined by ";".
        /// </summary>
        private string 解析告警标志位(int warn)
        {
            string names = "";
            // Binary text padded to 16 characters, so character i is bit 15 - i and lines up with
            // WARN[i].
            string bits = System.Convert.ToString(warn, 2).PadLeft(16, '0');
            for (int i = 0; i < bits.Length; i++)
            {
                // Reserved bits are ignored even when set. For example, warn 0x8003 = 32771 sets
                // characters 0, 14 and 15, which gives TEMP_E, OCWCHG and OCWDSG.
                if (Int16.Parse(bits.Substring(i, 1)) == 1 && WARN[i].IndexOf("reserve") == -1) names += ";" + WARN[i];
            }
            // Drops the leading ";" and adds brackets only when at least one name matched; with no
            // names the result is the bare number.
            if (names != "") names = "[" + names.Substring(1) + "]";
            // For 0x8003 this returns "32771[TEMP_E;OCWCHG;OCWDSG]".
            return warn + names;
        }

        /// <summary>
        /// Combines the protection word and the state word into one text. All set protection bits
        /// are named from MARK, followed by the non-reserved state bits from STATE, under one
        /// bracket.
        /// </summary>
        private string 解析保护标志位(int mark, int state)
        {
            string names = "";
            string bits = System.Convert.ToString(mark, 2).PadLeft(16, '0');
            for (int i = 0; i < bits.Length; i++)
            {
                // Character i is bit 15 - i, so bit 0 (0x0001) is MARK[15], "OT_BatDSG".
                if (Int16.Parse(bits.Substring(i, 1)) == 1) names += ";" + MARK[i];
            }
            bits = System.Convert.ToString(state, 2).PadLeft(16, '0');
            // State bits use the same order; 0x0800 sets character 4, which is "CHG" in STATE.
            for (int i = 0; i < 16; i++)
            {
                if (Int16.Parse(bits.Substring(i, 1)) == 1 && STATE[i].IndexOf("reserve") == -1) names += ";" + STATE[i];
            }
            if (names != "") names = "[" + names.Substring(1) + "]";
            // Example: mark 1 and state 0x0800 give "1-2048[OT_BatDSG;CHG]".
            return mark + "-" + state + names;
        }

        /// <summary>
        /// Reads 6 time bytes starting at startPos, writes their text to date, and returns the
        /// position just after them (startPos + 12).
        /// </summary>
        private int 解析时间(string item, int startPos, out string date)
        {
            ushort yearold = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            startPos += 2;
            int year = yearold + 2000;
            int month = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            startPos += 2;
            int day = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            startPos += 2;
            int hour = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            startPos += 2;
            int mintu = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            startPos += 2;
            int second = ushort.Parse(item.Substring(startPos, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            startPos += 2;
            // Zero year and month bytes mean the remaining four bytes form a count rather than a
            // calendar date.
            if (yearold == 0 && month == 0)
            {
                // day << 24 can overflow int to a negative number when day is 0x80 or more. The
                // cast to long sign-extends it, and the mask brings back the unsigned 32-bit
                // value. Bytes 00 00 00 01 02 03 give 0x00010203 = 66051.
                long count = ((long)(day << 24 | hour << 16 | mintu << 8 | second)) & 0xffffffff;
                date = count.ToString() ?? "";
            }
            else
            {
                // Calendar form, with the year byte plus 2000 and no zero padding: 17 05 07 08 03
                // 09 gives "2023-5-7 8:3:9".
                date = year + "-" + month + "-" + day + " " + hour + ":" + mintu + ":" + second;
            }

            return startPos;
        }

        public void Test()
        {
        }

        /// <summary>
        /// Starts the alarm/protection read unless a read or export is already running.
        /// </summary>
        public void ReadAlarmData()
        {
            if (ShowLoading) return;
            ShowLoading = true;
            // The read and parse run off the UI thread so the window stays responsive during the
            // device transfer.
            Task.Run(() => { 读取告警保护数据(); });
        }

        public void ReadChargeData()
        {
            if (ShowLoading) return;
            ShowLoading = true;
            Task.Run(() => { 读取充电履历(); });
        }

        public void ReadChargeRunData()
        {
            if (ShowLoading) return;
            ShowLoading = true;
            Task.Run(() => { 读取充放电运行数据(); });
        }

        public void ReadChargeRunData2()
        {
            if (ShowLoading) return;
            ShowLoading = true;
            Task.Run(() => { 读取充放电运行数据2(); });
        }

        /// <summary>
        /// Runs on a worker thread: one IComm read, then the table builds, then the busy flag is
        /// cleared.
        /// </summary>
        private void 读取告警保护数据()
        {
            // The raw result is a string of AA55-prefixed hex records that the parsers below
            // split.
            string s = Comm.读告警_保护数据(BMSID,200, 10);
            解析数据0(s);
            // The summary table is built from the same string only when BoolReadAlarmData is set,
            // so DataTest can hold results from an older read.
            if (BoolReadAlarmData)
            {
                解析数据Test(s);
            }
            ShowLoading = false;
        }

        /// <summary>
        /// Worker for ReadChargeData: charge history goes through 解析数据1 into Data.
        /// </summary>
        private void 读取充电履历()
        {
            string s = Comm.读充电数据(BMSID, 200, 10);
            解析数据1(s);
            ShowLoading = false;
        }

        /// <summary>
        /// Worker for ReadChargeRunData: run data in the fixed 13-column format goes through 解析数据2.
        /// </summary>
        private void 读取充放电运行数据()
        {
            string s = Comm.读充放电运行数据(BMSID, 200, 10);
            解析数据2(s);
            ShowLoading = false;
        }

        /// <summary>
        /// Worker for ReadChargeRunData2: run data with per-cell voltages goes through 解析数据3.
        /// </summary>
        private void 读取充放电运行数据2()
        {
            string s = Comm.读充放电运行数据2(BMSID, 200, 10);
            解析数据3(s);
            ShowLoading = false;
        }

        /// <summary>
        /// Asks for a target file on the UI thread and then writes Data on a worker thread. Nothing
        /// happens when a job is running or the dialog is cancelled.
        /// </summary>
        public void ExportData()
        {
            if (ShowLoading) return;
            Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();
            sfd.Filter = "Excel文件|*.xlsx";
            // The suggested file name is the pack serial from AppConfig with an .xlsx extension.
            sfd.FileName = AppConfig.PACK_SN + ".xlsx";
            // ShowDialog returns a nullable bool; false and null both mean no file was chosen, and
            // only true starts the export.
            if ((bool)sfd.ShowDialog())
            {
                ShowLoading = true;
                Task.Run(() => { Export(sfd.FileName); });
            }
        }

        /// <summary>
        /// Runs on a worker thread and writes the current Data table either as a workbook or, for
        /// large tables, as CSV.
        /// </summary>
        private void Export(string path)
        {
            try
            {
                int count = Data.Rows.Count;
                ExcelTool excel = new ExcelTool(path);
                // Tables over 55000 rows are written as CSV next to the chosen path instead of
                // into the workbook.
                if (count > 55000)
                {

                    // Each ".xlsx", then each ".xls", in the path becomes ".csv", so "pack.xlsx"
                    // turns into "pack.csv".
                    excel.SaveCSV(Data, path.Replace(".xlsx", ".csv").Replace(".xls", ".csv"));

                }
                else
                {
                    // Smaller tables go to a sheet named "Sheet1" of the chosen workbook.
                    excel.DataTableToExcel(Data, "Sheet1", true);
                }
            }
            catch (Exception ex)
            {
                // The error box must be shown on the UI thread, since this method runs on a worker
                // thread.
                Stylet.Execute.OnUIThread(() => { ZdfFlatUI.ZMessageBox.Show(ex.Message, "", ZdfFlatUI.EnumPromptType.Error); });
            }
        
            // Cleared after both success and failure, so the next read or export is accepted.
            ShowLoading = false;
        }

        /// <summary>
        /// Same dialog as ExportData, but it writes DataTest, the summary built by 解析数据Test.
        /// </summary>
        public void ExportTestData()
        {
            if (ShowLoading) return;
            Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();
            sfd.Filter = "Excel文件|*.xlsx";
            sfd.FileName = AppConfig.PACK_SN + ".xlsx";
            if ((bool)sfd.ShowDialog())
            {
                ShowLoading = true;
                Task.Run(() => { ExportTest(sfd.FileName); });
            }
        }

        /// <summary>
        /// Always writes CSV, whatever the row count, using the chosen name with its Excel
        /// extension replaced by ".csv".
        /// </summary>
        private void ExportTest(string path)
        {
            try
            {
                ExcelTool excel = new ExcelTool(path);
                excel.SaveCSV(DataTest, path.Replace(".xlsx", ".csv").Replace(".xls", ".csv"));
            }
            catch (Exception ex)
            {
                Stylet.Execute.OnUIThread(() => { ZdfFlatUI.ZMessageBox.Show(ex.Message, "", ZdfFlatUI.EnumPromptType.Error); });
            }
            ShowLoading = false;
        }
    }
}
