/*
 * Decides, once per pass, which configured loaders are due and runs them through a Testing object.
 * The constructor loads the "LoadersWithSchedulers" rows into loadT. StartUploadAllWithSchdl then
 * clears the work directory for each row, checks the schedule and the active flag, writes a start
 * log row and calls RunLoad with the new log id. Whether a loader is due comes from the current
 * time, the last finish time read for it, the scheduled hour and minute, and the row's period,
 * weekday or month-day settings. Problems found while checking or logging go to errorBuilder,
 * which the caller reads after the pass.
 */
namespace FilesToOracleUploader.Helper
{
    using DataLayer;
    using ReadDataFromDB;
    using System;
    using System.Configuration;
    using System.Data;
    using System.Data.OracleClient;
    using System.IO;
    using System.Security.Principal;
    using System.Text;
    using Impersonalization;

    public class Scheduler
    {
        /// <summary>
        /// Errors from loading the rows are copied into errorBuilder; with no rows loaded, both run
        /// methods do nothing.
        /// </summary>
        public Scheduler(OracleConnection Con, string Path)
        {
            this.loadT = new LoadersTable();
            this.path = Path;
            this.con = Con;
            this.errorBuilder = new StringBuilder();
            this.loadT.isAutoColumns = true;
            this.loadT.LoadSpecific("LoadersWithSchedulers", null, this.con, this.path);
            if (this.loadT.errorList.Count > 0)
            {
                foreach (string err in this.loadT.errorList)
                {
                    this.errorBuilder.AppendLine(err);
                }
            }
        }

        /// <summary>
        /// Writes a "Start" log row for loader id under the current Windows user, then reads that
        /// row's id back by loader id, user and start time. LogStartDate is passed by ref, so
        /// GetLogId searches with the start time SaveLog used. Both calls' error texts are appended
        /// to errorBuilder, empty ones as blank lines.
        /// </summary>
        private int SaveLog(int id)
        {
            int LogId = -1;
            string query = Queries.Get("SaveDataToLog", this.path);
            DateTime LogStartDate = DateTime.Now;
            string userName = WindowsIdentity.GetCurrent().Name;
            this.errorBuilder.AppendLine(this.loadT.SaveLog(id, userName, this.con, "Start", ref LogStartDate, query, "", DateTime.MinValue, DateTime.MinValue, "Scheduler"));
            string logQuery = Queries.Get("GetLogId", this.path);
            string error = string.Empty;
            LogId = this.loadT.GetLogId(id, userName, LogStartDate, this.con, out error, logQuery);
            this.errorBuilder.AppendLine(error);
            return LogId;
        }

        /// <summary>
        /// Runs every row that has an id, with no schedule or active-flag check and no
        /// work-directory clearing.
        /// </summary>
        public void StartUploadAllNoSchdl(Testing tt)
        {
            foreach (DataRow row in this.loadT.Rows)
            {
                object val = row[this.loadT.CN(LoadersTable.ColName.ID)];
                if (val != DBNull.Value)
                {
                    int id = Convert.ToInt32(val);
                    int LogId = this.SaveLog(id);
                    string errorsBefore = tt.errBuilder.ToString();
                    tt.errBuilder.Clear();
                    tt.RunLoad(LogId, false, false);
                    tt.errBuilder.Insert(0, errorsBefore);
                }
            }
        }

        /// <summary>
        /// Null or unrecognised text falls back to Monday, so a weekly row with an unknown day
        /// value runs on Mondays.
        /// </summary>
        private DayOfWeek makeDayOfWeekTypeVal(string val)
        {
            DayOfWeek dow = DayOfWeek.Monday;
            if (val != null)
            {
                if (val == "пн.")
                {
                    dow = DayOfWeek.Monday;
                }
                else if (val == "вт.")
                {
                    dow = DayOfWeek.Tuesday;
                }
                else if (val == "ср.")
                {
                    dow = DayOfWeek.Wednesday;
                }
                else if (val == "чт.")
                {
                    dow = DayOfWeek.Thursday;
                }
                else if (val == "пт.")
                {
                    dow = DayOfWeek.Friday;
                }
                else if (val == "сб.")
                {
                    dow = DayOfWeek.Saturday;
                }
                else if (val == "вс.")
                {
                    dow = DayOfWeek.Sunday;
                }
            }
            return dow;
        }

