/*
 * Converts one sheet of an Excel workbook into a delimited text file, or lists the workbook's
 * sheet names. Main takes the source path as the first argument and scans the remaining arguments
 * for options. It then either writes the sheet-name list or picks the .xlsx file to read: for
 * ".xls" input, excelXLS.convertXLSX first writes an .xlsx copy into the target folder, and any
 * other extension is read as it is. The excelXLSX methods open that file with EPPlus, find the
 * sheet by name through 1-based worksheet indexes, and write either all used rows or a single
 * header line, with each row's cells joined by the delimiter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OfficeOpenXml;
namespace lorrotec
{
    class xls2csv_app
    {
        /// <summary>
        /// With no arguments only a hint is printed, and nothing is read or written.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("-help для помощи по программе");
            }
            else
            {
                // "-help" is matched in any letter case, but only as the first argument, and it
                // prints usage and stops; anywhere else it is treated as an unknown option.
                if (args[0].ToLower() == "-help")
                {
                    Console.WriteLine("Конвертер из XLS");
                    Console.WriteLine("excel_converter имя_исходного_файла");
                    Console.WriteLine("-destfolder папка - папка выходного файла. если не указана он будет сохранен в директории исходного файла");
                    Console.WriteLine("-tableList - отменять все остальные ключи и сохраняет файл .csv со строкой имен таблиц");
                    Console.WriteLine("-table имя_таблицы - указать имя таблицы для экспорта - иначе активная(обычно первая)");
                    Console.WriteLine("-delimiter \"знак_разделителя\" - разделитель в CSV файле");
                    Console.WriteLine("-copyMerged - копировать значения в объединенной ячейке при записи. По умолчанию данные записываются только в первую ячейку диапазона");
                    Console.WriteLine("-headers номер строки - только указанная строка. если номер строки = 0 строка с заголовками полей");
                    Console.WriteLine("-help помощь по программе");
                }
                else
                {
                    string sourcePath = args[0];
                    string sourceFolder = Path.GetDirectoryName(sourcePath);
                    // A bare file name such as "data.xlsx" has an empty directory, so it becomes
                    // "<current dir>/data.xlsx"; this also makes the current directory the default
                    // output folder.
                    if (sourceFolder == "") {sourceFolder = Directory.GetCurrentDirectory();sourcePath=sourceFolder+Path.DirectorySeparatorChar+sourcePath;}
                    string delimiter = ";";
                    bool _isCopyMerged = false;
                    bool _isTableList = false;
                    string _tableName="";
                    // получаем данные аргументов.
                    bool _isUseHeaders = false;
                    int _headerRow = -1;
                    string target_folder = sourceFolder;
                    // Options are matched case-insensitively, unknown ones are ignored, and a
                    // repeated option overrides the earlier one.
                    for (int n = 1; n < args.Length; n++)
                    {
                        if (args[n].ToLower() == "-copymerged")
                        {
                            _isCopyMerged = true;
                        }
                        else if (args[n].ToLower() == "-delimiter")
                        {
                            // An option that needs a value but is the last argument is skipped,
                            // and the default stays in place.
                            if ((n+1) != args.Length)
                            {
                                n++;
                                delimiter = args[n];
                            }
                        }
                        else if (args[n].ToLower() == "-destfolder")
                        {
                            if ((n+1) != args.Length)
                            {
                                n++;
                                target_folder = args[n];
                            }
                        }
                        else if (args[n].ToLower()=="-tablelist") {
                            _isTableList = true;
                        }
                        else if (args[n].ToLower()=="-table") {
                            if ((n+1) != args.Length)
                            {
                                n++;
                                _tableName = args[n];
                            }
                        }
                        else if (args[n].ToLower()=="-headers")
                        {
                            if ((n+1) != args.Length)
                            {
                                // The value goes through int.Parse, so a non-numeric value throws
                                // FormatException and the program stops before anything is
                                // written.
                                n++;_headerRow = int.Parse(args[n]);_isUseHeaders = true;
                            }
                        }
                    }
                    // получаем имя исходного файла
                    string sourceNameOnly = Path.GetFileNameWithoutExtension(sourcePath);
                    string sourceExtension = Path.GetExtension(sourcePath);
                    if (_isTableList)
                    {
                        // The list file goes next to the other outputs, named "<source
                        // name>_tabList.csv".
                        string _pathTableList =target_folder+Path.DirectorySeparatorChar+sourceNameOnly+"_tabList.csv";
                        List<string> s;
                        if (sourceExtension.ToLower() == ".xls") s = excelXLS.getTabList(sourcePath);
                        else s = excelXLSX.getTabList(sourcePath);
                        using (StreamWriter sw = new StreamWriter(_pathTableList))
                        {
                            string _s = "";
                            for (int n = 0; n < s.Count; n++)
                            {
                                // Each name is followed by the delimiter, so the single line ends
                                // with one; for example, sheets "A" and "B" with ";" give "A;B;".
                                _s = _s + s[n] + delimiter; 
                            }
                            sw.WriteLine(_s);
                        }
                    }
                    else 
                    {
                    string sourceToConvert;
                    if (sourceExtension.ToLower() == ".xls") 
                    {
                        // The converted copy is written into the target folder, not the source
                        // folder, and is then used as the input for the CSV step.
                        sourceToConvert=target_folder+Path.DirectorySeparatorChar+sourceNameOnly+".xlsx";
                        // конвертируем если файл старого формата
                        bool isConverted = excelXLS.convertXLSX(sourcePath, sourceToConvert);
                        // если конвертация не проведена корректно выходим
                        if (!isConverted) return;
                    } 
                    else sourceToConvert = sourcePath;
                    // The output replaces the source extension with ".csv" in the target folder,
                    // overwriting any file of that name.
                    string targetpath = target_folder + Path.DirectorySeparatorChar+sourceNameOnly+".csv";
                    
                    //пишем файл для обработки в 1с
                    if (_isUseHeaders) {
                        excelXLSX.writeHeadersCSV(sourceToConvert, targetpath,delimiter,_isCopyMerged,_tableName,_headerRow);
                    }else{
                        excelXLSX.writeCSV(sourceToConvert, targetpath,delimiter,_isCopyMerged,_tableName);
                    }
                    }
                }
            }
        }
    }
    public static class excelXLSX
    {
        /// <summary>
        /// Returns the position in MergedCells of the first merged range that contains the given
        /// cell, or -1 if none does. For example, a range "B2:D3" contains row 3, column 4 (D3).
        /// Each call scans every merged range, so the cost grows with the number of merges on the
        /// sheet.
        /// </summary>
        private static int GetMergeCellIndex(ExcelWorksheet workSheet, int row, int column)
        {
            for (var i = 0; i < workSheet.MergedCells.Count; ++i)
            {
                var MergeCell = workSheet.Cells[workSheet.MergedCells[i]];

                if (MergeCell.Start.Row <= row && row <= MergeCell.End.Row &&
                    MergeCell.Start.Column <= column && column <= MergeCell.End.Column)
                {
                    // Found the cell in a merge cell area, return its index
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Returns the 1-based index of the first sheet whose name matches exactly
        /// (case-sensitive), or 0 when no sheet matches. An empty name selects sheet 1.
        /// </summary>
        public static int getTableIndex(ExcelPackage package,string _tableName) 
        {
            int tableIndex = 0;
            if (_tableName!="") 
            {
                for (int n = 0;n<package.Workbook.Worksheets.Count;n++) 
                {
                    // Worksheets is read with n+1 because the callers set the package to 1-based
                    // worksheet indexing.
                    if (package.Workbook.Worksheets[n+1].Name==_tableName) 
                    {
                        tableIndex = n+1;break;
                    }
                }
            } else 
            {
                tableIndex = 1;
            }
            return tableIndex;
        }
		/// <summary>
		/// Writes exactly one line: generated field names or the text of one sheet row, spread over
		/// the sheet's used columns. It returns false without writing anything when the source file
		/// is missing or the named sheet is not found.
		/// </summary>
		public static bool writeHeadersCSV(string _sourcePath,string _targetPath, string _delimiter,bool _isCopyMerged,string  _tableName,int _headerRow)
		{
			ExcelWorksheet workSheet;
			if (File.Exists(_sourcePath)==false) return false;
			using (ExcelPackage package = new ExcelPackage(new FileInfo(_sourcePath)))
			{
				package.Compatibility.IsWorksheets1Based = true;
				int _tableIndex = getTableIndex(package,_tableName);

				if (_tableIndex==0) return false;
				workSheet = package.Workbook.Worksheets[_tableIndex];
				// Dimension is the used range, so output starts at the first used row and column
				// rather than at A1. A sheet with no cells has no Dimension and gives an empty line.
				if (workSheet.Dimension == null) { File.WriteAllText(_targetPath, Environment.NewLine); return true; }
				int startRow = workSheet.Dimension.Start.Row;
				int endRow = workSheet.Dimension.End.Row;
				int startCol = workSheet.Dimension.Start.Column;
				int endCol = workSheet.Dimension.End.Column;
                string val =  "";
                string str = "";
                int _mergeIndex = -1;

				using (StreamWriter sw = new StreamWriter(_targetPath))
				{
                    // With -1, no sheet row is read, and names are built from the column numbers
                    // of the used range; for example, columns B..D give "F_2;F_3;F_4".
                    if (_headerRow == -1)
                    {
                        for (int n = startCol; n <= endCol; n++)
                        {
                            if (n < endCol)
                            {
                                str = str + "F_" + n.ToString() + _delimiter;
                            }
                            else
                            {
                                str = str + "F_" + n.ToString();
                            }
                        }
                    }
                    else 
                    {
                        // The row number given is shifted by one, so "-headers 0" reads sheet row
                        // 1 and "-headers 4" reads sheet row 5.
                        ++_headerRow;
                        for (int n = startCol; n <= endCol; n++)
                        {
                            // встречена значениею объединенной ячейки
                            if (workSheet.Cells[_headerRow, n].Merge)
                            {
                                // With the copy option, every cell of a merged range gets the text
                                // of the range's top-left cell. Without it, only the top-left cell
                                // carries the text, and the other cells of the range come out
                                // empty.
                                if (_isCopyMerged)
                                {
                                    _mergeIndex = GetMergeCellIndex(workSheet, _headerRow, n);
                                    if (_mergeIndex > -1)
                                    {
                                        var AddressOfMergeCell = workSheet.MergedCells[_mergeIndex];
                                        var MergeCell = workSheet.Cells[AddressOfMergeCell];
                                        val = workSheet.Cells[MergeCell.Start.Address].Text.Trim();
                                    }
                                    else 
                                    {
                                        val = "";
                                    }
                                }
                                else
                                {
                                    val = workSheet.Cells[_headerRow, n].Text.Trim();
                                }
                            }
                            else
                            {
                                val = workSheet.Cells[_headerRow, n].Text.Trim();
                            }
                            // A line break inside a cell would split one record over several lines
                            // of output, so it is turned into a space, whether "\r\n" or a lone "\n".
                            if (val.Contains("\r\n")) val = val.Replace("\r\n", " ");
                            val = val.Replace("\n", " ");

                            // The delimiter goes only between cells, so a line with three columns
                            // holds two delimiters and no trailing one.
                            if (n < endCol)
                            {
                                str = str + val + _delimiter;
                            }
                            else
                            {
                                str = str + val;
                            }
                        }
                    }
                    sw.WriteLine(str);
					sw.Close();
				}
			}
			return true;
		}
		/// <summary>
		/// Writes every row of the used range, one line per row, with the same merge and line-break
		/// handling as the header writer. The sheet is looked up by the same inline search as
		/// getTableIndex, so an unknown name returns false before any file is created.
		/// </summary>
		public static bool writeCSV(string _sourcePath,string _targetPath, string _delimiter,bool _isCopyMerged,string  _tableName)
		{
			ExcelWorksheet workSheet;
			if (File.Exists(_sourcePath)==false) return false;
			using (ExcelPackage package = new ExcelPackage(new FileInfo(_sourcePath)))
			{
				package.Compatibility.IsWorksheets1Based = true;
				int _tableIndex= 0;
				if (_tableName!="") {
					for (int n = 0;n<package.Workbook.Worksheets.Count;n++) {
						if (package.Workbook.Worksheets[n+1].Name==_tableName) {
							_tableIndex = n+1;
							break;
						}
					}
				} else {
					_tableIndex = 1;
				}

				// An index of 0 means the search found no matching name.
				if (_tableIndex==0) return false;
				workSheet = package.Workbook.Worksheets[_tableIndex];
				// A sheet with no cells has no Dimension and gives an empty file.
				if (workSheet.Dimension == null) { File.WriteAllText(_targetPath, ""); return true; }
				int startRow = workSheet.Dimension.Start.Row;
				int endRow = workSheet.Dimension.End.Row;
				int startCol = workSheet.Dimension.Start.Column;
				int endCol = workSheet.Dimension.End.Column;
                string val =  "";
                int _mergeIndex = -1;

				using (StreamWriter sw = new StreamWriter(_targetPath))
				{
					// Rows run from the first to the last used row, so an empty row inside that
					// range still yields a line of delimiters only, such as ";;" for three
					// columns.
					for (int row = startRow; row <= endRow; row++)
					{
						string str = "";
						for (int col = startCol; col <= endCol; col++)
						{
							if (workSheet.Cells[row, col].Merge)
							{
								if (_isCopyMerged)
								{
									_mergeIndex = GetMergeCellIndex(workSheet, row, col);
									if (_mergeIndex > -1)
									{
										var AddressOfMergeCell = workSheet.MergedCells[_mergeIndex];
										var MergeCell = workSheet.Cells[AddressOfMergeCell];
										val =  workSheet.Cells[MergeCell.Start.Address].Text.Trim();
									}
									else 
									{
										val = "";
									}
									
								}
								else
								{
									val = workSheet.Cells[row, col].Text.Trim();
								}
							}
							else
							{
								val = workSheet.Cells[row, col].Text.Trim();
							}
							if (val.Contains("\r\n")) val = val.Replace("\r\n", " ");
							val = val.Replace("\n", " ");

							if (col < endCol)
							{
								str = str + val + _delimiter;
							}
							else
							{
								str = str + val;
							}
						}
						// WriteLine uses the platform newline, so line endings follow the
						// operating system.
						sw.WriteLine(str);
					}
					sw.Close();
				}
			}
			return true;
		}
		/// <summary>
		/// Collects the sheet names in the workbook's sheet order, using the same 1-based indexing
		/// as the writers.
		/// </summary>
		public static List<string> getTabList(string _path)
        {
            List<string> tl = new List<string>();
            using (ExcelPackage package = new ExcelPackage(new FileInfo(_path)))
            {
                package.Compatibility.IsWorksheets1Based = true;
                for (int n = 0; n < package.Workbook.Worksheets.Count; n++)
                {
                    tl.Add(package.Workbook.Worksheets[n + 1].Name);
                }
            }
            return tl;
        }
    }
}
