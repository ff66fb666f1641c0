/*
 * Drives whole loads of a single log id against the database and checks what each load leaves
 * behind: data rows, load_log status and message, load_info rows, procedure calls, dump archives,
 * mails and the error file. Most tests build source folders with Db.Source, insert a loader and a
 * log row, and then either start the program as a Mono process or run the log id in-process
 * through Db.Run before querying the tables. The timed tests start a thread that writes more files
 * while Db.Run is still waiting, so that the rescan after the files arrive is what gets checked.
 */
using System;
using System.Collections.Generic;
using System.Data.OracleClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace FilesToOracleUploader.Tests
{
    /// <summary>
    /// Test runs of one log id, and what a load does: files found, staged, unpacked, loaded,
    /// dumped, the procedure, the log and the mail.
    /// </summary>
    public class LoadTests
    {
        /// <summary>
        /// Db.Reset empties every load table and the work, log and dump folders before each test,
        /// because xUnit creates a new instance for each test. The assembly-wide switch in Db keeps
        /// tests from running side by side on these shared tables.
        /// </summary>
        public LoadTests()
        {
            Db.Reset();
        }

        [Fact]
        public void TestRunOfLogIdLoadsTextFilesWithProgressInfoAndTotal()
        {
            // a.txt has two CRLF lines and b.txt has three LF lines, so the expected total is 2 +
            // 3 = 5 rows.
            string dir = Db.Source("text", "a.txt", "строка один\r\nстрока два\r\n", "b.txt", "x\ny\nz\n");
            int log = Db.Log(Db.Loader("text", "PATH_DIR, PATH_FILE", dir, "*.txt"));

            // The program runs as a separate process with the log id as its only argument, and
            // WaitForExit ensures the asserts see the finished log row.
            Process program = Db.Program(Db.Dir, log.ToString());
            program.WaitForExit();

            Assert.Equal(new object[] { "Finish", 5 }, Db.Rows("select STATUS, NUM_ROWS from load_log")[0]);
            Assert.StartsWith("Инициализация прошла успешно!\nНайденно файлов: 2\nПишем данные в базу...", Db.Message(log));
            Assert.EndsWith("Загрузка окончена!", Db.Message(log));
            // Rows are keyed by the full source path and numbered from 1, and FILE_DATA does not
            // keep the line ending.
            Assert.Equal("строка два", Db.Scalar("select FILE_DATA from utl_load_files_data where FILE_NAME = :p0 and NUM_ROW = 2", Path.Combine(dir, "a.txt")));
            // load_info holds one row per file, with the bare file name and that file's own row
            // count; here the rows are flattened into name, count pairs.
            Assert.Equal(new object[] { "a.txt", 2, "b.txt", 3 },
                Db.Rows("select FILENAME, NUM_ROWS from load_info order by 1").SelectMany(r => r).ToArray());
        }

        [Fact]
        public void FailingLineRollsBackItsFileAndSkipsTheProcedure()
        {
            string dir = Db.Source("rollback", "bad.txt", "good\n\0bad\nlast\n");
            int log = Db.Log(Db.Loader("rollback", "PATH_DIR, PATH_FILE, PROCEDURE_FOR_LOAD", dir, "*.txt", "after_load"));

            Db.Run(log);

            Assert.Contains("Ошибка в строке 2 в файле :bad.txt", Db.Message(log));
            Assert.Equal(0L, Db.Scalar("select count(*) from utl_load_files_data"));
            // proc_calls stays empty, so after_load was not called once a file had failed.
            Assert.Equal(0L, Db.Scalar("select count(*) from proc_calls"));
        }

        [Fact]
        public void TimedRunLoadsFilesThatArriveAndRunsTheProcedureOnceAfterTheLast()
        {
            string dir = Db.Source("timed", "a.txt", "1\n");
            int log = Db.Log(Db.Loader("timed", "PATH_DIR, PATH_FILE, PROCEDURE_FOR_LOAD, HOUR_INTERVAL, MINUTE_INTERVAL",
                dir, "*.txt", "after_load", 0, 1));

            // These files are written 20 seconds in, while Db.Run is still inside the one-minute
            // window. c.txt sits in a new subfolder, so the rescan has to descend into it.
            Thread arrival = new Thread(() =>
            {
                Thread.Sleep(20000);
                File.WriteAllText(Path.Combine(dir, "b.txt"), "2\n3\n");
                Directory.CreateDirectory(Path.Combine(dir, "sub"));
                File.WriteAllText(Path.Combine(dir, "sub", "c.txt"), "4\n");
            });
            arrival.Start();
            Db.Run(log);

            // a.txt gives 1, b.txt gives 2 and sub/c.txt gives 1, for 4 rows in total.
            Assert.Equal(4L, Db.Scalar("select count(*) from utl_load_files_data"));
            // A single proc_calls row with a count of 4 means the procedure ran once, after the
            // last file was loaded, and not after each scan.
            Assert.Equal(new object[] { log, 4 }, Db.Rows("select * from proc_calls").Single());

            // One interval alone is enough; the other counts as 0.
            int hourOnly = Db.Log(Db.Loader("hour only", "PATH_DIR, PATH_FILE, PROCEDURE_FOR_LOAD, HOUR_INTERVAL", Db.Source("hour", "h.txt", "1\n"), "*.txt", "after_load", 0));
            Db.Run(hourOnly);
            Assert.Equal(new object[] { hourOnly, 1 }, Db.Rows("select * from proc_calls where LOG_ID = :p0", hourOnly).Single());
        }

        [Fact]
        public void TimedRunRescansWithEveryDatedMask()
        {
            DateTime today = DateTime.Today;
            // The two dates, two days back and one day back, match the two clauses of the where
            // expression below.
            string[] days = { today.AddDays(-2).ToString("yyyyMMdd"), today.AddDays(-1).ToString("yyyyMMdd") };
            string dir = Db.Source("timed dated", "f_" + days[0] + "a.txt", "1\n", "f_" + days[1] + "a.txt", "2\n");
            // [@FT@] is replaced by a date built from the yyyy, MM and dd parts with nothing
            // between them, once for each day the expression selects.
            int log = Db.Log(Db.Loader("timed dated", "LOAD_DATE, PATH_DIR, PATH_FILE, FILE_TEMPLATEDATE1, FILE_TEMPLATEDATE2, FILE_TEMPLATEDATE3, " +
                "FIND_PATH_FILE_DATE_FOR_WHERE, MINUTE_INTERVAL", "expres", dir, "f_[@FT@]*.txt", "yyyy", "MM", "dd",
                "day equal current_date - 2 or day equal current_date - 1", 1));

            // The arrivals add a b file for each of the two days, so both masks must be tried
            // again on the rescan.
            Thread arrival = new Thread(() =>
            {
                Thread.Sleep(20000);
                foreach (string day in days)
                {
                    File.WriteAllText(Path.Combine(dir, "f_" + day + "b.txt"), day + "\n");
                }
            });
            arrival.Start();
            Db.Run(log);

            // Two files at the start plus two arrivals give 4; a rescan with only one mask would
            // give 3.
            Assert.Equal(4L, Db.Scalar("select count(*) from utl_load_files_data"));
        }

        [Fact]
        public void DatedFoldersAndMasksFindTheirFiles()
        {
            DateTime today = DateTime.Today;
            // One source tree holds a folder per loader. The files whose text is n are dated today
            // and must not be picked up by the dated loaders.
            string dir = Db.Source("dated", "plain/sub/p.txt", "p\n",
                "today/" + today.ToString("yyyy-MM-dd") + "/t.txt", "t\n",
                "prev/f_" + today.AddDays(-1).ToString("dd.MM.yyyy") + ".txt", "y\n", "prev/f_" + today.ToString("dd.MM.yyyy") + ".txt", "n\n",
                "expres/" + today.AddDays(-3).ToString("yyyyMMdd") + "/e3.txt", "3\n",
                "expres/" + today.AddDays(-2).ToString("yyyyMMdd") + "/e2.txt", "2\n",
                "expres/" + today.ToString("yyyyMMdd") + "/e.txt", "n\n");
            const string dated = "LOAD_DATE, PATH_DIR, PATH_FILE, DIR_TEMPLATEDATE1, DIR_TEMPLATEDATE2, DIR_TEMPLATEDATE3, ";
            // The five loaders work as follows: plain scans subfolders; today fills [@DT@] with
            // today's date as yyyy-MM-dd; prevday builds yesterday's dd.MM.yyyy into the file
            // mask; expres takes the folders of the days its expression names; no formats has a
            // dated path but no date parts.
            int[] logs =
            {
                Db.Log(Db.Loader("plain", "PATH_DIR, PATH_FILE", dir + "/plain", "*.txt")),
                Db.Log(Db.Loader("today", dated + "DIR_TEXTBETWEEND1D2, DIR_TEXTBETWEEND2D3",
                    "today", dir + "/today/[@DT@]", "*.txt", "yyyy", "MM", "dd", "-", "-")),
                Db.Log(Db.Loader("prevday", "LOAD_DATE, PATH_DIR, PATH_FILE, FILE_TEMPLATEDATE1, FILE_TEMPLATEDATE2, FILE_TEMPLATEDATE3, " +
                    "FILE_TEXTBETWEEND1D2, FILE_TEXTBETWEEND2D3", "prevday", dir + "/prev", "f_[@FT@].txt", "dd", "MM", "yyyy", ".", ".")),
                Db.Log(Db.Loader("expres", dated + "FIND_PATH_FILE_DATE_FOR_WHERE", "expres", dir + "/expres/[@DT@]", "*.txt",
                    "yyyy", "MM", "dd", "day equal current_date - 3 or day equal current_date - 2")),
                Db.Log(Db.Loader("no formats", "LOAD_DATE, PATH_DIR, PATH_FILE", "today", dir + "/today/[@DT@]", "*.txt")),
            };

            foreach (int log in logs)
            {
                Db.Run(log);
            }

            // Ordered by log id and then by text, the expected rows are p (plain), t (today) and y
            // (prevday), followed by 2 and 3 from expres; no n file appears.
            Assert.Equal(new object[] { "p", "t", "y", "2", "3" },
                Db.Rows("select FILE_DATA from utl_load_files_data order by LOG_ID, FILE_DATA").Select(r => r[0]).ToArray());
            // The loader with a dated path but no date parts ends its run with the
            // missing-directory error.
            Assert.Contains("Ошибка: Такой директории не существует!", Db.Message(logs[4]));
        }

        [Fact]
        public void StagesAsTheLoadersAccountOrIsRefused()
        {
            string dir = Db.Source("staging", "a.txt", "1\n");
            // The three loaders differ only in the account they stage the files as, and each
            // password is stored encrypted by Db.Encrypt.
            int refused = Db.Log(Db.Loader("refused", "PATH_DIR, PATH_FILE, EXEC_USER, PSWRD", dir, "*.txt", "nobody", Db.Encrypt("secret")));
            int allowed = Db.Log(Db.Loader("allowed", "PATH_DIR, PATH_FILE, EXEC_USER, PSWRD", dir, "*.txt", "root", Db.Encrypt("secret")));
            int unknown = Db.Log(Db.Loader("unknown", "PATH_DIR, PATH_FILE, EXEC_USER, PSWRD", dir, "*.txt", "nosuchuser", Db.Encrypt("secret")));

            Db.Run(refused);
            Db.Run(allowed);
            Db.Run(unknown);

            Assert.Contains("is denied", Db.Message(refused));
            Assert.Contains("Ошибка: Учетная запись nosuchuser не найдена", Db.Message(unknown));
            // Only the allowed loader's log id has data rows; the refused and unknown accounts
            // loaded nothing.
            Assert.Equal(new object[] { allowed }, Db.Rows("select distinct LOG_ID from utl_load_files_data").Single());

            // No user row: as the current identity. A failed lookup: nothing is copied, and it is said.
            Helper.Scheduler.ClearWorkDir();
            using (OracleConnection con = new OracleConnection(Db.Con))
            {
                // The connection is not open yet, so Move returns a non-empty error and leaves
                // Dest_File_List null.
                Helper.MoveFiles failed = new Helper.MoveFiles();
                Assert.NotEqual("", failed.Move(con, "allowed", new List<string> { Path.Combine(dir, "a.txt") }));
                Assert.Null(failed.Dest_File_List);
                con.Open();
                // Once the connection is open, a loader name with no row makes Move copy the file
                // as the current identity and return an empty string. It also lists the staged
                // copy, whose text is unchanged.
                Helper.MoveFiles noRow = new Helper.MoveFiles();
                Assert.Equal("", noRow.Move(con, "no such loader", new List<string> { Path.Combine(dir, "a.txt") }));
                Assert.Equal("1\n", File.ReadAllText(noRow.Dest_File_List.Single()));
                // With no loader row, ImpersonateAction simply runs the delegate and passes its
                // result back.
                Assert.Equal("ran", noRow.ImpersonateAction(con, "no such loader", () => "ran"));
            }
        }

        [Fact]
        public void ExcelWorkbookLoadsEverySheetRowByRow()
        {
            string dir = Db.Source("excel");
            // book.xlsx comes from the Data folder next to the test binaries.
            File.Copy(Path.Combine(Db.Dir, "Data", "book.xlsx"), Path.Combine(dir, "book.xlsx"));
            int log = Db.Log(Db.Loader("excel", "PATH_DIR, PATH_FILE, FILE_TEMPLATE", dir, "*.xlsx", "XLS"));

            Db.Run(log);

            Assert.DoesNotContain("Ошибка", Db.Message(log));
            // Each row is joined as sheet, row number and three columns, then sorted ordinally so
            // the Latin sheet name comes before the Cyrillic one. Headers load as row 1 and empty
            // cells load as empty strings.
            Assert.Equal(new[]
            {
                "Second 1 x 42 ", "Данные 1 имя число дата", "Данные 2 alpha 1.5 03/07/2024 02:05:09 PM", "Данные 3   ", "Данные 4 beta 2 "
            }, Db.Rows("select SHEETNAME, NUM_ROW, COLUMN1, COLUMN2, COLUMN3 from utl_load_files_data_xml")
                .Select(r => string.Join(" ", r)).OrderBy(r => r, StringComparer.Ordinal).ToArray());

            // A cell too long for its column: the first such workbook ends the load.
            string bad = Db.Source("excel bad");
            File.Copy(Path.Combine(Db.Dir, "Data", "long.xlsx"), Path.Combine(bad, "bad1.xlsx"));
            File.Copy(Path.Combine(Db.Dir, "Data", "long.xlsx"), Path.Combine(bad, "bad2.xlsx"));
            int failed = Db.Log(Db.Loader("excel bad", "PATH_DIR, PATH_FILE, FILE_TEMPLATE", bad, "*.xlsx", "XLS"));
            Db.Run(failed);
            Assert.Contains("Ошибка", Db.Message(failed));
            // A single load_info row for two identical workbooks shows that the second workbook
            // was never reached.
            Assert.Equal(1L, Db.Scalar("select count(*) from load_info where LOG_ID = :p0", failed));
        }

        [Fact]
        public void ZipIsUnpackedByItsCommandAndStagedFilesAreDumped()
        {
            string dir = Db.Source("zip");
            // Each entry's text is its own name, so every loaded FILE_DATA value names the entry
            // it came from.
            using (ZipArchive zip = ZipFile.Open(Path.Combine(dir, "data.zip"), ZipArchiveMode.Create))
            {
                foreach (string name in new[] { "i1.txt", "i2.txt" })
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    {
                        writer.Write(name + "\n");
                    }
                }
            }
            // The ARCHIVATOR is ZIP, and the program fills in the {Archive} and {Dir} placeholders
            // of the COMMAND. PROCEDURE_FOR_LOAD is set so the test can check the procedure runs
            // once for the whole archive.
            int log = Db.Log(Db.Loader("zip", "PATH_DIR, PATH_FILE, ARCHIVATION_TYPE, ARCHIVATOR, COMMAND, PROCEDURE_FOR_LOAD",
                dir, "*.zip", "Yes", "ZIP", "-o {Archive} -d {Dir}", "after_load"));

            Db.Run(log);

            Assert.Equal(new object[] { "i1.txt", "i2.txt" }, Db.Rows("select FILE_DATA from utl_load_files_data order by 1").Select(r => r[0]).ToArray());
            string dump = Db.Scalar("select distinct PATHTODUMP from load_info").ToString();
            // PATHTODUMP is a relative path with backslashes, prefixed by the loader name. The
            // slashes are swapped so the file opens under Mono, and it contains the original
            // archive.
            Assert.StartsWith(@"Dump\zip_", dump);
            using (ZipArchive zip = ZipFile.OpenRead(dump.Replace('\\', '/')))
            {
                Assert.Equal("data.zip", zip.Entries.Single().Name);
            }
            Assert.Equal(1L, Db.Scalar("select count(*) from proc_calls"));
        }

        [Fact]
        public void FailedRunMailsItsErrorToEachRecipient()
        {
            int loader = Db.Loader("mail", "PATH_DIR, PATH_FILE", "/nonexistent", "*.txt");
            int log = Db.Log(loader);
            // Two recipient rows are added for the same loader, with the log id in the addresses
            // so this run's mail can be told apart in the shared log file.
            Db.Exec("insert into load_mails values (:p0, :p1), (:p0, :p2)", loader, "one" + log + "@localhost", "two" + log + "@localhost");

            Db.Run(log);
            // The half-second wait lets the mail reach the log file before it is read.
            Thread.Sleep(500);

            string sent = File.ReadAllText("/tmp/FilesToOracleUploader-mail.log");
            Assert.Contains("To: one" + log + "@localhost, two" + log + "@localhost", sent);
            // The body is Base64 of UTF-8 text. Twenty Base64 characters encode exactly 15 bytes,
            // so this prefix matches whatever text follows the phrase.
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("Такой директории")).Substring(0, 20), sent);
        }

        [Fact]
        public void ErrorTxtIsReplacedByARunAndAppendedByTheScheduler()
        {
            // The folder has a Log subfolder but no SQL folder, so the run's error, which names
            // SQL, goes to Log/error.txt in that working folder.
            string folder = Db.Source("nosql", "Log/keep", "");
            string errorTxt = Path.Combine(folder, "Log", "error.txt");
            Db.Program(folder, "1").WaitForExit();
            string first = File.ReadAllText(errorTxt);
            Db.Program(folder, "1").WaitForExit();

            Assert.Contains("SQL", first);
            // The second run leaves error.txt exactly as the first one did, which shows a run
            // replaces the file rather than adding to it.
            Assert.Equal(first, File.ReadAllText(errorTxt));

            // An hours value of x cannot be read as a time. Db.Loader with empty columns sets
            // nothing beyond the defaults.
            Db.Exec("insert into load_schedulers values (:p0, 'в день', 'x', '1', null, null, null)", Db.Loader("bad time", ""));
            // With no arguments the program starts as the scheduler in the output folder, and it
            // is killed after 8 seconds.
            Process scheduler = Db.Program(Db.Dir, "");
            Thread.Sleep(8000);
            scheduler.Kill();
            string appended = File.ReadAllText(Path.Combine("Log", "error.txt"));
            // Splitting gives more than 2 parts only if the message occurs at least twice, which
            // shows the scheduler appended to the file on more than one pass.
            Assert.True(appended.Split(new[] { "Некорректно указанно время" }, StringSplitOptions.None).Length > 2, appended);
        }
    }
}
