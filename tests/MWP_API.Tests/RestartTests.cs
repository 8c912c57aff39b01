/*
 * Sits in its own collection and checks the start marker file: a new MWPlogs writes it after the
 * crash flag is reset and reports a crash when it finds it, MWPlogs.Shutdown deletes it, and it
 * survives an engine shutdown and StartApi. It also checks that a saved auto log account is still
 * used for sending after a restart.
 */
using System.IO;
using MWP_API;
using Xunit;

namespace MWP_API.Tests
{
    [Collection("restart")]
    public class RestartTests
    {
        readonly EngineFixture f;
        readonly MWPapi api;
        public RestartTests(EngineFixture fixture) { f = fixture; api = fixture.Api; }

        [Fact]
        public void CrashMarkerIsLeftByARunClearedByThePingAndKeptWhenThePingFails()
        {
            string marker = Path.Combine(f.DataPath, "mwpstart.dat");
            MWPlogs.ResetCrashFlag();
            // The first instance after the reset reports no crash and leaves the marker, so the
            // next instance reads it as a crash.
            Assert.False(new MWPlogs(api).ItCrashed);
            Assert.True(File.Exists(marker));
            Assert.True(new MWPlogs(api).ItCrashed);

            MWPlogs.Shutdown();
            Assert.False(File.Exists(marker));
            Assert.False(new MWPlogs(api).ItCrashed);
            MWPlogs.ResetCrashFlag();
            Assert.False(new MWPlogs(api).ItCrashed);

            // With the engine stopped, MWPlogs.Shutdown leaves the marker, so after StartApi
            // returns 1 a new instance reports a crash.
            api.Shutdown(5);
            MWPlogs.Shutdown();
            Assert.True(File.Exists(marker));
            Assert.Equal(1, api.StartApi(30));
            Assert.True(new MWPlogs(api).ItCrashed);
            MWPlogs.Shutdown();
        }

        [Fact]
        public void SavedLogAccountIsSentAgainByTheNextStartApi()
        {
            MWPlogs logs = new MWPlogs(api);
            // The account is saved before the restart and no setup is repeated afterwards, so the
            // sent notify's address shows the saved account was reloaded.
            logs.SetupAutoLogAccount("smtp.x.com", 25, false, false, "joe", "pw", "again@x.com", "me@x.com");
            api.Shutdown(5);
            Assert.Equal(1, api.StartApi(30));

            logs.ClearLogDateList();
            logs.AddLogDate(System.DateTime.Today);
            Assert.StartsWith("<PREVIEW>", logs.AutoLogPreview(1, "", "again"));
            f.Events.Clear();
            Assert.True(logs.AutoSendLogLines());
            Assert.Equal("again@x.com", f.Events.WaitFor<MWPnotifyEventArgs>(n => n.NotifyID == eNotifyEventId.eSupportEmailSent)[0].Message);
            MWPlogs.Shutdown();
        }
    }
}
