/*
 * Checks the engine's mail handling: caching messages with their extra XML, queued POP3 and IMAP
 * fetches with their fetch and wash callbacks, new-only and maximum limits, exclusion lists, regex
 * filter hits in the wash, account tests with UID and folder lists, deletion lists, cached text
 * and words, and abort commands. The fetch and list calls here answer with the messages cached
 * under the same account name. Each test therefore caches its own mail under a unique account,
 * runs a command, and compares the UIDs in the collected events with the ones Cache returned. Mail
 * and Cache are public static because the other test classes build their messages with them.
 */
using System;
using System.Linq;
using System.Xml;
using MWP_API;
using Xunit;

namespace MWP_API.Tests
{
    [Collection("engine")]
    public class MailTests
    {
        const string Ack = "<RESPONSE>ACK</RESPONSE>";
        readonly EngineFixture f;
        readonly MWPapi api;
        public MailTests(EngineFixture fixture) { f = fixture; api = fixture.Api; }

        /// <summary>
        /// Builds a minimal header-and-body message with CRLF line ends and a fixed To. Tests
        /// compare its exact Length with the fetched Size, so any change here moves that
        /// expectation.
        /// </summary>
        public static string Mail(string from, string subject, string body = "hello there", string date = "Tue, 10 Mar 2026 12:15:00 +0000")
        {
            return "From: " + from + "\r\nTo: me@home.com\r\nSubject: " + subject + "\r\nDate: " + date + "\r\n\r\n" + body + "\r\n";
        }

        public static string Cache(MWPapi api, string account, string mail)
        {
            return api.CacheEmail(account, mail).SelectSingleNode("RESPONSE/UID").InnerText;
        }

        /// <summary>
        /// Clears the collected events, queues a POP3 fetch with fixed server settings, then drains
        /// the event queue so callers can read the callbacks with Now. The account text "Text " +
        /// account comes back as "Text_" + account.
        /// </summary>
        string Fetch(string account, bool newOnly, int max)
        {
            f.Events.Clear();
            string r = api.QuePOP3accountFetch("Text " + account, account, "pop.home.com", 110, "joe", "secret",
                eLoginType.ePOP3_Clear, eSSLmode.eNotSSL, max, 50, newOnly, eOptionBits.eNoOptions);
            f.Events.Drain();
            return r;
        }

        /// <summary>
        /// Selects the UID of every collected event of type T, in the order collected.
        /// </summary>
        string[] Uids<T>(Func<T, string> uid) { return f.Events.Now<T>(e => true).Select(uid).ToArray(); }

        [Fact]
        public void CacheEmailAndItsExtraData()
        {
            f.Events.Clear();
            string uid = Cache(api, "acache", Mail("a@b.com", "cached"));
            string other = Cache(api, "acache", Mail("a@b.com", "other"));
            Assert.Equal(int.Parse(uid) + 1, int.Parse(other));
            // Caching raises both an active and a complete notify for the account.
            Assert.NotEmpty(f.Events.WaitFor<MWPnotifyEventArgs>(n => n.NotifyID == eNotifyEventId.eCachingActive && n.AccountID == "acache"));
            Assert.NotEmpty(f.Events.WaitFor<MWPnotifyEventArgs>(n => n.NotifyID == eNotifyEventId.eCachingComplete && n.AccountID == "acache"));

            XmlDocument x = new XmlDocument();
            x.LoadXml("<NOTE>seen &amp; kept</NOTE>");
            // The stored XML round-trips: the escaped ampersand reads back as a plain one. After
            // the delete, GetCachedXtra still returns a document, but it has no NOTE element.
            Assert.Equal(Ack, api.DepricatedSetCachedXtra("acache", uid, x));
            Assert.Equal("seen & kept", api.GetCachedXtra("acache", uid).SelectSingleNode("NOTE").InnerText);
            Assert.Equal(Ack, api.DeleteCachedXtra("acache", uid));
            Assert.Null(api.GetCachedXtra("acache", uid).SelectSingleNode("NOTE"));

            api.InitCachedXtraDataItemsList();
            // Running an empty batch answers "" and not Ack.
            Assert.Equal("", api.DoCachedXtraDataItems());
            api.AddToCachedXtraDataItemsList("acache", uid, x);
            api.AddToCachedXtraDataItemsList("acache", other, x);
            // Removing an entry that was queued returns true, so only the XTRA for uid stays in
            // the list and only that one is applied.
            Assert.True(api.RemoveFromCachedXtraDataItemsList("acache", other));
            Assert.Single(api.CachedXtraDataItemsXml().SelectNodes("XTRALIST/XTRA"));
            Assert.Equal(Ack, api.DoCachedXtraDataItems());
            Assert.Equal("NOTE", api.GetCachedXtra("acache", uid).DocumentElement.Name);
            Assert.Null(api.GetCachedXtra("acache", other).SelectSingleNode("NOTE"));
        }

