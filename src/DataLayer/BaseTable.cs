/*
 * Reads the rows of Oracle commands into a DataTable and runs commands that change data, with SQL
 * texts looked up by name through Queries.Get. LoadSpecific and SaveSpecific resolve the name
 * first; an unknown name adds a message to errorList, and then nothing is run. Loading creates
 * columns only while the table has none, so repeated loads append rows under the columns of the
 * first load. The getters read a column by its enum name, from the first row or from a given one,
 * and turn DBNull into an empty string or DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OracleClient;
using ReadDataFromDB;

namespace DataLayer
{
    /// <summary>
    /// The rows of a query. Errors of loading and saving are collected as text, never thrown.
    /// With isAutoColumns the columns are those of the query; otherwise they are the names of the
    /// table's ColName, in that order, filled from the query's columns of the same name.
    /// </summary>
    public class BaseTable : DataTable
    {
        /// <summary>
        /// Read only when a load finds no columns yet, so it must be set before the first load, as
        /// GetLogId does.
        /// </summary>
        public bool isAutoColumns;
        /// <summary>
        /// Never cleared here, so GetError joins every failure since the table was made.
        /// </summary>
        public List<string> errorList = new List<string>();
        private readonly Type colNames;

        protected BaseTable(Type ColNames)
        {
            colNames = ColNames;
        }

        public string GetError()
        {
            return string.Join(Environment.NewLine, errorList);
        }

        /// <summary>
        /// The index of the column of that name (in any case), or -1.
        /// </summary>
        public int CN(Enum column)
        {
            return Columns.IndexOf(column.ToString());
        }

        public void LoadSpecific(string queryName, List<OracleParameter> par, OracleConnection con, string path)
        {
            string query = Query(queryName, path);
            if (query.Length > 0)
            {
                LoadSpecificQuery(query, par, con, path);
            }
        }

        public void LoadSpecificQuery(string query, List<OracleParameter> par, OracleConnection con, string path)
        {
            try
            {
                using (OracleCommand cmd = new SQLCommands(con).CreateCommand(query, null, par))
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    // Columns are made only on the first load; a later query with other columns
                    // adds rows under the old ones, matching its fields by name.
                    if (Columns.Count == 0)
                    {
                        if (isAutoColumns)
                        {
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                Columns.Add(reader.GetName(i), typeof(object));
                            }
                        }
                        else
                        {
                            foreach (string name in Enum.GetNames(colNames))
                            {
                                Columns.Add(name, typeof(object));
                            }
                        }
                    }
                    // Maps each reader field to a table column, with -1 where the table has no
                    // such name, and that field is dropped. Example: LogTable's columns NAME,
                    // TABNAME_ID, DATE_LOAD, DATE_END and a query giving ID, NAME yield {-1, 0},
                    // so ID is dropped and the other three columns stay DBNull.
                    int[] indexes = new int[reader.FieldCount];
                    for (int i = 0; i < indexes.Length; i++)
                    {
                        indexes[i] = Columns.IndexOf(reader.GetName(i));
                    }
                    while (reader.Read())
                    {
                        DataRow row = NewRow();
                        for (int i = 0; i < indexes.Length; i++)
                        {
                            if (indexes[i] >= 0)
                            {
                                row[indexes[i]] = reader.GetValue(i);
                            }
                        }
                        Rows.Add(row);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure in the middle of reading keeps the rows added before it.
                errorList.Add(e.Message);
            }
        }

        /// <summary>
        /// Runs the named query; returns the error text, or an empty string.
        /// </summary>
        public string SaveSpecific(string queryName, List<OracleParameter> par, OracleConnection con, string path, OracleTransaction tran)
        {
            string query = Query(queryName, path);
            // On a missing query the result is the whole errorList, earlier load errors included,
            // not only the missing-query message.
            return query.Length > 0 ? Execute(query, par, con, tran) : GetError();
        }

        /// <summary>
        /// Unlike loading, a failure here is returned, not added to errorList.
        /// </summary>
        protected string Execute(string query, List<OracleParameter> par, OracleConnection con, OracleTransaction tran)
        {
            try
            {
                using (OracleCommand cmd = new SQLCommands(con).CreateCommand(query, tran, par))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return string.Empty;
        }

        private string Query(string queryName, string path)
        {
            string query = Queries.Get(queryName, path);
            if (query.Length == 0)
            {
                errorList.Add("Не найден SQL-запрос " + queryName + "!");
            }
            return query;
        }

        public string GetValueStr(Enum column)
        {
            // No rows and a NULL value both give an empty string, so callers can't tell them
            // apart.
            return Rows.Count > 0 ? GetValueStrAnyRow(column, Rows[0]) : string.Empty;
        }

        public string GetValueStrAnyRow(Enum column, DataRow row)
        {
            object value = row[CN(column)];
            return value == DBNull.Value ? string.Empty : value.ToString();
        }

        public DateTime GetValueDateTime(Enum column)
        {
            return Rows.Count > 0 ? GetValueDateTimeAnyRow(column, Rows[0]) : DateTime.MinValue;
        }

        public DateTime GetValueDateTimeAnyRow(Enum column, DataRow row)
        {
            object value = row[CN(column)];
            return value == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(value);
        }
    }
}
