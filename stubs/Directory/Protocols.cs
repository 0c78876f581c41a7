// Stand-in for System.DirectoryServices.Protocols (an LDAP server) over the directory file (see
// DirectoryFile.cs); only the members the security server calls. Search filters may be equality
// matches "(attribute=value)" and their conjunction "(&...)", with \xx escapes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace System.DirectoryServices.Protocols
{
    public enum AuthType
    {
        Kerberos
    }

    public enum SearchScope
    {
        Base,
        Subtree
    }

    public class LdapException : Exception
    {
        public LdapException(string message) : base(message)
        {
        }
    }

    public class LdapSessionOptions
    {
        public bool SecureSocketLayer { get; set; }
    }

    public class LdapConnection
    {
        /// <summary>
        /// The server name is ignored in this stub; every request is answered from the directory
        /// file.
        /// </summary>
        public LdapConnection(string server)
        {
            SessionOptions = new LdapSessionOptions();
        }

        public AuthType AuthType { get; set; }

        public LdapSessionOptions SessionOptions { get; private set; }

        /// <summary>
        /// Throws, as an LDAP server does, when the credential is invalid.
        /// </summary>
        public void Bind(NetworkCredential credential)
        {
            // Only the credential is checked; AuthType and SecureSocketLayer are ignored here,
            // unlike a real LDAP bind.
            if (!DirectoryFile.CheckPassword(credential.Domain, credential.UserName, credential.Password))
                throw new LdapException("The supplied credential is invalid.");
        }

        public DirectoryResponse SendRequest(DirectoryRequest request)
        {
            // Any request other than a search fails the cast here, unlike the real method, which
            // also sends add, modify and delete requests.
            SearchRequest search = (SearchRequest)request;
            SearchResponse response = new SearchResponse();
            foreach (DirectoryFileEntry entry in DirectoryFile.Load())
            {
                bool inScope = search.Scope == SearchScope.Base ? entry.Dn.Equals(search.DistinguishedName, StringComparison.OrdinalIgnoreCase) : entry.IsUnder(search.DistinguishedName);
                if (inScope && Matches(entry, search.Filter))
                    response.Entries.Add(new SearchResultEntry(entry, search.Attributes));
            }
            return response;
        }

        private static bool Matches(DirectoryFileEntry entry, string filter)
        {
            // Only equality matches and & are read; filters using |, !, wildcards or comparisons
            // do not match as a real server would match them.
            string inner = filter.Substring(1, filter.Length - 2);
            if (inner.StartsWith("&"))
                return SplitFilters(inner.Substring(1)).All(f => Matches(entry, f));

            int equals = inner.IndexOf('=');
            string value = Unescape(inner.Substring(equals + 1));
            List<string> values;
            return entry.Attributes.TryGetValue(inner.Substring(0, equals), out values) && values.Any(v => v.Equals(value, StringComparison.OrdinalIgnoreCase));
        }

        private static IEnumerable<string> SplitFilters(string filters)
        {
            int depth = 0, start = 0;
            for (int i = 0; i < filters.Length; i++)
            {
                if (filters[i] == '(' && depth++ == 0)
                    start = i;
                else if (filters[i] == ')' && --depth == 0)
                    yield return filters.Substring(start, i - start + 1);
            }
        }

        private static string Unescape(string value)
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 2 < value.Length)
                {
                    result.Append((char)Convert.ToInt32(value.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                    result.Append(value[i]);
            }
            return result.ToString();
        }
    }

    public abstract class DirectoryRequest
    {
    }

    public class SearchRequest : DirectoryRequest
    {
        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
        {
            DistinguishedName = distinguishedName;
            Filter = ldapFilter;
            Scope = searchScope;
            Attributes = attributeList;
        }

        public string DistinguishedName { get; private set; }

        public string Filter { get; private set; }

        public SearchScope Scope { get; private set; }

        public string[] Attributes { get; private set; }
    }

    public abstract class DirectoryResponse
    {
    }

    public class SearchResponse : DirectoryResponse
    {
        public SearchResponse()
        {
            Entries = new SearchResultEntryCollection();
        }

        public SearchResultEntryCollection Entries { get; private set; }
    }

    public class SearchResultEntryCollection : List<SearchResultEntry>
    {
    }

    /// <summary>
    /// A found entry with the requested attributes it holds.
    /// </summary>
    public class SearchResultEntry
    {
        internal SearchResultEntry(DirectoryFileEntry entry, string[] attributes)
        {
            Attributes = new SearchResultAttributeCollection();
            foreach (string name in attributes)
            {
                List<string> values;
                // An empty attribute list returns no attributes in this stub, whereas a real
                // server returns all of them.
                if (entry.Attributes.TryGetValue(name, out values))
                    Attributes.Add(name, new DirectoryAttribute(values));
            }
        }

        public SearchResultAttributeCollection Attributes { get; private set; }
    }

    public class SearchResultAttributeCollection : Dictionary<string, DirectoryAttribute>
    {
        public SearchResultAttributeCollection() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public bool Contains(string attributeName)
        {
            return ContainsKey(attributeName);
        }
    }

    public class DirectoryAttribute : List<object>
    {
        internal DirectoryAttribute(IEnumerable<string> values) : base(values)
        {
        }
    }
}
