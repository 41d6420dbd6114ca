using System;

namespace IxveVel
{
    // Alias structure used by registry access routines

    public class cAlias
    {

        public bool error;

        public String protocol;
        public String name;
        public int? port;

        public cAlias(String regvalue)
        {
            // The string stored in the Registry is protocol,servern\instancename[,port] where port is the TCP/IP listening
            // port and the name can be in the format SERVERNAME\INSTANCENAME or simply the INSTANCENAME if this instance 
            // is located on the local machine.

            protocol = name = null;
            port = null;
            // Stays true until at least two comma-separated parts are found, so a null, empty or
            // comma-free value leaves protocol and name null.
            error = true;

            if (!String.IsNullOrEmpty(regvalue))
            {
                String[] elements = regvalue.Split(',');
                if (elements.Length > 1)
                {
                    protocol = elements[0];
                    name = elements[1];
                    error = false;
                    int p;
                    if (elements.Length > 2)
                    {
                        // A missing or non-numeric third part leaves port null while the alias
                        // still counts as valid; parts beyond the third are ignored.
                        if (int.TryParse(elements[2], out p))
                            port = p;
                    }
                }
            }
        }

        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(this.protocol);
            sb.Append(',');
            sb.Append(this.name);
            // The port part is written only when present, so a parsed value round-trips, e.g.
            // "DBMSSOCN,srv\inst,1433".
            if (this.port.HasValue)
            {
                sb.Append(",");
                sb.Append(this.port.ToString());
            }

            return sb.ToString();
        }
    }
}
