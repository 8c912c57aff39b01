/*
 * Covers corpus training and filter verdicts on one shared started API. Cached messages (from
 * MailTests.Cache) are assigned to spam or not-spam, either directly or through a pending
 * assignment list. The tests then check the recycle-bin views, the per-word counts and the
 * probability map that the engine builds from them. FilterTest is run with friend, blacklist and
 * regex rules in place, and its verdicts and the callbacks it raises are checked. A separate class
 * in the "restart" collection checks that StartApi readies the pending corpus list.
 */
using System.Linq;
using MWP_API;
using Xunit;

namespace MWP_API.Tests
{
    [Collection("engine")]
    public class CorpusTests
    {
        const string Ack = "<RESPONSE>ACK</RESPONSE>";
        readonly EngineFixture f;
        readonly MWPapi api;
        public CorpusTests(EngineFixture fixture) { f = fixture; api = fixture.Api; }

        [Fact]
        public void AssignedMessagesBuildTheWordLists()
        {
            // The zq-prefixed words are unlikely to occur in other tests' messages, so the counts
            // below reflect only these three messages.
            string s1 = MailTests.Cache(api, "acorp", MailTests.Mail("s@x.com", "zqwin", "zqcash zqcash"));
            string s2 = MailTests.Cache(api, "acorp", MailTests.Mail("s@x.com", "zqwin again", "zqcash zqmeet"));
            string g1 = MailTests.Cache(api, "acorp", MailTests.Mail("g@x.com", "zqmeet", "see you"));
            // Direct assignment: s1 reaches the spam corpus at once, without going through the
            // pending list.
            Assert.Equal(Ack, api.AssignToCorpus("Corp", "acorp", s1, eFilterAssign.eSpam));

            api.InitAssignCorpusItemsList();
            api.AddToAssignCorpusItemsList("Corp", "acorp", s2, eFilterAssign.eSpam);
            // g1 is added twice; the list keeps both entries, the spam one first.
            api.AddToAssignCorpusItemsList("Corp", "acorp", g1, eFilterAssign.eSpam);
            api.AddToAssignCorpusItemsList("Corp", "acorp", g1, eFilterAssign.eNotSpam);
            // The removal matches on UID alone, since "anything" is not the account, and drops the
            // earlier eSpam entry for g1; only the eNotSpam entry is left, as the recycle-bin
            // check below confirms.
            Assert.True(api.RemoveFromAssignCorpusItemsList("anything", g1));
            Assert.False(api.RemoveFromAssignCorpusItemsList("acorp", "9999"));
            Assert.Equal(new[] { s2, g1 }, Nodes.Texts(api.AssignCorpusItemsXml(), "ASSIGNLIST/ASSIGNMENT/UID"));
            // ASSIGNMENT[2] is the remaining entry for g1, which was last added with eNotSpam.
            Assert.Equal("1", api.AssignCorpusItemsXml().SelectSingleNode("ASSIGNLIST/ASSIGNMENT[2]/CORPUS").InnerText);
            Assert.Equal(Ack, api.DoAssignCorpusItems());

            // Both spam assignments, the direct one and the one made through the list, appear in
            // the spam view in that order.
            Assert.Equal(new[] { s1, s2 }, RecycleBinTests.Shown(api, eRecycleBinAction.eRecycleBinShowSpam, "acorp"));
            Assert.Equal(new[] { g1 }, RecycleBinTests.Shown(api, eRecycleBinAction.eRecycleBinShowNotSpam, "acorp"));

            string spam = api.GetSpamWordList();
            // Words are counted once per message: zqcash occurs three times across s1 and s2 but
            // reads 2, and zqwin is in both subjects.
            Assert.Contains("<WORD>zqwin 2</WORD>", spam);
            Assert.Contains("<WORD>zqcash 2</WORD>", spam);
            Assert.Contains("<WORD>zqmeet 1</WORD>", spam);
            Assert.Contains("<WORD>zqmeet 1</WORD>", api.GetNotSpamWordList());
            Assert.DoesNotContain("zqcash", api.GetNotSpamWordList());
            // zqcash occurs only in spam, giving 1.00; zqmeet occurs once in each corpus, giving
            // 0.50. Values are written with two decimals.
            string map = api.GetProbabilityMapList();
            Assert.Contains("<WORD>zqcash 1.00</WORD>", map);
            Assert.Contains("<WORD>zqmeet 0.50</WORD>", map);
        }

