using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;

namespace ReadDataFromDB
{
    public class SQLCommands
    {
        private OracleConnection con;

        public SQLCommands(OracleConnection Con)
        {
            con = Con;
        }

        /// <summary>
        /// A null value is bound as NULL.
        /// </summary>
        public static OracleParameter addParam(OracleType type, object value, string name)
        {
            OracleParameter par = new OracleParameter(name, type);
            par.Value = value ?? DBNull.Value;
            return par;
        }

        /// <summary>
        /// A command on the connection with the parameters bound; par may be null.
        /// </summary>
        public OracleCommand CreateCommand(string text, OracleTransaction tran, List<OracleParameter> par)
        {
            OracleCommand cmd = new OracleCommand(text, con, tran);
            if (par != null)
            {
                foreach (OracleParameter p in par)
                {
                    cmd.Parameters.Add(p);
                }
            }
            return cmd;
        }

        /// <summary>
        /// Runs the stored procedure; a failure is added to error.
        /// </summary>
        public void ExecNonQuery(string procName, OracleTransaction tran, ref string error, List<OracleParameter> par)
        {
            try
            {
                using (OracleCommand cmd = CreateCommand(procName, tran, par))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                error += e.Message;
            }
        }
    }
}