        /// <summary>
        /// Counts Monday-to-Friday days from the 1st of the current month and returns the date on
        /// which the count reaches day. For a month starting on a Wednesday, day 3 gives the 3rd
        /// (Wed, Thu, Fri). When the count never matches, the loop ends on the 30th day counted
        /// from the 1st, which in a shorter month already lies in the next month.
        /// </summary>
        private DateTime GetWorksDay(int day)
        {
            DateTime monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            DateTime date = monthStart.AddDays(-1);
            int work_days = 0;
            for (int i = 1; i < 31; i++)
            {
                date = date.AddDays(1);
                if ((date.DayOfWeek != DayOfWeek.Sunday) && (date.DayOfWeek != DayOfWeek.Saturday))
                {
                    work_days++;
                }
                if (work_days == day)
                {
                    break;
                }
            }
            return date;
        }

        /// <summary>
        /// date is today at the scheduled time, e.g. hours 9 and minutes 30 allow a run from 09:30.
        /// The daily, weekly and monthly cases also need notDoneToday: the last finish is not
        /// today, or the loader changed since. A period text matching no case returns false.
        /// </summary>
        private bool CheckShdlDate(string select, int hours, int minutes, string name, DataRow row)
        {
            bool isLoaderChange = false;
            DateTime LastDateFinish = this.GetLastDateFinish(name, out isLoaderChange);
            string date_string_param = this.loadT.GetValueStrAnyRow(LoadersTable.ColName.QUERY_DATE_LOAD, row);
            string date_type_param = this.loadT.GetValueStrAnyRow(LoadersTable.ColName.QUERY_DATE_LOAD_TYPE, row);
            string general_param = this.loadT.GetValueStrAnyRow(LoadersTable.ColName.QUERY_GENERAL_LOAD, row);
            bool thisValid = false;
            DateTime date = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day, hours, minutes, 0);
            bool notDoneToday = (LastDateFinish.Date != DateTime.Today) || isLoaderChange;
            switch (select)
            {
                case "в час":
                    // Needs at least one hour since the last finish and now past today's start
                    // time; notDoneToday is not checked, so this case can run many times a day.
                    if (((DateTime.Now - LastDateFinish).TotalHours >= 1.0) && (DateTime.Now >= date))
                    {
                        thisValid = true;
                    }
                    break;
                case "в день":
                    if ((DateTime.Now >= date) && notDoneToday)
                    {
                        thisValid = true;
                    }
                    break;
                case "в неделю":
                    if ((date_string_param.Length > 0) && (this.makeDayOfWeekTypeVal(date_string_param) == DateTime.Today.DayOfWeek) && (DateTime.Now >= date) && notDoneToday)
                    {
                        thisValid = true;
                    }
                    break;
                case "в месяц":
                    if ((general_param.Length > 0) && (date_type_param.Length > 0))
                    {
                        // Throws on non-numeric text; the calling overload catches it and logs it
                        // with the time error.
                        int dayNumber = Convert.ToInt32(general_param);
                        if (date_type_param == "рабочий")
                        {
                            DateTime worksDay = this.GetWorksDay(dayNumber);
                            if ((DateTime.Today == worksDay) && (DateTime.Now >= date) && notDoneToday)
                            {
                                thisValid = true;
                            }
                        }
                        else
                        {
                            DateTime monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                            // Counts from the 1st, so a day number of 5 matches the 6th and 0
                            // matches the 1st.
                            if ((DateTime.Today == monthStart.AddDays(dayNumber)) && (DateTime.Now >= date) && notDoneToday)
                            {
                                thisValid = true;
                            }
                        }
                    }
                    break;
            }
            return thisValid;
        }

        /// <summary>
        /// Returns the earlier of the normal and the stuck finish time. When the normal finish is
        /// earlier, a previous run is taken as still running or failed and a warning is logged.
        /// When they can't be read, the error is logged and now is returned, so the loader waits.
        /// </summary>
        private DateTime GetLastDateFinish(string name, out bool isLoaderChange)
        {
            isLoaderChange = false;
            DateTime date = DateTime.MinValue;
            LoadersTable finishTable = new LoadersTable();
            finishTable.isAutoColumns = true;
            string error = string.Empty;
            // Loads this loader's finish data through the "GetLastFinishTime" query, with the name
            // bound to parameter v_name.
            FactoryConsole.LoadOne(finishTable,name, "v_name", OracleType.VarChar, "GetLastFinishTime", this.con, out error);
            if (error != string.Empty)
            {
                this.errorBuilder.AppendLine(error);
                return DateTime.Now;
            }
            DateTime finish = finishTable.GetValueDateTime(LoadersTable.ColName.LOG_FINISH);
            DateTime finishStuck = finishTable.GetValueDateTime(LoadersTable.ColName.LOG_FINISH_STUCK);
            DateTime loaderDate = finishTable.GetValueDateTime(LoadersTable.ColName.DATE_CHANGE);
            if (finish < finishStuck)
            {
                date = finish;
                this.errorBuilder.AppendLine("Предыдущая версия загрузчка либо ещё работает, либо завершила работу в следствие ошибки!");
            }
            else
            {
                date = finishStuck;
            }
            // A loader whose DATE_CHANGE is later than the chosen finish counts as not yet run
            // today, so an edited loader can run again the same day.
            if (loaderDate > date)
            {
                isLoaderChange = true;
            }
            return date;
        }

