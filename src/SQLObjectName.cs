using System.Collections.Generic;
using System.Text;

namespace IxveVel
{
    /// <summary>
    /// The schema and object parts of a name such as dbo.T, [dbo].[T] or T, without their
    /// brackets. Schema is null when the name has no schema part.
    /// </summary>
    public class SQLObjectName
    {
        public string Schema;
        public string ObjectName;

        public SQLObjectName(string name)
        {
            List<string> parts = new List<string>();
            StringBuilder part = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < (name ?? string.Empty).Length; i++)
            {
                char c = name[i];
                if (quoted)
                {
                    // "]]" inside brackets stands for one "]".
                    if (c == ']' && i + 1 < name.Length && name[i + 1] == ']') { part.Append(']'); i++; }
                    else if (c == ']') { quoted = false; }
                    else { part.Append(c); }
                }
                else if (c == '[') { quoted = true; }
                else if (c == '.') { parts.Add(part.ToString()); part.Clear(); }
                else { part.Append(c); }
            }
            parts.Add(part.ToString().Trim());
            ObjectName = parts[parts.Count - 1];
            Schema = parts.Count > 1 ? parts[parts.Count - 2].Trim() : null;
        }
    }
}
