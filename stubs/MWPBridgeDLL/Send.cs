// STAND-IN, NOT THE ENGINE: the bridge stand-in's sending. No SMTP server is reached: "sending" a
// message raises its sent event (see README.md and shared/ENGINE.md).
using System.Collections.Generic;
using System.Linq;

namespace MWPBridgeDLL
{
    public partial class MWPBridgeDLL
    {
        private readonly Dictionary<string, List<Message>> m_Outgoing = new Dictionary<string, List<Message>>
        {
            { "SENDMAIL", new List<Message>() }, { "REPORTING", new List<Message>() }
        };

        /// <summary>
        /// STORE text smtp b64; CLEAR; SEND and SENDSTORED text smtp host port user pass login ssl
        /// max, then for SEND the pairs ACCOUNT uid#to#from ('X': the message's own From).
        /// </summary>
        private string SendMail(Words w)
        {
            List<Message> outgoing = m_Outgoing[w[0]];
            switch (w[1])
            {
                case "STORE":
                    outgoing.Add(new Message(w[2], (outgoing.Count + 1).ToString(), FromBase64(w[4])));
                    return Ack;
                case "CLEAR":
                    outgoing.Clear();
                    return Ack;
                case "SEND":
                case "SENDSTORED":
                    string user = FromBase64(w[6]);
                    int max = w.Int(10), sent = 0;
                    List<string[]> items = new List<string[]>();
                    if (w[1] == "SENDSTORED")
                        items.AddRange(outgoing.Select(m => new[] { w[2], m.Uid, m.To, m.From, "" }));
                    else
                    {
                        List<string> pairs = w.From(11);
                        for (int i = 0; i + 1 < pairs.Count; i += 2)
                            items.Add(new[] { pairs[i] }.Concat(pairs[i + 1].Split('#')).Concat(new[] { "", "", "" }).ToArray());
                    }
                    foreach (string[] item in items)
                    {
                        Message m = w[1] == "SENDSTORED" ? outgoing.First(o => o.Uid == item[1]) : FindMessage(item[0], item[1]);
                        if (m == null || (max > 0 && sent >= max)) continue;
                        Raise("MWPSENTMAIL", "UID", m.Uid, "ACCOUNT", item[0], "FROM", item[3] == "X" ? m.From : item[3],
                            "TO", item[2], "SUBJECT", m.Subject, "SIZE", m.Size.ToString(), "USER", user);
                        sent++;
                    }
                    if (w[1] == "SENDSTORED") outgoing.Clear();
                    Raise("MWPSENDDONE", "ACCOUNT", w[2], "MAXTOSEND", max.ToString(), "EMAILSSENT", sent.ToString());
                    return Ack;
            }
            return Unknown(w);
        }
    }
}
