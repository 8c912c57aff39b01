/*
 * Runs each address-list theory twice, once against the friends list and once against the
 * blacklist. ListCalls binds the ten per-list API calls and the XML root name, so one test body
 * serves both lists. All and Listed turn the list XML into an array of EMAIL texts. Every test
 * shares the fixture's single started API, so most begin with Purge to work on an empty list.
 * Results are compared against the exact RESPONSE strings the API returns.
 */
using System;
using System.Linq;
using System.Threading;
using System.Xml;
using MWP_API;
using Xunit;

namespace MWP_API.Tests
{
    /// <summary>The ten calls of the friends list or of the blacklist, so one test serves both.</summary>
    public class ListCalls
    {
        /// <summary>
        /// The root element name of this list's XML, used to build the ROOT/EMAIL path that Listed
        /// selects.
        /// </summary>
        public string Root;
        public Func<string, string> Add, Find, Delete;
        public Func<string, string, string> Edit;
        public Func<int, int, string, XmlDocument> List;
        public Func<XmlDocument> Export;
        public Func<string, bool, XmlDocument> Import;
        public Func<string> Purge;
        public Func<int, string> PurgeMaxCount, PurgeMaxDays;

        /// <summary>
        /// Any value other than "friends" picks the blacklist calls, which is why the theories can
        /// pass "black".
        /// </summary>
        public static ListCalls For(string which, MWPapi api)
        {
            if (which == "friends")
                return new ListCalls
                {
                    Root = "FRIENDSLIST", Add = api.AddFriend, Find = api.FindFriend, Delete = api.DeleteFriend,
                    Edit = api.EditFriend, List = api.GetFriendsList, Export = api.ExportFriendsListToFile,
                    Import = api.ImportFriendsListFromFile, Purge = api.PurgeFriendlist,
                    PurgeMaxCount = api.PurgeFriendlistMaxCount, PurgeMaxDays = api.PurgeFriendlistMaxDays
                };
            return new ListCalls
            {
                Root = "BLACKLIST", Add = api.AddBlacked, Find = api.FindBlacked, Delete = api.DeleteBlacked,
                Edit = api.EditBlacked, List = api.GetBlackList, Export = api.ExportBlackListToFile,
                Import = api.ImportBlackListFromFile, Purge = api.PurgeBlacklist,
                PurgeMaxCount = api.PurgeBlacklistMaxCount, PurgeMaxDays = api.PurgeBlacklistMaxDays
            };
        }

        /// <summary>
        /// Page 0, size 0 and an empty pattern; the tests rely on this returning every entry, for
        /// example both entries after two adds in the purge test.
        /// </summary>
        public string[] All() { return Listed(0, 0, ""); }

        public string[] Listed(int page, int size, string pattern)
        {
            // Returns the inner text of each EMAIL child of the root, in document order.
            return Nodes.Texts(List(page, size, pattern), Root + "/EMAIL");
        }
    }

    [Collection("engine")]
    public class AddressListTests
    {
        /// <summary>
        /// Compared as whole strings, so the tests expect these exact forms with no added
        /// whitespace.
        /// </summary>
        const string Yes = "<RESPONSE>TRUE</RESPONSE>", No = "<RESPONSE>FALSE</RESPONSE>", Ack = "<RESPONSE>ACK</RESPONSE>";
        readonly MWPapi api;
        public AddressListTests(EngineFixture f) { api = f.Api; }

        [Theory, InlineData("friends"), InlineData("black")]
        public void AddFindEditDelete(string which)
        {
            ListCalls l = ListCalls.For(which, api);
            Assert.Equal(Ack, l.Add("old@one.com"));
            Assert.Equal(Yes, l.Find("old@one.com"));
            Assert.Contains("old@one.com", l.All());

            // Edit renames in place: afterwards the old address is no longer found and the new one
            // is.
            Assert.Equal(Ack, l.Edit("old@one.com", "new@one.com"));
            Assert.Equal(No, l.Find("old@one.com"));
            Assert.Equal(Yes, l.Find("new@one.com"));

            Assert.Equal(Ack, l.Delete("new@one.com"));
            Assert.Equal(No, l.Find("new@one.com"));
            Assert.DoesNotContain("new@one.com", l.All());
            // Deleting an address that is already gone answers FALSE, not ACK.
            Assert.Equal(No, l.Delete("new@one.com"));
        }

