/*
 * Loads the rows of the listed files into Oracle through FactoryConsole, using one transaction per
 * text file or per Excel worksheet, and stops at the first failure. Each file's path is looked up
 * in fileNameDict to get the name sent with every row. Each row also carries Log_id, its row
 * number and Start_date, which falls back to DATE_LOAD from the first log row. Errors are appended
 * to the caller's errBuilder. After each file, SaveAfterLoad passes the file name, row count and
 * any error to the optional callbacks, and globalRows holds the row total of the last run.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using ReadDataFromDB;
using DataLayer;
using System.Data.OracleClient;
using Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;
using System.Reflection;
namespace FilesToOracleUploader.Helper {
   	public class DataToBase {
   		private LogTable logT;
   		private List<string> fileList;
   		private OracleConnection con;
   		private int Log_id;
   		private StringBuilder errBuilder;
   		/// <summary>
   		/// Row total of the last load call: the text loader overwrites it with its sum, and the
   		/// Excel loader resets it to zero and adds each sheet's last row number.
   		/// </summary>
   		public int globalRows;
   		public DateTime Start_date;
   		public delegate void updateLog(string mes);
   		private event updateLog updateLogFunc;
   		public delegate void saveInfoAfter(string file, int num_row, string file_err);
   		private event saveInfoAfter saveInfoAfterLoad;
   		/// <summary>
   		/// Maps each full path in fileList to the name passed to FactoryConsole. The constructor
   		/// does not set it, so it must be assigned before either load method runs, and a path
   		/// missing from it fails that file.
   		/// </summary>
   		public Dictionary<string,string> fileNameDict;
   		/// <summary>
   		/// Each callback is stored only when non-null; a null one is then skipped in SaveAfterLoad.
   		/// </summary>
   		public DataToBase(LogTable LogT, List<string> FileList, DateTime start_date, OracleConnection Con, int log_id, StringBuilder  ErrBuilder, int GlobalRows, updateLog updateLogFunc, saveInfoAfter SaveInfoAfterLoad) {
   			logT = LogT;
   			fileList = FileList;
   			Start_date = start_date;
   			con = Con;
   			Log_id = log_id;
   			errBuilder = ErrBuilder;
   			globalRows = GlobalRows;
   			if(updateLogFunc != null) {
   				this.updateLogFunc = updateLogFunc;
   			}
   			if(SaveInfoAfterLoad != null) {
   				saveInfoAfterLoad = SaveInfoAfterLoad;
   			}
   		}
   		public bool LoadTextFiles() {
   			bool result = true;
   			// When the first log row has no DATE_LOAD, nothing is loaded and true is returned.
   			if(logT.Rows[0][logT.CN(LogTable.ColName.DATE_LOAD)] != DBNull.Value) {
   				// A start date given to the constructor wins; DateTime.MinValue means none was
   				// given, so DATE_LOAD is used instead.
   				if(Start_date == DateTime.MinValue) {
   					Start_date = Convert.ToDateTime(logT.Rows[0][logT.CN(LogTable.ColName.DATE_LOAD)]);
   				}
   				int global = 0;
   				foreach(string file in fileList) {
   					string file_err_mes = string.Empty;
   					// Files are read as Windows code page 1251 text.
   					using(StreamReader sr = new StreamReader(file, Encoding.GetEncoding(1251))) {
   						int num_row = 0;
   						// One transaction per file: all lines of the file are committed together,
   						// or none are.
   						OracleTransaction tran = con.BeginTransaction();
   						while(sr.Peek() >= 0) {
   							string line = sr.ReadLine();
   							// num_row is one-based and counts the failing line too, so an error on
   							// the third line reports row 3 and adds 3 to the total.
   							num_row++;
   							
   							string res = string.Empty;
   							if(fileNameDict.ContainsKey(file)) {
   								res = FactoryConsole.LoadDataToBase(Log_id, fileNameDict[file], num_row, Start_date, line, con, tran);
   							}
   							else {
   								res = "Отсутвуют файлы в Словаре соотвествий файлов!";
   							}
   							
   							// Any non-empty result is error text: the transaction is rolled back
   							// and the rest of the file is skipped.
   							if(res != string.Empty) {
   								result = false;
   								file_err_mes = "Ошибка в строке " + num_row.ToString() + " в файле :" + Path.GetFileName(file) + " текст ошибки: " + res;
   								errBuilder.AppendLine(file_err_mes);
   								tran.Rollback();
   								break;
   							}
   						}
   						
   						if(file_err_mes == string.Empty) {
   							tran.Commit();
   						}
   						
   						// Failed files are reported here too, with their error text.
   						file_err_mes = SaveAfterLoad(file, file_err_mes, num_row);
   						global = global + num_row;
   					}
   					// The first failing file ends the whole run, and later files are never opened.
   					if(result == false) {
   						break;
   					}
   				}
   				globalRows = global;
   			}
   			return result;
   		}
   		/// <summary>
   		/// Sends a progress line, which reads the same whether or not the file failed, and then the
   		/// per-file result when that callback is set. The returned text is cleared once the result
   		/// callback has received it.
   		/// </summary>
   		string SaveAfterLoad(string file, string file_err_mes, int num_rows) {
   			if(updateLogFunc != null) {
   				updateLogFunc("Файл - " + Path.GetFileName(file) + " записан. Кол-во строк - " + num_rows);
   			}
   			if(saveInfoAfterLoad != null) {
   				saveInfoAfterLoad(Path.GetFileName(file), num_rows, file_err_mes);
   				file_err_mes = string.Empty;
   			}
   			return file_err_mes;
   		}
   		public bool LoadExcelFiles() {
   			globalRows = 0;
   			bool has_error = false;
   			// Unlike the text loader, loading goes ahead when DATE_LOAD is empty, and Start_date
   			// then stays as given.
   			if(logT.Rows[0][logT.CN(LogTable.ColName.DATE_LOAD)] != DBNull.Value) {
   				if(Start_date == DateTime.MinValue) {
   					Start_date = Convert.ToDateTime(logT.Rows[0][logT.CN(LogTable.ColName.DATE_LOAD)]);
   				}
   			}
   			Application excelApp = null;
   			Sheets sheets;
   			int worksheetsCount;
   			_Worksheet worksheet;
   			Range range;
   			int usedcols, lastRow;
   			_Workbook workbook = null;
   			OracleTransaction tran = null;
   			string error = string.Empty;

   				try {
   					// Excel is started through COM with alerts off so no dialog blocks the run,
   					// and each workbook is opened read-only.
   					excelApp = new Application();
   					excelApp.DisplayAlerts = false;
   					foreach(string file in fileList) {
   						workbook = excelApp.Workbooks.Open(file, 0, true, 5, string.Empty, string.Empty, false, XlPlatform.xlWindows, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
   						sheets = workbook.Sheets;
   						worksheetsCount = sheets.Count;
   						int num_r = 0;
   						for (int k = 1; k <= worksheetsCount; k++) {
   							worksheet = (_Worksheet)workbook.Sheets[k];
   							range = worksheet.UsedRange;
   							try {
   								// The last used cell gives the column and row bounds; if
   								// SpecialCells throws, the used range's own counts are taken
   								// instead.
   								usedcols = range.SpecialCells(XlCellType.xlCellTypeLastCell, Missing.Value).Column;
   								lastRow = range.SpecialCells(XlCellType.xlCellTypeLastCell, Missing.Value).Row;
   							}
   							catch {
   								usedcols = range.Columns.Count;
   								lastRow = range.Rows.Count;
   							}

   							// Added before the rows load, so the total includes blank and unloaded
   							// rows.
   							globalRows = globalRows + lastRow;
   							tran = con.BeginTransaction();
   							error = string.Empty;
   							// emptyCells counts null cells since the last non-null cell and is not
   							// reset between rows, so it runs on across blank rows.
   							int emptyCells = 0;
   							for(int i=1;i<=lastRow;i++) {
   								Range rowRange = worksheet.get_Range(worksheet.Cells[i,1], worksheet.Cells[i,usedcols]);
   								object[,] convobj = null;
   								try {
   									// A range of several cells yields a one-based two-dimensional
   									// array, while a single cell yields its bare value, which is
   									// wrapped into a 2x2 array so that convobj[1,1] holds it. A
   									// null stays null and the row is skipped.
   									if(rowRange.get_Value(Missing.Value) is object[,] || rowRange.get_Value(Missing.Value) == null) {
   										convobj = (object[,])rowRange.get_Value(Missing.Value);
   									}
   									else {
   										convobj = new object[2,2];
   										convobj[1, 1] = rowRange.get_Value(Missing.Value);
   									}
   								}
   								catch {
   									convobj = (object[,])rowRange.Value2;
   								}
   								if(convobj != null) {
   									// num_r counts only rows that have values, summed over all
   									// sheets of the workbook.
   									num_r++;
   									// Index 0 is left empty so that objects[m] matches column m.
   									object[] objects = new object[usedcols+1];
   									for(int m=1;m<=usedcols;m++) {
   										objects[m] = convobj[1,m];
   										if(convobj[1,m] == null) {
   											emptyCells++;
   										}
   										else {
   											emptyCells = 0;
   										}
   									}
   									if(fileNameDict.ContainsKey(file)) {
   										// i is the sheet row number, not num_r, so skipped rows
   										// leave gaps in the numbers.
   										error = FactoryConsole.SaveUtl_Load_Files_Data_Xml(Log_id, fileNameDict[file], i, Start_date, worksheet.Name, con, tran,
   										objects);
   									}
   									else {
   										error = "Отсутвуют файлы в Словаре соотвествий файлов!";
   									}
   									
   									if(error != string.Empty) {
   										tran.Rollback();
   										tran = null;
   										errBuilder.AppendLine(error);
   										break;
   									}
   								}
   								
   								// Example: with 10 used columns, 10,000 consecutive blank rows
   								// reach 100,000 and end the sheet early.
   								if(emptyCells >= 100000) {
   									break;
   								}
   							}
   							if(error == string.Empty) {
   								tran.Commit();
   								tran = null;
   							}
   							else {
   								// has_error stops the remaining sheets and files and keeps the
   								// success report below from being sent. The error is in
   								// errBuilder already.
   								has_error = true;
   								SaveAfterLoad(file, error, num_r);
   								error = string.Empty;
   								break;
   							}
   						}
						// Success is reported once per workbook, with the row count summed over
						// its sheets.
						if(!has_error) {
							SaveAfterLoad(file, string.Empty, num_r);
						}
						else {
							break;
						}
   					}
   				}
   				catch (System.Exception ex) {
   					error = ex.Message;
   					// A sheet's transaction still open is rolled back, not left pending.
   					if (tran != null) {
   						tran.Rollback();
   					}
   				}
   				finally {
   					if (workbook != null) {
   						workbook.Close(Missing.Value, Missing.Value, Missing.Value);
   						if (Marshal.IsComObject(workbook)) {
   							Marshal.ReleaseComObject(workbook);
   						}
   					}
   					excelApp.Quit();
   					excelApp = null;

   					// error holds the exception message; an empty value adds a blank line,
   					// which the Trim check ignores.
   					errBuilder.AppendLine(error);
   				}
   			

   			// errBuilder comes from the caller, so any text already in it before this call also
   			// makes the result false.
   			if(errBuilder.ToString().Trim().Length > 0) {
   				return false;
   			}
   			return true;
   		}
   	}
}