        [Fact]
        public void QueuedPop3FetchRaisesFetchAndWashCallbacks()
        {
            string u1 = Cache(api, "apop", Mail("Ann <ann@x.com>", "first"));
            string u2 = Cache(api, "apop", Mail("bob@x.com", "second"));
            // A maximum of 0 still fetches both messages, and MaxToFetch reports that 0 back.
            Assert.Equal(Ack, Fetch("apop", false, 0));

            FetchMailEventArgs[] got = f.Events.Now<FetchMailEventArgs>(e => true).ToArray();
            Assert.Equal(new[] { u1, u2 }, got.Select(e => e.UID));
            Assert.Equal("Text_apop", got[0].AccountText);
            Assert.Equal("apop", got[0].AccountName);
            // The From header is passed on whole, display name included.
            Assert.Equal("Ann <ann@x.com>", got[0].From);
            Assert.Equal("me@home.com", got[0].To);
            Assert.Equal("first", got[0].Subject);
            Assert.Equal("joe", got[0].User);
            // Size is the length of the raw cached text.
            Assert.Equal(Mail("Ann <ann@x.com>", "first").Length, got[0].Size);

            MWPfetchDoneEventArgs done = f.Events.Now<MWPfetchDoneEventArgs>(e => true).Single();
            Assert.Equal(new object[] { "apop", 2, 0, 2 }, new object[] { done.AccountName, done.EmailsInDrop, done.MaxToFetch, done.EmailsFetched });
            Assert.Equal(new[] { u1, u2 }, Uids<WashedMailEventArgs>(e => e.UID));
            Assert.Equal(2, f.Events.Now<MWPwashDoneEventArgs>(e => e.AccountName == "apop").Single().EmailsWashed);
            // For one account the notifies come in the order fetch start, fetch stop, wash start,
            // wash stop.
            Assert.Equal(new[] { eNotifyEventId.eAccountFetchStart, eNotifyEventId.eAccountFetchStop, eNotifyEventId.eAccountWashStart, eNotifyEventId.eAccountWashStop },
                f.Events.Now<MWPnotifyEventArgs>(n => n.AccountID == "apop").Select(n => n.NotifyID).ToArray());
            // Both static thread counters are back at zero once the queue has drained.
            Assert.Equal(0, MWPapi.FetchThreadCount);
            Assert.Equal(0, MWPapi.WashThreadCount);

            // A queue call that throws leaves the fetch mutex free for other threads.
            Assert.Throws<NullReferenceException>(() => api.QuePOP3accountFetch("Text apop", "apop", "pop.home.com", 110, null, "secret",
                eLoginType.ePOP3_Clear, eSSLmode.eNotSSL, 0, 50, false, eOptionBits.eNoOptions));
            Assert.True(System.Threading.Tasks.Task.Run(() => api.AbortFetchMailActions()).Wait(5000));
        }

