/*
 * Checks the recycle bin. Each test caches mail under its own account names, and FourKinds marks
 * one message deleted, one spam and one not spam, leaving one plain. The tests then read the bin
 * through GetRecycleBin or SearchRecycleBin and check which UIDs remain after paging, date limits,
 * searches, emptying, single removals, batch removals, exports and purges. An empty account name
 * covers every account, so those calls also touch mail left by other tests in the collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using MWP_API;
using Xunit;

namespace MWP_API.Tests
{
    [Collection("engine")]
    public class RecycleBinTests
    {
        const string Ack = "<RESPONSE>ACK</RESPONSE>";
        readonly EngineFixture f;
        readonly MWPapi api;
        public RecycleBinTests(EngineFixture fixture) { f = fixture; api = fixture.Api; }

        /// <summary>
        /// Returns the text of every UID under RECYCLEBIN/EMAIL, in document order.
        /// </summary>
        static string[] Uids(XmlDocument bin) { return Nodes.Texts(bin, "RECYCLEBIN/EMAIL/UID"); }

        /// <summary>The uids that GetRecycleBin shows on one page.</summary>
        public static string[] Shown(MWPapi api, eRecycleBinAction filter, string account)
        {
            return Uids(api.GetRecycleBin(0, 0, filter, account));
        }

        /// <summary>Four messages of one account, dated the 1st, 5th, 10th and 15th of March: deleted, spam, not spam, plain.</summary>
        string[] FourKinds(string account)
        {
            string[] u = new[] { "01", "05", "10", "15" }.Select(d => MailTests.Cache(api, account,
                MailTests.Mail("ann@x.com", "day " + d, "body of day " + d, d + " Mar 2026 12:00:00 +0000"))).ToArray();
            // u[0] is marked deleted through DeleteEmails, u[1] is assigned as spam, u[2] as not
            // spam, and u[3] is left alone.
            api.InitDeletetionList();
            api.AddMessageToDeletetionList(account, u[0], eDeleteReason.eDelete);
            api.DeleteEmails(account, account, eAccountType.ePOP3, "h", 110, "u", "p", eLoginType.ePOP3_Clear, eSSLmode.eNotSSL, eOptionBits.eNoOptions);
            api.AssignToCorpus(account, account, u[1], eFilterAssign.eSpam);
            api.AssignToCorpus(account, account, u[2], eFilterAssign.eNotSpam);
            return u;
        }

        [Fact]
        public void ShowFilterDatesAndPages()
        {
            string[] u = FourKinds("rbshow");
            string other = MailTests.Cache(api, "rbother", MailTests.Mail("bob@x.com", "other"));

            Assert.Equal(u, Shown(api, eRecycleBinAction.eRecycleBinShowAll, "rbshow"));
            // Page 1 with size 2 returns the third and fourth messages, so page numbers count from
            // zero.
            Assert.Equal(new[] { u[2], u[3] }, Uids(api.GetRecycleBin(1, 2, eRecycleBinAction.eRecycleBinShowAll, "rbshow")));

            // Both ends of the date range are included: the 5th and the 10th are returned, the 1st
            // and the 15th are not.
            Assert.Equal(new[] { u[1], u[2] }, Uids(api.GetRecycleBin(new DateTime(2026, 3, 5), new DateTime(2026, 3, 10), 0, 0,
                eRecycleBinAction.eRecycleBinShowAll, "rbshow")));

            string[] all = Shown(api, eRecycleBinAction.eRecycleBinShowAll, "");
            Assert.Contains(other, all);
            Assert.True(all.Length >= 5);
            XmlNode first = api.GetRecycleBin(0, 1, eRecycleBinAction.eRecycleBinShowAll, "rbshow").SelectSingleNode("RECYCLEBIN/EMAIL");
            // DATE is rewritten from the header into year-month-day hour:minute:second form.
            // DELETED is 1 after DeleteEmails, and CORPUS is -1 for a message without a corpus
            // mark.
            Assert.Equal(new[] { u[0], "rbshow", "2026-03-01 12:00:00", "ann@x.com", "me@home.com", "day 01", "1", "-1" },
                new[] { "UID", "ACCOUNT", "DATE", "FROM", "TO", "SUBJECT", "DELETED", "CORPUS" }.Select(n => first.SelectSingleNode(n).InnerText));
        }

        [Fact]
        public void SearchOneFieldAndDateRange()
        {
            string u = MailTests.Cache(api, "rbsearch", MailTests.Mail("Zed <zed@far.com>", "Quarterly Report", "numbers inside", "20 Mar 2026 12:00:00 +0000"));
            MailTests.Cache(api, "rbsearch", MailTests.Mail("amy@near.com", "lunch", "sandwich", "21 Mar 2026 12:00:00 +0000"));

            // The search matches a lowercase word inside the subject regardless of case.
            Assert.Equal(new[] { u }, Uids(api.SearchRecycleBin(0, 0, eRecycleBinAction.eRecycleBinShowAll, "rbsearch", "subject", "quarterly")));
            Assert.Equal(new[] { u }, Uids(api.SearchRecycleBin(new DateTime(2026, 3, 19), new DateTime(2026, 3, 20), 0, 0,
                eRecycleBinAction.eRecycleBinShowAll, "rbsearch", "to", "me")));
            // The searchable field names come as one comma-separated list of seven.
            Assert.Equal(7, api.SearchRecycleBinFieldList.Split(',').Length);
        }

        [Fact]
        public void DeleteFilterEmptiesItsKind()
        {
            string[] u = FourKinds("rbempty");
            f.Events.Clear();
            // Only the message marked deleted goes, and the action raises a single
            // eRecycleBinActionComplete notify.
            api.EmptyRecycleBin(eRecycleBinAction.eRecycleBinDeleteDeleted, "rbempty");
            Assert.Equal(u.Skip(1), Shown(api, eRecycleBinAction.eRecycleBinShowAll, "rbempty"));
            Assert.Single(f.Events.WaitFor<MWPnotifyEventArgs>(n => n.NotifyID == eNotifyEventId.eRecycleBinActionComplete, 1));

            FourKinds("rbone");
            string b = MailTests.Cache(api, "rbtwo", MailTests.Mail("c@x.com", "two"));
            api.EmptyRecycleBin(eRecycleBinAction.eRecycleBinDeleteAll, "rbone");
            Assert.Empty(Shown(api, eRecycleBinAction.eRecycleBinShowAll, "rbone"));
            Assert.Equal(new[] { b }, Shown(api, eRecycleBinAction.eRecycleBinShowAll, "rbtwo"));
            api.EmptyRecycleBin(eRecycleBinAction.eRecycleBinDeleteAll, "");
            Assert.Empty(Shown(api, eRecycleBinAction.eRecycleBinShowAll, ""));
        }

        [Fact]
        public void RemoveExportAndPurgeItems()
        {
            string[] u = FourKinds("rbrem");
            string keep = MailTests.Cache(api, "rbkeep", MailTests.Mail("k@x.com", "keep me"));
            Func<string[]> left = () => Shown(api, eRecycleBinAction.eRecycleBinShowAll, "rbrem");

            string file = Path.Combine(f.DataPath, "exported mail.eml");
            Assert.Equal(Ack, api.ExportRecycleBinItem("rbrem", u[3], file));
            Assert.Contains("Subject: day 15", File.ReadAllText(file));
            // An unknown UID answers FALSE instead of throwing.
            Assert.Equal("<RESPONSE>FALSE</RESPONSE>", api.ExportRecycleBinItem("rbrem", "9999", file));

            // The purge removes the message that DeleteEmails marked; the other three stay.
            Assert.Equal(Ack, api.PurgeExpiredCacheMessages());
            Assert.Equal(u.Skip(1), left());
            Assert.Equal(Ack, api.RemoveRecycleBinItem(eRecycleBinAction.eRecycleBinShowAll, "rbrem", u[1]));
            Assert.Equal(u.Skip(2), left());

            api.InitRemoveCacheItemsList();
            api.AddToRemoveCacheItemsList(u[2]);
            XmlDocument extra = new XmlDocument();
            extra.LoadXml("<WHY>old</WHY>");
            // The extra XML is stored as an EXTRAXML element right after the UID it goes with.
            api.AddToRemoveCacheItemsList(u[3], extra);
            Assert.Equal(new[] { "UID", "UID", "EXTRAXML" }, api.RemoveCacheItemsXml().DocumentElement.ChildNodes.Cast<XmlNode>().Select(n => n.Name));
            Assert.Equal(Ack, api.DoRemoveCacheItems());
            Assert.Empty(left());

            // Recaches the four kinds so the account sweep below has rbrem mail to remove.
            FourKinds("rbrem");
            // The kept name matches the account regardless of case, and a name with no messages
            // has no effect; every other account's mail is removed.
            Assert.Equal(Ack, api.DoRemoveCacheAccountsOtherThanThese(new List<string> { "RBKEEP", "nobody" }));
            Assert.Equal(new[] { keep }, Shown(api, eRecycleBinAction.eRecycleBinShowAll, ""));
        }
    }
}
