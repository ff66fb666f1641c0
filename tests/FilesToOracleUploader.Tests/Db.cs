using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Data.OracleClient;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FilesToOracleUploader.Tests
{
    /// <summary>
    /// What a user does around the program: loaders and log rows in the database, files in folders,
    /// a test run of a log id, the program started. Runs in the program's output folder, with its
    /// App.config.
    /// </summary>
    internal static class Db
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Con = ConfigurationManager.AppSettings["conOracle"];
        private static readonly string[] folders = { "WorkDir", "PathToLog", "PathToDump" };

        static Db()
        {
            Directory.SetCurrentDirectory(Dir);
            foreach (string key in folders)
            {
                Directory.CreateDirectory(ConfigurationManager.AppSettings[key]);
            }
            // A loader's procedure: notes its log id and the rows loaded by then.
            Exec("create table if not exists proc_calls (LOG_ID integer, NUM_ROWS integer)");
            Exec("create or replace function after_load(v_log_id numeric) returns void as $$ insert into proc_calls " +
                 "select v_log_id, count(*) from utl_load_files_data where LOG_ID = v_log_id $$ language sql");
        }

        public static void Reset()
        {
            Exec("truncate load_log, load_mails, load_schedulers, load_info, utl_load_files_data, utl_load_files_data_xml, " +
                 "proc_calls, load_tables restart identity cascade");
            foreach (string key in folders)
            {
                foreach (string file in Directory.GetFiles(ConfigurationManager.AppSettings[key]))
                {
                    File.Delete(file);
                }
            }
        }

        public static List<object[]> Rows(string sql, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            using (OracleConnection con = new OracleConnection(Con))
            {
                con.Open();
                using (OracleCommand cmd = new OracleCommand(sql, con, null))
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        OracleType type = values[i] is int ? OracleType.Number : OracleType.VarChar;
                        cmd.Parameters.Add(new OracleParameter("p" + i, type)).Value = values[i] ?? DBNull.Value;
                    }
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                    }
                }
            }
            return rows;
        }

        public static void Exec(string sql, params object[] values)
        {
            Rows(sql, values);
        }

        public static object Scalar(string sql, params object[] values)
        {
            return Rows(sql, values)[0][0];
        }

        /// <summary>
        /// An inactive, unarchived loader of text files, then the columns given ("PATH_DIR, PATH_FILE").
        /// </summary>
        public static int Loader(string name, string columns, params object[] values)
        {
            int id = Convert.ToInt32(Scalar("insert into load_tables (NAME, ISACTIVE, ARCHIVATION_TYPE, FILE_TEMPLATE) " +
                "values (:p0, 'false', 'No', 'TXT') returning ID", name));
            string[] names = columns.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < names.Length; i++)
            {
                Exec("update load_tables set " + names[i] + " = :p0 where ID = :p1", values[i], id);
            }
            return id;
        }

        /// <summary>
        /// The log row a user adds for a test run of the loader.
        /// </summary>
        public static int Log(int loaderId)
        {
            return Convert.ToInt32(Scalar("insert into load_log (TABNAME_ID, DATE_START, DATE_LOAD, DATE_END) " +
                "values (:p0, now(), now(), now()) returning ID", loaderId));
        }

        public static string Message(int logId)
        {
            return Scalar("select MESSAGE from load_log where ID = :p0", logId).ToString();
        }

        /// <summary>
        /// A test run of the log id, as Program.LoadTest makes it.
        /// </summary>
        public static string Run(int logId)
        {
            Helper.Scheduler.ClearWorkDir();
            Testing tt = new Testing(Guid.NewGuid().ToString());
            tt.OpenCon(Con);
            tt.RunWithDelay(logId, true);
            tt.DeleteTempDir();
            tt.CloseCon();
            return tt.errBuilder.ToString().Trim();
        }

        /// <summary>
        /// The program itself, started in folder under Mono.
        /// </summary>
        public static Process Program(string folder, string args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "FilesToOracleUploader.exe") + "\" " + args);
            start.WorkingDirectory = folder;
            start.UseShellExecute = false;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(start);
        }

        /// <summary>
        /// A new folder of source files (name, text in code page 1251) that any account can read.
        /// </summary>
        public static string Source(string name, params string[] files)
        {
            string dir = Path.Combine(Path.GetTempPath(), "ftou-tests", name);
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
            Directory.CreateDirectory(dir);
            for (int i = 0; i + 1 < files.Length; i += 2)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, files[i])));
                File.WriteAllText(Path.Combine(dir, files[i]), files[i + 1], Encoding.GetEncoding(1251));
            }
            return dir;
        }

        /// <summary>
        /// A password stored as the program keeps them: Base64 of the IV and the AES cipher text.
        /// </summary>
        public static string Encrypt(string password)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(ConfigurationManager.AppSettings["EncryptKey"]);
                byte[] text = Encoding.UTF8.GetBytes(password);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(text, 0, text.Length);
                byte[] data = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(data, 0);
                cipher.CopyTo(data, aes.IV.Length);
                return Convert.ToBase64String(data);
            }
        }
    }
}
