/*
 * Entry point that either runs the scheduler loop or a single test load, then writes collected
 * errors to error.txt in the PathToLog directory. Queries.Init loads the query texts before
 * anything else, and its error text is added at the end. In loop mode each pass makes a new
 * Testing object, opens the connection, builds a Scheduler on it, runs due loaders, closes the
 * connection and sleeps.
 */
namespace FilesToOracleUploader
{
    using FilesToOracleUploader.Helper;
    using ReadDataFromDB;
    using System;
    using System.Configuration;
    using System.IO;
    using System.Text;
    using System.Threading;

    internal class Program
    {
        private static void Main(string[] args)
        {
            // Runs outside the try, so an exception here is not caught by Main.
            string pathError = Queries.Init(FactoryConsole.const_Path);
            StringBuilder errorBuilderMain = new StringBuilder();
            try
            {
                string GUID = Guid.NewGuid().ToString();
                // With no arguments the scheduler loop runs and never returns. With one argument,
                // that argument is parsed as a log id and run once as a test.
                if (args.Length < 1)
                {
                    errorBuilderMain = LoadAll(GUID);
                }
                else
                {
                    errorBuilderMain = LoadTest(args, GUID);
                }
            }
            catch (Exception e)
            {
                errorBuilderMain.AppendLine(e.Message);
            }
            // In loop mode this is reached only when LoadAll throws outside its inner try, e.g.
            // from the Testing constructor or CloseCon.
            errorBuilderMain.AppendLine(pathError);
            SaveTxtLog(errorBuilderMain);
        }

        /// <summary>
        /// Replaces error.txt with the trimmed text; whitespace-only text leaves any existing file
        /// in place.
        /// </summary>
        private static void SaveTxtLog(StringBuilder errorBuilder)
        {
            if (errorBuilder.ToString().Trim().Length > 0)
            {
                string errorFile = Path.Combine(ConfigurationManager.AppSettings["PathToLog"], "error.txt");
                if (File.Exists(errorFile))
                {
                    File.Delete(errorFile);
                }
                using (StreamWriter writer = File.CreateText(errorFile))
                {
                    writer.Write(errorBuilder.ToString().Trim());
                    writer.Close();
                }
            }
        }

        /// <summary>
        /// Appends the trimmed text prefixed with the current time and a colon, or creates the file
        /// with it. No line break is written between appended entries.
        /// </summary>
        private static void SaveTxtLogAppend(StringBuilder errorBuilder)
        {
            if (errorBuilder.ToString().Trim().Length > 0)
            {
                string errorFile = Path.Combine(ConfigurationManager.AppSettings["PathToLog"], "error.txt");
                if (File.Exists(errorFile))
                {
                    if (errorBuilder.ToString().Replace(Environment.NewLine, "") != string.Empty)
                    {
                        File.AppendAllText(errorFile, DateTime.Now.ToString() + ":" + errorBuilder.ToString().Trim());
                    }
                    return;
                }
                using (StreamWriter writer = File.CreateText(errorFile))
                {
                    writer.Write(DateTime.Now.ToString() + ":" + errorBuilder.ToString().Trim());
                    writer.Close();
                }
            }
        }

        private static StringBuilder LoadAll(string guid)
        {
            while (true)
            {
                // A new object per pass, so its errBuilder starts empty; all passes share the same
                // guid.
                Testing tt = new Testing(guid);
                // A pass that throws is written to error.txt like its other errors, and the next
                // pass still comes.
                try
                {
                    tt.OpenCon(ConfigurationManager.AppSettings["conOracle"]);
                    if (!tt.isError)
                    {
                        Scheduler SchLoaders = new Scheduler(tt.con, FactoryConsole.const_Path);
                        SchLoaders.StartUploadAllWithSchdl(tt);
                        if (SchLoaders.errorBuilder.ToString().Trim().Length > 0)
                        {
                            // Scheduler errors are appended with a timestamp, while the Testing
                            // errors below overwrite the whole file, so a pass with load errors
                            // replaces what earlier passes appended.
                            SaveTxtLogAppend(SchLoaders.errorBuilder);
                        }
                    }
                }
                catch (Exception e)
                {
                    tt.errBuilder.AppendLine(e.Message);
                }
                tt.CloseCon();
                if (tt.errBuilder.ToString().Trim().Length > 0)
                {
                    SaveTxtLog(tt.errBuilder);
                }
                // Three-second pause between passes.
                Thread.Sleep(3000);
            }
        }

        private static StringBuilder LoadTest(string[] args, string guid)
        {
            Scheduler.ClearWorkDir();
            // A non-numeric argument throws here and ends in Main's catch.
            int id = Convert.ToInt32(args[0]);
            Testing tt = new Testing(guid);
            tt.OpenCon(ConfigurationManager.AppSettings["conOracle"]);
            if (!tt.isError)
            {
                tt.RunWithDelay(id, true);
                // Only runs when the connection opened; CloseCon is called either way.
                tt.DeleteTempDir();
            }
            tt.CloseCon();
            return tt.errBuilder;
        }
    }
}
