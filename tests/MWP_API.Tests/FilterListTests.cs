/*
 * Checks the filter configuration calls against the shared started API. These cover the included
 * and excluded word lists and regex filters managed through RegExFilters: its local list, the copy
 * fetched from the engine, sync, and replay through SendCurrentRegEx. They also cover the
 * exclusion UID list, and the filter options, compile and cache-purge calls. Regex tests clear and
 * sync the filter set first, because other tests leave filters in the engine.
 */
using System.Collections.Generic;
using System.Linq;
using MWP_API;
using Xunit;

namespace MWP_API.Tests
{
    [Collection("engine")]
    public class FilterListTests
    {
        const string Ack = "<RESPONSE>ACK</RESPONSE>";
        readonly EngineFixture f;
        readonly MWPapi api;
        public FilterListTests(EngineFixture fixture) { f = fixture; api = fixture.Api; }

        [Fact]
        public void WordsAddedAndDeletedShowInTheLists()
        {
            // Entries may contain spaces; each word comes back in its own WORD element.
            Assert.Equal(Ack, api.AddToIncludedWordList("viagra"));
            Assert.Equal(Ack, api.AddToIncludedWordList("free money"));
            Assert.Equal(Ack, api.AddToExcludedWordList("invoice"));
            Assert.Contains("<WORD>free money</WORD>", api.GetIncludedWordList());
            Assert.Contains("<WORD>viagra</WORD>", api.GetIncludedWordList());
            Assert.Contains("<WORD>invoice</WORD>", api.GetExcludedWordList());

            api.DeleteFromIncludedWordList("viagra");
            api.DeleteFromExcludedWordList("invoice");
            Assert.DoesNotContain("viagra", api.GetIncludedWordList());
            Assert.DoesNotContain("invoice", api.GetExcludedWordList());
            // Nothing in this test adds a conversion, so the conversion list is expected to be
            // empty.
            Assert.Equal("<WORDLIST></WORDLIST>", api.GetWordConversionList());

            // An empty word answers an empty string rather than an ACK response.
            Assert.Equal("", api.AddToIncludedWordList(""));
            Assert.Equal("", api.DeleteFromExcludedWordList(""));
        }

        /// <summary>
        /// The space in "Cheap stuff" comes back as an underscore, the expression keeps its angle
        /// brackets, and the comma-separated fields come back split.
        /// </summary>
        static void AssertCheap(RegExFilter rx)
        {
            Assert.Equal("Cheap_stuff", rx.FilterName);
            Assert.Equal("cheap.*<now>", rx.Expresion);
            Assert.Equal("AND", rx.BoolActionText());
            Assert.True(rx.ExitOnHit);
            Assert.Equal(new[] { "from", "subject" }, rx.Fields);
        }

        [Fact]
        public void RegexFilterAddedComesBackFromTheEngine()
        {
            RegExFilters filters = new RegExFilters(api);
            filters.ClearAllFilters();
            filters.SyncAllFilters();

            // The second argument decides whether the filter goes to the engine; "Local only"
            // stays local, so the engine fetch finds only Cheap_stuff.
            filters.AddEditFilter(new RegExFilter("Cheap stuff", "AND", "from,subject", "cheap.*<now>", true), true);
            filters.AddEditFilter(new RegExFilter("Local only", "OR", "body", "x", false), false);

            List<RegExFilter> all = filters.FetchAllFilters();
            Assert.Single(all);
            AssertCheap(all[0]);
            AssertCheap(filters.GetRegExIO("Cheap_stuff"));
            AssertCheap(filters.GetFilter("Cheap_stuff"));
            // An unknown name gives a filter with an empty FilterName rather than null.
            Assert.Equal("", filters.GetRegExIO("Unknown").FilterName);

            // Adding under an existing name edits that filter in place; here its action changes to
            // NOT.
            filters.AddEditFilter(new RegExFilter("Cheap stuff", "NOT", "to", "y", false), true);
            Assert.Equal("NOT", filters.GetRegExIO("Cheap_stuff").BoolActionText());

            filters.DeleteFilter("Cheap_stuff", true);
            Assert.Empty(filters.FetchAllFilters());
            // The fixed field list has 23 entries, and its comma-joined form begins with header,
            // body and email.
            Assert.Equal(23, filters.GetFixedFilterFieldsArray().Length);
            Assert.StartsWith("header,body,email,", filters.GetFixedFilterFields());
        }

