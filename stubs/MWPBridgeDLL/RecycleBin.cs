// STAND-IN, NOT THE ENGINE: the bridge stand-in's recycle bin, corpus marks and filter test, over
// the in-memory store (see README.md and shared/ENGINE.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MWPBridgeDLL
{
    public partial class MWPBridgeDLL
    {
        /// <summary>
        /// The action's number, plus 256 when two yyyy-MM-dd dates follow it: those bound the
        /// message date, both days included.
        /// </summary>
        private string RecycleBin(Words w)
        {
            int action = w.Int(1), at = 2;
            DateTime from = DateTime.MinValue, to = DateTime.MaxValue;
            if ((action & 256) != 0)
            {
                from = DateTime.ParseExact(w[2], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                to = DateTime.ParseExact(w[3], "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(1);
                action -= 256;
                at = 4;
            }
            Func<Message, bool> inRange = m => m.Date >= from && m.Date < to;

            switch (action)
            {
                case 1: case 2: case 3: case 7: case 8:
                    return ShowBin(w, at, m => inRange(m) && Kind(action)(m));
                case 4: case 5: case 6: case 9: case 10:
                    string account = w[at];
                    m_Messages.RemoveAll(m => inRange(m) && Kind(action)(m) && (account == "*" || SameAccount(m.Account, account)));
                    Notify(14, account, "Recycle bin action " + action);
                    return Ack;
                case 11:
                    m_Messages.RemoveAll(m => SameAccount(m.Account, w[at + 1]) && m.Uid == w[at + 2]);
                    return Ack;
                case 12:
                    Message found = FindMessage(w[at], w[at + 1]);
                    if (found == null) return False;
                    File.WriteAllText(w.Text(at + 2), found.Raw);
                    return Ack;
                case 13:
                    List<string> uids = w.From(at);
                    m_Messages.RemoveAll(m => uids.Contains(m.Uid));
                    return Ack;
                case 14:
                    m_Messages.RemoveAll(m => m.Deleted);
                    return Ack;
                case 15:
                    List<string> keep = w.From(at);
                    m_Messages.RemoveAll(m => !keep.Any(a => SameAccount(a, m.Account)));
                    return Ack;
            }
            return Unknown(w);
        }

        /// <summary>Which messages a show or delete action takes: all, deleted, not deleted, spam, not spam.</summary>
        private static Func<Message, bool> Kind(int action)
        {
            switch (action)
            {
                case 2: case 5: return m => m.Deleted;
                case 3: case 6: return m => !m.Deleted;
                case 7: case 9: return m => m.Corpus == 0;
                case 8: case 10: return m => m.Corpus == 1;
            }
            return m => true;
        }

        /// <summary>Places from at: page, size, account (* = all), field (* = no search), text.</summary>
        private string ShowBin(Words w, int at, Func<Message, bool> take)
        {
            int page = w.Int(at), size = w.Int(at + 1);
            string account = w[at + 2], field = w[at + 3], text = string.Join(" ", w.From(at + 4).ToArray());
            IEnumerable<Message> hits = m_Messages.Where(m => take(m) && (account == "*" || SameAccount(m.Account, account)) &&
                (field == "*" || field == "" || SearchField(m, field).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0));
            if (size > 0) hits = hits.Skip(page * size).Take(size);
            return "<RECYCLEBIN>" + string.Concat(hits.Select(m => "<EMAIL><UID>" + m.Uid + "</UID><ACCOUNT>" + Esc(m.Account) +
                "</ACCOUNT><DATE>" + DateText(m.Date) + "</DATE><FROM>" + Esc(m.From) + "</FROM><TO>" + Esc(m.To) +
                "</TO><SUBJECT>" + Esc(m.Subject) + "</SUBJECT><SIZE>" + m.Size + "</SIZE><DELETED>" + (m.Deleted ? 1 : 0) +
                "</DELETED><CORPUS>" + m.Corpus + "</CORPUS></EMAIL>")) + "</RECYCLEBIN>";
        }

        /// <summary>The fields of MWPapi.SearchRecycleBinFieldList.</summary>
        private static string SearchField(Message m, string field)
        {
            switch (field.ToLowerInvariant())
            {
                case "words": return string.Join(" ", m.Words().ToArray());
                case "accountname": return m.Account;
                case "uid": return m.Uid;
            }
            return Field(m, field);
        }

        /// <summary>ASSIGN text hash uid corpus; GROUPASSIGN repeats those four.</summary>
        private string Assign(Words w)
        {
            for (int i = 2; w[i] != ""; i += 4)
            {
                Message m = FindMessage(w[i + 1], w[i + 2]);
                if (m != null) m.Corpus = w.Int(i + 3);
            }
            return Ack;
        }

        /// <summary>
        /// TEST mask account uid. Only the lists test (0x08) and the regex test (0x20) are run: the
        /// Bayes, RBL, First Alert and Intuition tests need the real engine or the network.
        /// </summary>
        private string FilterTest(Words w)
        {
            int mask = w.Int(2);
            Message m = FindMessage(w[3], w[4]);
            if (m == null) return Unknown(w);
            string spam = "-1", test = "NONE";
            RegexFilter hit = null;
            if ((mask & 0x08) != 0 && FindEntry(m_Friends, m.Sender) != null) { spam = "0"; test = "LISTS"; }
            else if ((mask & 0x08) != 0 && FindEntry(m_Black, m.Sender) != null) { spam = "1"; test = "LISTS"; }
            else if ((mask & 0x20) != 0 && (hit = RegexHit(m)) != null) { spam = "1"; test = hit.ExitOnHit == "1" ? hit.Name : "REGEX"; }

            RaiseMail("MWPWASHEDMAIL", m, "", null);
            if (hit != null) RaiseMail("MWP_REGEX_MAIL", m, "", null);
            return "<RESPONSE><UID>" + m.Uid + "</UID><SPAM>" + spam + "</SPAM><TEST>" + Esc(test) + "</TEST></RESPONSE>";
        }
    }
}
