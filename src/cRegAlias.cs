using System.Collections.Generic;
using Microsoft.Win32;
using System.Text;

namespace IxveVel
{
    // Class used to load and return collection of defined database aliases 
    // on the local machine

    public class cRegAlias
    {
        private const string cAliasRootKey = @"SOFTWARE\Microsoft\MSSQLSERVER\Client\ConnectTo";
        public int AliasCount;

        // Collection of aliases will be stored here when load is called
        public Dictionary<string, cAlias> Aliases;

        public cRegAlias()
        {
            this.Aliases = null;
            AliasCount = 0;
        }

        public int Load()
        {
            // Load database aliases defined in the Windows registry 
            RegistryKey regkey, regsubkey;
            string keyname = "";
            string regvalue;

            AliasCount = 0;
            // RegistryView.Default follows the process bitness, so a 32-bit process reads the
            // WOW6432Node view and may see a different alias set.
            regkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

            if (regkey != null)
            {
                regsubkey = regkey.OpenSubKey(cAliasRootKey);
                // OpenSubKey returns null if the key doesn't exist (rather than throwing an exception)
                if (regsubkey != null)
                {
                    // A fresh dictionary replaces any earlier one on each call, sized by the value
                    // count as a capacity hint.
                    Aliases = new Dictionary<string, cAlias>(regsubkey.ValueCount);
                    foreach (string keyvalue in regsubkey.GetValueNames())
                    {
                        // the name of each key is the name of the alias itself, the value defines the
                        // connection attributes we want to extract
                        keyname = keyvalue;
                        // Non-string values such as multi-string or binary are skipped and not
                        // counted, so AliasCount can be lower than ValueCount.
                        if (regsubkey.GetValue(keyvalue) != null && regsubkey.GetValueKind(keyvalue) == RegistryValueKind.String)
                        {
                            regvalue = (string) regsubkey.GetValue(keyvalue);
                            // Add would throw on a duplicate name, but registry value names under
                            // one key are unique.
                            Aliases.Add(keyname, new cAlias(regvalue));
                            AliasCount++;
                        }
                    }
                }

                regsubkey?.Close();
                regkey.Close();
            }

            // Returns zero when the ConnectTo key is absent; Aliases then keeps its previous
            // content, null if never loaded.
            return AliasCount;
        }

        public cAlias getAlias(string keyname)
        {
            /// Probe the registry for the existence of a single alias stored in the registry
            RegistryKey regkey, regsubkey;
            string regvalue;
            cAlias alias = null;

            regkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

            if (regkey != null)
            {
                regsubkey = regkey.OpenSubKey(cAliasRootKey);
                // OpenSubKey returns null if the key doesn't exist (rather than throwing an exception)
                if (regsubkey != null)
                {

                    // Unlike Load, this reads the registry directly and ignores the cached Aliases
                    // dictionary.
                    if (regsubkey.GetValue(keyname) != null && regsubkey.GetValueKind(keyname) == RegistryValueKind.String)
                    {
                        regvalue = (string)regsubkey.GetValue(keyname);
                        // dump a new cAlias object to the caller
                        alias = new cAlias(regvalue);
                    }

                    regsubkey?.Close();
                }

                regkey.Close();
            }

            // Null means the key or value is missing or not a string; a returned alias can still
            // have error set.
            return alias;
        }

        // string representation of all defined database aliases
        public override string ToString()
        {
            /// Textual representation of all aliases found in the registry

            if (Aliases == null || Aliases.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();

            foreach (KeyValuePair<string, cAlias> kvp in Aliases)
            {
                // Entries are separated by commas with no trailing one, giving e.g.
                // "[a:tcp,srv,1433],[b:np,srv2]".
                if (sb.Length > 0)
                    sb.Append(',');
                sb.Append('[');
                sb.Append(kvp.Key);          // alias name
                sb.Append(':');
                sb.Append(kvp.Value);         // aliased value
                sb.Append(']');
            }

            return sb.ToString();
        }

    }
}
