using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;
using ReadDataFromDB;

namespace DataLayer
{
    /// <summary>
    /// Loaders, their schedules, accounts and last runs, as the queries give them.
    /// </summary>
    public class LoadersTable : BaseTable
    {
        public enum ColName
        {
            ID, NAME, IsActive, PATH_DIR, PATH_FILE,
            DIR_TEMPLATEDATE1, DIR_TEMPLATEDATE2, DIR_TEMPLATEDATE3, DIR_TEXTBETWEEND1D2, DIR_TEXTBETWEEND2D3,
            FILE_TEMPLATEDATE1, FILE_TEMPLATEDATE2, FILE_TEMPLATEDATE3, FILE_TEXTBETWEEND1D2, FILE_TEXTBETWEEND2D3,
            LOAD_DATE, FIND_PATH_FILE_DATE_FOR_WHERE, CREATED_DATE, FILE_TEMPLATE,
            ARCHIVATION_TYPE, ARCHIVATOR, COMMAND, PROCEDURE_FOR_LOAD, HOUR_INTERVAL, MINUTE_INTERVAL,
            USER, PSWRD, DATE_CHANGE, LOG_FINISH, LOG_FINISH_STUCK,
            QUERY_NAME_LOAD, SHDL_HOURS, SHDL_MINUTES, QUERY_DATE_LOAD, QUERY_DATE_LOAD_TYPE, QUERY_GENERAL_LOAD
        }

        public LoadersTable() : base(typeof(ColName))
        {
        }

        /// <summary>
        /// Writes a log row of the loader with the query given. The start time is cut to whole
        /// seconds, as Oracle's DATE keeps it, and handed back for GetLogId; a load date or end
        /// date of DateTime.MinValue takes the start time. Returns the error text.
        /// </summary>
        public string SaveLog(int id, string userName, OracleConnection con, string status, ref DateTime startDate,
            string query, string message, DateTime dateLoad, DateTime dateEnd, string startType)
        {
            startDate = startDate.AddTicks(-(startDate.Ticks % TimeSpan.TicksPerSecond));
            List<OracleParameter> par = new List<OracleParameter>();
            par.Add(SQLCommands.addParam(OracleType.Number, id, "v_id"));
            par.Add(SQLCommands.addParam(OracleType.VarChar, userName, "v_user"));
            par.Add(SQLCommands.addParam(OracleType.VarChar, status, "v_status"));
            par.Add(SQLCommands.addParam(OracleType.DateTime, startDate, "v_date_start"));
            par.Add(SQLCommands.addParam(OracleType.VarChar, message, "v_message"));
            par.Add(SQLCommands.addParam(OracleType.DateTime, dateLoad == DateTime.MinValue ? startDate : dateLoad, "v_date_load"));
            par.Add(SQLCommands.addParam(OracleType.DateTime, dateEnd == DateTime.MinValue ? startDate : dateEnd, "v_date_end"));
            par.Add(SQLCommands.addParam(OracleType.VarChar, startType, "v_start_type"));
            return Execute(query, par, con, null);
        }

        /// <summary>
        /// The id of the log row that SaveLog wrote, or -1.
        /// </summary>
        public int GetLogId(int id, string userName, DateTime startDate, OracleConnection con, out string error, string query)
        {
            LoadersTable table = new LoadersTable();
            table.isAutoColumns = true;
            List<OracleParameter> par = new List<OracleParameter>();
            par.Add(SQLCommands.addParam(OracleType.Number, id, "v_id"));
            par.Add(SQLCommands.addParam(OracleType.VarChar, userName, "v_user"));
            par.Add(SQLCommands.addParam(OracleType.DateTime, startDate, "v_date_start"));
            table.LoadSpecificQuery(query, par, con, null);
            error = table.GetError();
            string logId = table.GetValueStr(ColName.ID);
            return logId.Length > 0 ? Convert.ToInt32(logId) : -1;
        }
    }
}
