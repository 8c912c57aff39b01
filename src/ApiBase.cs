/*
 * Shared base for the API classes. It holds static paths, a shared last-error string and
 * connection fields. It also supplies a queued file logger, file helpers under DataPath,
 * performance-counter readings, Base64 and MD5 helpers, directory ACL edits and a character dump.
 * API_Logger puts each line on an in-memory queue while holding m_LogMutex, and on first use it
 * starts one worker thread. That thread pops lines in order and appends them to a file in a folder
 * named for the day. The same m_LogMutex serializes ToFile, FromFile and FileExists, and a Mutex
 * can be taken again by the thread that already owns it, so a helper can log from inside its own
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Security;
using System.Security.AccessControl;

namespace MWP_API
{
    /// <summary>
    /// Instance members hold per-connection fields. The paths, logger, counters and mutexes are
    /// static, so every derived object shares one log queue and one set of counters.
    /// </summary>
    public class ApiBase
    {
        public ApiBase()
        {
        }
   
        /// <summary>
        /// ToFile, FromFile and FileExists join this value and the file name with no separator, so
        /// it must already end with a path separator.
        /// </summary>
        public static string DataPath
        {
            get { return ApiBase.m_DataPath; }
        }

        /// <summary>
        /// The same rule holds here, because the dated folder name is appended straight after
        /// LogPath.
        /// </summary>
        public static string LogPath
        {
            get { return ApiBase.m_LogPath; }
        }

        /// <summary>
        /// Backed by a static field, so every instance reports the same last error.
        /// </summary>
        public string LastError
        {
            get
            {
                return m_LastError;
            }
        }

        protected string m_ServerIP;
        protected int m_CmndPort;
        protected int m_CmndPort2;
        protected int m_EventPort;
        protected int m_HandShakePort;
        protected bool m_HideWindow;
        protected bool m_StartServer;
    
        protected string m_ExePath = "";
        protected const double RESTART_MINS = 60.0;
        protected int m_RestartState = 0;
        protected DateTime m_GoIdleDT = new DateTime();

        protected MWPapp app = null;
        protected bool m_StartedOnce = false;

        public static bool m_ServerRunningOnStart = false;
        public static string m_EXEname = "MailWasherProApp.exe";

        /// <summary>
        /// Static, so one MWPapi and one command socket are shared by every derived object.
        /// </summary>
        protected static MWPapi m_api = null;
        protected static MWPcmndSock m_CmndSock = null;

        protected static string m_DataPath = "";
        protected static string m_LogPath = "";

        protected static MWPevents m_EventSink = null;

        protected static string m_LastError = "";
        protected static string m_VersionInfo = "";
        
        
        /// <summary>
        /// Reference instant for TimeSinceStartup; elapsed time is measured from whatever this
        /// field holds.
        /// </summary>
        protected static DateTime Startdatetime	= new DateTime(2001, 1, 1);
        /// <summary>
        /// Watchdog timestamp, read and written only through GetLastDateTime and ResetLastDateTime
        /// under m_WatchDogMutex.
        /// </summary>
        private  static DateTime Lastdatetime = new DateTime(2001, 1, 1);


        protected static System.Threading.Mutex m_WatchDogMutex = new System.Threading.Mutex();
        /// <summary>
        /// 60000 ms is one minute.
        /// </summary>
        public const int WATCHDOG_TOUT_mS = 60000;

        /// <summary>
        /// One lock for the logger's enqueue step, the DataPath file helpers and the MWPlogs
        /// commands. Being a Mutex, it can be re-entered by the thread that holds it.
        /// </summary>
        protected static System.Threading.Mutex m_LogMutex = new System.Threading.Mutex();
        protected static DateTime m_PersitsSet = new DateTime();


        #region Perfrormance Monitor
        /// <summary>
        /// Guards the two counters and the CPU target; every reader and the setter take it.
        /// </summary>
        private static System.Threading.Mutex m_PerfMutex = new System.Threading.Mutex();

        protected static PerformanceCounter cpuCounter = null;
        /// <summary>
        /// Stays at 100 percent until SetTargetCpuUsage changes it.
        /// </summary>
        protected static float  m_CpuTarget = 100.0F;
        protected static PerformanceCounter ramCounter = null;
        
        /// <summary>
        /// Creates the processor-total and available-memory counters. If anything throws, both are
        /// set back to null, so the readers report -1 instead of using one half of the pair. The
        /// mutex release comes after the catch, so it runs on both paths.
        /// </summary>
        public void CPUtest()
        {
            m_PerfMutex.WaitOne();
            try
            {
                cpuCounter	= new PerformanceCounter();
                cpuCounter.CategoryName	= "Processor";
                cpuCounter.CounterName	= "% Processor Time";
                cpuCounter.InstanceName	= "_Total";

                ramCounter = new PerformanceCounter("Memory", "Available MBytes");
                
            }
            catch
            {
                ramCounter = null;
                cpuCounter = null;
            }
            m_PerfMutex.ReleaseMutex();
        }
        
        public static float CurrentCpuUsage()
        {
            m_PerfMutex.WaitOne();
            // -1 means there is no counter. Rate counters such as % Processor Time compare two
            // samples, so the first NextValue after creation can read 0.
            float val = (cpuCounter == null) ? -1.0F : cpuCounter.NextValue();
            m_PerfMutex.ReleaseMutex();
            return val;
        }
        public static float TargetCpuUsage()
        {
            m_PerfMutex.WaitOne();
            float val = m_CpuTarget;
            m_PerfMutex.ReleaseMutex();
            return val;
        }
        public static void SetTargetCpuUsage(float f)
        {
            m_PerfMutex.WaitOne();
            m_CpuTarget = f;
            m_PerfMutex.ReleaseMutex();
        }

        public static float AvailableRAM()
        {
            m_PerfMutex.WaitOne();
            // Free memory in megabytes from the counter, or -1 if CPUtest failed or has not run.
            float val = (ramCounter == null) ? -1.0F : ramCounter.NextValue();
            m_PerfMutex.ReleaseMutex();
            return val; 
        }
        #endregion
        /// <summary>
        /// Copies the watchdog timestamp under its mutex; it keeps its initial value until
        /// ResetLastDateTime runs.
        /// </summary>
        protected static DateTime GetLastDateTime()
        {
            m_WatchDogMutex.WaitOne();
            DateTime ldt = Lastdatetime;
            m_WatchDogMutex.ReleaseMutex();
            return ldt;
        }

        /// <summary>
        /// Stamps the watchdog time with the local current time.
        /// </summary>
        protected static void ResetLastDateTime()
        {
            m_WatchDogMutex.WaitOne();
            Lastdatetime = System.DateTime.Now;
            m_WatchDogMutex.ReleaseMutex();
        }

        /// <summary>
        /// Overload that writes to MWPapi.log in today's folder.
        /// </summary>
        public static void API_Logger(string Source, eLogLevel LogLevel, string Message)
        {
            API_Logger(Source, LogLevel, Message, "");
        }

        /// <summary>
        /// The single logger thread, created by API_Logger while this is still null.
        /// </summary>
        protected static System.Threading.Thread m_LogThread = null;
        /// <summary>
        /// Guards m_LogQue between the callers and the logger thread. Because it is separate from
        /// m_LogMutex, popping never waits on the file helpers.
        /// </summary>
        protected static System.Threading.Mutex m_LogThreadMutex= new System.Threading.Mutex();
        /// <summary>
        /// Volatile, so the logger loop sees the write from Shutdown without taking a lock.
        /// </summary>
        private static volatile bool  m_LoggerThreadStop = false; // stop flag 

        /// <summary>
        /// Queues one line; the file write happens later on the logger thread. The folder is
        /// LogPath plus "logs_" plus two-digit month, two-digit day and four-digit year, and it is
        /// created here if missing. Any exception is swallowed, so logging never throws to the
        /// caller, and finally releases the mutex.
        /// </summary>
        public static void API_Logger(string Source, eLogLevel LogLevel, string Message, string Fname)
        {
            try
            {
                m_LogMutex.WaitOne();
                m_LoggerThreadStop = false;
                // The null check runs under m_LogMutex, so two first callers cannot both create a
                // thread.
                if (m_LogThread == null)
                {
                    m_LogThread = new Thread(LoggerThreadProc);
                    m_LogThread.Priority = ThreadPriority.BelowNormal;
                    m_LogThread.Start();
                }
                //need to create a folder for today
                DateTime dt = System.DateTime.Now;
                // The same timestamp goes into the queued item, so each line carries the time of
                // the call, not the time of the write.
                string todaylogFolder = string.Format("{0}logs_{1}-{2}-{3}", LogPath, dt.Month.ToString("00"), dt.Day.ToString("00"), dt.Year.ToString("0000"));
                if (!Directory.Exists(todaylogFolder)) Directory.CreateDirectory(todaylogFolder);

                string fname = string.Format("{0}\\MWPapi.log", todaylogFolder);
                // A non-empty Fname picks a separate file in the same dated folder; for example,
                // "Sock" gives Sock.log.
                if (Fname != "")  fname = string.Format("{0}\\{1}.log", todaylogFolder, Fname);

                LogLine(fname, dt, Source, Message);
            }
            catch
            {
            }
            finally
            {
                m_LogMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Queued path, used by API_Logger.
        /// </summary>
        private static void LogLine(string fname, System.DateTime dt, string Source, string Msg) {LogLine(fname, dt, Source, Msg, false); }
        /// <summary>
        /// Synchronous path. Only the logger thread uses it, for file headers, so those lines land
        /// before the queued line that caused them.
        /// </summary>
        private static void LogLineDirect(string fname, System.DateTime dt, string Source, string Msg) { LogLine(fname, dt, Source, Msg, true); }
        /// <summary>
        /// The line is the date, a tab, the time to milliseconds, a tab, Source left-aligned in 24
        /// characters, a tab, the message and CRLF. The logger thread uses the same layout. The
        /// file is opened for append and closed for each line.
        /// </summary>
        private static void LogLine(string fname, System.DateTime dt, string Source, string Msg, bool Direct)
        {
            if (!Direct)
            {
                LogItem li = new LogItem(fname, dt, Source, Msg);
                PushLogItem(li);
            }
            else
            {
                StreamWriter sw = new StreamWriter(fname, true);

                string logline = string.Format("{0}-{1}-{2} \t", dt.Month.ToString("00"), dt.Day.ToString("00"), dt.Year.ToString("0000"));
                logline += string.Format("{0}:{1}:{2}.{3}\t{4,-24}\t{5}\r\n", dt.Hour.ToString("00"), dt.Minute.ToString("00"),
                    dt.Second.ToString("00"), dt.Millisecond.ToString("000"), Source, Msg);

                sw.Write(logline);
                sw.Close();
            }
        }

        /// <summary>
        /// One pending log line, with the time fixed when API_Logger was called.
        /// </summary>
        internal class LogItem
        {
            public string m_fname = "";
            public DateTime m_dt = System.DateTime.Now;
            public string m_Source = "";
            public string m_Msg = "";

            public LogItem(string fname, System.DateTime dt, string Source, string Msg)
            {
                m_fname = fname;
                m_dt = dt;
                m_Source = Source;
                m_Msg = Msg;
            }
        }

        /// <summary>
        /// First in, first out: items are added at the end and removed from index 0.
        /// </summary>
        private static List<LogItem> m_LogQue = new List<LogItem>();

        private static void PushLogItem(LogItem li)
        {
            m_LogThreadMutex.WaitOne();
            try
            {
                m_LogQue.Add(li);
            }
            catch
            {
            }
            finally
            {
                m_LogThreadMutex.ReleaseMutex();
            }
        }
        
        /// <summary>
        /// Returns null when the queue is empty, and the logger thread then sleeps 1 ms before
        /// polling again. RemoveAt(0) shifts the remaining items, so each pop costs time in
        /// proportion to the queue length.
        /// </summary>
        private static LogItem PopLogItem()
        {
            m_LogThreadMutex.WaitOne();
            LogItem li = null;
            try
            {
                if (m_LogQue.Count > 0)
                {
                    li = m_LogQue[0];
                    m_LogQue.RemoveAt(0);
                }
            }
            catch
            {
            }
            finally
            {
                m_LogThreadMutex.ReleaseMutex();
            }
            return li;
        }

        /// <summary>
        /// Reads the current queue length under the queue lock.
        /// </summary>
        private static int LogItemQueSize()
        {
            m_LogThreadMutex.WaitOne();
            int count = 0;
            try
            {

                count = m_LogQue.Count;
            }
            catch
            {
            }
            finally
            {
                m_LogThreadMutex.ReleaseMutex();
            }
            return count;
        }

        /// <summary>
        /// Runs until the stop flag is set. An exception, such as a locked log file, costs the
        /// line being written; the outer loop then goes on draining the queue.
        /// </summary>
        private static void LoggerThreadProc()
        {
            while (!m_LoggerThreadStop)
            try
            {
                while (!m_LoggerThreadStop)
                {
                    LogItem li = PopLogItem();
                    if (li != null)
                    {
                        string fname = li.m_fname;
                        // A missing file means this is the first line for it. An eight-line header
                        // is written first: a separator, then machine name, user, OS, CPU count,
                        // free RAM and CPU load, then a separator, all stamped with the item's
                        // time.
                        if (!File.Exists(fname))
                        {   //start of a new file so write some machine metrics at the top of the new file
                            string mn = System.Environment.MachineName;
                            string un = System.Environment.UserName;
                            string os = System.Environment.OSVersion.ToString();
                            int cc    = System.Environment.ProcessorCount;
                            // Both readings go through the perf mutex and give -1 when the
                            // counters are absent.
                            float f   = ApiBase.AvailableRAM();
                            float cpu = ApiBase.CurrentCpuUsage();

                            LogLineDirect(fname, li.m_dt, "System", "==================================================");
                            LogLineDirect(fname, li.m_dt, "System", string.Format("MachineName: {0}", mn));
                            LogLineDirect(fname, li.m_dt, "System", string.Format("UserName: {0}", un));
                            LogLineDirect(fname, li.m_dt, "System", string.Format("OSVersion: {0}", os));
                            LogLineDirect(fname, li.m_dt, "System", string.Format("CPUcount: {0}", cc));
                            LogLineDirect(fname, li.m_dt, "System", string.Format("AvailableRAM: {0}", f));
                            LogLineDirect(fname, li.m_dt, "System", string.Format("CpuUsage: {0}", cpu));
                            LogLineDirect(fname, li.m_dt, "System", "==================================================");

                        }

                        // The using block closes the file after each line, even if Write throws.
                        using (StreamWriter sw = new StreamWriter(li.m_fname, true))
                        {
                            string logline = string.Format("{0}-{1}-{2} \t", li.m_dt.Month.ToString("00"), li.m_dt.Day.ToString("00"), li.m_dt.Year.ToString("0000"));
                            logline += string.Format("{0}:{1}:{2}.{3}\t{4,-24}\t{5}\r\n", li.m_dt.Hour.ToString("00"), li.m_dt.Minute.ToString("00"),
                                li.m_dt.Second.ToString("00"), li.m_dt.Millisecond.ToString("000"), li.m_Source, li.m_Msg);

                            sw.Write(logline);
                        }
                    }
                    else Thread.Sleep(1);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets the stop flag and waits one second for the logger loop to see it. The loop checks
        /// the flag before each pop, so lines still queued at that point stay unwritten. A failure
        /// is reported through MWPevents.SendMWPexception, not the logger.
        /// </summary>
        protected void Shutdown()
        {
            try
            {
                m_LoggerThreadStop = true;
                Thread.Sleep(1000);

         }
         catch(Exception ex)  {MWPevents.SendMWPexception(ex.Source, ex.StackTrace, ex.Message, ""); }
        }
        
        /// <summary>
        /// Overwrites DataPath plus FileName with fdata, since append is false. On failure the
        /// error is logged, and API_Logger takes m_LogMutex again on the same thread, which the
        /// Mutex allows.
        /// </summary>
        public static void ToFile(string FileName, string fdata)
        {
            try
            {
                m_LogMutex.WaitOne();
                string fname = string.Format("{0}{1}", DataPath, FileName);
                StreamWriter sw = new StreamWriter(fname, false);
                sw.Write(fdata);
                sw.Close();
            }
            catch (Exception e)
            {
                API_Logger("ApiBase.ToFile", eLogLevel.error, e.Message);
            }
            finally
            {
                m_LogMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Reads the whole file. It returns an empty string both for an empty file and for any
        /// failure, so callers need FileExists to tell the two apart. The false argument turns off
        /// byte-order-mark detection.
        /// </summary>
        public static string FromFile(string FileName)
        {
            try
            {
                m_LogMutex.WaitOne();
                string fname = string.Format("{0}{1}", DataPath, FileName);
                string fdata ="";
                StreamReader sr = new StreamReader(fname, false);
                fdata = sr.ReadToEnd() ;
                sr.Close();
                return fdata;
            }
            catch (Exception e)
            {
                API_Logger("ApiBase.FromFile", eLogLevel.error, e.Message);
            }
            finally
            {
                m_LogMutex.ReleaseMutex();
            }
            return "";

        }

        /// <summary>
        /// Runs under m_LogMutex, so the check does not overlap with ToFile or FromFile.
        /// </summary>
        public static bool FileExists(string FileName)
        {
            try
            {
                m_LogMutex.WaitOne();
                string fname = string.Format("{0}{1}", DataPath, FileName);
                return File.Exists(fname);
            }
            catch (Exception e)
            {
                API_Logger("ApiBase.FileExists", eLogLevel.error, e.Message);
            }
            finally
            {
                m_LogMutex.ReleaseMutex();
            }
            return false;
        }

        /// <summary>
        /// Builds a TimeSpan from the tick difference between the local current time and
        /// Startdatetime.
        /// </summary>
        public System.TimeSpan TimeSinceStartup()
        {
            System.DateTime Stop = System.DateTime.Now;
            long nTicks = Stop.Ticks - Startdatetime.Ticks;
            return new System.TimeSpan(nTicks);
        }
        #region Base64 encode

        /// <summary>
        /// Encode a string clear string IN to a base64 string out
        /// </summary>
        /// <param name="clear">A client set string to encode in base64</param>
        /// <returns>The string encoded in base64</returns>
        protected string ToBase64String(string clear)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(clear);
            return System.Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Decode a base64 encoded string IN to a clear string OUT
        /// </summary>
        /// <param name="sb64">An encode in base64 string</param>
        /// <returns>The decoded clear string</returns>
        protected string FromBase64String(string sb64)
        {
            byte[] bytes = System.Convert.FromBase64String(sb64);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        #endregion



        /// <summary>
        /// Sends MWPCMND CURRENTCPU with the load cut to an int, so 37.8 becomes "37", or "-1" when
        /// there is no counter. m_CmndSock is static and must be assigned before this is called.
        /// </summary>
        protected void SendCPUload()
        {
            float cpu = CurrentCpuUsage();
            string stCommand = "MWPCMND CURRENTCPU ";
            stCommand += ((int)cpu).ToString() + " ";
            m_CmndSock.SendCmnd(stCommand);
        }


        #region Ownership control

        /// <summary>
        /// Reads the directory's ACL, adds an Allow or Deny rule for Account with Rights, and
        /// writes the whole ACL back. FileName is treated as a directory path. Exceptions from the
        /// ACL calls reach the caller.
        /// </summary>
        protected static void AddDirectorySecurity(string FileName, string Account, FileSystemRights Rights, AccessControlType ControlType)
        {
            // Create a new DirectoryInfo object.
            DirectoryInfo dInfo = new DirectoryInfo(FileName);

            // Get a DirectorySecurity object that represents the 
            // current security settings.
            DirectorySecurity dSecurity = dInfo.GetAccessControl();

            // Add the FileSystemAccessRule to the security settings. 
            dSecurity.AddAccessRule(new FileSystemAccessRule(Account, Rights, ControlType));

            // Set the new access settings.
            dInfo.SetAccessControl(dSecurity);

        }

        /// <summary>
        /// Same read-modify-write as AddDirectorySecurity, but it removes the given rights from the
        /// matching rule for Account.
        /// </summary>
        protected static void RemoveDirectorySecurity(string FileName, string Account, FileSystemRights Rights, AccessControlType ControlType)
        {
            // Create a new DirectoryInfo object.
            DirectoryInfo dInfo = new DirectoryInfo(FileName);

            // Get a DirectorySecurity object that represents the 
            // current security settings.
            DirectorySecurity dSecurity = dInfo.GetAccessControl();

            // Remove the FileSystemAccessRule from the security settings. 
            dSecurity.RemoveAccessRule(new FileSystemAccessRule(Account, Rights, ControlType));

            // Set the new access settings.
            dInfo.SetAccessControl(dSecurity);

        }

        #endregion
        #region Caller Feedback

        /// <summary>
        /// Names for code points 0 to 31, indexed by character value; the 32 entries match the c
        /// &lt; 32 test in DisplayString.
        /// </summary>
        private static readonly string[] LowNames = new string[]
        {
               "NUL", "SOH", "STX", "ETX", "EOT", "ENQ", "ACK", "BEL",
            "BS", "HT", "LF", "VT", "FF", "CR", "SO", "SI", "DLE",
            "DC1", "DC2", "DC3", "DC4", "NAK", "SYN", "ETB", "CAN",
            "EM", "SUB", "ESC", "FS", "GS", "RS", "US"
        };

        /// <summary>
        /// Hashes the ASCII bytes of clear and returns 32 lowercase hex characters, two per byte.
        /// ASCII encoding turns any non-ASCII character into '?' before hashing.
        /// </summary>
        public static string MD5(string clear)
        {
            System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(clear);
            bytes = md5.ComputeHash(bytes);
            StringBuilder sb = new StringBuilder();
            foreach (byte Byte in bytes) sb.Append(Byte.ToString("x2").ToLower());
            string hashed = sb.ToString();
            return hashed;
        }

        /// <summary>
        /// Builds a token from the tick count. txt is TickCount in hex, and a negative count still
        /// gives eight hex digits. For each character of txt, 32 characters are appended to "spam".
        /// The result is the MD5 of that string followed by txt. Example: TickCount 255 gives txt
        /// "ff", 2 × 32 = 64 added characters, 68 in all, and a result of 32 + 2 = 34 characters.
        /// </summary>
        protected string CalcHash()
        {
            int n = Environment.TickCount;
            string txt = n.ToString("x");
            string bytes = "spam";
            string md5 = MD5(txt);
            int i, b = txt.Length;

            for (i = 0; i < b; ++i)
            {
                // ^ binds tighter than |, so each added character is (hash digit XOR txt
                // character) with the low bit set.
                for (int j = 0; j < 32; ++j) bytes += (char)(md5[j] ^ txt[i] | 1);
            }
            return MD5(bytes) + txt;
        }

        /// <summary>
        /// Takes a string that was supposed to be ascii text and will convert unprintable lines into
        /// something readable e.g. a carrage retrun becomes <CR> 
        /// </summary>
        /// <param name="text">The string to be converted</param>
        public static string DisplayString(string text)
        {
            // The output is a length line, then one line per character. Control characters appear
            // as <name> plus their code, characters above 127 are flagged as possibly
            // non-printable, and all others appear as themselves. Example: "A\r" gives "String
            // length: 2", "A U+0041", "<CR> U+000d". Code 127 falls into the last branch.
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("String length: {0}\r\n", text.Length));
            foreach (char c in text)
            {
                if (c < 32)
                {
                    sb.Append(string.Format("<{0}> U+{1:x4}\r\n", LowNames[c], (int)c));
                }
                else if (c > 127)
                {
                    sb.Append(string.Format("(Possibly non-printable) U+{0:x4}\r\n", (int)c));
                }
                else
                {
                    sb.Append(string.Format("{0} U+{1:x4}\r\n", c, (int)c));
                }
            }
            return sb.ToString();
        }
        #endregion
    }
}
