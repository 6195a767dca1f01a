// Stand-in for the Windows account store: users with their passwords and groups with their members, kept in
// one plain text file so that every process sees the same accounts. Each line is tab-separated:
//   user<TAB>name<TAB>password
//   group<TAB>name[<TAB>member]...
// The file is named by the ABSTRACTTCPLIB_ACCOUNTS environment variable, by default
// AbstractTcpLib/accounts.txt in the user's application data folder. A store that does not exist yet holds
// the groups "Users" and "Administrators" and no user. Names are compared as Windows does, ignoring case.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WindowsAccountStore
{
    internal class AccountStore
    {
        public readonly Dictionary<string, string> users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, List<string>> groups = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public static string FilePath()
        {
            return Environment.GetEnvironmentVariable("ABSTRACTTCPLIB_ACCOUNTS")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AbstractTcpLib", "accounts.txt");
        }

        public static AccountStore Load()
        {
            AccountStore store = new AccountStore();
            if (!File.Exists(FilePath()))
            {
                store.groups["Users"] = new List<string>();
                store.groups["Administrators"] = new List<string>();
                return store;
            }
            foreach (string line in File.ReadAllLines(FilePath()))
            {
                string[] fields = line.Split('\t');
                if (fields[0] == "user" && fields.Length >= 3)
                    store.users[fields[1]] = fields[2];
                else if (fields[0] == "group" && fields.Length >= 2)
                    store.groups[fields[1]] = fields.Skip(2).ToList();
            }
            return store;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath())));
            File.WriteAllLines(FilePath(), users.Select(u => "user\t" + u.Key + "\t" + u.Value)
                .Concat(groups.Select(g => string.Join("\t", new[] { "group", g.Key }.Concat(g.Value)))));
        }

        public static void AddMember(string group, string user)
        {
            AccountStore store = Load();
            if (!store.users.ContainsKey(user))
                throw new InvalidOperationException("The user name could not be found.");
            if (!store.groups.TryGetValue(group, out List<string> members))
                throw new InvalidOperationException("The group name could not be found.");
            if (members.Contains(user, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException("The specified account name is already a member of the group.");
            members.Add(user);
            store.Save();
        }
    }
}