        [Fact]
        public void ImapFetchAndSingleMessageFetches()
        {
            string u1 = Cache(api, "aimap", Mail("c@x.com", "imap one"));
            string u2 = Cache(api, "aimap", Mail("d@x.com", "imap two"));
            f.Events.Clear();
            // The IMAP queue call takes the XML from GetIMAPxml and yields the same fetch
            // callbacks, in cache order.
            Assert.Equal(Ack, api.QueIMAPaccountFetch("Imap", "aimap", "imap.x.com", 143, "joe", "pw", eLoginType.eIMAP_Clear,
                eSSLmode.eNotSSL, 0, 50, false, false, eOptionBits.eNoOptions, api.GetIMAPxml()));
            f.Events.Drain();
            Assert.Equal(new[] { u1, u2 }, Uids<FetchMailEventArgs>(e => e.UID));

            f.Events.Clear();
            // The boolean before the 50 decides the wash. Traced: true here gives u2 both a fetch
            // and a wash callback, while false in the IMAP call below gives a fetch callback and
            // no wash.
            api.DoPOP3fetchMessage(u2, "Imap", "aimap", "pop.x.com", 110, "joe", "pw", eLoginType.ePOP3_Clear, eSSLmode.eNotSSL, true, 50, eOptionBits.eNoOptions);
            f.Events.Drain();
            Assert.Equal(new[] { u2 }, Uids<FetchMailEventArgs>(e => e.UID));
            Assert.Equal(new[] { u2 }, Uids<WashedMailEventArgs>(e => e.UID));

            f.Events.Clear();
            api.DoIMAPfetchMessage(u1, "Imap", "aimap", "imap.x.com", 143, "joe", "pw", eLoginType.eIMAP_Clear, eSSLmode.eNotSSL, false, 50, eOptionBits.eNoOptions, api.GetIMAPxml());
            f.Events.Drain();
            Assert.Equal(new[] { u1 }, Uids<FetchMailEventArgs>(e => e.UID));
            Assert.Empty(f.Events.Now<WashedMailEventArgs>(e => true));
        }

        [Fact]
        public void NewMailOnlyAndMaxEmailsBoundAQueuedFetch()
        {
            // Three messages are cached. A new-only fetch with a maximum of 2 returns the first
            // two. The next new-only fetch with no limit returns just the third, because the other
            // two have already been fetched. A fetch that is not new-only returns all three again.
            string[] u = Enumerable.Range(0, 3).Select(i => Cache(api, "anew", Mail("n@x.com", "n" + i))).ToArray();
            Fetch("anew", true, 2);
            Assert.Equal(u.Take(2), Uids<FetchMailEventArgs>(e => e.UID));
            Assert.Equal(2, f.Events.Now<MWPfetchDoneEventArgs>(e => true).Single().MaxToFetch);
            Fetch("anew", true, 0);
            Assert.Equal(u.Skip(2), Uids<FetchMailEventArgs>(e => e.UID));
            Fetch("anew", false, 0);
            Assert.Equal(u, Uids<FetchMailEventArgs>(e => e.UID));
        }

        [Fact]
        public void ExcludedUidsAreNotWashed()
        {
            string u1 = Cache(api, "aexcl", Mail("e@x.com", "one"));
            string u2 = Cache(api, "aexcl", Mail("e@x.com", "two"));
            // The exclusion list is built from scratch and appended to the engine's list.
            // Afterwards u1 is still fetched but skipped by the wash, so EmailsWashed falls to 1.
            api.InitExclutionListXml();
            api.AddMessageToExclutionXml(u1);
            api.SendAppendExclutions();
            Fetch("aexcl", false, 0);
            Assert.Equal(new[] { u1, u2 }, Uids<FetchMailEventArgs>(e => e.UID));
            Assert.Equal(new[] { u2 }, Uids<WashedMailEventArgs>(e => e.UID));
            Assert.Equal(1, f.Events.Now<MWPwashDoneEventArgs>(e => true).Single().EmailsWashed);

            // Sending the same list as removals lifts the exclusion, and both messages are washed
            // again.
            api.SendRemoveExclutions();
            Fetch("aexcl", false, 0);
            Assert.Equal(new[] { u1, u2 }, Uids<WashedMailEventArgs>(e => e.UID));
        }

