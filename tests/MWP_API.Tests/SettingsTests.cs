/*
 * Round-trips each settings group through the API: a Set call sends an XML document to the engine,
 * and the matching Get reads it back. Each test then feeds the Get result back into Set, to check
 * that the returned shape is accepted and keeps its values. Bayes and threading knobs come back as
 * flat VALUE lists with empty entries dropped. RBL, FirstAlert and encoding knobs come back with
 * their named scalar elements followed by their list entries. PersistSettingsTests restarts the
 * engine to check that saved settings reappear.
 */
using System.Xml;
using MWP_API;
using Xunit;

namespace MWP_API.Tests
{
    [Collection("engine")]
    public class SettingsTests
    {
        const string Ack = "<RESPONSE>ACK</RESPONSE>";
        readonly MWPapi api;
        public SettingsTests(EngineFixture f) { api = f.Api; }

        /// <summary>
        /// Parses literal XML into a fresh document for the Set calls.
        /// </summary>
        static XmlDocument Doc(string xml) { XmlDocument d = new XmlDocument(); d.LoadXml(xml); return d; }

        [Fact]
        public void SettingsSetShowInGetAndGoBackThroughSet()
        {
            // The comment counts in the number the API sends; the engine takes the pairs that follow.
            Assert.Equal(Ack, api.SetSettingXml(Doc("<SETTINGS><!-- note --><MaxFetch>10</MaxFetch><Greeting>hello there</Greeting></SETTINGS>")));
            XmlDocument got = api.GetSettingXml();
            // Values are read back by element name, so the comment node does not shift them.
            Assert.Equal("10", got.SelectSingleNode("SETTINGS/MaxFetch").InnerText);
            Assert.Equal("hello there", got.SelectSingleNode("SETTINGS/Greeting").InnerText);

            api.SetSettingXml(Doc("<SETTINGS><MaxFetch>20</MaxFetch></SETTINGS>"));
            // The document Get returns is accepted by Set unchanged.
            Assert.Equal(Ack, api.SetSettingXml(api.GetSettingXml()));
            Assert.Equal("20", api.GetSettingXml().SelectSingleNode("SETTINGS/MaxFetch").InnerText);
            // Setting MaxFetch again replaces the earlier value rather than adding a second
            // element.
            Assert.Single(api.GetSettingXml().SelectNodes("SETTINGS/MaxFetch"));
        }

        [Fact]
        public void BayesAndThreadingKnobsSendTheirNonEmptyValues()
        {
            Assert.Equal(Ack, api.SetBayesianKnobsXml(Doc("<BayesKnobs><A>0.9</A><B></B><C>15</C></BayesKnobs>")));
            XmlDocument bayes = api.GetBayesianKnobsXml();
            // Element names are not kept: values return as VALUE elements, and the empty B is
            // dropped, leaving "0.9" then "15".
            Assert.Equal(new[] { "0.9", "15" }, Nodes.Texts(bayes, "BayesKnobs/VALUE"));
            // Set also accepts the VALUE-shaped document and keeps the same two values.
            Assert.Equal(Ack, api.SetBayesianKnobsXml(bayes));
            Assert.Equal(new[] { "0.9", "15" }, Nodes.Texts(api.GetBayesianKnobsXml(), "BayesKnobs/VALUE"));

            Assert.Equal(Ack, api.SetThreadingKnobsXml(Doc("<ThreadKnobs><Fetch>4</Fetch><Wash>2</Wash></ThreadKnobs>")));
            XmlDocument thread = api.GetThreadingKnobsXml();
            // Threading knobs follow the Bayes shape, keeping the order Fetch, Wash as "4", "2".
            Assert.Equal(new[] { "4", "2" }, Nodes.Texts(thread, "ThreadKnobs/VALUE"));
            api.SetThreadingKnobsXml(thread);
            Assert.Equal(new[] { "4", "2" }, Nodes.Texts(api.GetThreadingKnobsXml(), "ThreadKnobs/VALUE"));
        }

        [Fact]
        public void RblKnobsSendSixValuesThenTheListedOnes()
        {
            Assert.Equal(Ack, api.SetRBLknobsXml(Doc("<RBLknobs><RBLenable>1</RBLenable><RBLminScore>2</RBLminScore>" +
                "<RBLmaxScore>9</RBLmaxScore><RBLcacheEnable>1</RBLcacheEnable><RBLmaxCacheDays>7</RBLmaxCacheDays>" +
                "<RBL_IPfilterRegEx>^10\\.</RBL_IPfilterRegEx><RBLservices><Service>bl.one</Service><Service></Service>" +
                "<Service>bl.two</Service></RBLservices><RejectedIPs/></RBLknobs>")));
            XmlDocument rbl = api.GetRBLknobsXml();
            Assert.Equal("9", rbl.SelectSingleNode("RBLknobs/RBLmaxScore").InnerText);
            Assert.Equal("^10\\.", rbl.SelectSingleNode("RBLknobs/RBL_IPfilterRegEx").InnerText);
            // The empty middle Service is dropped, leaving the two named services in order.
            Assert.Equal(new[] { "bl.one", "bl.two" }, Nodes.Texts(rbl, "RBLknobs/RBLservices/Service"));
            Assert.Equal(Ack, api.SetRBLknobsXml(rbl));
            Assert.Equal(new[] { "bl.one", "bl.two" }, Nodes.Texts(api.GetRBLknobsXml(), "RBLknobs/RBLservices/Service"));
        }

