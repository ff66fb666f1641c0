/*
 * Copies a list of files into the configured work directory, optionally under another Windows
 * identity read from the database for the given loader name. Move stores the list and looks up the
 * user row through FactoryConsole.GetExecuteUser. It then decrypts a non-empty password and hands
 * copyFiles to Impersonate.ImpersonateAction, or calls copyFiles directly. copyFiles fills
 * Dest_File_List with the new paths and fileNameDict with new-to-original pairs, which callers
 * read after Move returns. Every method reports failure as returned text, where an empty string
 * means success.
 */
namespace FilesToOracleUploader.Helper
{
    using DataLayer;
    using EncryptDecrypt;
    using Impersonalization;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data.OracleClient;
    using System.IO;

    public class MoveFiles
    {
        public static readonly string const_work_dir = ConfigurationManager.AppSettings["WorkDir"];

        /// <summary>
        /// Maps each work-directory path to the path it was copied from. It is never cleared, so it
        /// grows across Move calls on one instance, and a destination already present makes Add
        /// throw.
        /// </summary>
        public Dictionary<string, string> fileNameDict = new Dictionary<string, string>();
        private List<string> fileList;
        public List<string> Dest_File_List;

        /// <summary>
        /// Returns empty on success or when no list was set. The first exception stops the loop and
        /// its message is returned; files copied before it stay in the work directory and in both
        /// collections. Dest_File_List is recreated on each call, unlike fileNameDict.
        /// </summary>
        private string copyFiles()
        {
            string Result = string.Empty;
            if (this.fileList != null)
            {
                try
                {
                    this.Dest_File_List = new List<string>();
                    foreach (string path in this.fileList)
                    {
                        string dir = Path.GetDirectoryName(path);
                        // Swaps the directory part for the work directory: "C:\in\a.csv" with dir
                        // "C:\in" and work dir "D:\work" becomes "D:\work\a.csv". Replace acts on
                        // every occurrence of dir in the path.
                        string NewPath = path.Replace(dir, const_work_dir);
                        if (File.Exists(NewPath))
                        {
                            // File.Copy without overwrite throws on an existing target, so an old
                            // copy is removed first.
                            File.Delete(NewPath);
                        }
                        File.Copy(path, NewPath);
                        this.Dest_File_List.Add(NewPath);
                        this.fileNameDict.Add(NewPath, path);
                    }
                }
                catch (Exception e)
                {
                    Result = e.Message;
                }
            }
            return Result;
        }

        /// <summary>
        /// Runs func as the stored user when a user and password are set, otherwise (also with no
        /// user row) as the current identity. The returned string is the error text.
        /// </summary>
        public string ImpersonateAction(OracleConnection con, string name, Func<string> func)
        {
            string Result = string.Empty;
            LoadersTable exTable = FactoryConsole.GetExecuteUser(name, con);
            foreach (string str in exTable.errorList)
            {
                Result = Result + str;
            }
            if ((Result == string.Empty) && (exTable.Rows.Count > 0))
            {
                object val = exTable.Rows[0][exTable.CN(LoadersTable.ColName.USER)];
                object pswrdVal = exTable.Rows[0][exTable.CN(LoadersTable.ColName.PSWRD)];
                if ((val != DBNull.Value) && (pswrdVal != DBNull.Value))
                {
                    string user = val.ToString();
                    string pswrd = pswrdVal.ToString();
                    if (pswrd != string.Empty)
                    {
                        pswrd = Encryptor.DecryptPassword(pswrd);
                    }
                    Result = Impersonate.ImpersonateAction(user, pswrd, func);
                }
                else
                {
                    Result = func();
                }
            }
            else
            {
                // Unlike Move, func still runs when the lookup returned errors, and its text is
                // appended after them.
                Result = Result + func();
            }
            return Result;
        }

        public string Move(OracleConnection con, string name, List<string> FileList)
        {
            string Result = string.Empty;
            // copyFiles takes no arguments, so the list must be stored before it is called
            // directly or as a delegate.
            this.fileList = FileList;
            string er = string.Empty;
            // With lookup errors nothing is copied and they are returned; with no user row the
            // files are copied as the current identity.
            LoadersTable exTable = FactoryConsole.GetExecuteUser(name, con);
            foreach (string str in exTable.errorList)
            {
                er = er + str;
            }
            if ((er == string.Empty) && (exTable.Rows.Count > 0))
            {
                object val = exTable.Rows[0][exTable.CN(LoadersTable.ColName.USER)];
                object pswrdVal = exTable.Rows[0][exTable.CN(LoadersTable.ColName.PSWRD)];
                if ((val != DBNull.Value) && (pswrdVal != DBNull.Value))
                {
                    string user = val.ToString();
                    string pswrd = pswrdVal.ToString();
                    if (pswrd != string.Empty)
                    {
                        pswrd = Encryptor.DecryptPassword(pswrd);
                    }
                    // copyFiles runs as the stored user, so that user must be able to read the
                    // sources and write to the work directory.
                    Result = Impersonate.ImpersonateAction(user, pswrd, this.copyFiles);
                }
                else
                {
                    Result = this.copyFiles();
                }
            }
            else if (er == string.Empty)
            {
                Result = this.copyFiles();
            }
            else
            {
                Result = er;
            }
            return Result;
        }
    }
}
