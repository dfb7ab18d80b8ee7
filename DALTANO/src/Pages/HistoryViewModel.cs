/*
 * Lists the files in a DB folder under the application directory, loads the chosen file's rows and
 * charge statistics through SQLCommand, and exports the loaded table to Excel or CSV. Listing,
 * loading and export each run on a background task, and each sets ShowLoading to Visible before
 * starting and to Hidden when done.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using ExcelHelper;
using DALTANO.SQL;
using Microsoft.Win32;
using Stylet;

namespace DALTANO.Pages
{
    public class HistoryViewModel : Screen
    {
        public BindableCollection<FileInfo> dbs
        {
            get => _dbs;
            set
            {
                if (Equals(_dbs, value))
                    return;
                _dbs = value;
                this.OnPropertyChanged(nameof(dbs));
            }
        }

        public FileInfo curFile;
        BindableCollection<FileInfo> _dbs = new BindableCollection<FileInfo>();
        /// <summary>
        /// Folder under the base directory; RefreshDbs creates it if it is missing.
        /// </summary>
        string rootdir = AppDomain.CurrentDomain.BaseDirectory + @"DB\";

        /// <summary>
        /// Selecting a file loads its data at once; setting null only clears the selection, because
        /// GetData returns early and the old table stays.
        /// </summary>
        public FileInfo CurFile
        {
            get => curFile;
            set
            {
                if (Equals(curFile, value))
                    return;
                curFile = value;


                this.OnPropertyChanged(nameof(CurFile));

                GetData();
            }
        }

        private DataTable _dt;

        public DataTable dt
        {
            get => _dt;
            set
            {
                if (Equals(_dt, value))
                    return;
                _dt = value;
                this.OnPropertyChanged(nameof(dt));
            }
        }

        /// <summary>
        /// Starts Visible, so the loading state shows until the first refresh or data load hides
        /// it.
        /// </summary>
        private Visibility _showLoading = Visibility.Visible;

        public Visibility ShowLoading
        {
            get => _showLoading;
            set
            {
                if (_showLoading == value)
                    return;
                _showLoading = value;
                this.OnPropertyChanged(nameof(ShowLoading));
            }
        }


        public void RefreshDbFiles()
        {
            ShowLoading = Visibility.Visible;
            Task.Run(() =>
            {
                RefreshDbs();
            });
        }

        /// <summary>
        /// Clearing first makes a refresh replace the list. Every file in the folder is listed,
        /// whatever its extension; the DirectoryInfo can be made before the folder exists because
        /// it is read only after the folder has been created.
        /// </summary>
        private void RefreshDbs()
        {
            dbs.Clear();

            DirectoryInfo root = new DirectoryInfo(rootdir);
            if (!Directory.Exists(rootdir))
            {
                Directory.CreateDirectory(rootdir);
            }

            foreach (FileInfo fileInfo in root.GetFiles())
            {
                dbs.Add(fileInfo);
            }

            ShowLoading = Visibility.Hidden;
        }

        public void OnClickFindButton()
        {
            RefreshDbFiles();
        }

        private void GetData()
        {
            if (CurFile == null)
                return;
            ShowLoading = Visibility.Visible;
            Task.Run(() =>
            {
                RefreshData();
            });
        }

        /// <summary>
        /// The first row of the statistics supplies, in columns 0 to 3, charge, discharge, start
        /// time and end time; a null result or no rows shows zero amounts and empty times.
        /// </summary>
        private void RefreshData()
        {
            dt = SQLCommand.FindData(CurFile.FullName);
            var statistics = SQLCommand.FindStatisticsData(CurFile.FullName);
            if (statistics != null && statistics.Rows.Count > 0)
            {
                Charge = "充电量: " + statistics.Rows[0][0].ToString() + " Ah";
                Discharge = "放电量: " + statistics.Rows[0][1].ToString() + " Ah";
                STime = "Start time: " + statistics.Rows[0][2].ToString();
                ETime = "End time: " + statistics.Rows[0][3].ToString();
            }
            else
            {
                Charge = "充电量: 0Ah";
                Discharge = "放电量: 0Ah";
                STime = "Start time: ";
                ETime = "End time: ";
            }

            ShowLoading = Visibility.Hidden;
        }

        private string charge;

        public string Charge
        {
            get => charge;
            set
            {
                if (string.Equals(charge, value, StringComparison.Ordinal))
                    return;
                charge = value;
                this.OnPropertyChanged(nameof(Charge));
            }
        }

        private string discharge;

        public string Discharge
        {
            get => discharge;
            set
            {
                if (string.Equals(discharge, value, StringComparison.Ordinal))
                    return;
                discharge = value;
                this.OnPropertyChanged(nameof(Discharge));
            }
        }

        private string sTime;

        public string STime
        {
            get => sTime;
            set
            {
                if (string.Equals(sTime, value, StringComparison.Ordinal))
                    return;
                sTime = value;
                this.OnPropertyChanged(nameof(STime));
            }
        }

        private string eTime;

        public string ETime
        {
            get => eTime;
            set
            {
                if (string.Equals(eTime, value, StringComparison.Ordinal))
                    return;
                eTime = value;
                this.OnPropertyChanged(nameof(ETime));
            }
        }


        /// <summary>
        /// Cancelling the save dialog does nothing.
        /// </summary>
        public void ExportData()
        {
            // Nothing is exported before a database file has been chosen and loaded.
            if (dt == null)
            {
                ZdfFlatUI.ZMessageBox.Show("请选择文件");
                return;
            }
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = @"Excel文件|*.xlsx;*.csv";
            if (sfd.ShowDialog().Value)
            {
                ShowLoading = Visibility.Visible;

                Task.Run(() => { Export(sfd.FileName); });
            }
        }

        /// <summary>
        /// More than 55000 rows are written as CSV, with the extension in the path changed:
        /// "log.xlsx" becomes "log.csv", and a ".xls" path likewise. Smaller tables go to Sheet1 of
        /// a workbook at path. Errors are shown on the UI thread, and the loading state is hidden
        /// either way.
        /// </summary>
        public void Export(string path)
        {
            try
            {
                var count = dt.Rows.Count;

                ExcelTool excelTool = new ExcelTool(path);
                if (count > 55000)
                {
                    excelTool.SaveCSV(dt,
                        path.Replace(".xlsx", ".csv").Replace(".xls", ".csv"));
                }
                else
                {
                    excelTool.DataTableToExcel(dt, "Sheet1", true);
                }
            }
            catch (Exception ex)
            {
                Execute.OnUIThread(() => { ZdfFlatUI.ZMessageBox.Show(ex.Message, "", ZdfFlatUI.EnumPromptType.Error); });
            }
            ShowLoading = Visibility.Hidden;
        }
    }
}
