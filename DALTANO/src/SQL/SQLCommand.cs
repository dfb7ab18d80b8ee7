using System;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using DALTANO.Bean;
using Stylet;

namespace DALTANO.SQL
{
    /// <summary>
    /// 采集数据库. Each run gets its own SQLite file with two tables:
    /// Samples (Time, Items, Faults, States, Cells, Data), one row per poll, and
    /// Statistics (Charge, Discharge, STime, ETime), one row at the end of a run.
    /// The inserts write to the file last opened by CreateNewDB.
    /// </summary>
    public static class SQLCommand
    {
        private static readonly object locker = new object();

        /// <summary>
        /// 当前数据库文件; null until CreateNewDB is called.
        /// </summary>
        private static string dbFile;

        /// <summary>
        /// 新建数据库. Creates the file and both tables if they do not exist yet (a name used
        /// again appends to the old file), and makes it the target of the inserts that follow.
        /// </summary>
        /// <param name="path">文件路径, no extension</param>
        public static void CreateNewDB(string path)
        {
            lock (locker)
            {
                using (SQLiteConnection conn = Open(path, false))
                {
                    Execute(conn, "CREATE TABLE IF NOT EXISTS Samples (Time TEXT, Items TEXT, Faults TEXT, States TEXT, Cells TEXT, Data TEXT)");
                    Execute(conn, "CREATE TABLE IF NOT EXISTS Statistics (Charge REAL, Discharge REAL, STime TEXT, ETime TEXT)");
                }
                dbFile = path;
            }
        }

        /// <summary>
        /// 保存一次采集的数据. Items are stored as "Key=Value" joined by "; ", the fault and state
        /// bits as 16 digits (bit 15 first, as the callers fill them), the cells as values joined
        /// by ",", and data is the raw reply.
        /// </summary>
        /// <param name="items">数据项</param>
        /// <param name="faultBits">故障状态位</param>
        /// <param name="stateBits">运行状态位</param>
        /// <param name="cells">单体电压</param>
        /// <param name="data">原始数据</param>
        public static void InsertData(BindableCollection<BMSDataItem> items, short[] faultBits, short[] stateBits, short[] cells, string data)
        {
            string itemsText = items == null ? "" : string.Join("; ", items.Select(x => x.Key + "=" + x.Value.ToString(CultureInfo.InvariantCulture)));
            string faultsText = faultBits == null ? "" : string.Concat(faultBits);
            string statesText = stateBits == null ? "" : string.Concat(stateBits);
            string cellsText = cells == null ? "" : string.Join(",", cells);

            lock (locker)
            {
                using (SQLiteConnection conn = Open(CurrentFile(), false))
                using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO Samples (Time, Items, Faults, States, Cells, Data) VALUES (@Time, @Items, @Faults, @States, @Cells, @Data)", conn))
                {
                    cmd.Parameters.AddWithValue("@Time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@Items", itemsText);
                    cmd.Parameters.AddWithValue("@Faults", faultsText);
                    cmd.Parameters.AddWithValue("@States", statesText);
                    cmd.Parameters.AddWithValue("@Cells", cellsText);
                    cmd.Parameters.AddWithValue("@Data", data ?? "");
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 保存统计数据: the run's start and end time and its charge and discharge totals.
        /// </summary>
        public static void InsertStatisticsData(string sTime, string eTime, double charge, double discharge)
        {
            lock (locker)
            {
                using (SQLiteConnection conn = Open(CurrentFile(), false))
                using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO Statistics (Charge, Discharge, STime, ETime) VALUES (@Charge, @Discharge, @STime, @ETime)", conn))
                {
                    cmd.Parameters.AddWithValue("@Charge", charge);
                    cmd.Parameters.AddWithValue("@Discharge", discharge);
                    cmd.Parameters.AddWithValue("@STime", sTime ?? "");
                    cmd.Parameters.AddWithValue("@ETime", eTime ?? "");
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 查询采集数据: all rows of Samples in the order they were written.
        /// </summary>
        /// <param name="dbFile">数据库文件</param>
        public static DataTable FindData(string dbFile)
        {
            return Query(dbFile, "SELECT Time, Items, Faults, States, Cells, Data FROM Samples ORDER BY rowid");
        }

        /// <summary>
        /// 查询统计数据. The columns are, in this order, Charge, Discharge, STime, ETime; no row
        /// when the run ended on errors.
        /// </summary>
        /// <param name="dbFile">数据库文件</param>
        public static DataTable FindStatisticsData(string dbFile)
        {
            return Query(dbFile, "SELECT Charge, Discharge, STime, ETime FROM Statistics ORDER BY rowid");
        }

        private static DataTable Query(string file, string sql)
        {
            // Not under the lock: reading an old file must not hold up a running collection.
            DataTable dt = new DataTable();
            using (SQLiteConnection conn = Open(file, true))
            using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(sql, conn))
            {
                adapter.Fill(dt);
            }
            return dt;
        }

        private static string CurrentFile()
        {
            if (dbFile == null)
            {
                throw new InvalidOperationException("No database: CreateNewDB has not been called.");
            }
            return dbFile;
        }

        /// <summary>
        /// Opens a connection to the file. With mustExist the file is not created when missing.
        /// </summary>
        private static SQLiteConnection Open(string file, bool mustExist)
        {
            SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder();
            sb.DataSource = file;
            sb.Version = 3;
            sb.FailIfMissing = mustExist;
            SQLiteConnection conn = new SQLiteConnection(sb.ToString());
            conn.Open();
            return conn;
        }

        private static void Execute(SQLiteConnection conn, string sql)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
            {
                cmd.ExecuteNonQuery();
            }
        }
    }
}
