using System;
using System.IO;
using Common;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace SoftstarterServiceTool
{
    /// <summary>
    /// The troubleshooting report's spreadsheet, written with NPOI as an Excel 97-2003 file
    /// (.xls): XLstart makes the workbook, xlNewWorkBook its sheet, xlPrintBufCol writes cells and
    /// xlPrintOut saves the file. Nothing is shown or printed.
    /// </summary>
    public class Excel
    {
        private HSSFWorkbook objWorkbook;
        private ISheet objSheet;

        public bool XLstart()
        {
            objWorkbook = new HSSFWorkbook();
            return true;
        }

        public bool xlNewWorkBook()
        {
            objSheet = objWorkbook.CreateSheet("Troubleshooting Report");
            return true;
        }

        /// <summary>
        /// Writes the values down column col (0-based), starting at row row.
        /// </summary>
        public void xlPrintBufCol(string[] values, int row, int col)
        {
            for (int i = 0; i < values.Length; i++)
            {
                IRow sheetRow = objSheet.GetRow(row + i) ?? objSheet.CreateRow(row + i);
                sheetRow.CreateCell(col).SetCellValue(values[i]);
            }
        }

        /// <summary>
        /// Saves the workbook to filePath; false when it cannot be written. show asks for Excel to
        /// be shown as well, which no caller does.
        /// </summary>
        public bool xlPrintOut(bool show, string filePath)
        {
            try
            {
                using (FileStream file = File.Create(filePath))
                {
                    objWorkbook.Write(file);
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex, false);
                return false;
            }

            return true;
        }
    }
}
