/*
 * Runs the scheduler against loaders that have schedule rows and checks which of those loaders
 * finish. Schedule inserts a loader whose folder holds a two-line file, together with its
 * load_schedulers row. Pass makes one in-process pass and returns its error text, and Started
 * lists the finished loaders by name. One test runs the program as a scheduler process instead, to
 * see that it outlives a failed pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FilesToOracleUploader.Helper;
using Xunit;

namespace FilesToOracleUploader.Tests
{
    public class SchedulerTests
    {
        /// <summary>
        /// These short weekday names are indexed by DayOfWeek, with Sunday first, and serve as the
        /// weekly schedule's date value.
        /// </summary>
        private static readonly string[] weekdays = { "вс.", "пн.", "вт.", "ср.", "чт.", "пт.", "сб." };

        public SchedulerTests()
        {
            Db.Reset();
        }

        /// <summary>
        /// One pass of the scheduler, as Program.LoadAll makes it; returns its errors.
        /// </summary>
        private static string Pass()
        {
            Testing tt = new Testing(Guid.NewGuid().ToString());
            tt.OpenCon(Db.Con);
            // The scheduler shares the Testing connection, so that connection must be opened first
            // and closed only after the pass.
            Scheduler scheduler = new Scheduler(tt.con, FactoryConsole.const_Path);
            scheduler.StartUploadAllWithSchdl(tt);
            tt.CloseCon();
            return scheduler.errorBuilder.ToString();
        }

        private static void Schedule(string name, string active, string kind, string hours, string minutes,
            string date = null, string dateType = null, string general = null)
        {
            // Every scheduled loader gets its own source folder with a two-line a.txt, so a
            // finished run has NUM_ROWS 2.
            int id = Db.Loader(name, "ISACTIVE, PATH_DIR, PATH_FILE", active, Db.Source(name, "a.txt", "1\n2\n"), "*.txt");
            Db.Exec("insert into load_schedulers values (:p0, :p1, :p2, :p3, :p4, :p5, :p6)", id, kind, hours, minutes, date, dateType, general);
        }

        private static List<string> Started()
        {
            // Only runs with STATUS Finish count, and they are sorted by loader name.
            return Db.Rows("select l.NAME from load_log g join load_tables l on l.ID = g.TABNAME_ID where g.STATUS = 'Finish' order by 1")
                .Select(r => r[0].ToString()).ToList();
        }

        [Fact]
        public void DueLoaderGetsStartRowAndRunsOncePerPeriod()
        {
            Schedule("daily", "true", "в день", "0", "1");

            // The second pass falls in the same one-minute period, so it must not start the loader
            // again: the result is one log row and 2 data rows.
            Pass();
            Pass();

            object[] log = Db.Rows("select START_TYPE, NUM_ROWS from load_log")[0];
            Assert.Equal(new[] { "daily" }, Started());
            Assert.Equal(new object[] { "Scheduler", 2 }, log);
            Assert.Equal(2L, Db.Scalar("select count(*) from utl_load_files_data"));
        }

        [Fact]
        public void FailingLoaderLeavesTheNextOneOfItsPassAlone()
        {
            // This loader is inserted first, with a folder that does not exist, so it fails before
            // the next loader in the same pass.
            Db.Exec("insert into load_schedulers values (:p0, 'в день', '0', '1', null, null, null)",
                Db.Loader("failing", "ISACTIVE, PATH_DIR, PATH_FILE", "true", "/nonexistent", "*.txt"));
            Schedule("next", "true", "в день", "0", "1");

            Pass();

            Assert.Equal(new object[] { "next", 2 }, Db.Rows("select l.NAME, g.NUM_ROWS from load_log g join load_tables l on l.ID = g.TABNAME_ID " +
                "where g.MESSAGE not like '%Ошибка%'").Single());
        }

        [Fact]
        public void SchedulerGoesOnAfterAFailedPassAndHoldsALoaderWhoseLastFinishIsUnknown()
        {
            Schedule("daily", "true", "в день", "0", "1");
            // The working folder has Log but no WorkDir, and its SQL folder lacks
            // GetLastFinishTime.sql.
            string folder = Db.Source("no work dir", "Log/keep", "");
            Directory.CreateDirectory(Path.Combine(folder, "SQL"));
            foreach (string file in Directory.GetFiles(Path.Combine(Db.Dir, "SQL")).Where(f => !f.EndsWith("GetLastFinishTime.sql")))
            {
                File.Copy(file, Path.Combine(folder, "SQL", Path.GetFileName(file)));
            }

            Process scheduler = Db.Program(folder, "");
            Thread.Sleep(4000);
            // This is checked before WorkDir exists, because the process must survive the first
            // failed pass.
            bool alive = !scheduler.HasExited;
            // With WorkDir in place, later passes can proceed, yet no log row appears because the
            // loader's last finish time cannot be read.
            Directory.CreateDirectory(Path.Combine(folder, "WorkDir"));
            Thread.Sleep(7000);
            if (!scheduler.HasExited)
            {
                scheduler.Kill();
            }

            Assert.True(alive);
            Assert.Equal(0L, Db.Scalar("select count(*) from load_log"));
            Assert.Contains("GetLastFinishTime", File.ReadAllText(Path.Combine(folder, "Log", "error.txt")));
        }

        [Fact]
        public void ScheduleKindsDecideWhoRuns()
        {
            DateTime today = DateTime.Today;
            // This counts the Monday-to-Friday days from the 1st to today, since DayOfWeek % 6 is
            // 0 for Sunday (0) and Saturday (6). For example, if a month starts on a Wednesday and
            // today is the 8th, the days Wed, Thu, Fri, Mon, Tue and Wed give 6.
            int workDays = Enumerable.Range(1, today.Day).Count(d => (int)new DateTime(today.Year, today.Month, d).DayOfWeek % 6 != 0);
            bool workDay = (int)today.DayOfWeek % 6 != 0;
            Schedule("hourly", "true", "в час", "0", "1");
            // A weekly schedule runs only on the named day, so the loader named with the next day
            // must not run.
            Schedule("weekly", "true", "в неделю", "0", "1", weekdays[(int)today.DayOfWeek]);
            Schedule("weekly other day", "true", "в неделю", "0", "1", weekdays[((int)today.DayOfWeek + 1) % 7]);
            // For a calendar monthly schedule, the due value is one less than today's day number,
            // so the loader given today.Day itself must not run.
            Schedule("monthly", "true", "в месяц", "0", "1", null, "календарный", (today.Day - 1).ToString());
            Schedule("monthly other day", "true", "в месяц", "0", "1", null, "календарный", today.Day.ToString());
            // A working-day schedule that is due on today's count of working days runs only if
            // today is itself a working day.
            Schedule("monthly working", "true", "в месяц", "0", "1", null, "рабочий", workDays.ToString());
            // The inactive loader, the zero interval and the unreadable hours must all stay idle,
            // and the last of these also adds an error.
            Schedule("inactive", "false", "в день", "0", "1");
            Schedule("no time", "true", "в день", "0", "0");
            Schedule("bad time", "true", "в день", "x", "1");

            string errors = Pass();

            List<string> expected = new List<string> { "hourly", "monthly", "weekly" };
            if (workDay)
            {
                // The item is inserted at index 2 to keep the list in the name order that Started
                // returns.
                expected.Insert(2, "monthly working");
            }
            Assert.Equal(expected, Started());
            Assert.Contains("Некорректно указанно время", errors);
        }
    }
}
