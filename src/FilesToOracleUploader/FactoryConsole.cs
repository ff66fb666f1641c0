/*
 * Static helpers that read upload settings and dates from Oracle and write a file upload's rows
 * and log entries back to it. Each method builds a list of OracleParameter objects through
 * SQLCommands.addParam. It then passes a named query and const_Path to a LoadersTable, LogTable or
 * SQLCommands object, which runs the query on the caller's connection. Errors come back as text
 * rather than exceptions: the save methods return the error string they build up, and the load
 * methods fill an out error or leave the errors in the returned table's errorList. Only
 * LoadDataToBase and SaveUtl_Load_Files_Data_Xml pass a caller-supplied transaction; every other
 * save passes null.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.OracleClient;
using DataLayer;
using EncryptDecrypt;
using ReadDataFromDB;

namespace FilesToOracleUploader
{
    public class FactoryConsole
    {
        /// <summary>
        /// Read once from the PathToSQL app setting when the class is first used, and passed to
        /// every load and save below alongside the query name. ConfigurationManager returns null
        /// when the key is missing.
        /// </summary>
        public static readonly string const_Path = ConfigurationManager.AppSettings["PathToSQL"];

        /// <summary>
        /// Returns the CREATED_DATE of each row the query yields. If the load reports errors, the list
        /// is empty and error holds the message.
        /// </summary>
        public static List<DateTime> LoadDatesForPathFile(string query, OracleConnection con, out string error)
        {
            error = string.Empty;
            List<DateTime> list = new List<DateTime>();
            LoadersTable table = new LoadersTable();
            table.isAutoColumns = true;
            table.LoadSpecificQuery(query, null, con, const_Path);
            // A non-empty errorList means the query failed, so the date list is returned empty
            // rather than partly filled.
            if (table.errorList != null && table.errorList.Count > 0)
            {
                error = table.GetError();
            }
            else
            {
                DateTime temp;
                foreach (DataRow row in table.Rows)
                {
                    temp = table.GetValueDateTimeAnyRow(LoadersTable.ColName.CREATED_DATE, row);
                    // Rows whose CREATED_DATE reads as DateTime.MinValue are skipped, so the list
                    // holds only real load times.
                    if (temp != DateTime.MinValue)
                    {
                        list.Add(temp);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Loads the given table in place with a single-parameter named query. The caller keeps the
        /// table, and error receives each entry of its errorList, one per line.
        /// </summary>
        public static void LoadOne(BaseTable table, object param, string paramName, OracleType type, string queryName, OracleConnection con, out string error)
        {
            error = string.Empty;
            List<OracleParameter> par = new List<OracleParameter>();
            par.Add(SQLCommands.addParam(type, param, paramName));
            table.LoadSpecific(queryName, par, con, const_Path);
            // The loaded rows stay in the caller's table even when errors are reported, so callers
            // should check error before using them.
            if (table.errorList != null && table.errorList.Count > 0)
            {
                string temp = string.Empty;
                foreach (string err in table.errorList)
                {
                    // For example, errors "a" and "b" produce "a" + NewLine + "b" + NewLine, each
                    // followed by a line break.
                    temp += err + Environment.NewLine;
                }
                error += temp;
            }
        }

        /// <summary>
        /// изменение в логе сообщения об ошибке
        /// </summary>
        /// <param name="log_id"></param>
        /// <param name="message"></param>
        /// <param name="con"></param>
        /// <returns>ошибка при выполнении записи или пустая строка</returns>
        public static string UpdateLogMessage(int log_id, string message, OracleConnection con)
        {
            string error = string.Empty;
            LogTable table = new LogTable();
            string sqlName = "SaveMessageToLog";
            // Sends only the log id, the message and the current time as v_finish_time; the status
            // is left as it is, unlike UpdateStatusToFinish.
            List<OracleParameter> par = Init3ParamsForUpdateLog(log_id, message);
            error += table.SaveSpecific(sqlName, par, con, const_Path, null);
            return error;
        }

        /// <summary>
        /// сохранение в лог статуса завершения и сообщения
        /// </summary>
        /// <param name="log_id"></param>
        /// <param name="con"></param>
        /// <param name="message"></param>
        /// <param name="num_rows"></param>
        /// <returns>ошибка при выполнении сохранения или пустая строка</returns>
        public static string UpdateStatusToFinish(int log_id, OracleConnection con, string message, int num_rows)
        {
            string error = string.Empty;
            LogTable table = new LogTable();
            string sqlName = "SaveStatusToLog";
            List<OracleParameter> par = Init3ParamsForUpdateLog(log_id, message);
            // The status is always the literal "Finish", and the row count is stored with it in
            // the same save.
            par.Add(SQLCommands.addParam(OracleType.VarChar, "Finish", "v_status"));
            par.Add(SQLCommands.addParam(OracleType.Number, num_rows, "v_num_rows"));
            error += table.SaveSpecific(sqlName, par, con, const_Path, null);
            return error;
        }

        /// <summary>
        /// общие параметры
        /// </summary>
        private static List<OracleParameter> Init3ParamsForUpdateLog(int log_id, string message)
        {
            List<OracleParameter> par = new List<OracleParameter>();
            par.Add(SQLCommands.addParam(OracleType.Number, log_id, "v_log_id"));
            par.Add(SQLCommands.addParam(OracleType.VarChar, message, "v_message"));
            par.Add(SQLCommands.addParam(OracleType.DateTime, DateTime.Now, "v_finish_time"));
            return par;
        }

        /// <summary>
        /// сохранения данных в базу
        /// </summary>
        /// <param name="log_id"></param>
        /// <param name="file_name"></param>
        /// <param name="num_row"></param>
        /// <param name="load_date"></param>
        /// <param name="file_data"></param>
        /// <param name="con"></param>
        /// <param name="tran"></param>
        /// <returns>ошибка при выполнении записи или пустая строка</returns>
        public static string LoadDataToBase(int log_id, string file_name, int num_row,
            DateTime load_date, string file_data, OracleConnection con, OracleTransaction tran)
        {
            string error = string.Empty;
            LogTable table = new LogTable();
            // Writes one row of file data under the caller's transaction. This method neither
            // commits nor rolls back; that stays with whoever owns tran.
            string sqlName = "LoadDataToBase";
            List<OracleParameter> par = new List<OracleParameter>();
            par.Add(SQLCommands.addParam(OracleType.Number, log_id, "v_log_id"));
            par.Add(SQLCommands.addParam(OracleType.VarChar, file_name, "v_file_name"));
            par.Add(SQLCommands.addParam(OracleType.Number, num_row, "v_num_row"));
            par.Add(SQLCommands.addParam(OracleType.DateTime, load_date, "v_load_date"));
            // The row text is sent as a Clob so that it is not held to VarChar's size limit.
            par.Add(SQLCommands.addParam(OracleType.Clob, file_data, "v_file_data"));
            error += table.SaveSpecific(sqlName, par, con, const_Path, tran);
            return error;
        }

        /// <summary>
        /// Сохранение информации об успешной загрузки
        /// </summary>
        /// <param name="con"></param>
        /// <param name="time"></param>
        /// <param name="loadername"></param>
        /// <param name="dir"></param>
        /// <param name="procName"></param>
        /// <param name="numRows"></param>
        /// <param name="log_id"></param>
        /// <param name="filename"></param>
        /// <returns>ошибка при выполнении записи или пустая строка</returns>
        public static string SaveInfoAfterLoad(OracleConnection con, DateTime time, string loadername, string dir,
            string procName, int numRows, int log_id, string filename, string guid, string file_err_mes)
        {
            string error = string.Empty;
            LogTable table = new LogTable();
            string sqlName = "SaveInfoAfterLoad";
            List<OracleParameter> par = new List<OracleParameter>();
            string loc_error = string.Empty;
            // If building any parameter throws, its message is kept and the save below still runs
            // with the parameters added up to that point.
            try
            {
                par.Add(SQLCommands.addParam(OracleType.DateTime, time, "v_loadtime"));
                par.Add(SQLCommands.addParam(OracleType.VarChar, loadername, "v_loadername"));
                par.Add(SQLCommands.addParam(OracleType.VarChar, dir, "v_path"));
                par.Add(SQLCommands.addParam(OracleType.VarChar, procName, "v_procedure"));
                par.Add(SQLCommands.addParam(OracleType.Number, numRows, "v_num_rows"));
                par.Add(SQLCommands.addParam(OracleType.Number, log_id, "v_log_id"));
                par.Add(SQLCommands.addParam(OracleType.VarChar, filename, "v_filename"));
                par.Add(SQLCommands.addParam(OracleType.VarChar, guid, "v_GUID"));
                // time is the moment the caller passes in, while v_REAL_TIME records the local
                // clock when this entry is built, so the two can differ.
                par.Add(SQLCommands.addParam(OracleType.DateTime, DateTime.Now, "v_REAL_TIME"));
                par.Add(SQLCommands.addParam(OracleType.VarChar, file_err_mes, "v_FILE_ERR_MES"));
            }
            catch (Exception ex)
            {
                loc_error += ex.Message;
            }
            error += loc_error;
            error += table.SaveSpecific(sqlName, par, con, const_Path, null);
            return error;
        }

        /// <summary>
        /// Обновление информации в логе 
        /// </summary>
        /// <param name="con"></param>
        /// <param name="guid"></param>
        /// <param name="dump"></param>
        /// <returns>ошибка при выполнении записи или пустая строка</returns>
        public static string UpdateInfoAfterLoad(OracleConnection con, string guid, string dump)
        {
            string error = string.Empty;
            LogTable table = new LogTable();
            string sqlName = "UpdateInfoAfterLoad";
            List<OracleParameter> par = new List<OracleParameter>();
            string loc_error = string.Empty;
            try
            {
                // Links a dump path to the log record that has the same GUID, as written earlier
                // by SaveInfoAfterLoad.
                par.Add(SQLCommands.addParam(OracleType.VarChar, dump, "v_pathtodump"));
                par.Add(SQLCommands.addParam(OracleType.VarChar, guid, "v_GUID"));
            }
            catch (Exception ex)
            {
                loc_error += ex.Message;
            }
            error += loc_error;
            error += table.SaveSpecific(sqlName, par, con, const_Path, null);
            return error;
        }

        /// <summary>
        /// выполнить хранимую процедуру с входными параметрами
        /// </summary>
        /// <param name="con"></param>
        /// <param name="ProcName"></param>
        /// <param name="Log_id"></param>
        /// <returns>ошибка при выполнении записи или пустая строка</returns>
        public static string ExecStoredProcedure(OracleConnection con,
            string ProcName, int Log_id)
        {
            string error = string.Empty;
            // Unlike the other savers, this one runs the given procedure name directly through
            // SQLCommands, with v_log_id as its only parameter.
            SQLCommands sql = new SQLCommands(con);
            List<OracleParameter> par = new List<OracleParameter>();
            try
            {
                par.Add(SQLCommands.addParam(OracleType.Number, Log_id, "v_log_id"));

                // ExecNonQuery may write into error through ref; an exception message raised here
                // is appended after that text.
                sql.ExecNonQuery(ProcName, null, ref error, par);
            }
            catch (Exception ex)
            {
                error += ex.Message;
            }
            return error;
        }

        /// <summary>
        /// сохранения данных в новую таблицу
        /// </summary>
        /// <param name="log_id"></param>
        /// <param name="file_name"></param>
        /// <param name="num_row"></param>
        /// <param name="load_date"></param>
        /// <param name="sheetName"></param>
        /// <param name="con"></param>
        /// <param name="tran"></param>
        /// <param name="valarr"></param>
        /// <returns>ошибка при выполнении записи или пустая строка</returns>
        public static string SaveUtl_Load_Files_Data_Xml(int log_id, string file_name, int num_row,
            DateTime load_date, string sheetName, OracleConnection con, 
            OracleTransaction tran, object[] valarr)
        {
            string error = string.Empty;
            LogTable table = new LogTable();
            string sqlName = "SaveUtl_Load_Files_Data_Xml";
            List<OracleParameter> par = new List<OracleParameter>();
            string local_error = string.Empty;
            try
            {

            // The parameters go in a fixed order: the five header values, then v_column1 to
            // v_column200.
            par.Add(SQLCommands.addParam(OracleType.Number, log_id, "v_log_id"));
            par.Add(SQLCommands.addParam(OracleType.VarChar, file_name, "v_file_name"));
            par.Add(SQLCommands.addParam(OracleType.Number, num_row, "v_num_row"));
            par.Add(SQLCommands.addParam(OracleType.DateTime, load_date, "v_load_date"));
            par.Add(SQLCommands.addParam(OracleType.VarChar, sheetName, "v_sheetname"));
            var columnParam = "v_column";
            // Element 0 of valarr is never sent and at most 200 values are sent. For example, a
            // length of 5 gives lastColumn 4 (v_column1 to v_column4 from valarr[1] to valarr[4]),
            // and a length of 250 gives 200.
            var lastColumn = (valarr.Length - 1) > 200 ? 200 : (valarr.Length - 1);
            for (int i = 1; i <= lastColumn; i++)
            {                
                if (valarr[i] is DateTime)
                {
                    // Dates are sent as invariant-culture text on a 12-hour clock with an AM/PM
                    // marker, so their format does not depend on the machine's culture.
                    var valstr = ((DateTime)valarr[i]).ToString("MM/dd/yyyy hh:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
                    par.Add(SQLCommands.addParam(OracleType.VarChar, valstr, columnParam + i.ToString()));
                }
                else
                    par.Add(SQLCommands.addParam(OracleType.VarChar, valarr[i], columnParam + i.ToString()));
            }
            // Pads the unused columns with empty strings so the statement always gets its v_column
            // parameters. With a length of 5, v_column5 to v_column200 are padded.
            if ((valarr.Length - 1) < 200)
                for (int i = (valarr.Length); i <= 200; i++)
                {
                    par.Add(SQLCommands.addParam(OracleType.VarChar, "", columnParam + i.ToString()));
                }

            }
            catch (Exception ex)
            {
                local_error += ex.Message;
            }
            error += local_error;
            error += table.SaveSpecific(sqlName, par, con, const_Path, tran);
            return error;
        }

        /// <summary>
        /// Вовращает данные (таблицу) пользователя для выполнения загрузки
        /// </summary>
        /// <param name="name"></param>
        /// <param name="con"></param>
        /// <returns></returns>
        public static LoadersTable GetExecuteUser(string name, OracleConnection con)
        {
            LoadersTable table = new LoadersTable();
            table.isAutoColumns = true;
            List<OracleParameter> par = new List<OracleParameter>();
            par.Add(SQLCommands.addParam(OracleType.VarChar, name, "v_name"));
            // Errors are not checked here; the caller must inspect the returned table's errorList
            // before trusting its rows.
            table.LoadSpecific("GetExecuteUser", par, con, const_Path);
            return table;
        }
    }
}