        [Fact]
        public void SyncAllFiltersReplacesTheEngineSetAndIsReplayed()
        {
            RegExFilters filters = new RegExFilters(api);
            // Gone is sent to the engine and then dropped locally; the sync that follows replaces
            // the engine's set with One and Two, so Gone disappears.
            filters.AddEditFilter(new RegExFilter("Gone", "OR", "from", "g", false), true);
            filters.ClearAllFilters();
            filters.AddEditFilter(new RegExFilter("One", "OR", "from,to", "1", false), false);
            filters.AddEditFilter(new RegExFilter("Two", "NOT", "body", "2", true), false);
            filters.SyncAllFilters();

            Assert.Equal(new[] { "One", "Two" }, filters.FetchAllFilters().Select(r => r.FilterName));
            Assert.Equal(new[] { "from", "to" }, filters.GetRegExIO("One").Fields);
            // AllFilters keeps the order in which filters were added, so index 1 is Two.
            Assert.True(filters.AllFilters[1].ExitOnHit);

            filters.ClearAllFilters();
            filters.SyncAllFilters();
            Assert.Empty(filters.FetchAllFilters());
            // After the empty sync, SendCurrentRegEx puts One and Two back in the engine, as the
            // replay check expects.
            api.SendCurrentRegEx();
            Assert.Equal(new[] { "One", "Two" }, filters.FetchAllFilters().Select(r => r.FilterName));
        }

        [Fact]
        public void ExclutionListIsAppendedAndRemoved()
        {
            // Init empties the exclusion XML; each added UID is appended after it in call order.
            api.InitExclutionListXml();
            api.AddMessageToExclutionXml("5");
            api.AddMessageToExclutionXml("6");
            Assert.Equal(new[] { "5", "6" }, Nodes.Texts(api.ExclutionListXml, "EXCLUDE/UID"));
            Assert.Equal(Ack, api.SendAppendExclutions());
            Assert.Equal(Ack, api.SendRemoveExclutions());
            // The clear call returns the emptied XML, which holds no UID elements.
            Assert.DoesNotContain("UID", api.ClearExclutionListXml());
            api.AddMessageToExclutionXml("7");
            // Clearing everything also empties the local XML, including the UID added just before.
            Assert.Equal(Ack, api.ClearExclutionListAll());
            Assert.Empty(api.ExclutionListXml.SelectNodes("EXCLUDE/UID"));
        }

        [Fact]
        public void FilterOptionsCompileAndPurges()
        {
            foreach (FilterOptionsBase o in new FilterOptionsBase[] { new FilterOptionsBayes(), new FilterOptionsFA(),
                         new FilterOptionsRBL(true, false), new FilterOptionsRegEx(), new FilterOptionsLists() })
                Assert.Equal(Ack, api.FilterSetOptions("acct", o));

            f.Events.Clear();
            // Each compile call raises one eFilterBuilt notify; WaitFor is used because these
            // notifies arrive through the event queue.
            Assert.Equal(Ack, api.CompileFilter(true));
            Assert.Equal(Ack, api.ForkCompileFilter(false));
            Assert.Equal(2, f.Events.WaitFor<MWPnotifyEventArgs>(n => n.NotifyID == eNotifyEventId.eFilterBuilt, 2).Count);

            Assert.Equal(Ack, api.PurgeFirstAlertCache());
            Assert.Equal(Ack, api.PurgeRBLcache());
            Assert.Equal(Ack, api.PurgeRBLrange(3));
        }
    }
}
