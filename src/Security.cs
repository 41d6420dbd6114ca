/*
 * Asks SQL Server whether the current login may execute a named object, using HAS_PERMS_BY_NAME
 * with the OBJECT class and the EXECUTE permission. One overload runs the query on a given
 * connection. The other builds a connection from a connection string and falls back to
 * resultOnFailure on empty input or any exception.
 */
using System;
using System.Data.SqlClient;

namespace IxveVel
{
    public static class Security
    {
        public static bool HasExecutePerms(ELLATECConnection ellatecCo, string objectName)
        {
            bool ok = false;
            const string sql = "SELECT ok=HAS_PERMS_BY_NAME(@objektumNeve, 'OBJECT', 'EXECUTE'); ";
            using (SqlCommand cmd = new SqlCommand(sql, ellatecCo.Connection))
            {
                cmd.Parameters.AddWithValue("@objektumNeve", (object)objectName ?? DBNull.Value);
                cmd.Parameters.Add(new SqlParameter("Returnvalue", System.Data.SqlDbType.Int) { Direction = System.Data.ParameterDirection.ReturnValue });
                ellatecCo.Open();
                var x = cmd.ExecuteScalar();

                ellatecCo.Close();

                // HAS_PERMS_BY_NAME gives 1, 0 or NULL; only an int 1 counts, so 0, or NULL
                // arriving as DBNull, gives false.
                ok = (x is int) && ((int)x==1);
            }
            return ok;
        }

        public static bool HasExecutePerms(string ConnectionString, string objectName, string Appname = null, CLog spl = null, bool resultOnFailure = false)
        {
            // Returned unchanged when either string is empty or the check throws; a thrown
            // exception is logged.
            bool ok = resultOnFailure;
            try
            {
                if(!string.IsNullOrEmpty(ConnectionString) && !string.IsNullOrEmpty(objectName))
                {
                    using (ELLATECConnection ellatecCo = new ELLATECConnection(ConnectionString, Appname, true, false, spl))
                    {
                        ok = HasExecutePerms(ellatecCo, objectName);
                    }
                }
            }
            catch (Exception e)
            {
                spl?.WriteException("HasExecutePerms",ex:e);
            }
            return ok;
        }
    }
}