        [Fact]
        public void FilterTestGivesTheFriendBlacklistAndRegexVerdicts()
        {
            // The sender is given in display-name form while the friend entry holds the bare
            // address. Its subject also matches the Prize filter, so the LISTS verdict shows the
            // lists taking precedence in the all-tests run.
            string friend = MailTests.Cache(api, "aft", MailTests.Mail("Pal <pal@ft.com>", "zzprize inside", "nothing here"));
            string black = MailTests.Cache(api, "aft", MailTests.Mail("bad@ft.com", "hello"));
            string regex = MailTests.Cache(api, "aft", MailTests.Mail("who@ft.com", "zzprize inside"));
            string none = MailTests.Cache(api, "aft", MailTests.Mail("who@ft.com", "plain"));
            api.AddFriend("pal@ft.com");
            api.AddBlacked("bad@ft.com");
            RegExFilters filters = new RegExFilters(api);
            filters.ClearAllFilters();
            // Plain does not exit on a hit; Prize does, and the regex message's verdict names
            // Prize.
            filters.AddEditFilter(new RegExFilter("Plain", "OR", "subject", "zzprize", false), false);
            filters.AddEditFilter(new RegExFilter("Prize", "AND", "subject,body", "zzprize|hello", true), false);
            filters.SyncAllFilters();

            // Clearing first makes the event counts below cover only these six FilterTest calls.
            f.Events.Clear();
            Assert.Equal("<RESPONSE><UID>" + friend + "</UID><SPAM>0</SPAM><TEST>LISTS</TEST></RESPONSE>", api.FilterTest("aft", friend, eFilterTest.eFilterTestAll));
            Assert.Equal("<RESPONSE><UID>" + black + "</UID><SPAM>1</SPAM><TEST>LISTS</TEST></RESPONSE>", api.FilterTest("aft", black, eFilterTest.eFilterTestAll));
            Assert.Equal("<RESPONSE><UID>" + regex + "</UID><SPAM>1</SPAM><TEST>Prize</TEST></RESPONSE>", api.FilterTest("aft", regex, eFilterTest.eFilterTestAll));
            Assert.Equal("<RESPONSE><UID>" + none + "</UID><SPAM>-1</SPAM><TEST>NONE</TEST></RESPONSE>", api.FilterTest("aft", none, eFilterTest.eFilterTestAll));
            // Restricted to regex filters, the friend message is judged spam, and TEST reads REGEX
            // rather than a filter name.
            Assert.Equal("<RESPONSE><UID>" + friend + "</UID><SPAM>1</SPAM><TEST>REGEX</TEST></RESPONSE>", api.FilterTest("aft", friend, eFilterTest.eFilterTestRegEx));
            // Restricted to the lists, the regex message gets no verdict: SPAM -1 and TEST NONE.
            Assert.Equal("<RESPONSE><UID>" + regex + "</UID><SPAM>-1</SPAM><TEST>NONE</TEST></RESPONSE>", api.FilterTest("aft", regex, eFilterTest.eFilterTestLists));
            // Drain waits until every queued event has been dispatched, so the counts that follow
            // are complete.
            f.Events.Drain();
            // One washed-mail callback comes for each FilterTest call.
            Assert.Equal(6, f.Events.Now<WashedMailEventArgs>(e => true).Count);
            // Regex callbacks come only for the two calls whose verdict came from a regex filter,
            // in the order of the calls.
            Assert.Equal(new[] { regex, friend }, f.Events.Now<RegExEventArgs>(e => true).Select(e => e.UID));

            // Removes the filters from the engine so later tests do not see them.
            filters.ClearAllFilters();
            filters.SyncAllFilters();
        }
    }

    [Collection("restart")]
    public class StartTimeListTests
    {
        readonly MWPapi api;
        public StartTimeListTests(EngineFixture f) { api = f.Api; }

        [Fact]
        public void StartApiReadiesTheCorpusListLikeThePendingLists()
        {
            // No Init call comes first, yet the add succeeds, just as the deletion-list add does.
            Assert.True(api.AddToAssignCorpusItemsList("Corp", "acorp", "1", eFilterAssign.eSpam));
            Assert.True(api.AddMessageToDeletetionList("acorp", "1", eDeleteReason.eDelete));
            Assert.Single(api.AssignCorpusItemsXml().SelectNodes("ASSIGNLIST/ASSIGNMENT"));
        }
    }
}
