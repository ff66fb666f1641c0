/*
 * Packs and unpacks a load's files by starting external zip, unzip or UnRAR programs from one
 * folder, waiting for each to exit before starting the next. Each instance shares its file list,
 * error builder and loader settings table with the caller. UnArchive replaces fileList with the
 * extracted files, and errors in either direction are added to the shared StringBuilder instead of
 * being thrown. CheckArchive and UnArchive read their archive settings from the first row of the
 * LoadersTable.
 */
using System.Text;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using DataLayer;


namespace FilesToOracleUploader.Helper
{
    /// <summary>
    /// Архиватор - работает при помощи внешних программ zip и unzip
    /// </summary>
    public class Archive
    {
        private string PathToArchivators;
        private int Log_id;
        private LoadersTable loadT;
        /// <summary>
        /// Owned by the caller, and collects every error message from this class, one per line.
        /// </summary>
        private StringBuilder errBuilder;
        // заполняется при распаковке - список распакованных файлов
        public List<string> fileList;

        
        /// <param name="pathToArchivators">Папка, где лежат архиваторы</param>
        /// <param name="FileList">Список файлов для архивации</param>
        public Archive(string pathToArchivators,int log_id,
            List<string> FileList, StringBuilder ErrBuilder,LoadersTable LoadT)
        {
            PathToArchivators = pathToArchivators;
            Log_id = log_id;
            fileList = FileList;
            errBuilder = ErrBuilder;
            loadT = LoadT;
        }

        /// <summary>
        /// Добавить FileList в архив
        /// </summary>
        /// <param name="dumpDir"> папка в которую происходит архивация</param>
        /// <param name="loaderName">Имя папки с типом загрузки</param>
        /// <param name="time">Дата и время запуска архивации</param>
        public string AddToArchive(string dumpDir,string loaderName, DateTime time)
        {
            // Имя архива = имя папки + дата
            string archiveName = loaderName + "_" + time.ToString("dd_MM_yyyy_HH_mm_ss");
            // имя архива c дампом
            string fileArch = (dumpDir + (dumpDir.EndsWith("\\") ? "" : "\\")) + archiveName + ".zip";            
            // The archive name is the loader name followed by a day_month_year_hour_minute_second
            // stamp on a 24-hour clock, so two runs of one loader within the same second share a
            // file name.
            try
            {
                // The program's path is given unquoted: a quoted FileName is not found under Mono.
                string zipPath = PathToArchivators +  @"\zip.exe";
                foreach (string file in fileList)
                {           
                    // Runs zip once per file, and each run adds to the same archive; -j stores the
                    // file without its directory path. An exception stops the loop, but the
                    // archive path is still returned.
                    Process proc = Process.Start(zipPath, " -j " + "\"" + fileArch + "\"" + " " + "\"" + file + "\"");
                    proc.WaitForExit();
                    proc.Close();
                }
            }
            catch (Exception exc)
            {
                errBuilder.AppendLine(exc.Message);
            }
            return fileArch;
        }

        /// <summary>
        /// Maps the stored archiver type to an executable name with a leading backslash, because
        /// the result is appended straight to PathToArchivators. The match is exact and
        /// case-sensitive; any other value gives an empty string, which UnArchive reports as an
        /// unknown type.
        /// </summary>
        private string getArchivatorFile(string archivator)
        {
            string archivatorName = string.Empty;
            switch (archivator)
            {
                case "ZIP":
                    archivatorName = @"\unzip.exe";
                    break;
                case "RAR":
                    archivatorName = @"\UnRAR.exe";
                    break;
            }
            return archivatorName;
        }

        /// <summary>
        /// Распаковка
        /// </summary>
        public string UnArchive()
        {
            // Path.Combine, not a backslash: Mono creates and deletes folders only by their own separator.
            string outputdir = Path.Combine(PathToArchivators, "unarchive" + Log_id);
            // When COMMAND is empty, nothing is unpacked and fileList is left as it was, but
            // outputdir is still returned.
            string commandLine = loadT.GetValueStr(LoadersTable.ColName.COMMAND);
            string archiveType = loadT.GetValueStr(LoadersTable.ColName.ARCHIVATOR);
            try
            {
                if (commandLine != string.Empty)
                {
                    // Turns the words Archive and Dir in the stored template into 0 and 1, so that
                    // a template written with {Archive} and {Dir} becomes {0} and {1} for
                    // string.Format.
                    commandLine = commandLine.Replace("Archive","0").Replace("Dir","1");
                    if (Directory.Exists(outputdir))
                    {
                        // Output left over from a previous run with the same log id is removed, so
                        // the folder contents below come only from this run.
                        Directory.Delete(outputdir, true);
                    }
                    Directory.CreateDirectory(outputdir);
                    string archivatorName = getArchivatorFile(archiveType);
                    if (archivatorName != string.Empty)
                    {
                        string archivatorPath = PathToArchivators + archivatorName;
                        foreach (string file in fileList)
                        {
                            string execLine = string.Format(commandLine, file, outputdir);
                            Process proc = Process.Start(archivatorPath,execLine);
                            proc.WaitForExit();
                            proc.Close();
                        }
                        // распакованные файлы
                        string[] files = Directory.GetFiles(outputdir, "*.*", SearchOption.TopDirectoryOnly);
                        if (files.Length > 0)
                        {
                            fileList = new List<string>(files);
                        }
                        else
                        {
                            errBuilder.AppendLine("Не удалось разархивировать архив!");
                            // A null fileList tells the caller that extraction produced nothing;
                            // callers must check for null before iterating.
                            fileList = null;
                        }
                    }
                    else
                    {
                        errBuilder.AppendLine("Тип архиватора неизвестен!");
                    }
                }

            }
            catch (Exception exc) 
            {
                errBuilder.AppendLine(exc.Message);                    
            }
            // The loader table's own errors are appended on every call, whether or not unpacking
            // took place.
            errBuilder.AppendLine(loadT.GetError());
            return outputdir;
        }

        /// <summary>
        /// Needs at least one row in the loader table. It returns true for any non-null
        /// ARCHIVATION_TYPE other than the exact, case-sensitive "No".
        /// </summary>
        public bool CheckArchive()
        {
            object obj = loadT.Rows[0][loadT.CN(LoadersTable.ColName.ARCHIVATION_TYPE)];
            if (obj != DBNull.Value)
            {
                string value = obj.ToString();
                if (value != "No")
                {
                    return true;
                }
            }
            return false;
        }
    }
}
