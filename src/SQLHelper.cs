/*
 * Two static helpers for SQL Server clients: one looks up a client alias in the registry, and the
 * other renders a stored-procedure SqlCommand as text for a script or a log line. Neither opens a
 * connection.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Win32;
using IxveVel;
using static IxveVel.CLog;
using static IxveVel.extensions;

public static class SQLHelper
{
    /// <summary>
    /// Checks the ConnectTo key under HKEY_LOCAL_MACHINE in both the native and the WOW6432Node
    /// view. If either key holds a value named aliasName, the alias itself is returned; otherwise
    /// fallbackServer is returned. A registry error on one path is logged, and the next path is
    /// tried.
    /// </summary>
    public static string GetSqlServerInstance(string aliasName, string fallbackServer, CLog? spl = null)
    {
        string[] candidatePaths =
        {
            @"SOFTWARE\Microsoft\MSSQLServer\Client\ConnectTo",
            @"SOFTWARE\WOW6432Node\Microsoft\MSSQLServer\Client\ConnectTo"
        };

        foreach (string path in candidatePaths)
        {
            try
            {
                using RegistryKey connectToKey = Registry.LocalMachine.OpenSubKey(path);
                if (connectToKey != null && connectToKey.GetValue(aliasName) != null)
                {
                    return (aliasName);
                }
            }
            catch (Exception ex)
            {
                spl?.WriteException("GetSqlServerInstance", $"Path: {path}", ex);
            }
        }

        return (fallbackServer); // fallback if alias not found
    }
    public static string? DumpStoredProcedureCall(SqlCommand sp, bool forLog = false)
    {
        // Any other command type returns null.
        if (sp.CommandType == CommandType.StoredProcedure)
        {
            StringBuilder converted = new StringBuilder();
            if (!forLog)
            {
                converted.Append($"exec {sp.CommandText}");
            }
            else
            {
                converted.Append($"\"sp\"=\"{sp.CommandText}\"");
            }
            foreach (SqlParameter pe in sp.Parameters)
            {
                string clPara = pe.ParameterName;
                string clParaValue = "NULL";
                // Both DBNull and null print as NULL without quotes.
                if (pe.Value != DBNull.Value && pe.Value != null)
                {
                    switch (pe.SqlDbType)
                    {
                        case SqlDbType.Char:
                        case SqlDbType.VarChar:
                        case SqlDbType.Text:
                        case SqlDbType.NChar:
                        case SqlDbType.NVarChar:
                            clParaValue = $"'{pe.Value}'";
                            break;

                        case SqlDbType.UniqueIdentifier:
                            // GUIDs are quoted and upper-cased.
                            clParaValue = "'" + pe.Value.ToString().ToUpper() + "'";
                            break;

                        case SqlDbType.DateTime:
                        case SqlDbType.Date:
                        case SqlDbType.DateTime2:
                            // All three date types print to the second, so 2020-01-02 03:04:05.678
                            // becomes '2020-01-02 03:04:05'.
                            clParaValue = $"'{((DateTime)pe.Value):yyyy-MM-dd HH:mm:ss}'";
                            break;

                        case SqlDbType.Bit:
                            // Bit values print as 1 or 0 instead of True or False.
                            clParaValue = (bool)pe.Value ? "1" : "0";
                            break;

                        default:
                            clParaValue = pe.Value.ToString();
                            break;
                    }
                }

                if (!forLog)
                {
                    // ParameterName may already carry a leading @; it prints once.
                    converted.Append($" @{clPara.Trim().TrimStart('@')}={clParaValue}"); // Formatierung des Parameters
                }
                else
                {
                    // The log form keeps the name as given, e.g. "sp"="dbo.p" "@id"="5".
                    converted.Append($" \"{clPara.Trim()}\"=\"{clParaValue}\""); // Formatierung des Parameters
                }
            }
            converted.AppendLine();

            return (converted.ToString());
        }
        return (null);
    }
}