        [Fact]
        public void FirstAlertKnobsSendFiveValuesThenTheListedOnes()
        {
            Assert.Equal(Ack, api.SetFirstAlertKnobsXml(Doc("<FAknobs><FAenable>1</FAenable><FAminScore>3</FAminScore>" +
                "<FAmaxScore>8</FAmaxScore><FAcacheEnable>0</FAcacheEnable><FAmaxCacheDays>5</FAmaxCacheDays>" +
                "<FAservices><Service>fa.one</Service></FAservices></FAknobs>")));
            XmlDocument fa = api.GetFirstAlertKnobsXml();
            Assert.Equal("5", fa.SelectSingleNode("FAknobs/FAmaxCacheDays").InnerText);
            // The five scalars are stored by name, followed by the single listed service.
            Assert.Equal(new[] { "fa.one" }, Nodes.Texts(fa, "FAknobs/FAservices/Service"));
            Assert.Equal(Ack, api.SetFirstAlertKnobsXml(fa));
            Assert.Equal("8", api.GetFirstAlertKnobsXml().SelectSingleNode("FAknobs/FAmaxScore").InnerText);
        }

        [Fact]
        public void EncodingKnobsSendThreeValuesThenTheBlockedTypes()
        {
            Assert.Equal(Ack, api.SetBlockedEncodingKnobsXml(Doc("<EncodingKnobs><Enable>1</Enable><FilterHeader>0</FilterHeader>" +
                "<FilterBody>1</FilterBody><BlockedTypes><BlockedType>koi8-r</BlockedType><BlockedType>big5</BlockedType>" +
                "</BlockedTypes></EncodingKnobs>")));
            XmlDocument enc = api.GetBlockedEncodingKnobsXml();
            Assert.Equal("0", enc.SelectSingleNode("EncodingKnobs/FilterHeader").InnerText);
            // Blocked types return in the order given.
            Assert.Equal(new[] { "koi8-r", "big5" }, Nodes.Texts(enc, "EncodingKnobs/BlockedTypes/BlockedType"));
            Assert.Equal(Ack, api.SetBlockedEncodingKnobsXml(enc));
            Assert.Equal(new[] { "koi8-r", "big5" }, Nodes.Texts(api.GetBlockedEncodingKnobsXml(), "EncodingKnobs/BlockedTypes/BlockedType"));
        }
    }

    /// <summary>
    /// Its test calls Shutdown and StartApi on the fixture's API, and it sits in the "restart"
    /// collection rather than "engine".
    /// </summary>
    [Collection("restart")]
    public class PersistSettingsTests
    {
        readonly MWPapi api;
        public PersistSettingsTests(EngineFixture f) { api = f.Api; }

        [Fact]
        public void SavedSettingsAreSentAgainByTheNextStartApi()
        {
            // One document is reused; each LoadXml replaces its contents before the next Set call.
            XmlDocument d = new XmlDocument();
            d.LoadXml("<BayesKnobs><A>0.7</A></BayesKnobs>");
            api.SetBayesianKnobsXml(d);
            d.LoadXml("<SETTINGS><MaxFetch>33</MaxFetch></SETTINGS>");
            api.SetSettingXml(d);
            d.LoadXml("<EncodingKnobs><Enable>1</Enable><FilterHeader>1</FilterHeader><FilterBody>0</FilterBody><BlockedTypes><BlockedType>gb2312</BlockedType></BlockedTypes></EncodingKnobs>");
            api.SetBlockedEncodingKnobsXml(d);

            api.Shutdown(5);
            // StartApi returns 1 on a successful start, as StartTests also expects.
            Assert.Equal(1, api.StartApi(30));

            // Values from all three groups survive the restart, the single Bayes value coming back
            // as a VALUE element.
            Assert.Equal("0.7", api.GetBayesianKnobsXml().SelectSingleNode("BayesKnobs/VALUE").InnerText);
            Assert.Equal("33", api.GetSettingXml().SelectSingleNode("SETTINGS/MaxFetch").InnerText);
            Assert.Equal("gb2312", api.GetBlockedEncodingKnobsXml().SelectSingleNode("EncodingKnobs/BlockedTypes/BlockedType").InnerText);
        }
    }
}
