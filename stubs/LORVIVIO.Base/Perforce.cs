// Stand-in for the Perforce client library. The workspace is the depot: nothing new ever comes
// from a sync, and the opened files and pending changelists live in the P4 object for the session.
// It connects to no server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using P4API;
using P4API.Exceptions;

namespace LORVIVIO.SourceControl.Perforce
{
    /// <summary>
    /// A Perforce connection that keeps its opened files and pending changelists itself.
    /// </summary>
    public class P4
    {
        #region Variables
        private String m_user;
        private String m_port;
        private String m_client;
        private bool m_connected;
        private int m_lastChange;
        // Pending changelist number → description.
        private readonly Dictionary<int, String> m_changelists = new Dictionary<int, String>();
        // Full path of an opened file → its changelist and action.
        private readonly Dictionary<String, KeyValuePair<int, String>> m_opened = new Dictionary<String, KeyValuePair<int, String>>(StringComparer.OrdinalIgnoreCase);
        #endregion // Variables

        #region Properties
        /// <summary>
        /// An empty user, port or client falls back to P4USER, P4PORT or P4CLIENT, and then to the
        /// user and machine names.
        /// </summary>
        public String User
        {
            get { return String.IsNullOrEmpty(m_user) ? (Environment.GetEnvironmentVariable("P4USER") ?? Environment.UserName) : m_user; }
            set { m_user = value; }
        }

        public String Port
        {
            get { return String.IsNullOrEmpty(m_port) ? (Environment.GetEnvironmentVariable("P4PORT") ?? "perforce:1666") : m_port; }
            set { m_port = value; }
        }

        public String Client
        {
            get { return String.IsNullOrEmpty(m_client) ? (Environment.GetEnvironmentVariable("P4CLIENT") ?? Environment.MachineName) : m_client; }
            set { m_client = value; }
        }
        #endregion // Properties

        #region Public Methods
        public void Connect()
        {
            m_connected = true;
        }

        public void Disconnect()
        {
            m_connected = false;
        }

        public P4PendingChangelist CreatePendingChangelist(String description)
        {
            CheckConnected();
            m_changelists.Add(++m_lastChange, description);
            return new P4PendingChangelist(m_lastChange);
        }

        public P4RecordSet Run(String command, params String[] args)
        {
            CheckConnected();
            List<P4Record> records = new List<P4Record>();
            List<String> files = new List<String>();
            Dictionary<String, String> flags = new Dictionary<String, String>();
            for (int i = 0; i < args.Length; ++i)
            {
                // -n and -l take no value; every other flag takes the next argument.
                if (args[i].StartsWith("-") && args[i] != "-n" && args[i] != "-l" && i + 1 < args.Length)
                {
                    flags[args[i]] = args[++i];
                }
                else if (args[i].StartsWith("-"))
                {
                    flags[args[i]] = String.Empty;
                }
                else
                {
                    files.Add(args[i]);
                }
            }
            int change;
            Int32.TryParse(flags.ContainsKey("-c") ? flags["-c"] : String.Empty, out change);

            switch (command)
            {
                case "sync":
                    // Nothing in the depot is newer, so a preview lists nothing and a sync only
                    // leaves the files that are not opened read-only.
                    if (!flags.ContainsKey("-n"))
                    {
                        foreach (String file in files.SelectMany(Expand).Where(f => !m_opened.ContainsKey(f)))
                        {
                            File.SetAttributes(file, File.GetAttributes(file) | FileAttributes.ReadOnly);
                        }
                    }
                    break;
                case "edit":
                    foreach (String file in files.Select(Path.GetFullPath).Where(f => File.Exists(f) && !m_opened.ContainsKey(f)))
                    {
                        OpenFile(file, change, "edit");
                        File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly);
                    }
                    break;
                case "add":
                    foreach (String file in files.Select(Path.GetFullPath).Where(f => !File.Exists(f) && !m_opened.ContainsKey(f)))
                    {
                        OpenFile(file, change, "add");
                    }
                    break;
                case "reopen":
                    foreach (String file in files.Select(Path.GetFullPath).Where(f => m_opened.ContainsKey(f) && m_changelists.ContainsKey(change)))
                    {
                        m_opened[file] = new KeyValuePair<int, String>(change, m_opened[file].Value);
                    }
                    break;
                case "fstat":
                    foreach (String file in files.Select(Path.GetFullPath).Where(f => File.Exists(f) || m_opened.ContainsKey(f)))
                    {
                        P4Record record = new P4Record();
                        record.Fields["clientFile"] = file;
                        if (m_opened.ContainsKey(file))
                        {
                            record.Fields["action"] = m_opened[file].Value;
                            record.Fields["change"] = m_opened[file].Key.ToString();
                        }
                        records.Add(record);
                    }
                    break;
                case "changelists":
                    // Only this session's user and client have pending changelists.
                    if ((!flags.ContainsKey("-u") || flags["-u"] == User) && (!flags.ContainsKey("-c") || flags["-c"] == Client))
                    {
                        foreach (KeyValuePair<int, String> changelist in m_changelists)
                        {
                            P4Record record = new P4Record();
                            record.Fields["change"] = changelist.Key.ToString();
                            record.Fields["desc"] = changelist.Value + "\n";
                            record.Fields["status"] = "pending";
                            record.Fields["user"] = User;
                            record.Fields["client"] = Client;
                            records.Add(record);
                        }
                    }
                    break;
                case "change":
                    // A changelist that still holds open files is refused and stays.
                    if (flags.ContainsKey("-d") && Int32.TryParse(flags["-d"], out change) && !m_opened.Values.Any(v => v.Key == change))
                    {
                        m_changelists.Remove(change);
                    }
                    break;
                default:
                    throw new P4APIExceptions(String.Format("Unknown command '{0}'.", command));
            }
            return new P4RecordSet(records.ToArray());
        }
        #endregion // Public Methods

