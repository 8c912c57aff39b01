/*
 * A console example that drives the MWP_API library from one command-line argument, a data path
 * that must end in a slash. It builds an MWPapi on the loopback address with four port numbers and
 * that path, then creates a PrintingEvents handler and an MWPlogs tied to the API. It prints the
 * crash flag and the results of starting the API, a version query, a friends-list add, caching a
 * short hand-written message and queueing a POP3 fetch. After a two-second pause it shuts down the
 * logs, the API and the handler, in that order.
 */
using System;
using System.Threading;
using System.Xml;
using MWP_API;

namespace Example
{
    /// <summary>Prints one line for each callback the API raises.</summary>
    class PrintingEvents : MWPevents
    {
        /// <summary>
        /// The "event: " prefix keeps callback lines apart from the result lines that Main prints.
        /// </summary>
        static void Say(string what) { Console.WriteLine("event: " + what); }

        public override void OnWatchDogTick(object sender, bool State) { Say("OnWatchDogTick " + State); }
        public override void OnWatchDogTimeout(object sender, int Milliseconds) { Say("OnWatchDogTimeout " + Milliseconds); }
        public override void OnServerReady(object sender, TimeSpan ReadyTimeSpan) { Say("OnServerReady " + ReadyTimeSpan); }
        public override void OnFetchEmail(object sender, FetchMailEventArgs e) { Say("OnFetchEmail " + e.AccountText + " uid " + e.UID + " from " + e.From + " subject " + e.Subject); }
        public override void OnDeleteEmail(object sender, DeleteMailEventArgs e) { Say("OnDeleteEmail " + e.AccountName + " uid " + e.UID); }
        public override void OnWashedEmail(object sender, WashedMailEventArgs e) { Say("OnWashedEmail " + e.AccountName + " uid " + e.UID + " subject " + e.Subject); }
        public override void OnRBL_Email(object sender, RBL_EventArgs e) { Say("OnRBL_Email " + e.UID); }
        public override void OnFirstAlertEmail(object sender, FirstAlertEventArgs e) { Say("OnFirstAlertEmail " + e.UID); }
        public override void OnException(object sender, MWPexceptionEventArgs e) { Say("OnException " + e.Source + ": " + e.Message); }
        public override void OnMessage(object sender, MWPmessageEventArgs e) { Say("OnMessage " + e.Source + ": " + e.Message); }
        public override void OnFetchDone(object sender, MWPfetchDoneEventArgs e) { Say("OnFetchDone " + e.AccountName + " fetched " + e.EmailsFetched + " of " + e.EmailsInDrop); }
        public override void OnDeleteDone(object sender, MWPdeleteDoneEventArgs e) { Say("OnDeleteDone " + e.AccountName + " deleted " + e.EmailsDeleted); }
        public override void OnNotify(object sender, MWPnotifyEventArgs e) { Say("OnNotify " + e.NotifyID + " " + e.AccountID + " " + e.Message); }
        public override void OnSentEmail(object sender, MWPsentMailEventArgs e) { Say("OnSentEmail to " + e.To); }
        public override void OnSendDone(object sender, MWPsendDoneEventArgs e) { Say("OnSendDone " + e.AccountName + " sent " + e.EmailsSent); }
        public override void OnWashDone(object sender, MWPwashDoneEventArgs e) { Say("OnWashDone " + e.AccountName + " washed " + e.EmailsWashed); }
        public override void OnRegExEmail(object sender, RegExEventArgs e) { Say("OnRegExEmail " + e.UID); }
        /// <summary>
        /// If the document has no EVENT/NAME node, SelectSingleNode returns null and reading
        /// InnerText throws a NullReferenceException inside this handler.
        /// </summary>
        public override void OnEvent(object sender, XmlDocument doc) { Say("OnEvent " + doc.SelectSingleNode("EVENT/NAME").InnerText); }
        public override void OnDatabaseUpgradeEvent(object sender, XmlDocument doc, string ActionID, string Message) { Say("OnDatabaseUpgradeEvent " + Message); }
    }

    class Program
    {
        static int Main(string[] args)
        {
            // Both the argument count and the trailing slash are checked. For example, "C:/data/"
            // passes, while "C:/data" or no argument prints the usage line and returns exit code
            // 1.
            if (args.Length < 1 || !args[0].EndsWith("/"))
            {
                Console.WriteLine("usage: Example.exe <data path ending in '/'>");
                return 1;
            }
            string path = args[0];

            // The values go in the positions the MWPapi constructor takes them: the host, the four
            // ports 7007, 7010, 7008 and 7009 in that order, the checked path and two flags.
            MWPapi api = new MWPapi("127.0.0.1", 7007, 7010, 7008, 7009, path, true, true);
            PrintingEvents events = new PrintingEvents();
            MWPlogs logs = new MWPlogs(api);
            // ItCrashed is read before StartApi is called, right after the logs object is built on
            // the API.
            Console.WriteLine("ItCrashed: " + logs.ItCrashed);

            Console.WriteLine("StartApi: " + api.StartApi(30));
            Console.WriteLine("Version: " + api.Version());
            Console.WriteLine("AddFriend: " + api.AddFriend("friend@example.com"));

            // A minimal message in Internet mail form: CRLF-separated headers, one empty line,
            // then the body.
            string mail = "From: friend@example.com\r\nTo: me@example.com\r\nSubject: Hello\r\n\r\nHi there\r\n";
            // CacheEmail's result is printed as its raw XML through OuterXml.
            Console.WriteLine("CacheEmail: " + api.CacheEmail("home", mail).OuterXml);
            // Port 110 is the standard plain POP3 port, which matches the clear login type and the
            // non-SSL mode passed with it.
            Console.WriteLine("QuePOP3accountFetch: " + api.QuePOP3accountFetch("Home", "home", "pop.example.com", 110, "me", "secret",
                eLoginType.ePOP3_Clear, eSSLmode.eNotSSL, 0, 50, true, eOptionBits.eNoOptions));

            Thread.Sleep(2000);

            // Shutdown is called on the MWPlogs class itself, not on the logs instance.
            MWPlogs.Shutdown();
            api.Shutdown(5);
            events.Shutdown();
            return 0;
        }
    }
}
