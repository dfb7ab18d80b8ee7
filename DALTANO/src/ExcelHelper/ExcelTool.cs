using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace ExcelHelper
{
    /// <summary>
    /// Writes a DataTable to an Excel file (NPOI) or to a CSV file.
    /// </summary>
    public class ExcelTool
    {
        private readonly string fileName;

        /// <summary>
        /// 构造函数; only stores the path that DataTableToExcel writes to.
        /// </summary>
        /// <param name="fileName">文件路径</param>
        public ExcelTool(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// 将DataTable数据导入到excel中. The file is replaced. ".xls" gives an Excel 97-2003
        /// workbook, ".csv" goes to SaveCSV (always with a header row), anything else an .xlsx
        /// workbook. Every value is written as text.
        /// </summary>
        /// <param name="data">要导入的数据</param>
        /// <param name="sheetName">要导入的excel的sheet的名称</param>
        /// <param name="isColumnWritten">DataTable的列名是否要导入</param>
        /// <returns>导入数据行数(包含列名那一行)</returns>
        public int DataTableToExcel(DataTable data, string sheetName, bool isColumnWritten)
        {
            string ext = (Path.GetExtension(fileName) ?? "").ToLowerInvariant();
            if (ext == ".csv")
            {
                SaveCSV(data, fileName);
                return data.Rows.Count + 1;
            }

            IWorkbook workbook;
            if (ext == ".xls")
            {
                workbook = new HSSFWorkbook();
            }
            else
            {
                workbook = new XSSFWorkbook();
            }

            ISheet sheet = workbook.CreateSheet(sheetName);
            int count = 0;
            if (isColumnWritten)
            {
                IRow row = sheet.CreateRow(count);
                for (int j = 0; j < data.Columns.Count; j++)
                {
                    row.CreateCell(j).SetCellValue(data.Columns[j].ColumnName);
                }
                count++;
            }

            for (int i = 0; i < data.Rows.Count; i++)
            {
                IRow row = sheet.CreateRow(count);
                for (int j = 0; j < data.Columns.Count; j++)
                {
                    row.CreateCell(j).SetCellValue(data.Rows[i][j].ToString());
                }
                count++;
            }

            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(fs);
            }
            workbook.Close();
            return count;
        }

        /// <summary>
        /// 保存为CSV文件: a header row of the column names, then one line per row, UTF-8 with
        /// BOM so Excel shows the Chinese names and ℃. Fields holding a comma, a quote or a line
        /// break are quoted.
        /// </summary>
        /// <param name="dt">数据</param>
        /// <param name="path">文件路径</param>
        public void SaveCSV(DataTable dt, string path)
        {
            using (StreamWriter sw = new StreamWriter(path, false, new UTF8Encoding(true)))
            {
                sw.WriteLine(string.Join(",", dt.Columns.Cast<DataColumn>().Select(c => CsvField(c.ColumnName))));
                foreach (DataRow row in dt.Rows)
                {
                    sw.WriteLine(string.Join(",", row.ItemArray.Select(v => CsvField(v.ToString()))));
                }
            }
        }

        private static string CsvField(string s)
        {
            if (s.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) < 0)
            {
                return s;
            }
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
    }
}
