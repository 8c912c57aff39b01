// STAND-IN, NOT THE ENGINE: the bridge stand-in's caching, fetching, account tests and deleting.
// No mail server is reached: a "fetch" hands on the messages that the client cached for that
// account, and a "wash" runs only the regex filters (see README.md and shared/ENGINE.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MWPBridgeDLL
{
    public partial class MWPBridgeDLL
    {
        private static string FromBase64(string b64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(b64));
        }

        private static string DateText(DateTime d)
        {
            return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>Raises one mail event (fetched, washed, regex hit, deleted) for a message.</summary>
        private void RaiseMail(string kind, Message m, string user, string accountText)
        {
            List<string> f = new List<string> { "UID", m.Uid };
            if (accountText != null) f.AddRange(new[] { "ACCOUNT_TEXT", accountText });
            f.AddRange(new[] { "ACCOUNT", m.Account, "DATE", DateText(m.Date), "FROM", m.From, "TO", m.To,
                "SUBJECT", m.Subject, "SIZE", m.Size.ToString(), "USER", user });
            Raise(kind, f.ToArray());
        }

        private string CacheMsg(Words w)
        {
            switch (w[1])
            {
                case "EMAIL":
                    Message m = new Message(w[2], (m_NextUid++).ToString(), FromBase64(w[3]));
                    m_Messages.Add(m);
                    Notify(10, w[2], "Caching");
                    Notify(11, w[2], "Cached " + m.Uid);
                    return "<RESPONSE><UID>" + m.Uid + "</UID></RESPONSE>";
                case "SETXTRA":
                case "GROUPXTRA":
                    for (int i = 2; w[i] != ""; i += 3)
                    {
                        Message x = FindMessage(w[i], w[i + 1]);
                        if (x != null) x.Xtra = FromBase64(w[i + 2]);
                    }
                    return Ack;
                case "GETXTRA":
                    Message g = FindMessage(w[2], w[3]);
                    return g == null || g.Xtra == null ? "" : g.Xtra;
                case "DELXTRA":
                    Message d = FindMessage(w[2], w[3]);
                    if (d != null) d.Xtra = null;
                    return Ack;
            }
            return Unknown(w);
        }

        private string GetCachedEmail(Words w)
        {
            Message m = FindMessage(w[3], w[2]);
            if (w[1] == "WORDS")
                return "<WORDS>" + (m == null ? "" : string.Concat(m.Words().Select(x => "<WORD>" + Esc(x) + "</WORD>"))) + "</WORDS>";
            return m == null ? "" : m.Raw;
        }

        /// <summary>
        /// QUEFETCH and MSGFETCH: the account's stored messages stand for what the server holds.
        /// Places: 2 uid, 3 account text, 4 account hash, 8 user (Base64), 12 max emails,
        /// 15 new mail only (QUEFETCH), 16 wash.
        /// </summary>
        private string FetchMail(Words w)
        {
            string account = w[4], user = FromBase64(w[8]);
            List<Message> drop = m_Messages.Where(m => SameAccount(m.Account, account) && !m.Deleted).ToList();
            List<Message> fetch;
            int max = 0;
            if (w[1] == "MSGFETCH")
                fetch = drop.Where(m => m.Uid == w[2]).ToList();
            else
            {
                max = w.Int(12);
                fetch = drop.Where(m => w[15] != "1" || !m.Fetched).ToList();
                if (max > 0) fetch = fetch.Take(max).ToList();
            }

            Notify(19, account, "Fetch start");
            foreach (Message m in fetch)
            {
                RaiseMail("MWPFETCHMAIL", m, user, w[3]);
                m.Fetched = true;
            }
            Raise("MWPFETCHDONE", "ACCOUNT", account, "EMAILSINDROP", drop.Count.ToString(),
                "MAXTOFETCH", max.ToString(), "EMAILSFETCHED", fetch.Count.ToString());
            Notify(20, account, "Fetch stop");

            if (w[16] == "1")
            {
                List<Message> wash = fetch.Where(m => !m_Exclusions.Contains(m.Uid)).ToList();
                Notify(21, account, "Wash start");
                foreach (Message m in wash)
                {
                    RaiseMail("MWPWASHEDMAIL", m, user, null);
                    if (RegexHit(m) != null) RaiseMail("MWP_REGEX_MAIL", m, user, null);
                }
                Raise("MWPWASHDONE", "ACCOUNT", account, "EMAILSINDROP", drop.Count.ToString(),
                    "MAXTOWASH", fetch.Count.ToString(), "EMAILSWASHED", wash.Count.ToString());
                Notify(22, account, "Wash stop");
            }
            return Ack;
        }

        /// <summary>TEST, GETUIDLIST, IMAPFOLDERS. Places: 3 account hash, 5 host, 6 port, 11 folder.</summary>
        private string TestAccount(Words w)
        {
            switch (w[1])
            {
                case "TEST":
                    Notify(1, w[3], w[5] + ":" + w[6]);
                    Notify(6, w[3], w[5] + ":" + w[6]);
                    return Ack;
                case "GETUIDLIST":
                    return "<UIDLIST>" + string.Concat(m_Messages.Where(m => SameAccount(m.Account, w[3]) && !m.Deleted)
                        .Select(m => "<UID>" + m.Uid + "</UID>")) + "</UIDLIST>";
                case "IMAPFOLDERS":
                    return "<FOLDERS><FOLDER>" + Esc(w.Text(11)) + "</FOLDER></FOLDERS>";
            }
            return Unknown(w);
        }

        /// <summary>Places: 2 account hash, 6 user (Base64), 11 on: uid_reason.</summary>
        private string DeleteMail(Words w)
        {
            string account = w[2], user = FromBase64(w[6]);
            List<string> uids = w.From(11);
            int before = m_Messages.Count(m => SameAccount(m.Account, account) && !m.Deleted), found = 0;
            foreach (string item in uids)
            {
                int cut = item.LastIndexOf('_');
                Message m = FindMessage(account, cut < 0 ? item : item.Substring(0, cut));
                if (m == null || m.Deleted) continue;
                m.Deleted = true;
                found++;
                RaiseMail("MWPDELETEMAIL", m, user, null);
            }
            Raise("MWPDELETEDONE", "ACCOUNT", account, "EMAILSINDROP", before.ToString(),
                "MAXTODELETE", uids.Count.ToString(), "EMAILSDELETED", found.ToString());
            return Ack;
        }

        /// <summary>
        /// Runs the regex filters in order on their fields (OR: any field hits, AND: all, NOT: none),
        /// stopping at an exit-on-hit filter that hits: that one, else the first that hit, or null.
        /// </summary>
        private RegexFilter RegexHit(Message m)
        {
            RegexFilter first = null;
            foreach (RegexFilter f in m_Regex)
            {
                List<bool> hits = f.Fields.Select(field => Regex.IsMatch(Field(m, field), f.Expression, RegexOptions.IgnoreCase)).ToList();
                bool hit = f.Action == "AND" ? hits.Count > 0 && hits.All(h => h)
                         : f.Action == "NOT" ? !hits.Any(h => h)
                         : hits.Any(h => h);
                if (hit && f.ExitOnHit == "1") return f;
                if (hit && first == null) first = f;
            }
            return first;
        }

        private static string Field(Message m, string field)
        {
            switch (field.ToLowerInvariant())
            {
                case "from": return m.From;
                case "to": return m.To;
                case "cc": return m.Header("Cc");
                case "subject": return m.Subject;
                case "header": return m.HeaderBlock;
                case "body": return m.Body;
                case "email": return m.Raw;
            }
            return "";
        }
    }
}