        [Theory, InlineData("friends"), InlineData("black")]
        public void ExportThenImportWithAppendAndReplace(string which)
        {
            ListCalls l = ListCalls.For(which, api);
            // The list is shared with other tests through the fixture, so it is emptied before the
            // export counts are checked.
            l.Purge();
            l.Add("x@two.com");
            l.Add("y@two.com");
            XmlDocument exported = l.Export();
            // The export reports its file path in FILE and the number of entries in COUNT, and the
            // path is passed straight back to Import.
            string file = exported.SelectSingleNode("RESPONSE/FILE").InnerText;
            Assert.Equal("2", exported.SelectSingleNode("RESPONSE/COUNT").InnerText);

            l.Purge();
            l.Add("z@two.com");
            // With append set to true, COUNT is the number of entries imported (2), and z is kept
            // alongside x and y; the result is sorted because the test does not check list order.
            Assert.Equal("2", l.Import(file, true).SelectSingleNode("RESPONSE/COUNT").InnerText);
            Assert.Equal(new[] { "x@two.com", "y@two.com", "z@two.com" }, l.All().OrderBy(a => a));

            l.Import(file, false);
            Assert.Equal(new[] { "x@two.com", "y@two.com" }, l.All().OrderBy(a => a));
        }

        [Theory, InlineData("friends"), InlineData("black")]
        public void PurgeByCountByDaysAndAll(string which)
        {
            ListCalls l = ListCalls.For(which, api);
            l.Purge();
            l.Add("first@three.com");
            // The pause gives the two entries different times, so that the count purge has a
            // definite newest entry to keep.
            Thread.Sleep(20);
            l.Add("last@three.com");

            Assert.Equal(Ack, l.PurgeMaxDays(1));
            Assert.Equal(2, l.All().Length);
            Assert.Equal(Ack, l.PurgeMaxCount(1));
            Assert.Equal(new[] { "last@three.com" }, l.All());
            Assert.Equal(Ack, l.Purge());
            Assert.Empty(l.All());
        }

        [Theory, InlineData("friends"), InlineData("black")]
        public void ShortAddressesAreRefusedWithoutReachingTheEngine(string which)
        {
            ListCalls l = ListCalls.For(which, api);
            l.Add("kept@four.com");
            // The test expects a FALSE answer for these short addresses without the engine being
            // reached.
            Assert.Equal(No, l.Add("a@b"));
            Assert.Equal(No, l.Find("a@b"));
            Assert.Equal(No, l.Delete("k@f"));
            Assert.Equal(No, l.Edit("kept@four.com", "x@y"));
            Assert.Equal(No, l.Edit("x@y", "kept@four.com"));
            Assert.Empty(l.List(0, 0, "a@b").SelectNodes(l.Root + "/EMAIL"));
            Assert.Equal(Yes, l.Find("kept@four.com"));
        }

        [Theory, InlineData("friends"), InlineData("black")]
        public void PagesAndPattern(string which)
        {
            ListCalls l = ListCalls.For(which, api);
            l.Purge();
            foreach (string a in new[] { "a1@five.com", "a2@five.com", "b3@five.com", "a4@five.com", "b5@five.com" })
                l.Add(a);

            // Pages count from 0 and entries come back in the order they were added: with size 2,
            // page 0 is a1,a2 and page 1 is b3,a4.
            Assert.Equal(new[] { "b3@five.com", "a4@five.com" }, l.Listed(1, 2, ""));
            // The upper-case "B" matches the lower-case b3 and b5, so the pattern match ignores
            // case.
            Assert.Equal(new[] { "b3@five.com", "b5@five.com" }, l.Listed(0, 0, "B"));
        }
    }
}
