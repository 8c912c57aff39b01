/*
 * Drives the fixture's shared API instance against its data folder, checking engine commands,
 * database metrics and upgrade, dated log folders with pruning and the log date list, the stored
 * crash date, support-log accounts with their previews and sends, and the file logger with its
 * helper file calls. Log text reaches disk after a delay, so every assertion on a log file first
 * polls it through WaitForFile. Several tests write the start marker file in the data folder. They
 * finish by clearing the date list and resetting the static crash flag, because the shared fixture
 * carries that state into later tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MWP_API;
using Xunit;

namespace MWP_API.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another against one shared fixture, so
    /// these tests see each other's cached mail, friends and log files.
    /// </summary>
    [Collection("engine")]
    public class LogsTests
    {
        /// <summary>
        /// The exact text the engine answers when it accepts a command; assertions compare it
        /// verbatim.
        /// </summary>
        const string Ack = "<RESPONSE>ACK</RESPONSE>";
        readonly EngineFixture f;
        readonly MWPapi api;
        public LogsTests(EngineFixture fixture) { f = fixture; api = fixture.Api; }

        /// <summary>
        /// Two-digit month, two-digit day, four-digit year: the same form is used in the log folder
        /// names and in the marker file that the crash-date tests write.
        /// </summary>
        static string Day(DateTime d) { return d.ToString("MM-dd-yyyy"); }
        string LogsDir { get { return Path.Combine(f.DataPath, "logs"); } }
        string Today(string file) { return Path.Combine(LogsDir, "logs_" + Day(DateTime.Now), file); }

        /// <summary>The log writer works behind a queue: waits until the file holds the text.</summary>
        static string WaitForFile(string file, string text)
        {
            // Checks up to 100 times with a 50 ms sleep after each miss, so it waits at most about
            // five seconds. It returns whatever the file holds even if the text never appears, or
            // "" if there is no file, so the caller's assertion shows the actual content.
            for (int i = 0; i < 100; i++, Thread.Sleep(50))
                if (File.Exists(file) && ReadShared(file).Contains(text)) break;
            return File.Exists(file) ? ReadShared(file) : "";
        }

        /// <summary>Reads without denying writes: under Mono a log file held open for reading makes the log writer's next append throw, and that line is lost.</summary>
        static string ReadShared(string file)
        {
            using (StreamReader r = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return r.ReadToEnd();
        }

        [Fact]
        public void EngineCommandsOfMWPapi()
        {
            // Clearing first lets Single fail if any sent-mail event other than the one from
            // TestSMTP arrives.
            f.Events.Clear();
            Assert.Equal(Ack, api.TestSMTP("check@x.com"));
            Assert.Equal("check@x.com", f.Events.WaitFor<MWPsentMailEventArgs>(e => true).Single().To);
            // The log-level flags are combined with OR and passed as one int.
            Assert.Equal(Ack, api.LogLevel((int)(LogLevel.info | LogLevel.error)));
            api.SetTargetCPU(55);
            Assert.Equal(55, ApiBase.TargetCpuUsage());

            string moved = Path.Combine(f.DataPath, "moved data") + "/";
            Directory.CreateDirectory(moved);
            Assert.Equal(Ack, api.MWPinit(moved));
            Assert.Equal(moved + "FriendsList.txt", api.ExportFriendsListToFile().SelectSingleNode("RESPONSE/FILE").InnerText);
            // Points the engine back at the fixture folder so later tests write where they expect;
            // the answer is not checked.
            api.MWPinit(f.DataPath);
            Assert.Equal(f.DataPath + "FriendsList.txt", api.ExportFriendsListToFile().SelectSingleNode("RESPONSE/FILE").InnerText);

            // The unique token lets WaitForFile stop on exactly this line. The assertion then
            // checks that the caller name was written into today's MWPapi.log.
            api.APIlog("ProbeClient", eLogLevel.info, "api log line 7f3a");
            Assert.Contains("ProbeClient", WaitForFile(Today("MWPapi.log"), "api log line 7f3a"));
        }

        [Fact]
        public void DatabaseUpgradeCheckAndUpgrade()
        {
            MWPdatabaseMetrics before = api.DatabaseUpgradeCheck();
            Assert.False(before.UpdateRequired);
            Assert.Equal("1", before.m_DBfromVersion);
            // The counts after these additions are checked relative to the earlier counts or as
            // lower bounds, because other tests in the collection add to the same database.
            string u = MailTests.Cache(api, "adb", MailTests.Mail("d@x.com", "db"));
            api.AssignToCorpus("db", "adb", u, eFilterAssign.eSpam);
            api.AddFriend("dbfriend1@x.com");
            api.AddFriend("dbfriend2@x.com");
            api.AddBlacked("dbblack@x.com");
            MWPdatabaseMetrics after = api.DatabaseUpgradeCheck();
            Assert.Equal(before.m_CacheCount + 1, after.m_CacheCount);
            Assert.True(after.m_CorpusCount >= 1 && after.m_FriendsCount >= 2 && after.m_BlackCount >= 1);

            f.Events.Clear();
            // The reported text shows that the four arguments are the numbers of messages, corpus
            // marks, friends and blacklist entries to keep. Afterwards the metrics match 1, 0, 1,
            // 0 exactly, and the friend that survives is the one added last.
            Assert.Equal(Ack, api.DatabaseUpgrade(1, 0, 1, 0));
            string kept = "Kept 1 messages, 0 corpus marks, 1 friends, 0 blacklist entries";
            // The same status text arrives twice: once as a plain string event and once as a
            // notify event with eDatabaseUpdateStatus.
            Assert.Equal(kept, f.Events.WaitFor<string>(m => true).Single());
            Assert.Equal(kept, f.Events.WaitFor<MWPnotifyEventArgs>(n => n.NotifyID == eNotifyEventId.eDatabaseUpdateStatus).Single().Message);
            MWPdatabaseMetrics now = api.DatabaseUpgradeCheck();
            Assert.Equal(new[] { 1, 0, 1, 0 }, new[] { now.m_CacheCount, now.m_CorpusCount, now.m_FriendsCount, now.m_BlackCount });
            Assert.Equal("<RESPONSE>TRUE</RESPONSE>", api.FindFriend("dbfriend2@x.com"));
        }

        [Fact]
        public void LogFoldersDatesAndPruneBound()
        {
            MWPlogs logs = new MWPlogs(api);
            api.APIlog("Folders", eLogLevel.info, "today");
            // Logging first creates today's folder, so the later count of three folders includes
            // it.
            WaitForFile(Today("MWPapi.log"), "today");
            // Creates folders 5 and 6 days back, each holding two files. Together with today's
            // folder that makes the three metrics entries asserted below, as long as no other
            // dated folders exist.
            foreach (int back in new[] { 5, 6 })
            {
                string dir = Path.Combine(LogsDir, "logs_" + Day(DateTime.Today.AddDays(-back)));
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "MWPapi.log"), "old\r\n");
                File.WriteAllText(Path.Combine(dir, "other.log"), "old\r\n");
            }
            MWPlogFolders old = logs.GetLogFileMetrics().Single(m => m.FolderInfo.Name == "logs_" + Day(DateTime.Today.AddDays(-5)));
            Assert.Equal(2, old.FileCount);
            Assert.Equal(3, logs.GetLogFileMetrics().Count);

            // Traced: the folder 6 days back is removed, while the one exactly 5 days back and
            // today's folder remain. The bound therefore keeps folders up to and including the
            // given age.
            Assert.Equal(Ack, logs.PruneLogs(5));
            Assert.Equal(new[] { "logs_" + Day(DateTime.Today.AddDays(-5)), "logs_" + Day(DateTime.Today) },
                logs.GetLogFileMetrics().Select(m => m.FolderInfo.Name).OrderBy(n => n));

            // Two times on one calendar day collapse into one entry that keeps the first time
            // added, a later day gets its own entry, and entries stay in the order added.
            logs.ClearLogDateList();
            logs.AddLogDate(new DateTime(2026, 3, 4, 8, 0, 0));
            logs.AddLogDate(new DateTime(2026, 3, 4, 20, 0, 0));
            logs.AddLogDate(new DateTime(2026, 3, 5));
            Assert.Equal(new[] { new DateTime(2026, 3, 4, 8, 0, 0), new DateTime(2026, 3, 5) }, logs.GetLogDateList());
            logs.ClearLogDateList();
            Assert.Empty(logs.GetLogDateList());
        }

        [Fact]
        public void StoredCrashDateAfterTheTwelfth()
        {
            MWPlogs logs = new MWPlogs(api);
            // The day value is above 12 and cannot be read as a month, so this checks that the
            // marker is parsed month first.
            File.WriteAllText(Path.Combine(f.DataPath, "mwpstart.dat"), "12-14-2026");
            Assert.Equal(new DateTime(2026, 12, 14), logs.GetStoredCrashDate());
            File.WriteAllText(Path.Combine(f.DataPath, "mwpstart.dat"), "03-04-2026");
            logs.ClearLogDateList();
            // AddStoredCrashDate returns the parsed marker date and also appends it to the emptied
            // date list.
            Assert.Equal(new DateTime(2026, 3, 4), logs.AddStoredCrashDate());
            Assert.Equal(new[] { new DateTime(2026, 3, 4) }, logs.GetLogDateList());
            logs.ClearLogDateList();
            MWPlogs.ResetCrashFlag();
        }

        [Fact]
        public void SupportAccountsPreviewsAndSends()
        {
            MWPlogs logs = new MWPlogs(api);
            logs.ClearLogDateList();
            // With an empty date list both previews return "".
            Assert.Equal("", logs.AutoLogPreview(5, "note", "SUP-1"));
            Assert.Equal("", logs.ManualLogPreview(5, "note", "SUP-2"));

            // Validation throws a plain Exception with a fixed message. Each call leaves exactly
            // one field empty, which checks the server, To and Reply checks separately.
            Assert.Equal("Empty Server", Assert.Throws<Exception>(() => logs.SetupAutoLogAccount("", 25, false, false, "", "", "to@x.com", "re@x.com")).Message);
            Assert.Equal("Empty ToEmailAddress name", Assert.Throws<Exception>(() => logs.SetupManualLogAccount("smtp.x.com", 25, false, false, "", "", "", "re@x.com")).Message);
            Assert.Equal("Empty ReplyEmailAddress name", Assert.Throws<Exception>(() => logs.SetupAutoLogAccount("smtp.x.com", 25, false, false, "", "", "to@x.com", "")).Message);

            Assert.Equal(Ack, logs.SetupAutoLogAccount("smtp.x.com", 25, false, true, "", "", "support@x.com", "me@x.com"));
            Assert.Equal(Ack, logs.SetupManualLogAccount("smtp.y.com", 587, true, false, "joe", "pw", "help@y.com", "me@x.com"));
            // The saved line holds the command, server, port, one flag, user, password and To
            // address, and empty user and password are written as X. Traced: auto passes false,
            // true and writes 1; manual passes true, false and writes 0. So the flag written is
            // the fourth argument.
            Assert.StartsWith("LOGS AUTOACCOUNT smtp.x.com 25 1 X X support@x.com", ApiBase.FromFile("AutoLogAccount.txt"));
            Assert.StartsWith("LOGS MANUALACCOUNT smtp.y.com 587 0 joe pw help@y.com", ApiBase.FromFile("ManualLogAccount.txt"));

            // With no marker there is no stored date to fall back on: the preview fails, and the
            // date list stays free for other threads.
            MWPlogs.ResetCrashFlag();
            Assert.Equal("", logs.AutoLogPreview(5, "note", "SUP-1"));
            Assert.True(System.Threading.Tasks.Task.Run(() => logs.ClearLogDateList()).Wait(5000));

            api.APIlog("Preview", eLogLevel.info, "preview line 91c2");
            WaitForFile(Today("MWPapi.log"), "preview line 91c2");
            // A marker holding today's date gives the preview a date to use, so it covers today's
            // folder and picks up the line just logged.
            File.WriteAllText(Path.Combine(f.DataPath, "mwpstart.dat"), Day(DateTime.Today));
            string auto = logs.AutoLogPreview(50, "extra words", "SUP-1");
            // The preview opens with the ticket text, then the note, then a blank line, then the
            // machine-name header.
            Assert.StartsWith("<PREVIEW>SUP-1\r\nextra words\r\n\r\nMachineName: ", auto);
            Assert.Contains("preview line 91c2", auto);

            logs.ClearLogDateList();
            // A date 40 days back selects no folder holding today's line. With an empty ticket,
            // the first line falls back to ending in " Support Message".
            logs.AddLogDate(DateTime.Today.AddDays(-40));
            string manual = logs.ManualLogPreview(1, "", "");
            Assert.StartsWith("<PREVIEW>", manual);
            Assert.EndsWith(" Support Message", manual.Split('\r')[0]);
            Assert.DoesNotContain("preview line 91c2", manual);

            f.Events.Clear();
            // Each send raises one eSupportEmailSent notify carrying its To address, auto first
            // and then manual; WaitFor collects both.
            Assert.True(logs.AutoSendLogLines());
            Assert.True(logs.ManualSendLogLines());
            Assert.Equal(new[] { "support@x.com", "help@y.com" }, f.Events.WaitFor<MWPnotifyEventArgs>(n => n.NotifyID == eNotifyEventId.eSupportEmailSent, 2).Select(n => n.Message));
            logs.ClearLogDateList();
            MWPlogs.ResetCrashFlag();
        }

        [Fact]
        public void LoggerWritesTodaysFolderWithOneHeaderPerFileAndDataFiles()
        {
            // The final argument names the log file, so this writes Header.log in today's folder.
            ApiBase.API_Logger("HeaderTest", eLogLevel.info, "first 55aa", "Header");
            WaitForFile(Today("Header.log"), "first 55aa");
            ApiBase.API_Logger("HeaderTest", eLogLevel.info, "second 55aa", "Header");
            string text = WaitForFile(Today("Header.log"), "second 55aa");
            // The header is written once per file, not once per line. It contains the machine name
            // and sits between two separator rows, and it comes before both lines in the order
            // they were written.
            Assert.Equal(1, text.Split('\n').Count(l => l.Contains("MachineName: " + Environment.MachineName)));
            Assert.Equal(2, text.Split(new[] { "==================================================" }, StringSplitOptions.None).Length - 1);
            Assert.True(text.IndexOf("MachineName") < text.IndexOf("first 55aa") && text.IndexOf("first 55aa") < text.IndexOf("second 55aa"));

            // A write that fails, the file being held without write sharing, costs that line and not the writer.
            using (new FileStream(Today("Header.log"), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // While the file is held open without write sharing, this line is attempted and
                // dropped; the sleep gives the delayed writer time to try before the handle
                // closes.
                ApiBase.API_Logger("HeaderTest", eLogLevel.info, "lost 55aa", "Header");
                Thread.Sleep(300);
            }
            ApiBase.API_Logger("HeaderTest", eLogLevel.info, "third 55aa", "Header");
            Assert.Contains("third 55aa", WaitForFile(Today("Header.log"), "third 55aa"));

            // ToFile and FromFile take bare names, and the text round-trips unchanged. FromFile
            // answers "" for a missing file instead of throwing.
            ApiBase.ToFile("note.txt", "kept text");
            Assert.True(ApiBase.FileExists("note.txt"));
            Assert.Equal("kept text", ApiBase.FromFile("note.txt"));
            Assert.False(ApiBase.FileExists("missing.txt"));
            Assert.Equal("", ApiBase.FromFile("missing.txt"));

            // The digest is returned as 32 lowercase hex characters.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", ApiBase.MD5("abc"));
            // DisplayString gives the length, then one line per character with its U+ code in four
            // lowercase hex digits; control characters are shown by a bracketed name, and every
            // line ends in CRLF.
            Assert.Equal("String length: 2\r\nA U+0041\r\n<CR> U+000d\r\n", ApiBase.DisplayString("A\r"));
        }
    }
}
