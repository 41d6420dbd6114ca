/*
 * Collects run messages in a StringBuilder, either as plain text or as HTML with coloured status
 * labels. The constructor chooses the builder and the label text. startSection and AddHeader then
 * write into the builder in the chosen mode, SuccessOrError returns the matching label, and
 * ToString closes the HTML document only in the copy it returns. Without a builder every writer
 * does nothing, and ToString returns null.
 */
using System;
using System.Text;

namespace IxveVel
{
    public class htmlLog
    {
        const string greenspan = "<span style='color:green;'>";
        const string redspan = "<span style='background-color:yellow;color:red;'>";
        const string yellowspan = "<span style='background-color:orange;color:black;'>";
        const string grayspan = "<span style='background-color:Silver;color:black;'>";

        public bool isHTML;
        public StringBuilder lMessages;
        public string strSuccess = "Success";
        public string strWarning = "Warning";
        public string strError = "Error";


        public htmlLog(bool IsHTML, StringBuilder _Messages, bool AppendToMessages = true)
        {
            isHTML = IsHTML;
            // With AppendToMessages false, no builder is kept even if one is passed. The opening
            // html tag is written only into an empty builder, so a builder that already holds text
            // is continued without a second opening.
            if (AppendToMessages)
            {
                if (_Messages == null)
                    lMessages = new StringBuilder();
                else
                    lMessages = _Messages;
            }
            else
                lMessages = null;
            if (isHTML)
            {
                strSuccess = greenspan + "Success</span>";
                strWarning = yellowspan + "Warning</span>";
                strError = redspan + "Error</span>";
                if (lMessages != null && lMessages.Length == 0)
                    lMessages.AppendLine( "<html><body>");
            }
        }
        /// <summary>
        /// Wraps s in backticks; a null s gives two backticks.
        /// </summary>
        public static string mdString(string s)
        {
            return "`" + s + "`";
        }

        /// <summary>
        /// Gray heading markup for the HTML mode; in plain-text mode startSection writes the name.
        /// </summary>
        public static string section(string name)
        {
            return "<h2>" + grayspan + name + "</span></h2>";
        }

        public void startSection(string name)
        {
            lMessages?.AppendLine(isHTML ? section(name) : name);
        }
        /// <summary>
        /// In HTML mode the result gets the closing tags and a break tag at every newline; the
        /// builder itself is left as it is.
        /// </summary>
        public override string ToString()
        {
            return (lMessages != null) ?
                (isHTML) ? (lMessages + "</body></html>").Replace("\n", "<br />\n") : lMessages.ToString()
                    : null;
        }

        public string SuccessOrError(bool error)
        {
            return (!error) ? strSuccess : strError;
        }
        /// <summary>
        /// Writes the program name, the local time to the minute, the machine and the user; the
        /// HTML form separates them with break tags, while the text form is one comma-separated
        /// line.
        /// </summary>
        public void AddHeader(string pname) // pname programname 
        {
            if (lMessages != null)
            {
                if (isHTML)
                    lMessages.AppendLine($"Start {pname}<br />Time={DateTime.Now.ToString("yyyy-MM-ddTHH:mm")}<br />Computer={Environment.MachineName},User={Environment.UserName} <br />");
                else
                    lMessages.AppendLine($"Start,tm={DateTime.Now.ToString("yyyy-MM-ddTHH:mm")},Program={pname},Computer={Environment.MachineName},User={Environment.UserName}");
            }
        }
    }
}