        #region Private Methods
        private void CheckConnected()
        {
            if (!m_connected)
            {
                throw new P4APIExceptions("Perforce client error: not connected.");
            }
        }

        private void OpenFile(String file, int change, String action)
        {
            if (!m_changelists.ContainsKey(change))
            {
                throw new P4APIExceptions(String.Format("Change {0} unknown.", change));
            }
            m_opened.Add(file, new KeyValuePair<int, String>(change, action));
        }

        /// <summary>
        /// A file, or every file below a folder given as "folder\..." or "folder/...".
        /// </summary>
        private static IEnumerable<String> Expand(String path)
        {
            if (path.EndsWith("..."))
            {
                String folder = Path.GetFullPath(path.Substring(0, path.Length - 3).TrimEnd('\\', '/'));
                return Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : new String[0];
            }
            path = Path.GetFullPath(path);
            return File.Exists(path) ? new String[] { path } : new String[0];
        }
        #endregion // Private Methods
    } // P4
} // LORVIVIO.SourceControl.Perforce {Namespace}

namespace P4API
{
    /// <summary>
    /// The records a command returned.
    /// </summary>
    public class P4RecordSet
    {
        public P4RecordSet(P4Record[] records)
        {
            Records = records;
        }

        public P4Record[] Records { get; private set; }
    } // P4RecordSet

    /// <summary>
    /// One record of a command, its fields by name.
    /// </summary>
    public class P4Record
    {
        private readonly Dictionary<String, String> m_fields = new Dictionary<String, String>();

        public Dictionary<String, String> Fields
        {
            get { return m_fields; }
        }

        public String this[String name]
        {
            get { return m_fields[name]; }
        }
    } // P4Record

    /// <summary>
    /// A pending changelist made for this session.
    /// </summary>
    public class P4PendingChangelist
    {
        public P4PendingChangelist(int number)
        {
            Number = number;
        }

        public int Number { get; private set; }
    } // P4PendingChangelist
} // P4API {Namespace}

namespace P4API.Exceptions
{
    /// <summary>
    /// A Perforce error.
    /// </summary>
    public class P4APIExceptions : Exception
    {
        public P4APIExceptions(String message)
            : base(message)
        {
        }
    } // P4APIExceptions
} // P4API.Exceptions {Namespace}
