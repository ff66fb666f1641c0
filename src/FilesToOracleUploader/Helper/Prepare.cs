/*
 * Turns the path or file-name template in the first loader row into a real path by replacing a
 * placeholder token with three date parts. prepareDir and prepareFile each pick their columns and
 * token, and both go through prepare. prepare uses GetDate to choose dates from LOAD_DATE,
 * BuildPathTemplate to build the {0}{1}{2} pattern with separators, and SetDateTemplate to build
 * the date format. One path is made per date: all of them go to itemsWithDates and the last is
 * returned. Missing paths and calendar query errors are appended to the caller's errBuilder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using System.Text;
using System.Security.Principal;
using ReadDataFromDB;
namespace FilesToOracleUploader.Helper {
	public class Prepare {
		private LogTable logT;
		private LoadersTable loadT;
		private StringBuilder errBuilder;
		private System.Data.OracleClient.OracleConnection con;
		/// <summary>
		/// Every path resolved by the last prepare call, one per date; it is null when the path had
		/// no token, LOAD_DATE was null or no dates were found.
		/// </summary>
		public List<string> itemsWithDates;
		public Prepare(LogTable LogT, LoadersTable LoadT, StringBuilder ErrBuilder, System.Data.OracleClient.OracleConnection Con) {
			logT = LogT;
			loadT = LoadT;
			errBuilder = ErrBuilder;
			con = Con;
		}

		public string prepareDir() {
			object dir = loadT.Rows[0][loadT.CN(LoadersTable.ColName.PATH_DIR)];
			object dir_templatedate1 = loadT.Rows[0][loadT.CN(LoadersTable.ColName.DIR_TEMPLATEDATE1)];
			object dir_templatedate2 = loadT.Rows[0][loadT.CN(LoadersTable.ColName.DIR_TEMPLATEDATE2)];
			object dir_templatedate3 = loadT.Rows[0][loadT.CN(LoadersTable.ColName.DIR_TEMPLATEDATE3)];
			object dir_templatetextbetweend1d2 = loadT.Rows[0][loadT.CN(LoadersTable.ColName.DIR_TEXTBETWEEND1D2)];
			object dir_templatetextbetweend2d3 = loadT.Rows[0][loadT.CN(LoadersTable.ColName.DIR_TEXTBETWEEND2D3)];
				
			return prepare(dir,dir_templatetextbetweend1d2,dir_templatetextbetweend2d3,dir_templatedate1,dir_templatedate2,dir_templatedate3,
						   "Не указан путь к файлу!","[@DT@]");
		}

		public string prepareFile() {
			object file = loadT.Rows[0][loadT.CN(LoadersTable.ColName.PATH_FILE)];
			object file_templatedate1 = loadT.Rows[0][loadT.CN(LoadersTable.ColName.FILE_TEMPLATEDATE1)];
			object file_templatedate2 = loadT.Rows[0][loadT.CN(LoadersTable.ColName.FILE_TEMPLATEDATE2)];
			object file_templatedate3 = loadT.Rows[0][loadT.CN(LoadersTable.ColName.FILE_TEMPLATEDATE3)];
			object file_templatetextbetweend1d2 = loadT.Rows[0][loadT.CN(LoadersTable.ColName.FILE_TEXTBETWEEND1D2)];
			object file_templatetextbetweend2d3 = loadT.Rows[0][loadT.CN(LoadersTable.ColName.FILE_TEXTBETWEEND2D3)];
				
			return prepare(file,file_templatetextbetweend1d2,file_templatetextbetweend2d3,file_templatedate1,file_templatedate2,file_templatedate3,
						   "Не указанн шаблон файла!","[@FT@]");
		}
		
		string prepare(object path, object dir_templatetextbetweend1d2, object dir_templatetextbetweend2d3, object dir_templatedate1, object dir_templatedate2, object dir_templatedate3,
		               string emptyPathError,string dateTemplate) {
			// Reset first so a list from an earlier call is never left behind.
			itemsWithDates = null;
			string result = string.Empty;
   			object LDATE = loadT.Rows[0][loadT.CN(LoadersTable.ColName.LOAD_DATE)];

   			// A null path appends the given error message and returns an empty string.
   			if(path != DBNull.Value) {
   				string fpath = path.ToString();
   				// A path without the token is returned as stored.
   				if(fpath.Contains(dateTemplate)) {
   					string b_template = BuildPathTemplate(dir_templatetextbetweend1d2,dir_templatetextbetweend2d3);
   					// Example: "C:\in\[@DT@]" with separators "-" and "-" becomes
   					// "C:\in\{0}-{1}-{2}".
   					fpath = fpath.Replace(dateTemplate,b_template);
   					
   					if(LDATE != DBNull.Value) {
   						DateTime[] DAYS = GetDate(LDATE);
   						if(DAYS.Length > 0) {
   							itemsWithDates = new List<string>();
   							foreach(DateTime td in DAYS) {
   								
   								if(td != DateTime.MinValue) {
   									// Example: format columns yyyy, MM and dd give yyyy.MM.dd. The
   									// formatted date is split on the dots into the three values
   									// that fill {0}, {1} and {2}.
   									string b_val = SetDateTemplate(dir_templatedate1, dir_templatedate2, dir_templatedate3);
   									if(b_val != string.Empty) {
   										string[] val_date = td.ToString(b_val).Split('.');
   										// With too few format columns there are fewer than three
   										// pieces, and that date is skipped; for instance, only the
   										// first column gives yyyy. and two pieces. Pieces beyond
   										// the third are ignored.
   										if(val_date.Length >= 3) {
   											string vl = string.Format(fpath, val_date[0], val_date[1], val_date[2]);
   											itemsWithDates.Add(vl);
   										}
   									}
   								}
   							}
   							// No path when no date produced one, for example when no date format
   							// columns are set: the caller finds no folder or file then.
   							if(itemsWithDates.Count > 0) {
   								// The returned path is the one for the last date; the others
   								// remain in itemsWithDates.
   								fpath = itemsWithDates.Last();
   							}
   						}
   					}
   				}
   				result = fpath;
   			}
   			else {
   				errBuilder.AppendLine(emptyPathError);
   			}
   			return result;
		}

   		/// <summary>
   		/// Joins the set format parts with dots. The first two parts each add a trailing dot, so a
   		/// missing third part still splits into three pieces, the last one empty.
   		/// </summary>
   		private static string SetDateTemplate(object dir_templatedate1, object dir_templatedate2, object dir_templatedate3) {
   			string result = string.Empty;
   			if(dir_templatedate1 != DBNull.Value) {
   				string vl1 = dir_templatedate1.ToString();
   				result = result + vl1 + ".";
   			}
   			if(dir_templatedate2 != DBNull.Value) {
   				string vl2 = dir_templatedate2.ToString();
   				result = result +vl2 + ".";
   			}
   			if(dir_templatedate3 != DBNull.Value) {
   				string vl3 = dir_templatedate3.ToString();
   				result = result + vl3;
   			}
   			return result;
   		}
   		
   		/// <summary>
   		/// LOAD_DATE selects the dates: today, the day before, or the result of a calendar query.
   		/// Any other value gives an empty array.
   		/// </summary>
   		private DateTime[] GetDate(object WHAT_DATE) {
   			string comm_type = WHAT_DATE.ToString();
   			
   			List<DateTime> result = new List<DateTime>();
   			switch(comm_type) {
   				case "today":
   					result.Add(DateTime.Today);
   					break;
   				case "prevday":
   					result.Add(DateTime.Today.AddDays(-1));
   					break;
   				case "expres":
					string FOR_WHERE = loadT.GetValueStr(LoadersTable.ColName.FIND_PATH_FILE_DATE_FOR_WHERE);

					if(FOR_WHERE != string.Empty) {
						// The stored condition writes = as equal and a single quote as quota;
						// these words are turned back into symbols before the condition is
						// appended to the calendar query.
						FOR_WHERE = "select day as CREATED_DATE from dmn_calendar where " + FOR_WHERE.Replace("equal","=").Replace("quota","\'");
						string err_mes_cal;

						List<DateTime> FOR_DATES = FactoryConsole.LoadDatesForPathFile(FOR_WHERE,con,out err_mes_cal);
						// Appended even when empty, which adds only a blank line.
						errBuilder.AppendLine(err_mes_cal);
						// An empty query result leaves the list empty.
						if(FOR_DATES.Count > 0) {
							result = FOR_DATES;
						}
					}
					break;
   			}
   			return result.ToArray();
   		}
   		
   		/// <summary>
   		/// Builds {0}sep1{1}sep2{2}; a null separator puts the two neighbouring parts directly next
   		/// to each other.
   		/// </summary>
   		string BuildPathTemplate(object dir_templatetextbetweend1d2, object dir_templatetextbetweend2d3) {
   			string result = string.Empty;
   			result = result + "{0}";
   			if(dir_templatetextbetweend1d2 != DBNull.Value) {
   				string vl = dir_templatetextbetweend1d2.ToString();
   				result = result + vl;
   			}
   			result = result + "{1}";
   			if(dir_templatetextbetweend2d3 != DBNull.Value) {
   				string vl = dir_templatetextbetweend2d3.ToString();
   				result = result + vl;
   			}
   			result = result + "{2}";
   			return result;
   		}
   	}
}
