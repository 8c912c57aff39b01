/*
 * Exercises the API's outbound mail paths against the shared engine fixture. It covers queuing
 * cached messages per account and sending them, sending stored and reporting lists of prebuilt
 * message text, and filling a Tell-a-Friend template. Sent turns each sent-mail event the fixture
 * has collected into a "UID To From" string, so assertions compare exactly what went out.
 * SendCached clears the events first, so each send is judged on its own. The "engine" collection
 * makes these tests share one fixture and run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using MWP_API;
using Xunit;

namespace MWP_API.Tests
{
    [Collection("engine")]
    public class SendTests
    {
        const string Ack = "<RESPONSE>ACK</RESPONSE>";
        readonly EngineFixture f;
        readonly MWPapi api;
        public SendTests(EngineFixture fixture) { f = fixture; api = fixture.Api; }

        /// <summary>
        /// Drain runs before Now, so the snapshot is read after the fixture's event queue has been
        /// drained; an empty result means nothing was sent since the last Clear.
        /// </summary>
        string[] Sent()
        {
            f.Events.Drain();
            return f.Events.Now<MWPsentMailEventArgs>(e => true).Select(e => e.UID + " " + e.To + " " + e.From).ToArray();
        }

        /// <summary>
        /// Always sends as account "Send Text" with fixed plain-login, non-SSL SMTP settings; only
        /// max varies between calls.
        /// </summary>
        string SendCached(int max)
        {
            f.Events.Clear();
            return api.SendCachedEmails("Send Text", "smtp one", "smtp.x.com", 25, "joe", "pw", eLoginType.eSMTP_Plain, eSSLmode.eNotSSL, max);
        }

        [Fact]
        public void SendCachedEmailsGroupsByAccountAndSendsTheXFromAsTheMessagesOwn()
        {
            string u1 = MailTests.Cache(api, "asend", MailTests.Mail("own@x.com", "s1"));
            string u2 = MailTests.Cache(api, "asend", MailTests.Mail("own@x.com", "s2"));
            string u3 = MailTests.Cache(api, "bsend", MailTests.Mail("b@x.com", "s3"));
            // u1 and u2 are cached under "asend" and u3 under "bsend", so the list mixes two
            // accounts.
            api.InitSendMailList();
            api.AddMessageToSendMailList("asend", u1, "to1@x.com", "from1@x.com");
            api.AddMessageToSendMailList("bsend", u3, "to3@x.com", "from3@x.com");
            api.AddMessageToSendMailList("Asend", u2, "to2@x.com", "");
            // Account groups become upper-cased child elements in order of first use, so "Asend"
            // in the third call joins the ASEND group and the order is ASEND, BSEND.
            Assert.Equal(new[] { "ASEND", "BSEND" }, api.SendMailListXml.DocumentElement.ChildNodes.Cast<XmlNode>().Select(n => n.Name));
            // The empty from given for u2 is stored as sendfrom "X", the second UID under ASEND.
            Assert.Equal("X", api.SendMailListXml.SelectSingleNode("SEND/ASEND/UID[2]/@sendfrom").Value);

            Assert.Equal(Ack, SendCached(0));
            Assert.Equal(new[] { u1 + " to1@x.com from1@x.com", u2 + " to2@x.com own@x.com", u3 + " to3@x.com from3@x.com" }, Sent());
            MWPsendDoneEventArgs done = f.Events.Now<MWPsendDoneEventArgs>(e => true).Single();
            // A max of 0 sends all three messages, and the space in the account name comes back as
            // an underscore: "Send Text" becomes "Send_Text".
            Assert.Equal(new object[] { "Send_Text", 0, 3 }, new object[] { done.AccountName, done.MaxToSend, done.EmailsSent });
            Assert.Equal("joe", f.Events.Now<MWPsentMailEventArgs>(e => true)[0].User);

            // The list survives the first send, and max 1 caps this pass at a single message.
            SendCached(1);
            Assert.Single(Sent());
            api.ClearSendMailList();
            SendCached(0);
            Assert.Empty(Sent());
        }

        [Fact]
        public void StoredAndReportedMessagesAreSentOnce()
        {
            string built = api.xBuildMessageForSendMailList("utf-8", "me@x.com", "you@y.com", "Hi", "cc@y.com", "", "Body text");
            Assert.StartsWith("From: me@x.com\r\nTo: you@y.com\r\nCc: cc@y.com\r\nSubject: Hi\r\n", built);
            // Each row blanks one field, and the expected message is picked by the first empty
            // one; for example, {"f","","s","b"} expects "Empty To field".
            foreach (string[] a in new[] { new[] { "", "t", "s", "b" }, new[] { "f", "", "s", "b" }, new[] { "f", "t", "", "b" }, new[] { "f", "t", "s", "" } })
                Assert.Equal("Empty " + (a[0] == "" ? "From field" : a[1] == "" ? "To field" : a[2] == "" ? "Subject field" : "Body"),
                    Assert.Throws<Exception>(() => api.xBuildMessageForSendMailList("utf-8", a[0], a[1], a[2], "", "", a[3])).Message);

            Func<string> sendStored = () => api.SendMailList("Store", "smtp", "smtp.x.com", 25, "joe", "pw", eLoginType.eSMTP_Plain, eSSLmode.eNotSSL, 0);
            f.Events.Clear();
            // Stored messages carry their own headers, and sending reads To and From from them.
            Assert.Equal(Ack, api.AddMessageToSendMailList("Store", "smtp", built));
            api.AddMessageToSendMailList("Store", "smtp", built.Replace("you@y.com", "two@y.com"));
            Assert.Equal(Ack, sendStored());
            // Stored messages are numbered 1 and 2 in the order they were added.
            Assert.Equal(new[] { "1 you@y.com me@x.com", "2 two@y.com me@x.com" }, Sent());
            f.Events.Clear();
            sendStored();
            // A second send finds nothing, so sent stored messages are removed from the list.
            Assert.Empty(Sent());

            api.AddMessageToSendMailList("Store", "smtp", built);
            // Clearing drops the stored message before it can be sent.
            Assert.Equal(Ack, api.ClearMessageToSendMailList());
            sendStored();
            Assert.Empty(Sent());

            Assert.Equal(Ack, api.AddMessageToReportingList("Report", "smtp", built));
            Assert.Equal(Ack, api.SendReportList("Report", "smtp", "smtp.x.com", 25, "joe", "pw", eLoginType.eSMTP_Plain, eSSLmode.eNotSSL, 0, "report text"));
            // The reporting list numbers its own entries, so its single message is UID 1.
            Assert.Equal(new[] { "1 you@y.com me@x.com" }, Sent());
        }

        [Fact]
        public void TellAFriendTemplateBuildsAMessage()
        {
            Func<string, string> b64 = s => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
            string file = Path.Combine(f.DataPath, "TellAFriend.xml");
            // Subject and body templates are stored Base64-encoded under
            // Language/TellAFriend/Message.
            File.WriteAllText(file, "<Language><TellAFriend><Message><Subject><Template>" + b64("[FROM] says hi") +
                "</Template></Subject><Body><Template>" + b64("From: [FROM]\r\nTo: [TO]\r\nCc: [CC]\r\nSubject: [SUBJECT]\r\n\r\nTry it") +
                "</Template></Body></Message></TellAFriend></Language>");

            MWPemails emails = new MWPemails();
            string subject = "", body = "";
            emails.GetTellFriend(file, ref subject, ref body);
            // GetTellFriend decodes the template but leaves placeholders such as [FROM] unfilled.
            Assert.Equal("[FROM] says hi", subject);

            string msg = emails.BuildMessageForSendMailList("ann@x.com", "bob@y.com", "Ann says hi", "cc@y.com", "", body);
            // [FROM], [TO], [CC] and [SUBJECT] in the body are replaced with the given arguments.
            Assert.Equal("From: ann@x.com\r\nTo: bob@y.com\r\nCc: cc@y.com\r\nSubject: Ann says hi\r\n\r\nTry it", msg);
            // The same empty-field checks apply when MWPemails is called directly; the empty-body
            // case below passes "" as the body template.
            Assert.Equal("Empty From field", Assert.Throws<Exception>(() => emails.BuildMessageForSendMailList("", "b", "s", "", "", body)).Message);
            Assert.Equal("Empty To field", Assert.Throws<Exception>(() => emails.BuildMessageForSendMailList("a", "", "s", "", "", body)).Message);
            Assert.Equal("Empty Subject field", Assert.Throws<Exception>(() => emails.BuildMessageForSendMailList("a", "b", "", "", "", body)).Message);
            Assert.Equal("Empty Body", Assert.Throws<Exception>(() => emails.BuildMessageForSendMailList("a", "b", "s", "", "", "")).Message);
        }
    }
}
