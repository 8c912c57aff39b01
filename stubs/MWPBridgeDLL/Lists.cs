// STAND-IN, NOT THE ENGINE: the bridge stand-in's friends list, blacklist, exclusions, word lists,
// regex filters, settings and knobs, kept in memory (see README.md and shared/ENGINE.md).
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
        internal class Entry
        {
            public string Address;
            public DateTime Added;
            public Entry(string address, DateTime added) { Address = address; Added = added; }
        }

        internal class RegexFilter
        {
            public string Name = "", Expression = "", Action = "", ExitOnHit = "0";
            public List<string> Fields = new List<string>();
        }

        private readonly List<Entry> m_Friends = new List<Entry>();
        private readonly List<Entry> m_Black = new List<Entry>();
        private readonly HashSet<string> m_Exclusions = new HashSet<string>();
        private readonly List<string> m_IncludedWords = new List<string>();
        private readonly List<string> m_ExcludedWords = new List<string>();
        private readonly List<RegexFilter> m_Regex = new List<RegexFilter>();
        private readonly List<KeyValuePair<string, string>> m_Settings = new List<KeyValuePair<string, string>>();
        private readonly Dictionary<string, List<string>> m_Knobs = new Dictionary<string, List<string>>();
        private readonly Dictionary<string, string> m_FilterSettings = new Dictionary<string, string>();

        private const string False = "<RESPONSE>FALSE</RESPONSE>";
        private const string True = "<RESPONSE>TRUE</RESPONSE>";

        private static Entry FindEntry(List<Entry> list, string address)
        {
            return list.FirstOrDefault(e => string.Equals(e.Address, address, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Keeps the newest count entries of the list, by the time they were added.</summary>
        private static void KeepNewest(List<Entry> list, int count)
        {
            List<Entry> keep = list.OrderBy(e => e.Added).Skip(Math.Max(0, list.Count - count)).ToList();
            list.RemoveAll(e => !keep.Contains(e));
        }

        /// <summary>FRIENDSLIST and BLACKLIST: op 0 delete, 1 add, 2 list, 3 find, 4 edit, 5 export, 6 import, 7 purge.</summary>
        private string AddressList(List<Entry> list, string root, string exportName, Words w)
        {
            string address = w.Text(2);
            Entry found = FindEntry(list, address);
            switch (w.Int(1))
            {
                case 0:
                    if (found == null) return False;
                    list.Remove(found);
                    return Ack;
                case 1:
                    if (found == null) list.Add(new Entry(address, DateTime.Now));
                    return Ack;
                case 2:
                    string pattern = w.Text(4);
                    List<Entry> hits = list.Where(e => pattern == "" || pattern == "*" ||
                        e.Address.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    int page = w.Int(2), size = w.Int(3);
                    if (size > 0) hits = hits.Skip(page * size).Take(size).ToList();
                    return "<" + root + ">" + string.Concat(hits.Select(e => "<EMAIL>" + Esc(e.Address) + "</EMAIL>")) + "</" + root + ">";
                case 3:
                    return found == null ? False : True;
                case 4:
                    if (found == null) return False;
                    found.Address = w.Text(3);
                    return Ack;
                case 5:
                    string file = Path.Combine(m_DataPath, exportName);
                    File.WriteAllLines(file, list.Select(e => e.Address).ToArray());
                    return "<RESPONSE><FILE>" + Esc(file) + "</FILE><COUNT>" + list.Count + "</COUNT></RESPONSE>";
                case 6:
                    List<string> parts = w.From(2);
                    bool append = parts.Count > 1 && parts[parts.Count - 1] == "1";
                    string[] lines = File.ReadAllLines(string.Join(" ", parts.Take(parts.Count - 1).ToArray()));
                    if (!append) list.Clear();
                    int count = 0;
                    foreach (string line in lines.Select(l => l.Trim()).Where(l => l != ""))
                    {
                        if (FindEntry(list, line) == null) list.Add(new Entry(line, DateTime.Now));
                        count++;
                    }
                    return "<RESPONSE><COUNT>" + count + "</COUNT></RESPONSE>";
                case 7:
                    if (w[2] == "MAXCOUNT")
                        KeepNewest(list, w.Int(3));
                    else if (w[2] == "MAXDAYS")
                        list.RemoveAll(e => e.Added < DateTime.Now.AddDays(-w.Int(3)));
                    else
                        list.Clear();
                    return Ack;
            }
            return Ack;
        }

        private string Exclutions(Words w)
        {
            if (w[1] == "CLEAR") m_Exclusions.Clear();
            foreach (string uid in w.From(2))
                if (w[1] == "APPEND") m_Exclusions.Add(uid); else if (w[1] == "REMOVE") m_Exclusions.Remove(uid);
            return Ack;
        }

        private string Settings(Words w)
        {
            string cmd = w[1];
            if (cmd == "SET")
            {
                List<string> v = w.From(3).Select(x => x.Replace('#', ' ')).ToList();
                for (int i = 0; i + 1 < v.Count; i += 2)
                {
                    m_Settings.RemoveAll(p => p.Key == v[i]);
                    m_Settings.Add(new KeyValuePair<string, string>(v[i], v[i + 1]));
                }
                return Ack;
            }
            if (cmd == "GET")
                return "<SETTINGS>" + string.Concat(m_Settings.Select(p => "<" + p.Key + ">" + p.Value + "</" + p.Key + ">")) + "</SETTINGS>";
            if (cmd.StartsWith("SET"))
            {
                // The values follow the count; blocked types come wrapped in their own tags.
                m_Knobs[cmd.Substring(3)] = w.From(3).Select(v => v.Replace("<BlockedType>", "").Replace("</BlockedType>", "").Replace('#', ' ')).ToList();
                return Ack;
            }
            List<string> k = m_Knobs.ContainsKey(cmd.Substring(3)) ? m_Knobs[cmd.Substring(3)] : new List<string>();
            switch (cmd)
            {
                case "GETBAYES": return Knobs("BayesKnobs", k, new string[0], null, null);
                case "GETTHREAD": return Knobs("ThreadKnobs", k, new string[0], null, null);
                case "GETRBL":
                    return Knobs("RBLknobs", k, new[] { "RBLenable", "RBLminScore", "RBLmaxScore", "RBLcacheEnable", "RBLmaxCacheDays", "RBL_IPfilterRegEx" }, "RBLservices", "Service")
                        .Replace("</RBLknobs>", "<RejectedIPs/></RBLknobs>");
                case "GETFA": return Knobs("FAknobs", k, new[] { "FAenable", "FAminScore", "FAmaxScore", "FAcacheEnable", "FAmaxCacheDays" }, "FAservices", "Service");
                case "GETENC": return Knobs("EncodingKnobs", k, new[] { "Enable", "FilterHeader", "FilterBody" }, "BlockedTypes", "BlockedType");
            }
            return Ack;
        }

        /// <summary>The named values first, then the rest as one list (as VALUE when there is no list).</summary>
        private static string Knobs(string root, List<string> values, string[] names, string list, string item)
        {
            StringBuilder sb = new StringBuilder("<" + root + ">");
            for (int i = 0; i < names.Length; i++)
                sb.Append("<" + names[i] + ">" + (i < values.Count ? values[i] : "") + "</" + names[i] + ">");
            if (list != null) sb.Append("<" + list + ">");
            foreach (string v in values.Skip(names.Length))
                sb.Append("<" + (item ?? "VALUE") + ">" + v + "</" + (item ?? "VALUE") + ">");
            if (list != null) sb.Append("</" + list + ">");
            return sb.Append("</" + root + ">").ToString();
        }

        private string Filter(Words w)
        {
            switch (w[1])
            {
                case "WORDLIST": return WordList(w);
                case "REGEX": return RegexCommand(w);
                case "ASSIGN":
                case "GROUPASSIGN": return Assign(w);
                case "TEST": return FilterTest(w);
                case "FILTERSETTING":
                    m_FilterSettings[w[2] + " " + w[3]] = string.Join(" ", w.From(4).ToArray());
                    return Ack;
                case "COMPILE":
                case "FORK_COMPILE":
                    int words = CorpusWords(0).Keys.Union(CorpusWords(1).Keys).Count();
                    Notify(37, "", words.ToString());
                    return Ack;
            }
            // FAPURGE, RBLPURGE, RBLPURGERANGE: the stand-in keeps no such caches.
            return Ack;
        }

        private string WordList(Words w)
        {
            string word = string.Join(" ", w.From(3).ToArray());
            IEnumerable<string> list = null;
            switch (w[2])
            {
                case "ADDINC": if (!m_IncludedWords.Contains(word)) m_IncludedWords.Add(word); return Ack;
                case "ADDEXC": if (!m_ExcludedWords.Contains(word)) m_ExcludedWords.Add(word); return Ack;
                case "DELINC": m_IncludedWords.Remove(word); return Ack;
                case "DELEXC": m_ExcludedWords.Remove(word); return Ack;
                case "GETINC": list = m_IncludedWords; break;
                case "GETEXC": list = m_ExcludedWords; break;
                case "GETSPA":
                case "GETNSP":
                    list = CorpusWords(w[2] == "GETSPA" ? 0 : 1).OrderByDescending(p => p.Value).Select(p => p.Key + "#" + p.Value);
                    break;
                case "GETPMA":
                    Dictionary<string, int> spam = CorpusWords(0), good = CorpusWords(1);
                    list = spam.Keys.Union(good.Keys).Select(k =>
                    {
                        double s = spam.ContainsKey(k) ? spam[k] : 0, g = good.ContainsKey(k) ? good[k] : 0;
                        return k + "#" + (s / (s + g)).ToString("0.00", CultureInfo.InvariantCulture);
                    });
                    break;
                default: list = new string[0]; break;
            }
            return "<WORDLIST>" + string.Concat(list.Select(x => "<WORD>" + Esc(x.Replace(' ', '#')) + "</WORD>")) + "</WORDLIST>";
        }

        private string RegexCommand(Words w)
        {
            switch (w[2])
            {
                case "ADD":
                    AddFilter(FromBase64(w[3]));
                    break;
                case "SYNCALL":
                    m_Regex.Clear();
                    foreach (string line in Encoding.GetEncoding("iso-8859-1").GetString(Convert.FromBase64String(w[3])).Split('\n'))
                        if (line.Trim() != "") AddFilter(FromBase64(line.Trim()));
                    break;
                case "DEL": m_Regex.RemoveAll(f => f.Name == w[3]); break;
                case "CLEAR": m_Regex.Clear(); break;
                case "GETLIST": return "<REGEXLIST>" + string.Concat(m_Regex.Select(FilterXml)) + "</REGEXLIST>";
                case "GETREGEX": return FilterXml(m_Regex.FirstOrDefault(f => f.Name == w[3]) ?? new RegexFilter());
            }
            return Ack;
        }

        /// <summary>Lines: name, regex, OR|AND|NOT, 0|1, then the fields.</summary>
        private void AddFilter(string text)
        {
            string[] l = text.Split('\n');
            RegexFilter f = new RegexFilter();
            f.Name = l[0];
            f.Expression = l.Length > 1 ? l[1] : "";
            f.Action = l.Length > 2 ? l[2] : "";
            f.ExitOnHit = l.Length > 3 ? l[3] : "0";
            f.Fields = l.Skip(4).Where(x => x != "").ToList();
            m_Regex.RemoveAll(x => x.Name == f.Name);
            m_Regex.Add(f);
        }

        private static string FilterXml(RegexFilter f)
        {
            return "<FILTER><NAME>" + Esc(f.Name) + "</NAME><REGEX>" + Esc(f.Expression) + "</REGEX><BOOL_ACTION_TEXT>" +
                Esc(f.Action) + "</BOOL_ACTION_TEXT><EXIT_ON_HIT>" + Esc(f.ExitOnHit) + "</EXIT_ON_HIT><FIELDS>" +
                string.Concat(f.Fields.Select(x => "<FIELD>" + Esc(x) + "</FIELD>")) + "</FIELDS></FILTER>";
        }
    }
}