        [Fact]
        public void RegexFilterHitsRaiseRegExEmailInTheWash()
        {
            RegExFilters filters = new RegExFilters(api);
            filters.ClearAllFilters();
            // The lowercase pattern hits the uppercase subject, and only that message raises
            // RegExEventArgs.
            filters.AddEditFilter(new RegExFilter("Lottery", "OR", "subject,body", "lottery", true), true);
            Cache(api, "aregex", Mail("f@x.com", "hi"));
            string hit = Cache(api, "aregex", Mail("f@x.com", "You won the LOTTERY"));
            Fetch("aregex", false, 0);
            // The filters are cleared and synced before asserting, so the washes in other tests do
            // not hit this filter.
            filters.ClearAllFilters();
            filters.SyncAllFilters();
            Assert.Equal(new[] { hit }, Uids<RegExEventArgs>(e => e.UID));
        }

        [Fact]
        public void AccountTestsUidListsAndFolders()
        {
            string u = Cache(api, "atest", Mail("g@x.com", "t"));
            f.Events.Clear();
            // Each account test raises two notifies carrying "host:port", one of them
            // eAccountLOGIN, for both the POP3 and the IMAP test.
            Assert.Equal(Ack, api.TestAccount("Test", "atest", eAccountType.ePOP3, "pop.t.com", 995, "joe", "pw", eLoginType.ePOP3_Clear, eSSLmode.eUseSSL));
            Assert.Equal(Ack, api.TestAccount("Test", "atest", eAccountType.eIMAP4, "imap.t.com", 993, "joe", "pw", eLoginType.eIMAP_Clear, eSSLmode.eUseSSL, "INBOX"));
            f.Events.Drain();
            Assert.Equal(new[] { "pop.t.com:995", "pop.t.com:995", "imap.t.com:993", "imap.t.com:993" },
                f.Events.Now<MWPnotifyEventArgs>(n => n.AccountID == "atest").Select(n => n.Message));
            Assert.Equal(2, f.Events.Now<MWPnotifyEventArgs>(n => n.NotifyID == eNotifyEventId.eAccountLOGIN).Count);

            Assert.Equal("<UIDLIST><UID>" + u + "</UID></UIDLIST>", api.GetUIDlist("Test", "atest", eAccountType.ePOP3, "h", 1, "u", "p", eLoginType.ePOP3_Clear, eSSLmode.eNotSSL));
            Assert.Equal("<UIDLIST><UID>" + u + "</UID></UIDLIST>", api.GetUIDlist("Test", "ATEST", eAccountType.eIMAP4, "h", 1, "u", "p", eLoginType.eIMAP_Clear, eSSLmode.eNotSSL, "INBOX"));
            // The folder list echoes the folder name passed in as its single FOLDER.
            Assert.Equal("<FOLDERS><FOLDER>My Mail</FOLDER></FOLDERS>", api.GetIMAPfolders("Test", "atest", "h", 1, "u", "p", eLoginType.eIMAP_Clear, eSSLmode.eNotSSL, "My Mail"));
        }

