/*
 * Checks the fixture's startup: StartApi returned 1, ServerReady is set, and the started message
 * and server-ready notification were raised. The Version string ends with its app and db parts.
 */
using System;
using MWP_API;
using Xunit;

namespace MWP_API.Tests
{
    [Collection("engine")]
    public class StartTests
    {
        readonly EngineFixture f;
        public StartTests(EngineFixture fixture) { f = fixture; }

        [Fact]
        public void StartApiStartsTheBridgeAndReportsReady()
        {
            Assert.Equal(1, f.StartResult);
            Assert.True(MWPapi.ServerReady);
            Assert.NotEmpty(f.Events.WaitFor<MWPmessageEventArgs>(m => m.Message == "MWPapp Started"));
            Assert.NotEmpty(f.Events.WaitFor<MWPnotifyEventArgs>(n => n.NotifyID == eNotifyEventId.eServerReady));
            Assert.EndsWith("_app_1.0.0-standin_db_1", f.Api.Version());
        }
    }
}
