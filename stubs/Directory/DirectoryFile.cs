// Stand-in for the directory (Active Directory and LDAP), which these machines lack: the entries
// of a small LDIF-style text file, read afresh on each call. Its path is the DirectoryFile setting
// of the configuration, relative to the program's folder. Entries are separated by blank lines;
// each line is "attribute: value"; lines starting with # are comments. A domain entry holds dc,
// maxPwdAge and pwdProperties; a user entry, whose dn ends in ",dc=<domain>", holds
// sAMAccountName, userPassword, pwdLastSet and userAccountControl. Access is not checked: any
// caller may read any entry.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace System.DirectoryServices
{
    internal class DirectoryFileEntry
    {
        public readonly Dictionary<string, List<string>> Attributes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public string Dn { get { return Value("dn") ?? ""; } }

        public string Value(string attribute)
        {
            List<string> values;
            return Attributes.TryGetValue(attribute, out values) ? values[0] : null;
        }

        public bool IsUnder(string baseDn)
        {
            return Dn.Equals(baseDn, StringComparison.OrdinalIgnoreCase) || Dn.EndsWith("," + baseDn, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static class DirectoryFile
    {
        public static List<DirectoryFileEntry> Load()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["DirectoryFile"]);
            List<DirectoryFileEntry> entries = new List<DirectoryFileEntry>();
            DirectoryFileEntry entry = null;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("#"))
                    continue;
                if (line.Length == 0)
                {
                    entry = null;
                    continue;
                }
                int colon = line.IndexOf(':');
                if (entry == null)
                    entries.Add(entry = new DirectoryFileEntry());
                string name = line.Substring(0, colon).Trim();
                if (!entry.Attributes.ContainsKey(name))
                    entry.Attributes[name] = new List<string>();
                entry.Attributes[name].Add(line.Substring(colon + 1).Trim());
            }
            return entries;
        }

        public static DirectoryFileEntry FindDomain(string domain)
        {
            return Load().FirstOrDefault(e => string.Equals(e.Value("dc"), domain, StringComparison.OrdinalIgnoreCase) && e.Value("sAMAccountName") == null);
        }

        public static DirectoryFileEntry FindUser(string domain, string userName)
        {
            return Load().FirstOrDefault(e => e.IsUnder("dc=" + domain) && string.Equals(e.Value("sAMAccountName"), userName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True when the domain has the user and the password is theirs.
        /// </summary>
        public static bool CheckPassword(string domain, string userName, string password)
        {
            DirectoryFileEntry user = FindUser(domain, userName);
            return user != null && !string.IsNullOrEmpty(password) && user.Value("userPassword") == password;
        }
    }

    /// <summary>
    /// A directory entry; large-integer attributes (maxPwdAge, pwdLastSet) come as LargeInteger,
    /// other numbers as int, the rest as strings.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        private static readonly string[] kLargeIntegerAttributes = { "maxPwdAge", "pwdLastSet" };

        internal DirectoryEntry(DirectoryFileEntry entry)
        {
            Properties = new PropertyCollection();
            foreach (KeyValuePair<string, List<string>> attribute in entry.Attributes)
            {
                PropertyValueCollection values = new PropertyValueCollection();
                foreach (string value in attribute.Value)
                {
                    int number;
                    if (kLargeIntegerAttributes.Contains(attribute.Key, StringComparer.OrdinalIgnoreCase))
                        values.Add(new LargeInteger(long.Parse(value)));
                    else if (int.TryParse(value, out number))
                        values.Add(number);
                    else
                        values.Add(value);
                }
                Properties.Add(attribute.Key, values);
            }
        }

        public PropertyCollection Properties { get; private set; }

        public void Dispose()
        {
        }
    }

    public class PropertyCollection : Dictionary<string, PropertyValueCollection>
    {
        public PropertyCollection() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    public class PropertyValueCollection : List<object>
    {
    }

    /// <summary>
    /// A 64-bit directory value in two halves, read by callers through reflection.
    /// </summary>
    public class LargeInteger
    {
        internal LargeInteger(long value)
        {
            HighPart = (int)(value >> 32);
            LowPart = (int)(value & 0xFFFFFFFF);
        }

        public int HighPart { get; private set; }

        public int LowPart { get; private set; }
    }
}
