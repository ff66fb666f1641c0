/*
 * Runs one file-loading job, identified by a log id, over the Oracle connection in con. It reads
 * the log row, then the loader row and the loader's mail list, and finds the matching files. It
 * then moves them to a work folder, unpacks them if they are archives, and writes their data to
 * the database. After that it archives the moved files to a dump folder, runs the loader's stored
 * procedure and marks the log row finished. RunLoad does this once; RunWithDelay repeats it on a
 * timer while new files keep appearing. Failures are collected in errBuilder rather than thrown,
 * and that text decides whether later steps run; OpenCon must be called first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Configuration;
using System.Data;
using System.Net;
using Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;
using System.Threading;
using System.Data.OracleClient;

namespace FilesToOracleUploader
{
    public class Testing
    {
        /// <summary>
        /// Root folder chosen by Helper.Prepare in InitFileList; FillFileList rescans it and
        /// SaveInfoAfterLoad reports it.
        /// </summary>
        private string Dir;
        /// <summary>
        /// Search pattern from prep.prepareFile, kept so timed rescans use the same pattern as the
        /// first scan.
        /// </summary>
        private string FileTemplate;
        /// <summary>
        /// Passed into Helper.DataToBase and read back after each load, so in timed mode it carries
        /// over from one pass to the next.
        /// </summary>
        private DateTime Start_date;
        private string ArchiveName;
        /// <summary>
        /// Running row count, handed to DataToBase and read back after each load; the final value
        /// is written when the log row is marked finished.
        /// </summary>
        private int globalRows;
        /// <summary>
        /// Folder returned by Archive.UnArchive; DeleteTempDir deletes it recursively when it is
        /// set.
        /// </summary>
        private string newUnZipDir;

        /// <summary>
        /// Filled by LoadLogAndLoaderMail; most later steps read row 0 of logT and loadT without
        /// checking that it exists, so that load must come first.
        /// </summary>
        DataLayer.LogTable logT;
        DataLayer.LoadersTable loadT;
        DataLayer.MailsTable mailT;

        /// <summary>
        /// Set by both entry points; every log update and the finish status are keyed by it.
        /// </summary>
        private int Log_id;
        /// <summary>
        /// Shared error text for the whole job, also passed to Helper.Prepare, Helper.Archive and
        /// Helper.DataToBase.
        /// </summary>
        public StringBuilder errBuilder;
        /// <summary>
        /// Files of the current pass: the scan results at first, then the moved paths after Move,
        /// then the unpacked files if the files were archives.
        /// </summary>
        private List<string> fileList;
        /// <summary>
        /// Paths found by the latest scan, copied in InitFileList and FillFileList; in timed mode
        /// it is the baseline that the next scan is compared with.
        /// </summary>
        private List<string> archive_fileList;
        /// <summary>
        /// Copy of the moved paths taken before unpacking replaces fileList; DeleteWorkFile and
        /// copyFilesToDump work on it.
        /// </summary>
        private List<string> workDir_fileList;
        /// <summary>
        /// Dated folders from Helper.Prepare, used when the plain folder does not exist.
        /// </summary>
        private List<string> directoriesWithDates;
        /// <summary>
        /// Dated file patterns from Helper.Prepare; when set, rescans search each of these patterns
        /// instead of FileTemplate.
        /// </summary>
        private List<string> fileTemplatesWithDates;
        /// <summary>
        /// Maps a file path to the name it is loaded under; filled from MoveFiles, extended after
        /// unpacking and handed to DataToBase.
        /// </summary>
        public Dictionary<string, string> fileNameDict;
        /// <summary>
        /// Run identifier given by the caller; sent with SaveInfoAfterLoad and UpdateInfoAfterLoad.
        /// </summary>
        private string Guid;

        /// <summary>
        /// Steps that succeed still append an empty string, which adds only a newline; removing
        /// newlines keeps those from counting. Any other text, even spaces, makes this true.
        /// </summary>
        public bool isError { get
        {
            return (errBuilder.ToString().Replace(Environment.NewLine, "") != string.Empty);
        }  }

        public OracleConnection con;

        /// <summary>
        /// Read from app settings when the object is created and passed to every Helper.Archive.
        /// </summary>
        private readonly string PathToArchivators = ConfigurationManager.AppSettings["PathToArchivators"];

        /// <summary>
        /// Starts with an empty error text, a zero row count and Start_date at DateTime.MinValue;
        /// no connection is opened here.
        /// </summary>
        public Testing(string guid)
        {
            this.errBuilder = new StringBuilder();
            this.Start_date = DateTime.MinValue;
            this.globalRows = 0;
            this.newUnZipDir = string.Empty;
            this.Guid = guid;
        }

        /// <summary>
        /// On failure the message goes to errBuilder and con keeps the unopened connection; on
        /// success an empty line is appended, which isError ignores.
        /// </summary>
        public void OpenCon(string strcon)
        {
            string result = string.Empty;
            try
            {
                con = new OracleConnection(strcon);
                con.Open();
            }
            catch (Exception err)
            {
                result = err.Message;
            }

            errBuilder.AppendLine(result);
        }

        /// <summary>
        /// If con was never assigned, the NullReferenceException is caught here and its message is
        /// recorded like any close error.
        /// </summary>
        public void CloseCon()
        {
            string result = string.Empty;
            try
            {
                con.Close();
            }
            catch (Exception err)
            {
                result = err.Message;
            }

            errBuilder.AppendLine(result);
        }

        /// <summary>
        /// Deletes only moved files whose folder string equals Helper.MoveFiles.const_work_dir
        /// exactly. A different case or a trailing separator makes a file stay, and a failing
        /// File.Delete throws to the caller.
        /// </summary>
        public void DeleteWorkFile()
        {
            if(workDir_fileList != null)
            {
                foreach (string item in workDir_fileList)
                {
                    if(Path.GetDirectoryName(item) == Helper.MoveFiles.const_work_dir)
                    {
                        File.Delete(item);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a separate list, so the baseline stays fixed when FillFileList later assigns a
        /// new archive_fileList.
        /// </summary>
        private List<string> getOldFileList()
        {
            List<string> oldFileList = new List<string>();
            foreach (string item in archive_fileList)
            {
                oldFileList.Add(item);
            }

            return oldFileList;
        }

        /// <summary>
        /// Keeps only the entries of fileList that exactly match no entry of oldFiles. For example,
        /// old {a, b} and a scan of {a, b, c} leave fileList as {c}. A null fileList becomes an
        /// empty list, so the caller's Count check cannot fail.
        /// </summary>
        private void stayOnlyNewFiles(List<string> oldFiles)
        {
            List<string> newFileNames = new List<string>();

            if(fileList == null)
            {
                fileList = new List<string>();
            }

            bool thesame;

            foreach (string item in fileList)
            {
                thesame = false;
                foreach (string oldItem in oldFiles)
                {
                    if(item == oldItem)
                    {
                        thesame = true; break;
                    }
                }

                if (thesame == false)
                {
                    newFileNames.Add(item);
                }
            }

            fileList = newFileNames;
        }

        /// <summary>
        /// Chooses the mode from the interval that GetIntervalTimeByLog_Id returns for the log id.
        /// With no loader row the log is closed at once; with no interval it runs one RunLoad;
        /// otherwise it loads the tables, scans, runs a first pass, then sleeps and rescans in a
        /// loop. The loop stops when a rescan finds no path missing from the previous scan, and the
        /// stored procedure runs only at that point.
        /// </summary>
        public void RunWithDelay(int log_id, bool isTest)
        {
            try
            {
                this.Log_id = log_id;

                DataLayer.LoadersTable loadT = new DataLayer.LoadersTable();
                loadT.isAutoColumns = true;
                string err;

                FactoryConsole.LoadOne(loadT, log_id, "v_log_id", OracleType.Number,
                    "GetIntervalTimeByLog_Id", this.con, out err);
                errBuilder.AppendLine(err);

                if (loadT.Rows.Count > 0)
                {
                    string hour_interval = loadT.GetValueStr(DataLayer.LoadersTable.ColName.HOUR_INTERVAL);
                    string minute_interval = loadT.GetValueStr(DataLayer.LoadersTable.ColName.MINUTE_INTERVAL);
                    string loaderName = loadT.GetValueStr(DataLayer.LoadersTable.ColName.NAME);

                    errBuilder.AppendLine(loadT.GetError());

                    // One filled value is enough to enter; an empty counterpart counts as 0.
                    if (hour_interval.Length > 0 || minute_interval.Length > 0)
                    {
                        // Convert.ToInt32 throws on text that is not a number; the outer catch
                        // then saves the error and closes the log without sending mail. Example:
                        // hour "" and minute "15" give 0 h 15 min.
                        int hours = hour_interval.Length > 0 ? Convert.ToInt32(hour_interval) : 0;
                        int minutes = minute_interval.Length > 0 ? Convert.ToInt32(minute_interval) : 0;

                        bool isWork = true;
                        TimeSpan interval = new TimeSpan(hours, minutes, 0);

                        Helper.MoveFiles mFiles = new Helper.MoveFiles();
                        // The passes below run with iswork set to true and so skip this load; it
                        // has to happen here.
                        this.LoadLogAndLoaderMail(log_id);

                        if (this.isError)
                        {
                            this.FinishLoading(isTest, loaderName);
                            return;
                        }

                        // First scan, run through ImpersonateAction with InitFileList as the
                        // callback; the string it returns is treated as an error message.
                        errBuilder.AppendLine(mFiles.ImpersonateAction(this.con, loaderName, InitFileList));

                        if (isError == false)
                        {
                            //Первый запуск
                            this.RunLoad(log_id, isTest, true);

                            //Запускать пока есть новые файлы
                            while (isWork)
                            {
                                // Baseline taken before sleeping, so files that arrive during the
                                // sleep count as new.
                                List<string> oldFileList = this.getOldFileList();

                                // 15 minutes gives 900000 ms; intervals longer than about 24.8
                                // days exceed int, make Convert.ToInt32 throw, and are handled by
                                // the outer catch.
                                Thread.Sleep(Convert.ToInt32(interval.TotalMilliseconds));

                                // FillFileList always returns an empty string, so a rescan adds no
                                // error text by itself.
                                errBuilder.AppendLine(mFiles.ImpersonateAction(this.con, loaderName, FillFileList));

                                //Оставляем только новые файлы
                                this.stayOnlyNewFiles(oldFileList);

                                // No new files: the loop ends, the stored procedure runs once if
                                // there is no error, and mails and the finish status follow.
                                if (fileList.Count == 0)
                                {
                                    isWork = false;

                                    if (isError == false)
                                    {
                                        this.ExecSP(isTest);
                                    }

                                    this.FinishLoading(isTest, loaderName);
                                }
                                else
                                {
                                    // Loads only the new files; this pass does no scan of its own
                                    // and does not finish the log.
                                    this.RunLoad(log_id, isTest, true);
                                }
                            }
                        }
                        else
                        {
                            this.FinishLoading(isTest, loaderName);
                        }
                    }
                    else
                    {
                        // Single pass: RunLoad loads the tables, scans and finishes the log
                        // itself.
                        this.RunLoad(log_id, isTest);
                    }
                }
                else
                {
                    // No loader row: any error is saved to the log, then the log is closed without
                    // mail.
                    if (isError)
                    {
                        this.SaveError();
                    }

                    // The error text is cleared after saving; UpdateStatusToFinish is given only
                    // the message and globalRows.
                    errBuilder.Clear();
                    FactoryConsole.UpdateStatusToFinish(Log_id, con, "Загрузка окончена!", globalRows);
                }
            }
            catch (Exception err)
            {
                // Any exception from the steps above ends the job here: the message is saved to
                // the log, and no mail is sent.
                errBuilder.AppendLine(err.Message);
                this.SaveError();

                errBuilder.Clear();
                FactoryConsole.UpdateStatusToFinish(Log_id, con, "Загрузка окончена!", globalRows);
            }
        }

        /// <summary>
        /// Steps in order: load the tables (single mode only), reload the mails, scan (single mode
        /// only), move, unpack archives, load the data, archive to dump, run the procedure (single
        /// mode only), clean up, finish (single mode only). With iswork true it relies on the
        /// tables and fileList that RunWithDelay prepared.
        /// </summary>
        public void RunLoad(int log_id, bool isTest, bool iswork = false)
        {
            string name = string.Empty;
            this.Log_id = log_id;

            //Если запуск не циклический, то загружаем данные
            if (iswork == false)
            {
                this.LoadLogAndLoaderMail(log_id);

                if (this.isError)
                {
                    this.FinishLoading(isTest, name);

                    return;
                }
            }

            // Starts from an empty mail table, so if no loader name is found, SendMails finds no
            // rows and sends nothing.
            this.mailT = new DataLayer.MailsTable();

            if (loadT.Rows.Count > 0 && loadT.Rows[0][logT.CN(DataLayer.LoadersTable.ColName.NAME)] != DBNull.Value)
            {
                name = loadT.Rows[0][loadT.CN(DataLayer.LoadersTable.ColName.NAME)].ToString();

                string err;

                // Replaces the mail rows already loaded by LoadLogAndLoaderMail with a fresh query
                // by loader name.
                FactoryConsole.LoadOne(mailT, name, "v_name", OracleType.VarChar,
                    "LoadMailsOneLoader", this.con, out err);
                errBuilder.AppendLine(err);

                if (isError == false)
                {

                    if (isTest)
                    {
                        this.updateLogFunc("Инициализация прошла успешно!");
                    }

                    Helper.MoveFiles mFiles = new Helper.MoveFiles();

                    // Timed passes already have fileList from InitFileList or FillFileList, so
                    // only single mode scans here.
                    if (iswork == false)
                    {
                        errBuilder.AppendLine(mFiles.ImpersonateAction(this.con, name, InitFileList));
                    }

                    if (isError == false)
                    {
                        if (isTest)
                        {
                            this.updateLogFunc("Найденно файлов: " + fileList.Count());
                        }

                        Helper.MoveFiles moveFiles = new Helper.MoveFiles();

                        // Move returns its error text; afterwards fileList holds the destination
                        // paths and fileNameDict comes from MoveFiles.
                        errBuilder.AppendLine(moveFiles.Move(this.con, name, this.fileList));

                        this.fileList = moveFiles.Dest_File_List;
                        this.fileNameDict = moveFiles.fileNameDict;

                        // Taken before unpacking, so the dump archive and DeleteWorkFile act on
                        // the moved files, not on the unpacked ones.
                        this.FillWorkDir_fileList();

                        // In timed mode the caller finishes the job once, after its loop.
                        if(isError)
                        {
                            // In timed mode the error is left for RunWithDelay, which finishes the
                            // log when its loop ends.
                            if (iswork == false)
                            {
                                this.FinishLoading(isTest, name);
                            }

                            return;
                        }
                    }
                    else
                    {
                        if (iswork == false)
                        {
                            this.FinishLoading(isTest, name);
                        }
                        return;
                    }

                    // Built over the moved paths; CheckArchive decides whether they are unpacked
                    // before loading.
                    Helper.Archive arch = new Helper.Archive(this.PathToArchivators, this.Log_id, fileList, errBuilder, loadT);
                    
                    //Проверка на то, что файлы - архивы
                    if(arch.CheckArchive())
                    {
                        if(isTest)
                        {
                            this.updateLogFunc("Файлы являются архивами. Разархивируем...");
                        }

                        // Kept so DeleteTempDir can remove the unpack folder later.
                        this.newUnZipDir = arch.UnArchive();
                        fileList = arch.fileList;

                        if(isError == false)
                        {
                            // The unpacked files are loaded under their names in the archive.
                            foreach (string file in fileList)
                            {
                                // Each unpacked path is mapped to its bare file name; this
                                // overwrites entries for the same path.
                                fileNameDict[file] = Path.GetFileName(file);
                            }

                            if (isTest)
                            {
                                this.updateLogFunc("Файлы разархивированны! Кол-во файлов: " + fileList.Count());
                            }
                        }
                    }

                    //Распиливаем
                    if (isError == false)
                    {
                        if (isTest)
                        {
                            this.updateLogFunc("Пишем данные в базу...");
                        }
                    }

                    // Starts at true, so when an earlier error skips loading the result still does
                    // not block the next check; isError blocks it instead.
                    bool result = true;

                    if(isError == false)
                    {
                        result = this.LoadDataToBase(isTest);
                    }

                    //Если только успешно распилили, копируем и удаляем
                    if (result == true && isError == false)
                    {
                        if (isTest)
                        {
                            this.updateLogFunc("Копируем файлы в dump...");
                        }

                        // Runs only after a successful load, so failed files are not archived to
                        // the dump folder.
                        this.copyFilesToDump();

                        this.SaveError();

                        // Trim also ignores spaces here, which isError would count as an error.
                        if (errBuilder.ToString().Trim().Length == 0 && iswork == false)
                        {
                            this.ExecSP(isTest);
                        }
                    }

                    // Runs whether or not the load succeeded, so the unpack folder and the moved
                    // work files are removed either way.
                    this.DeleteTempDir();
                    this.DeleteWorkFile();
                }
            }
            else
            {
                errBuilder.AppendLine("Не загруженна запись из log таблицы!");
            }

            if (iswork == false)
            {
                //Информируем о том, что процесс окончен
                this.FinishLoading(isTest, name);
            }
        }

        /// <summary>
        /// Copies fileList into a new list; a null or empty fileList gives an empty list.
        /// </summary>
        private void FillWorkDir_fileList()
        {
            this.workDir_fileList = new List<string>();

            if(fileList != null && fileList.Count > 0)
            {
                foreach (string item in fileList)
                {
                    this.workDir_fileList.Add(item);
                }
            }
        }

        /// <summary>
        /// Follows a chain: the log row gives TABNAME_ID, that gives the loader row, the loader's
        /// NAME gives the mail list. If the loader query returns no row, reading row 0 throws to
        /// the caller. If the log row is missing or has no TABNAME_ID, loadT stays unchanged and
        /// mailT stays empty.
        /// </summary>
        private void LoadLogAndLoaderMail(int log_id)
        {
            string err1;
            this.logT = new DataLayer.LogTable();

            FactoryConsole.LoadOne(logT, log_id, "v_log_id", OracleType.Number, "LoadLogById", this.con, out err1);
            errBuilder.AppendLine(err1);

            this.mailT = new DataLayer.MailsTable();

            //Если есть запись с таким id, ищем loader в табл. load_tables
            if (logT.Rows.Count > 0 && logT.Rows[0][logT.CN(DataLayer.LogTable.ColName.TABNAME_ID)] != DBNull.Value)
            {
                int name_id =
                    Convert.ToInt32(logT.Rows[0][logT.CN(DataLayer.LogTable.ColName.TABNAME_ID)]);
                this.loadT = new DataLayer.LoadersTable();
                this.loadT.isAutoColumns = true;

                FactoryConsole.LoadOne(this.loadT, name_id, "v_name_id", OracleType.Number,
                    "LoadersTableElemById", this.con, out err1);
                errBuilder.AppendLine(err1);
                string ldName =
                    loadT.Rows[0][loadT.CN(DataLayer.LoadersTable.ColName.NAME)].ToString();

                //Если загрузили - ищем mail
                FactoryConsole.LoadOne(mailT, ldName, "v_name", OracleType.VarChar,
                    "LoadMailsOneLoader", this.con, out err1);
                errBuilder.AppendLine(err1);
            }
            else
            {
                errBuilder.AppendLine("Не загруженна запись из log таблицы!");
            }
        }

        /// <summary>
        /// Runs the procedure named in PROCEDURE_FOR_LOAD, passing Log_id, and does nothing when
        /// that column is null; loadT must have a row.
        /// </summary>
        private void ExecSP(bool isTest)
        {
            string sp_name = string.Empty;

            //Узнаём имя sp
            if (loadT.Rows[0][loadT.CN(DataLayer.LoadersTable.ColName.PROCEDURE_FOR_LOAD)] != DBNull.Value)
            {
                sp_name =
                    loadT.Rows[0][loadT.CN(DataLayer.LoadersTable.ColName.PROCEDURE_FOR_LOAD)].ToString();

                //Выполняем sp
                if (isTest)
                {
                    this.updateLogFunc("Выполняем хранимую процедуру...");
                }

                errBuilder.AppendLine(FactoryConsole.ExecStoredProcedure(this.con, sp_name, this.Log_id));
            }
        }

        /// <summary>
        /// Saves any error to the log, sends mail, writes a mail failure to the log message, then
        /// marks the log finished with globalRows. A mail failure is not added to errBuilder.
        /// </summary>
        private void FinishLoading(bool isTest, string name)
        {
            if(isError)
            {
                SaveError();
            }

            if (isTest)
            {
                this.updateLogFunc("Рассылаем уведомления об окончании загрузки...");
            }

            string error = this.SendMails(name);

            if(error.Length > 0)
            {
                this.updateLogFunc("Ошибка: " + error);
            }
            
            //Отрубаем загрузку
            FactoryConsole.UpdateStatusToFinish(this.Log_id, this.con, "Загрузка окончена!", this.globalRows);
        }

        /// <summary>
        /// Sends mail only when mailT has rows and there is an error. Recipients are the non-null
        /// MAIL values, and the body is the error text. It returns the exception message, or an
        /// empty string when mail was sent or nothing needed sending. If every MAIL is null the
        /// message has no recipients, and the exception from Send is caught here.
        /// </summary>
        public string SendMails(string loaderName)
        {
            string result = string.Empty;
            
            if(mailT.Rows.Count > 0)
            {
                try
                {
                    if (isError)
                    {
                        string server = ConfigurationManager.AppSettings["MailServer"];
                        string userName = ConfigurationManager.AppSettings["SupportUser"];
                        string userPassword = ConfigurationManager.AppSettings["SupportUserPassword"];
                        string mailFrom = ConfigurationManager.AppSettings["SupportUserMail"];

                        System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();
                        msg.From = new System.Net.Mail.MailAddress(mailFrom);
                        msg.Subject = "Загрузка " + loaderName + " завершена с ошибкой! Log_id = " + Log_id.ToString();
                        msg.Body = errBuilder.ToString().Trim(); 

                        string mailTo;

                        foreach (DataRow row in mailT.Rows)
                        {
                            if (row[mailT.CN(DataLayer.MailsTable.ColName.MAIL)] != DBNull.Value)
                            {
                                mailTo = row[mailT.CN(DataLayer.MailsTable.ColName.MAIL)].ToString();
                                msg.To.Add(mailTo);
                            }
                        }

                        // Disposes both the message and the SMTP client after sending.
                        using (msg)
                        using (var client = new System.Net.Mail.SmtpClient(server))
                        {
                            client.Credentials = new NetworkCredential(userName, userPassword);
                            client.Send(msg);
                        }
                    }
                }
                catch(Exception err)
                {
                    result = err.Message;
                }
            }

            return result;
        }

        /// <summary>
        /// Does nothing when no folder was unpacked; a failed delete is recorded as an error rather
        /// than thrown.
        /// </summary>
        public void DeleteTempDir()
        {
            if(newUnZipDir != null && newUnZipDir != string.Empty)
            {
                try
                {
                    if (Directory.Exists(newUnZipDir))
                    {
                        Directory.Delete(newUnZipDir, true);
                    }
                }
                catch(Exception err)
                {
                    this.errBuilder.AppendLine(err.Message);
                }
            }
        }

        //Функции для вывода сообщений в табл. log о ходе загрузки
        private void updateLogFunc(string mes)
        {
            // Progress messages go to the log row; the text UpdateLogMessage returns is treated as
            // an error.
            string res;

            res = FactoryConsole.UpdateLogMessage(this.Log_id, mes, con);
            errBuilder.AppendLine(res);
        }

        /// <summary>
        /// Passed to DataToBase as a callback. It adds the log's DATE_END (DateTime.MinValue when
        /// null), the loader name, Dir, the procedure name and Guid, stores them, then saves any
        /// error straight away. It reads row 0 of logT and loadT.
        /// </summary>
        private void SaveInfoAfterLoad(string filename, int num_rows, string file_err)
        {
            //Работа с датами
            DateTime end_date = DateTime.MinValue;

            if (logT.Rows[0][logT.CN(DataLayer.LogTable.ColName.DATE_END)] != DBNull.Value)
            {
                end_date = Convert.ToDateTime(logT.Rows[0][logT.CN(DataLayer.LogTable.ColName.DATE_END)]);
            }

            //Работа с string-ами
            string tableName = string.Empty;

            if (loadT.Rows[0][loadT.CN(DataLayer.LoadersTable.ColName.NAME)] != DBNull.Value)
            {
                tableName = loadT.Rows[0][loadT.CN(DataLayer.LoadersTable.ColName.NAME)].ToString();
            }

            string spName = string.Empty;

            if (loadT.Rows[0][loadT.CN(DataLayer.LoadersTable.ColName.PROCEDURE_FOR_LOAD)] != DBNull.Value)
            {
                spName = loadT.Rows[0][loadT.CN(DataLayer.LoadersTable.ColName.PROCEDURE_FOR_LOAD)].ToString();
            }

            string error = FactoryConsole.SaveInfoAfterLoad(this.con, end_date, tableName, Dir, spName,
                num_rows, this.Log_id, filename, this.Guid, file_err);
            errBuilder.AppendLine(error);

            this.SaveError();
        }

        /// <summary>
        /// Same work as updateLogFunc; DataToBase receives it only in test mode and gets null
        /// otherwise.
        /// </summary>
        private void updateLogFuncR(string mes)
        {
            string res;
            
            res = FactoryConsole.UpdateLogMessage(this.Log_id, mes, con);
            errBuilder.AppendLine(res);
        }

        /// <summary>
        /// Picks the loader by FILE_TEMPLATE: null or exactly "TXT" loads text files, and anything
        /// else loads Excel. For example, "XLSX" uses LoadExcelFiles, and so does "txt", because
        /// the comparison is case-sensitive. Afterwards it reads back globalRows and Start_date, so
        /// repeated passes add to the same totals.
        /// </summary>
        private bool LoadDataToBase(bool isTest)
        {
            Helper.DataToBase dataBase = null;

            if (isTest == true)
            {
                dataBase = new Helper.DataToBase(logT, fileList, Start_date, this.con, this.Log_id, 
                    errBuilder, this.globalRows, this.updateLogFuncR, this.SaveInfoAfterLoad);
            }
            else
            {
                dataBase = new Helper.DataToBase(logT, fileList, Start_date, this.con, this.Log_id, 
                    errBuilder, this.globalRows, null, this.SaveInfoAfterLoad);
            }

            dataBase.fileNameDict = fileNameDict;

            bool isText = true;

            string fileMask;

            if (this.loadT.Rows[0][this.loadT.CN(DataLayer.LoadersTable.ColName.FILE_TEMPLATE)] != DBNull.Value)
            {
                fileMask = this.loadT.Rows[0][this.loadT.CN(DataLayer.LoadersTable.ColName.FILE_TEMPLATE)].ToString();

                if(fileMask != "TXT")
                {
                    isText = false;
                }
            }

            bool result = false;

            if (isText)
            {
                result = dataBase.LoadTextFiles();
            }
            else
            {
                result = dataBase.LoadExcelFiles();
            }

            globalRows = dataBase.globalRows;
            Start_date = dataBase.Start_date;

            return result;
        }

        /// <summary>
        /// Archives the moved work files into the PathToDump folder under the loader name and the
        /// log's DATE_END, then stores the archive name against Guid. If either value is null, only
        /// an error message is added.
        /// </summary>
        private void copyFilesToDump()
        {
            Helper.Archive arch = new Helper.Archive(this.PathToArchivators, this.Log_id, this.workDir_fileList, errBuilder, this.loadT);
            object loaderNameObj = this.loadT.Rows[0][this.loadT.CN(DataLayer.LoadersTable.ColName.NAME)];
            object dateEndObj = this.logT.Rows[0][this.logT.CN(DataLayer.LogTable.ColName.DATE_END)];

            if (dateEndObj != DBNull.Value)
            {
                if (loaderNameObj != DBNull.Value)
                {
                    ArchiveName = arch.AddToArchive(ConfigurationManager.AppSettings["PathToDump"],
                            loaderNameObj.ToString().Trim(), Convert.ToDateTime(dateEndObj));

                    string err = FactoryConsole.UpdateInfoAfterLoad(this.con, this.Guid, ArchiveName);
                    errBuilder.AppendLine(err);
                }
                else
                {
                    errBuilder.AppendLine("При попытке заархивировать загруженные файлы не найденно имя загрузчика!");
                }
            }
            else
            {
                errBuilder.AppendLine("При попытке заархивировать загруженные файлы не найденна дата загрузки!");
            }
        }
        
        //Сохранение ошибки в табл. log
        private bool SaveError()
        {
            // Writes the whole error text to the log row and returns true, or returns false when
            // there is no error. The update's own error text is appended but not saved.
            string error;

            //Если есть ошибка - сохраняем её
            if (isError == true)
            {
                error = FactoryConsole.UpdateLogMessage(this.Log_id, "Ошибка: " + errBuilder.ToString().Trim(), con);
                errBuilder.AppendLine(error);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Callback for ImpersonateAction; its return value is the error message. There are three
        /// cases. If the folder exists and Prepare gave no dated items, the pattern is searched in
        /// all subfolders, or the dated patterns from prepareFile in the top folder only. If the
        /// folder is missing but dated folders were given, FillListWithDates searches them.
        /// Otherwise an error is returned. At the end fileList is never null and archive_fileList
        /// holds a copy of it.
        /// </summary>
        private string InitFileList()
        {
            string result = string.Empty;

            Helper.Prepare prep = new Helper.Prepare(this.logT, this.loadT, this.errBuilder, this.con);

            Dir = prep.prepareDir();

            if (Directory.Exists(Dir) == true && prep.itemsWithDates == null)
            {
                FileTemplate = prep.prepareFile();

                //Если есть файл и патерн - копируем
                if (FileTemplate.Length > 0 && prep.itemsWithDates == null)
                {
                    // AllDirectories: the plain pattern also matches files in subfolders, unlike
                    // the dated searches below.
                    string[] files = Directory.GetFiles(Dir, FileTemplate, SearchOption.AllDirectories);

                    if (files.Length > 0)
                    {
                        this.fileList = files.ToList<string>();
                    }
                    else
                    {
                        result = "Таких файлов в заданной директории не существует!";
                    }
                }
                else if(FileTemplate.Length > 0 && prep.itemsWithDates != null && prep.itemsWithDates.Count > 0)
                {
                    this.fileTemplatesWithDates = new List<string>();
                    this.fileTemplatesWithDates.AddRange(prep.itemsWithDates);

                    this.fileList = new List<string>();
                    string[] files;

                    foreach (string item in this.fileTemplatesWithDates)
                    {
                        files = Directory.GetFiles(Dir, item, SearchOption.TopDirectoryOnly);

                        if(item.Length > 0)
                        {
                            this.fileList.AddRange(files);
                        }
                    }
                }
                else
                {
                    result = "Таких файлов в заданной директории не существует!";
                }
            }
            else if(prep.itemsWithDates != null && prep.itemsWithDates.Count > 0)
            {
                this.FillListWithDates(prep);
            }
            else
            {
                result = "Такой директории не существует!";
            }

            // The first scan's result becomes the baseline that timed mode compares its first
            // rescan with.
            this.archive_fileList = new List<string>();

            if(this.fileList == null)
            {
                this.fileList = new List<string>();
            }
            else
            {
                foreach (string item in fileList)
                {
                    this.archive_fileList.Add(item);
                }
            }

            return result;
        }

        /// <summary>
        /// Copies the dated folders before prepareFile runs, since prepareFile may replace
        /// itemsWithDates with dated file patterns. Each folder that exists is then searched, top
        /// level only, with those patterns or with FileTemplate.
        /// </summary>
        private void FillListWithDates(Helper.Prepare prep)
        {
            this.directoriesWithDates = new List<string>();
            this.directoriesWithDates.AddRange(prep.itemsWithDates);

            List<string> existsDirs = this.StayOnlyExistsDir();
            //Заполняем список файлов для копирования
            this.fileList = new List<string>();

            foreach (string item in existsDirs)
            {
                this.FileTemplate = prep.prepareFile();

                if (FileTemplate.Length > 0 && prep.itemsWithDates != null && prep.itemsWithDates.Count > 0)
                {
                    this.fileTemplatesWithDates = new List<string>();
                    this.fileTemplatesWithDates.AddRange(prep.itemsWithDates);

                    string[] files;

                    foreach (string template in this.fileTemplatesWithDates)
                    {
                        files = Directory.GetFiles(item, template, SearchOption.TopDirectoryOnly);

                        if (files.Length > 0)
                        {
                            this.fileList.AddRange(files);
                        }
                    }

                    continue;
                }

                string[] existsFiles = Directory.GetFiles(item, FileTemplate, SearchOption.TopDirectoryOnly);

                if (existsFiles.Length > 0)
                {
                    this.fileList.AddRange(existsFiles);
                }
            }
        }

        /// <summary>
        /// Returns the dated folders that exist now, or an empty list when there are none; rescans
        /// call it again, so folders created later are picked up.
        /// </summary>
        private List<string> StayOnlyExistsDir()
        {
            List<string> resultList = new List<string>();

            if (this.directoriesWithDates != null && this.directoriesWithDates.Count > 0)
            {
                foreach (var dir in this.directoriesWithDates)
                {
                    if (Directory.Exists(dir))
                    {
                        resultList.Add(dir);
                    }
                }
            }

            return resultList;
        }

        /// <summary>
        /// Rescan for timed mode, using the folders and templates chosen by InitFileList, searched
        /// as the first scan searches them. With no matches fileList stays null or empty, which
        /// stayOnlyNewFiles turns into an empty list.
        /// </summary>
        private string FillFileList()
        {
            // Cleared first, so a rescan never reuses the previous pass's list.
            this.fileList = null;

            if (this.directoriesWithDates != null && this.directoriesWithDates.Count > 0)
            {
                List<string> existsDirs = this.StayOnlyExistsDir();
                //Заполняем список файлов для копирования
                this.fileList = new List<string>();

                foreach (string item in existsDirs)
                {
                    if (this.fileTemplatesWithDates == null)
                    {
                        string[] existsFiles = Directory.GetFiles(item, FileTemplate, SearchOption.TopDirectoryOnly);
                        if (existsFiles.Length > 0)
                        {
                            this.fileList.AddRange(existsFiles);
                        }
                    }
                    else
                    {
                        string[] files;

                        foreach (string template in this.fileTemplatesWithDates)
                        {
                            files = Directory.GetFiles(item, template, SearchOption.TopDirectoryOnly);

                            if (files.Length > 0)
                            {
                                this.fileList.AddRange(files);
                            }
                        }
                    }
                }
            }
            else if (this.fileTemplatesWithDates == null)
            {
                string[] existsFiles = Directory.GetFiles(Dir, FileTemplate, SearchOption.AllDirectories);

                if (existsFiles.Length > 0)
                {
                    this.fileList = existsFiles.ToList<string>();
                }
            }
            else
            {
                this.fileList = new List<string>();

                foreach (string template in this.fileTemplatesWithDates)
                {
                    this.fileList.AddRange(Directory.GetFiles(Dir, template, SearchOption.TopDirectoryOnly));
                }
            }
            
            // When the recursive search finds nothing, fileList stays null and archive_fileList
            // keeps the previous scan.
            if (this.fileList != null)
            {
                this.archive_fileList = new List<string>();

                foreach (string item in this.fileList)
                {
                    this.archive_fileList.Add(item);
                }
            }

            return "";
        }
    }
}
