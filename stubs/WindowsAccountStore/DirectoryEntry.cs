// Stand-in for System.DirectoryServices.DirectoryEntry: only what Core.UserAuthentication.AddUserToLocalGroup
// calls, for the WinNT group paths it builds ("WinNT://machine/group,group"), on the account store file
// (AccountStore.cs). As with the WinNT provider, Invoke("Add", "WinNT://user,user") takes effect at once.
using System;
using WindowsAccountStore;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        private readonly string name;
        private readonly string schemaClassName;

        public DirectoryEntry(string path)
        {
            string[] parts = path.Substring(path.LastIndexOf('/') + 1).Split(',');
            name = parts[0];
            schemaClassName = (parts.Length > 1) ? parts[1] : "";
        }

        /// <summary>"group" for a stored group; binding to anything else fails.</summary>
        public string SchemaClassName
        {
            get
            {
                if (schemaClassName != "group" || !AccountStore.Load().groups.ContainsKey(name))
                    throw new InvalidOperationException("The group name could not be found.");
                return schemaClassName;
            }
        }

        public object Invoke(string methodName, params object[] args)
        {
            if (methodName != "Add")
                throw new NotSupportedException("The account store stand-in supports only Add.");
            string member = ((string)args[0]).Replace("WinNT://", "");
            AccountStore.AddMember(name, member.Substring(0, member.IndexOf(',')));
            return null;
        }

        public void CommitChanges()
        {
        }

        public void Dispose()
        {
        }
    }
}
