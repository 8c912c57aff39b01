// STAND-IN, NOT THE ENGINE: the bridge stand-in's engine commands (MWPCMND) and support-log
// commands (LOGS). No support message leaves the machine: "sending" one raises its notify (see
// README.md and shared/ENGINE.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MWPBridgeDLL
{
    public partial class MWPBridgeDLL
    {
        private readonly Dictionary<string, List<string>> m_LogAccounts = new Dictionary<string, List<string>>();
        private readonly Dictionary<string, string> m_Previews = new Dictionary<string, string>();

        private string MwpCmnd(Words w)
        {
            switch (w[1])
            {
                case "VERSION": return Versions("");
                case "POLLREADY": return Versions("<SKEY/><SHASH/>"); // no hash is computed here
                case "TESTSMTP":
                    Raise("MWPSENTMAIL", "UID", "0", "ACCOUNT", "TESTSMTP", "FROM", w[2], "TO", w[2],
                        "SUBJECT", "Test message", "SIZE", "0", "USER", "");
                    return Ack;
                case "INIT":
                    m_DataPath = w.Text(3);
                    return Ack;
                case "DBUPGRADECHECK":
                    return "<DB_METRICS><FROM_VERSION>" + DbVersion + "</FROM_VERSION><TO_VERSION>" + DbVersion +
                        "</TO_VERSION><CACHECOUNT>" + m_Messages.Count + "</CACHECOUNT><CORPUSCOUNT>" +
                        m_Messages.Count(m => m.Corpus >= 0) + "</CORPUSCOUNT><FRIENDSCOUNT>" + m_Friends.Count +
                        "</FRIENDSCOUNT><BLACKCOUNT>" + m_Black.Count + "</BLACKCOUNT></DB_METRICS>";
                case "DBUPGRADE":
                    m_Messages.RemoveRange(0, Math.Max(0, m_Messages.Count - w.Int(2)));
                    List<Message> marked = m_Messages.Where(m => m.Corpus >= 0).ToList();
                    foreach (Message m in marked.Take(Math.Max(0, marked.Count - w.Int(3)))) m.Corpus = -1;
                    KeepNewest(m_Friends, w.Int(4));
                    KeepNewest(m_Black, w.Int(5));
                    Notify(42, "DBUPGRADE", string.Format("Kept {0} messages, {1} corpus marks, {2} friends, {3} blacklist entries",
                        m_Messages.Count, m_Messages.Count(m => m.Corpus >= 0), m_Friends.Count, m_Black.Count));
                    return Ack;
            }
            // LOGLEVEL, CURRENTCPU, QUIT
            return Ack;
        }

        private string LogFolder(DateTime day)
        {
            return Path.Combine(Path.Combine(m_DataPath, "logs"), "logs_" + day.ToString("MM-dd-yyyy", CultureInfo.InvariantCulture));
        }

        /// <summary>The API's log writer may be appending: a reader that denied writes would make it throw and stop.</summary>
        private static IEnumerable<string> ReadShared(string file)
        {
            List<string> lines = new List<string>();
            using (StreamReader r = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                for (string line = r.ReadLine(); line != null; line = r.ReadLine()) lines.Add(line);
            return lines;
        }

        private string Logs(Words w)
        {
            string kind = w[1].StartsWith("AUTO") ? "AUTO" : "MANUAL";
            switch (w[1])
            {
                case "PRUNE":
                    string logs = Path.Combine(m_DataPath, "logs");
                    if (!Directory.Exists(logs)) return Ack;
                    foreach (string dir in Directory.GetDirectories(logs, "logs_*"))
                    {
                        DateTime day;
                        if (DateTime.TryParseExact(Path.GetFileName(dir).Substring(5), "MM-dd-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out day)
                            && day < DateTime.Today.AddDays(-w.Int(2)))
                            Directory.Delete(dir, true);
                    }
                    return Ack;
                case "AUTOACCOUNT":
                case "MANUALACCOUNT":
                    // server port tls user pass to reply ssl
                    m_LogAccounts[kind] = Enumerable.Range(2, 8).Select(i => w[i]).ToList();
                    return Ack;
                case "AUTOPREV":
                case "MANUALPREV":
                    // lines b64id count dates... b64info machine
                    int lines = w.Int(2), count = w.Int(4);
                    StringBuilder sb = new StringBuilder(FromBase64(w[3]) + "\r\n" + FromBase64(w[5 + count]) + "\r\n");
                    for (int i = 0; i < count; i++)
                    {
                        DateTime day = DateTime.ParseExact(w[5 + i], "MM-dd-yyyy", CultureInfo.InvariantCulture);
                        string file = Path.Combine(LogFolder(day), "MWPapi.log");
                        sb.Append("---- " + w[5 + i] + " ----\r\n");
                        if (File.Exists(file))
                            foreach (string line in ReadShared(file).Reverse().Take(lines).Reverse()) sb.Append(line + "\r\n");
                    }
                    m_Previews[kind] = sb.ToString();
                    return "<PREVIEW>" + Esc(m_Previews[kind]) + "</PREVIEW>";
                case "AUTOSEND":
                case "MANUALSEND":
                    if (m_LogAccounts.ContainsKey(kind) && m_Previews.ContainsKey(kind))
                    {
                        Notify(40, kind, m_LogAccounts[kind][5]);
                        return Ack;
                    }
                    Notify(41, kind, "No " + kind.ToLowerInvariant() + " log account or preview");
                    return False;
            }
            // PING
            return Ack;
        }
    }
}