        /// <summary>
        /// A null in the period, hour, minute or name column logs a schedule error and returns
        /// false. A time of 0 hours and 0 minutes means the row is not scheduled and returns false
        /// with no error. Non-numeric hours or minutes, and exceptions from the checks, are caught
        /// and logged with their message.
        /// </summary>
        private bool CheckShdlDate(DataRow row)
        {
            bool Result = false;
            object shdl_val = row[this.loadT.CN(LoadersTable.ColName.QUERY_NAME_LOAD)];
            object shdl_hours_val = row[this.loadT.CN(LoadersTable.ColName.SHDL_HOURS)];
            object shdl_minutes_val = row[this.loadT.CN(LoadersTable.ColName.SHDL_MINUTES)];
            object name = row[this.loadT.CN(LoadersTable.ColName.NAME)];
            if (!((name == DBNull.Value) || ((shdl_val == DBNull.Value) || ((shdl_hours_val == DBNull.Value) || (shdl_minutes_val == DBNull.Value)))))
            {
                string shdl_name = shdl_val.ToString();
                string shdl_hours = shdl_hours_val.ToString();
                string shdl_minutes = shdl_minutes_val.ToString();
                string loaderName = name.ToString();
                try
                {
                    int hours = Convert.ToInt32(shdl_hours);
                    int minutes = Convert.ToInt32(shdl_minutes);
                    if ((hours != 0) || (minutes != 0))
                    {
                        Result = this.CheckShdlDate(shdl_name, hours, minutes, loaderName, row);
                    }
                }
                catch (Exception e)
                {
                    this.errorBuilder.AppendLine("Некорректно указанно время (часы и минуты) загрузки." + e.Message);
                }
            }
            else
            {
                this.errorBuilder.AppendLine("Некорректно заполненно расписание загрузки!");
            }
            return Result;
        }

        private bool CheckIsActive(DataRow elem)
        {
            bool Result = false;
            // Only the exact text "true" activates a row; "True", "1" or null leave it inactive.
            object value = elem[this.loadT.CN(LoadersTable.ColName.IsActive)];
            if (value != DBNull.Value)
            {
                string stringValue = value.ToString();
                if (stringValue == "true")
                {
                    Result = true;
                }
            }
            return Result;
        }

        public void StartUploadAllWithSchdl(Testing tt)
        {
            foreach (DataRow row in this.loadT.Rows)
            {
                // Runs for every row, due or not, so the work directory is emptied before each
                // check and each load.
                ClearWorkDir();
                bool shdlCheck = this.CheckShdlDate(row);
                bool isActive = this.CheckIsActive(row);
                if (shdlCheck && isActive)
                {
                    object val = row[this.loadT.CN(LoadersTable.ColName.ID)];
                    if (val != DBNull.Value)
                    {
                        int id = Convert.ToInt32(val);
                        int logId = this.SaveLog(id);
                        // Each loader starts with none of the errors of the loaders before it;
                        // the pass keeps them all.
                        string errorsBefore = tt.errBuilder.ToString();
                        tt.errBuilder.Clear();
                        tt.RunLoad(logId, false, false);
                        tt.DeleteTempDir();
                        tt.errBuilder.Insert(0, errorsBefore);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes only the files directly inside WorkDir: Directory.GetFiles without a search
        /// option does not look into subdirectories, which stay as they are. A missing directory
        /// makes GetFiles throw.
        /// </summary>
        public static void ClearWorkDir()
        {
            string[] filesinDir = Directory.GetFiles(ConfigurationManager.AppSettings["WorkDir"]);
            if (filesinDir != null)
            {
                foreach (string pathF in filesinDir)
                {
                    File.Delete(pathF);
                }
            }
        }

        /// <summary>
        /// Loaded once in the constructor; every check and run method reads this same table.
        /// </summary>
        private LoadersTable loadT;

        private string path;

        private OracleConnection con;

        /// <summary>
        /// Shared by all checks and logging of one instance and never cleared; Program reads it
        /// after StartUploadAllWithSchdl.
        /// </summary>
        public StringBuilder errorBuilder;
    }
}
