/*
 * Checks ExcelTool's two exports on a small two-column, two-row table. The xlsx is written, then
 * read back with NPOI to check its cells. The CSV is checked byte by byte for a UTF-8 BOM and then
 * line by line. Each test writes to a random temp file and deletes it in finally.
 */
using System.Data;
using System.IO;
using System.Text;
using ExcelHelper;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace DALTANO.Tests
{
    /// <summary>
    /// The history and alarm exports.
    /// </summary>
    public class ExcelToolTests
    {
        /// <summary>
        /// The column names hold non-ASCII characters (CJK and ℃), which is what makes the encoding
        /// checks meaningful.
        /// </summary>
        private static DataTable Table()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("时间");
            dt.Columns.Add("温度1(℃)");
            dt.Rows.Add("2026-01-02 03:04:05", "25");
            dt.Rows.Add("2026-01-02 03:04:07", "26");
            return dt;
        }

        [Fact]
        public void AnXlsxExportHoldsTheHeaderAndEveryRow()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
            try
            {
                // With true passed, the count is 3: one header row plus two data rows, matching
                // the header in row 0 and the second data row in row 2.
                int count = new ExcelTool(path).DataTableToExcel(Table(), "Sheet1", true);

                Assert.Equal(3, count);
                using (FileStream fs = File.OpenRead(path))
                {
                    ISheet sheet = new XSSFWorkbook(fs).GetSheet("Sheet1");
                    // Columns added without a type are strings, so every cell comes back as a
                    // string cell.
                    Assert.Equal("温度1(℃)", sheet.GetRow(0).GetCell(1).StringCellValue);
                    Assert.Equal("26", sheet.GetRow(2).GetCell(1).StringCellValue);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ACsvExportIsUtf8WithBom()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".csv");
            try
            {
                new ExcelTool(path).SaveCSV(Table(), path);

                byte[] bytes = File.ReadAllBytes(path);
                // EF BB BF is the UTF-8 byte order mark.
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, new[] { bytes[0], bytes[1], bytes[2] });
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                // Fields are joined by commas without quoting.
                Assert.Equal("时间,温度1(℃)", lines[0]);
                Assert.Equal("2026-01-02 03:04:05,25", lines[1]);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
