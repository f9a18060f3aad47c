/*
 * Tests run the program's entry point with command-line arguments inside a temporary folder that
 * is new for each test instance. Each test builds its .xlsx or .xls workbook there and compares
 * the written .csv or tab-list file line by line. xUnit creates a new instance for every test, so
 * the constructor creates the folder and Dispose deletes it.
 */
using System;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.Util;
using OfficeOpenXml;
using Xunit;
namespace lorrotec
{
    // Each job runs through the program's entry point, as a user's command line does.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The "N" format writes the Guid as 32 hex digits without dashes, which gives every
        /// instance a folder name of its own.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "excel_converter_" + Guid.NewGuid().ToString("N"));

        public JobTests() { Directory.CreateDirectory(_folder); }

        /// <summary>
        /// The recursive delete also removes the generated .csv and .xlsx files.
        /// </summary>
        public void Dispose() { Directory.Delete(_folder, true); }

        private static string run(params string[] args)
        {
            // The console is saved and restored in finally, so a throwing run does not leave later
            // output going into a discarded StringWriter.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // Wrapping args in object[] passes the whole array as Main's single parameter; passed
            // bare, the string[] would be taken as the parameter list itself.
            try { typeof(excelXLSX).Assembly.EntryPoint.Invoke(null, new object[] { args }); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        private string path(string _name) { return Path.Combine(_folder, _name); }

        private string[] lines(string _name) { return File.ReadAllLines(path(_name)); }

        // Used range B2:D4; B4:C4 merged; C3 holds a line break; a second sheet "Склад", a third "Пусто" with no cells.
        private string makeXLSX()
        {
            using (ExcelPackage package = new ExcelPackage())
            {
                ExcelWorksheet ws = package.Workbook.Worksheets.Add("Товары");
                ws.Cells["B2"].Value = "Код"; ws.Cells["C2"].Value = "Имя"; ws.Cells["D2"].Value = "Цена";
                ws.Cells["B3"].Value = 1; ws.Cells["C3"].Value = "Стол\nбольшой"; ws.Cells["D3"].Value = 12.5;
                // Only B4 holds a value; the -copyMerged run expects C4 to repeat it
                // ("Группа|Группа|x").
                ws.Cells["B4"].Value = "Группа"; ws.Cells["B4:C4"].Merge = true; ws.Cells["D4"].Value = "x";
                package.Workbook.Worksheets.Add("Склад").Cells["A1"].Value = "остаток";
                package.Workbook.Worksheets.Add("Пусто");
                package.SaveAs(new FileInfo(path("goods.xlsx")));
            }
            return path("goods.xlsx");
        }

        // Sheets "Лист1" and "Второй"; A2 is a date shown as dd.mm.yyyy; A3:C3 merged.
        private string makeXLS()
        {
            HSSFWorkbook workbook = new HSSFWorkbook();
            NPOI.SS.UserModel.ISheet sheet = workbook.CreateSheet("Лист1");
            NPOI.SS.UserModel.IRow row = sheet.CreateRow(0);
            row.CreateCell(0).SetCellValue("Дата"); row.CreateCell(1).SetCellValue("Число"); row.CreateCell(2).SetCellValue("Итог");
            row = sheet.CreateRow(1);
            NPOI.SS.UserModel.ICell date = row.CreateCell(0);
            // The date is stored as a number, and the dd.mm.yyyy format makes the exported CSV
            // show "31.12.2023".
            date.SetCellValue(new DateTime(2023, 12, 31));
            date.CellStyle = workbook.CreateCellStyle();
            date.CellStyle.DataFormat = workbook.CreateDataFormat().GetFormat("dd.mm.yyyy");
            row.CreateCell(1).SetCellValue(7);
            row.CreateCell(2).SetCellFormula("B2*2");
            sheet.CreateRow(2).CreateCell(0).SetCellValue("Объединено");
            sheet.AddMergedRegion(new CellRangeAddress(2, 2, 0, 2));
            // convertXLSX copies only cached formula results, so this stores 14 (7*2) for B2*2 in
            // the file.
            workbook.GetCreationHelper().CreateFormulaEvaluator().EvaluateAll();
            workbook.CreateSheet("Второй");
            using (FileStream fs = File.Create(path("old.xls"))) workbook.Write(fs);
            return path("old.xls");
        }

        [Fact]
        public void Help()
        {
            Assert.Equal("-help для помощи по программе", run().Trim());
            Assert.Contains("-destfolder папка", run("-help"));
        }

        [Fact]
        public void ExportXLSX()
        {
            string source = makeXLSX();
            run(source);
            // Output starts at the used range B2, so no empty leading row or column appears; the
            // line break in C3 becomes a space.
            Assert.Equal(new[] { "Код;Имя;Цена", "1;Стол большой;12.5", "Группа;;x" }, lines("goods.csv"));

            Directory.CreateDirectory(path("out"));
            run(source, "-delimiter", "|", "-copyMerged", "-destfolder", path("out"));
            Assert.Equal(new[] { "Код|Имя|Цена", "1|Стол большой|12.5", "Группа|Группа|x" }, lines(Path.Combine("out", "goods.csv")));

            run(source, "-table", "Склад");
            Assert.Equal(new[] { "остаток" }, lines("goods.csv"));

            run(source, "-table", "Пусто");
            // An empty sheet exported with default options is expected to produce a file with no
            // lines.
            Assert.Empty(lines("goods.csv"));
        }

        [Fact]
        public void Headers()
        {
            string source = makeXLSX();
            run(source, "-headers", "2");
            Assert.Equal(new[] { "1;Стол большой;12.5" }, lines("goods.csv"));
            run(source, "-headers", "-1");
            // F_2..F_4 match the column numbers 2 to 4 of B:D.
            Assert.Equal(new[] { "F_2;F_3;F_4" }, lines("goods.csv"));
            run(source, "-table", "Пусто", "-headers", "0");
            // With -headers 0, the same empty sheet is expected to yield one empty line instead of
            // none.
            Assert.Equal(new[] { "" }, lines("goods.csv"));
        }

        [Fact]
        public void TableList()
        {
            run(makeXLSX(), "-tableList");
            // A delimiter is expected after every sheet name, the last one included.
            Assert.Equal(new[] { "Товары;Склад;Пусто;" }, lines("goods_tabList.csv"));
            run(makeXLS(), "-tableList");
            Assert.Equal(new[] { "Лист1;Второй;" }, lines("old_tabList.csv"));
        }

        [Fact]
        public void ExportXLS()
        {
            run(makeXLS(), "-copyMerged");
            // The .xls source is expected to leave its converted .xlsx beside it.
            Assert.True(File.Exists(path("old.xlsx")));
            Assert.Equal(new[] { "Дата;Число;Итог", "31.12.2023;7;14", "Объединено;Объединено;Объединено" }, lines("old.csv"));
        }

        [Fact]
        public void NothingWritten()
        {
            run(makeXLSX(), "-table", "Нет");
            Assert.False(File.Exists(path("goods.csv")));
            run(path("missing.xls"));
            // Neither the missing sheet "Нет" nor the missing source file adds a file, so only
            // makeXLSX's workbook remains.
            Assert.Equal(new[] { path("goods.xlsx") }, Directory.GetFiles(_folder));
        }
    }
}
