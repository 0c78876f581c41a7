// Stand-in for System.DirectoryServices.ActiveDirectory and .AccountManagement over the
// directory file (see DirectoryFile.cs); only the members the security server calls. Dispose has
// nothing to release: the file is read and closed on each call.
using System;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType
    {
        Domain
    }

    public class DirectoryContext
    {
        /// <summary>
        /// This stub keeps only the name; the context type, user name and password are ignored,
        /// whereas the real context carries the credentials used to reach the domain.
        /// </summary>
        public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class Domain : IDisposable
    {
        private readonly DirectoryFileEntry mEntry;

        private Domain(DirectoryFileEntry entry)
        {
            mEntry = entry;
        }

        public static Domain GetDomain(DirectoryContext context)
        {
            DirectoryFileEntry entry = DirectoryFile.FindDomain(context.Name);
            // An unknown domain throws InvalidOperationException here, unlike the real GetDomain,
            // which throws ActiveDirectoryObjectNotFoundException.
            if (entry == null)
                throw new InvalidOperationException("The domain \"" + context.Name + "\" does not exist.");
            return new Domain(entry);
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(mEntry);
        }

        public void Dispose()
        {
        }
    }
}

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine,
        Domain
    }

    [Flags]
    public enum ContextOptions
    {
        Negotiate = 1,
        Signing = 2,
        Sealing = 4
    }

    public enum IdentityType
    {
        SamAccountName
    }

    /// <summary>
    /// A domain, or the local machine, whose accounts are those of the directory entries under
    /// dc=name.
    /// </summary>
    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name)
        {
            Name = name;
        }

        public PrincipalContext(ContextType contextType, string name, string container, ContextOptions options, string userName, string password)
            : this(contextType, name)
        {
        }

        public string Name { get; private set; }

        /// <summary>
        /// The options argument is ignored in this stub, unlike the real method.
        /// </summary>
        public bool ValidateCredentials(string userName, string password, ContextOptions options)
        {
            return DirectoryFile.CheckPassword(Name, userName, password);
        }

        public void Dispose()
        {
        }
    }

    public class UserPrincipal : IDisposable
    {
        private const int UF_DONT_EXPIRE_PASSWD = 0x00010000;

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            DirectoryFileEntry entry = DirectoryFile.FindUser(context.Name, identityValue);
            if (entry == null)
                return null;
            string pwdLastSet = entry.Value("pwdLastSet");
            return new UserPrincipal
            {
                PasswordNeverExpires = (int.Parse(entry.Value("userAccountControl") ?? "0") & UF_DONT_EXPIRE_PASSWD) != 0,
                LastPasswordSet = pwdLastSet == null ? (DateTime?)null : DateTime.FromFileTimeUtc(long.Parse(pwdLastSet))
            };
        }

        public bool PasswordNeverExpires { get; private set; }

        public DateTime? LastPasswordSet { get; private set; }

        public void Dispose()
        {
        }
    }
}
