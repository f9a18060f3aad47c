using System;
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using OfficeOpenXml;
namespace lorrotec
{
    /// <summary>
    /// Reads the old binary .xls format with NPOI; EPPlus reads only .xlsx, so Main first converts
    /// an .xls into an .xlsx with convertXLSX and exports that.
    /// </summary>
    public static class excelXLS
    {
        private static HSSFWorkbook openXLS(string _path)
        {
            using (FileStream fs = new FileStream(_path, FileMode.Open, FileAccess.Read))
            {
                return new HSSFWorkbook(fs);
            }
        }
        /// <summary>
        /// Returns the names of all sheets in workbook order; Main writes them to the _tabList
        /// file.
        /// </summary>
        public static List<string> getTabList(string _path)
        {
            List<string> tl = new List<string>();
            HSSFWorkbook workbook = openXLS(_path);
            for (int n = 0; n < workbook.NumberOfSheets; n++)
            {
                tl.Add(workbook.GetSheetName(n));
            }
            return tl;
        }
        /// <summary>
        /// Writes the whole workbook as an .xlsx at _targetPath: every sheet under its name and in
        /// its order, the cell values (a formula gives its cached result), the number formats of
        /// numeric cells and the merged ranges. Returns false when the source file is missing or
        /// is not a readable .xls.
        /// </summary>
        public static bool convertXLSX(string _sourcePath, string _targetPath)
        {
            if (File.Exists(_sourcePath) == false) return false;
            HSSFWorkbook workbook;
            try
            {
                workbook = openXLS(_sourcePath);
            }
            catch (Exception)
            {
                return false;
            }
            using (ExcelPackage package = new ExcelPackage())
            {
                for (int n = 0; n < workbook.NumberOfSheets; n++)
                {
                    ISheet sheet = workbook.GetSheetAt(n);
                    ExcelWorksheet workSheet = package.Workbook.Worksheets.Add(sheet.SheetName);
                    // NPOI rows and columns count from 0, EPPlus cells from 1.
                    for (int row = sheet.FirstRowNum; row <= sheet.LastRowNum; row++)
                    {
                        IRow r = sheet.GetRow(row);
                        if (r == null) continue;
                        foreach (ICell cell in r.Cells)
                        {
                            ExcelRange target = workSheet.Cells[row + 1, cell.ColumnIndex + 1];
                            CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                            if (type == CellType.String) target.Value = cell.StringCellValue;
                            else if (type == CellType.Boolean) target.Value = cell.BooleanCellValue;
                            else if (type == CellType.Numeric)
                            {
                                target.Value = cell.NumericCellValue;
                                // формат числа, чтобы дата выглядела как в исходном листе
                                target.Style.Numberformat.Format = cell.CellStyle.GetDataFormatString();
                            }
                        }
                    }
                    for (int m = 0; m < sheet.NumMergedRegions; m++)
                    {
                        CellRangeAddress region = sheet.GetMergedRegion(m);
                        workSheet.Cells[region.FirstRow + 1, region.FirstColumn + 1, region.LastRow + 1, region.LastColumn + 1].Merge = true;
                    }
                }
                package.SaveAs(new FileInfo(_targetPath));
            }
            return true;
        }
    }
}