        [Fact]
        public void DeleteEmailsDeletesTheUidsQueuedUnderThatAccount()
        {
            string u1 = Cache(api, "adel", Mail("h@x.com", "d1"));
            string u2 = Cache(api, "adel", Mail("h@x.com", "d2"));
            string u3 = Cache(api, "adel", Mail("h@x.com", "d3"));
            api.InitDeletetionList();
            // Entries are grouped under one element per account, named in upper case with spaces
            // turned into underscores, so "Adel" joins ADEL. The Reason attribute is 0 for eDelete
            // and -1 for eNotDeleted.
            api.AddMessageToDeletetionList("adel", u1, eDeleteReason.eDelete);
            api.AddMessageToDeletetionList("other account", u2, eDeleteReason.eDelete);
            api.AddMessageToDeletetionList("Adel", u3, eDeleteReason.eNotDeleted);
            Assert.Equal(new[] { "ADEL", "OTHER_ACCOUNT" }, api.DeletetionList.DocumentElement.ChildNodes.Cast<XmlNode>().Select(n => n.Name));
            Assert.Equal(new[] { "0", "-1" }, Nodes.Texts(api.DeletetionList, "DELETE/ADEL/UID/@Reason"));

            f.Events.Clear();
            // Every UID queued under ADEL is handled, including the one marked eNotDeleted. The
            // done event reports 3 in the drop, 2 to delete and 2 deleted, and only u2, queued
            // under another account, stays listed.
            Assert.Equal(Ack, api.DeleteEmails("Del", "adel", eAccountType.ePOP3, "h", 110, "joe", "pw", eLoginType.ePOP3_Clear, eSSLmode.eNotSSL, eOptionBits.eNoOptions));
            f.Events.Drain();
            Assert.Equal(new[] { u1, u3 }, Uids<DeleteMailEventArgs>(e => e.UID));
            Assert.Equal("joe", f.Events.Now<DeleteMailEventArgs>(e => true)[0].User);
            MWPdeleteDoneEventArgs done = f.Events.Now<MWPdeleteDoneEventArgs>(e => true).Single();
            Assert.Equal(new[] { 3, 2, 2 }, new[] { done.EmailsInDrop, done.MaxToDelete, done.EmailsDeleted });
            Assert.Equal("<UIDLIST><UID>" + u2 + "</UID></UIDLIST>", api.GetUIDlist("Del", "adel", eAccountType.ePOP3, "h", 1, "u", "p", eLoginType.ePOP3_Clear, eSSLmode.eNotSSL));

            api.ClearDeletetionList();
            Assert.False(api.DeletetionList.DocumentElement.HasChildNodes);
        }

        [Fact]
        public void CachedMailAndItsWordsWithRefusals()
        {
            string mail = Mail("i@x.com", "Words Here", "Apple apple pie");
            string u = Cache(api, "aword", mail);
            // The cached text comes back byte for byte. An unknown UID gives "", while an empty
            // UID or an empty account throws.
            Assert.Equal(mail, api.GetCachedEmail(u, "aword"));
            Assert.Equal("", api.GetCachedEmail("9999", "aword"));
            Assert.Throws<Exception>(() => api.GetCachedEmail("", "aword"));
            Assert.Throws<Exception>(() => api.GetCachedEmail(u, ""));
            // Words are lowercased and merged, so "Apple apple" yields exactly one apple entry.
            string words = api.GetCachedWords(u, "aword");
            Assert.Contains("<WORD>apple</WORD>", words);
            Assert.Single(new XmlDocument { InnerXml = words }.SelectNodes("WORDS/WORD[.='apple']"));
        }

        [Fact]
        public void AbortsAnswerAndKillThreadsResetsTheFetchCounter()
        {
            // Pushes a raw MWPNOTIFY event onto the static event stack; the thread counters change
            // in response before the next line runs.
            Action<string> notify = id => MWPevents.PushEventStack(EventTests.Ev("MWPNOTIFY", "UID", "x", "AID", "k", "NOTIFYID", id, "ADDMSG", ""));
            notify("19");
            Assert.Equal(1, MWPapi.FetchThreadCount);
            // Following what the asserts show: the first id raises the fetch count,
            // AbortMailActionsKillThreads resets it, the second id raises the wash count and the
            // third lowers it.
            Assert.Equal(Ack, api.AbortMailActionsKillThreads());
            Assert.Equal(0, MWPapi.FetchThreadCount);
            notify("21");
            Assert.Equal(1, MWPapi.WashThreadCount);
            notify("22");
            Assert.Equal(0, MWPapi.WashThreadCount);
            // Every abort command answers Ack even when nothing is running.
            Assert.Equal(Ack, api.AbortMailActions());
            Assert.Equal(Ack, api.AbortFetchMailActions());
            Assert.Equal(Ack, api.AbortFetchAndWashMailActions());
            Assert.Equal(Ack, api.AbortSendMailActions());
            Assert.Equal(Ack, api.AbortDeleteMailActions());
        }
    }
}
