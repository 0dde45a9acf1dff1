// Stand-in for the DotRas library and the Windows Remote Access Service (RAS) it drives.
// The phone book and the active connections are kept in files under ProgramData; dialing reaches no server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;

namespace DotRas
{
    /// <summary>
    /// This stub handles only the values listed here; the DotRas enums define more members.
    /// </summary>
    public enum RasPhoneBookType { AllUsers }

    public enum RasDeviceType { Vpn }

    public enum RasVpnStrategy { PptpOnly, L2tpOnly }

    public enum RasEncryptionType { Optional, Require }

    public enum RasPreSharedKey { Client }

    public sealed class RasPhoneBook : IDisposable
    {
        public RasEntryCollection Entries { get; private set; }

        public static string GetPhoneBookPath(RasPhoneBookType phoneBookType)
        {
            string programData = Environment.GetEnvironmentVariable("ProgramData");
            if (string.IsNullOrEmpty(programData)) programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(programData, "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk");
        }

        public void Open(string phoneBookPath)
        {
            Entries = new RasEntryCollection(phoneBookPath);
        }

        public void Dispose()
        {
        }
    }

    public sealed class RasEntryCollection
    {
        private readonly string path;
        private readonly Dictionary<string, List<string>> sections = new Dictionary<string, List<string>>();

        internal RasEntryCollection(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;

            List<string> section = null;
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) sections[line.Substring(1, line.Length - 2)] = section = new List<string>();
                else if (section != null && line.Length > 0) section.Add(line);
            }
        }

        public bool Contains(string name)
        {
            return sections.ContainsKey(name);
        }

        public void Remove(string name)
        {
            sections.Remove(name);
            Save();
        }

        public void Add(RasEntry entry)
        {
            if (Contains(entry.name)) throw new ArgumentException($"The phone book already holds an entry named '{entry.name}'.");
            entry.owner = this;
            Write(entry);
        }

        internal void Write(RasEntry entry)
        {
            sections[entry.name] = entry.ToLines();
            Save();
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, sections.SelectMany(s => new[] { "[" + s.Key + "]" }.Concat(s.Value).Append("")));
        }
    }

    public sealed class RasDevice
    {
        private static readonly string[] VpnDevices = { "WAN Miniport (PPTP)", "WAN Miniport (L2TP)" };
        internal string name;

        public static RasDevice GetDeviceByName(string name, RasDeviceType deviceType)
        {
            string found = VpnDevices.FirstOrDefault(d => d.Contains(name));
            return found == null ? null : new RasDevice { name = found };
        }
    }

    public sealed class RasEntryOptions
    {
        public bool PreviewDomain, ShowDialingProgress, PromoteAlternates, DoNotNegotiateMultilink, RemoteDefaultGateway, UsePreSharedKey,
            RequireEncryptedPassword, RequirePap, RequireChap, RequireMSChap, RequireMSChap2, SoftwareCompression;
    }

    public sealed class RasEntry
    {
        internal string name;
        internal RasEntryCollection owner;
        private string serverAddress;
        private RasVpnStrategy strategy;
        private RasDevice device;
        private string preSharedKey;

        public RasEntryOptions Options { get; private set; }

        public RasEncryptionType EncryptionType { get; set; }

        public static RasEntry CreateVpnEntry(string name, string serverAddress, RasVpnStrategy strategy, RasDevice device)
        {
            return new RasEntry { name = name, serverAddress = serverAddress, strategy = strategy, device = device, Options = new RasEntryOptions() };
        }

        /// <summary>
        /// The key here is only held in memory until Update writes it into the phone book file as a
        /// plain line; Windows RAS keeps a pre-shared key in its own credential store instead.
        /// </summary>
        public void UpdateCredentials(RasPreSharedKey key, string value)
        {
            CheckOwner();
            preSharedKey = value;
        }

        public void Update()
        {
            CheckOwner();
            owner.Write(this);
        }

        internal List<string> ToLines()
        {
            List<string> lines = new List<string> { "PhoneNumber=" + serverAddress, "VpnStrategy=" + strategy, "Device=" + device.name, "EncryptionType=" + EncryptionType };
            foreach (FieldInfo option in typeof(RasEntryOptions).GetFields())
            {
                lines.Add(option.Name + "=" + ((bool)option.GetValue(Options) ? 1 : 0));
            }
            if (preSharedKey != null) lines.Add("PreSharedKey=" + preSharedKey);
            return lines;
        }

        private void CheckOwner()
        {
            if (owner == null) throw new InvalidOperationException("The entry is not in a phone book.");
        }
    }

    public sealed class RasDialer : IDisposable
    {
        public string EntryName { get; set; }

        public string PhoneBookPath { get; set; }

        public NetworkCredential Credentials { get; set; }

        /// <summary>
        /// Dial here only checks that the entry exists and appends one "name&lt;TAB&gt;user" line
        /// to the connections file; DotRas dials through RAS and fails when the server cannot be
        /// reached.
        /// </summary>
        public void Dial()
        {
            if (!new RasEntryCollection(PhoneBookPath).Contains(EntryName)) throw new InvalidOperationException("The system could not find the phone book entry for this connection.");
            File.AppendAllLines(RasConnection.StorePath(), new[] { EntryName + "\t" + Credentials.UserName });
        }

        public void Dispose()
        {
        }
    }

    public sealed class RasConnection
    {
        private string record;

        public string EntryName { get; private set; }

        public static List<RasConnection> GetActiveConnections()
        {
            if (!File.Exists(StorePath())) return new List<RasConnection>();
            return File.ReadAllLines(StorePath()).Select(l => new RasConnection { record = l, EntryName = l.Split('\t')[0] }).ToList();
        }

        public void HangUp()
        {
            File.WriteAllLines(StorePath(), File.ReadAllLines(StorePath()).Where(l => l != record));
        }

        internal static string StorePath()
        {
            return Path.Combine(Path.GetDirectoryName(RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.AllUsers)), "connections");
        }
    }
}
