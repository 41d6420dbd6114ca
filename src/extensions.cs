using Microsoft.Win32;
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Net.Mail;

namespace IxveVel
{
    public static class extensions
    {
        public static string stripString(this string s)
        {
            // Collapses line breaks and tabs to single spaces and escapes double quotes; the two
            // double-space passes shrink runs of up to four spaces only, so longer runs keep some
            // doubles. A null input returns null.
            return (s == null) ? null : s.Trim().Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Replace("\"", "\\\"").Replace("\t", " ").Replace("  ", " ").Replace("  ", " ");

        }
        /// <summary>
        /// Wraps the value in backticks for Markdown code formatting; a null value yields two
        /// backticks.
        /// </summary>
        public static string mdString(this string s)
        {
            return "`" + s + "`";

        }

        public static void ConnectInfoMessageLog(this ELLATECConnection co)
        {
            // Without a log object there is no handler to attach, so the connection raises no info
            // messages to it.
            if (co.splog == null)
                return;
            co.Connection.InfoMessage += new SqlInfoMessageEventHandler(co.splog.Connection_InfoMessage);
        }

        /// <summary>
        /// Counts attempts from 1, and the post-increment test means the default of 10 allows at
        /// most 9 opens. Exceptions are swallowed, so failure shows only as a false return. An
        /// already open connection returns false with wasOpen true.
        /// </summary>
        public static bool OpenWithRetries(this SqlConnection co, out bool wasOpen, out int trial, int retries = 10)
        {
            wasOpen = co.State == ConnectionState.Open;
            bool success = false;
            trial = 1;
            if (!wasOpen)
            {
                while (success == false && trial++ < retries)
                {
                    try
                    {
                        co.Open();
                        success = true;
                    }
                    catch { }
                }
            }
            return success;
        }

        // extension for mailmessage
        public static void AddExpiryDate(this MailMessage mailMessage, DateTime expires)
        {
            // The mail class doesn't specifically support these headers, so they're added into the Headers collection directly.
            mailMessage.Headers.Add("Expires", expires.ToUniversalTime().ToString("R"));
        }

        /// <summary>
        /// Header value is passed through as given; no check is made against a list of markings.
        /// </summary>
        public static void AddClassification(this MailMessage mailMessage, string classif)
        {
            // The mail class doesn't specifically support these headers, so they're added into the Headers collection directly.
            mailMessage.Headers.Add("x-classification-marking", classif); //ENG; NU; Rest; Intern;
        }

    }
}
