// Stand-in for System.DirectoryServices.AccountManagement: only the members that Core.UserAuthentication calls,
// answered from the account store file (AccountStore.cs). The context type is not used: there is one store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using WindowsAccountStore;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine,
        Domain,
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType)
        {
        }

        /// <summary>True only for a stored user with this password.</summary>
        public bool ValidateCredentials(string userName, string password)
        {
            return userName != null && AccountStore.Load().users.TryGetValue(userName, out string stored) && stored == password;
        }

        public void Dispose()
        {
        }
    }

    public class Principal
    {
        public string Name { get; set; }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>
    {
        private readonly List<T> results;

        internal PrincipalSearchResult(IEnumerable<T> results)
        {
            this.results = results.ToList();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return results.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class UserPrincipal : Principal
    {
        private string password;

        public string DisplayName { get; set; }
        public string Description { get; set; }
        public bool UserCannotChangePassword { get; set; }
        public bool PasswordNeverExpires { get; set; }

        public UserPrincipal(PrincipalContext context)
        {
        }

        public void SetPassword(string newPassword)
        {
            password = newPassword;
        }

        /// <summary>Stores this new user with its password.</summary>
        public void Save()
        {
            AccountStore store = AccountStore.Load();
            // This stub throws InvalidOperationException for an existing name, where the library
            // throws PrincipalExistsException.
            if (store.users.ContainsKey(Name))
                throw new InvalidOperationException("The account already exists.");
            // Only the name and password are stored, with a null password stored as an empty
            // string. The library saves DisplayName, Description and the two password flags with
            // the account, but this stub drops them.
            store.users[Name] = password ?? "";
            store.Save();
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return AccountStore.Load().users.ContainsKey(identityValue) ? new UserPrincipal(context) { Name = identityValue } : null;
        }

        public PrincipalSearchResult<Principal> GetGroups()
        {
            return new PrincipalSearchResult<Principal>(AccountStore.Load().groups
                .Where(g => g.Value.Contains(Name, StringComparer.OrdinalIgnoreCase))
                .Select(g => new GroupPrincipal(g.Key)));
        }
    }

    public class GroupPrincipal : Principal
    {
        public List<Principal> Members { get; } = new List<Principal>();

        internal GroupPrincipal(string name)
        {
            Name = name;
        }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return AccountStore.Load().groups.ContainsKey(identityValue) ? new GroupPrincipal(identityValue) : null;
        }

        /// <summary>Stores the members added since the group was found.</summary>
        public void Save()
        {
            foreach (Principal member in Members)
                AccountStore.AddMember(Name, member.Name);
            Members.Clear();
        }
    }
}
