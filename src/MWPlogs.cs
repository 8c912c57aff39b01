/*
 * Sends log commands to the server through MWPapi.SendCommand: prune, SMTP account setup, preview,
 * send and ping. It also tracks an unclean exit with the marker file mwpstart.dat in DataPath.
 * Construction first checks whether the marker already exists, which sets ItCrashed, then writes
 * today's month-day-year into it if it is missing. The static Shutdown deletes the marker only
 * after the server acknowledges a ping. A preview needs its matching account call to have been
 * acknowledged, and it sends the dates kept in m_LogDates, which has its own mutex besides the
 * shared m_LogMutex.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using System.Security.AccessControl;

namespace MWP_API
{
    public class MWPlogs : ApiBase
    {
        /// <summary>
        /// Static, so the last MWPlogs built decides which MWPapi the static Shutdown and
        /// ResetCrashFlag use.
        /// </summary>
        private static MWPapi m_mwapi = null;
        private static bool m_ItCrashed = false;
        /// <summary>
        /// The account flags are static, so one acknowledged setup serves every instance until a
        /// later non-ACK reply clears it.
        /// </summary>
        private static bool m_AutoLogAccountSet = false;
        private static bool m_ManualLogAccountSet = false;
        /// <summary>
        /// Set by the constructor to DataPath plus "mwpstart.dat"; empty until then.
        /// </summary>
        private static string m_ShutdownFile = "";
        
        /// <summary>
        /// Fixed at construction: true when the marker file already existed then.
        /// </summary>
        public bool ItCrashed
        {
            get
            {
                m_LogMutex.WaitOne();
                bool itCrashed = m_ItCrashed;
                m_LogMutex.ReleaseMutex();
                return itCrashed;
            }
            
        }

        /// <summary>
        /// Dates sent with a preview, shared by reference through GetLogDateList.
        /// </summary>
        List<DateTime> m_LogDates = new List<DateTime>();
        System.Threading.Mutex m_LogDateMutex = new System.Threading.Mutex();


        /// <summary>
        /// DetectCrashedFlag must run before SetStartDate, because SetStartDate creates the marker
        /// and would make every start look like a crash.
        /// </summary>
        public MWPlogs(MWPapi mwapi)
        {
            m_mwapi = mwapi;
            m_ShutdownFile = DataPath + "mwpstart.dat";
            DetectCrashedFlag();
            SetStartDate();
        }
        ~MWPlogs()
        {
        }


        /// <summary>
        /// Lists the folders in LogPath whose names start with "log", which covers the logs_
        /// folders API_Logger creates. LogPath is created first so GetDirectories has a folder to
        /// read.
        /// </summary>
        public List<MWPlogFolders> GetLogFileMetrics()
        {
            m_LogMutex.WaitOne();
            if (!Directory.Exists(LogPath)) Directory.CreateDirectory(LogPath);
            List<MWPlogFolders> logFolders = new List<MWPlogFolders>();
            DirectoryInfo logDir = new DirectoryInfo(LogPath);

            DirectoryInfo[] DirInfo = logDir.GetDirectories("log*"); // it should cantain log_... & log_...Crash


            foreach (DirectoryInfo Dir in DirInfo)
            {
                MWPlogFolders lf = new MWPlogFolders(Dir);
                logFolders.Add(lf);
                      
            }
            m_LogMutex.ReleaseMutex();

            return logFolders;
        }

        public DateTime AddStoredCrashDate()
        {
            // The date is read before the list's mutex is taken: the marker read takes the log
            // mutex, and the previews take the two in the order log mutex, then list mutex.
            DateTime dt = GetStoredCrashDate();
            m_LogDateMutex.WaitOne();
            // Unlike AddLogDate, this does not check for a date already in the list.
            m_LogDates.Add(dt);
            m_LogDateMutex.ReleaseMutex();
            return dt;
        }

        /// <summary>
        /// The marker holds month-day-year, parsed as month/day/year with the invariant culture,
        /// whatever the machine's date order. When there is no marker the string is empty, the
        /// Split gives one part, and the indexing throws; the mutex is released in finally.
        /// </summary>
        public DateTime GetStoredCrashDate()
        {
            string DtGot = GetCrashDate();
            m_LogDateMutex.WaitOne();
            try
            {
                string[] strDt = DtGot.Split('-');
                string UsDate = string.Format("{0}/{1}/{2}", strDt[0], strDt[1], strDt[2]);
                DateTime dt = System.Convert.ToDateTime(UsDate, System.Globalization.CultureInfo.InvariantCulture);

                return dt;
            }
            finally
            {
                m_LogDateMutex.ReleaseMutex();
            }
        }

        public void ClearLogDateList()
        {
            m_LogDateMutex.WaitOne();

            m_LogDates.Clear();

            m_LogDateMutex.ReleaseMutex();
        }

        /// <summary>
        /// Returns the list itself, not a copy, so the caller's reference sees later adds and
        /// clears.
        /// </summary>
        public List<DateTime> GetLogDateList()
        {
            m_LogDateMutex.WaitOne();

            List<DateTime> LogDates = m_LogDates;
            
            m_LogDateMutex.ReleaseMutex();
            return LogDates;
        }

        /// <summary>
        /// Checks for duplicates by calendar day: a second date on the same day at another time is
        /// dropped, and the first one is kept.
        /// </summary>
        public void AddLogDate(DateTime dt)
        {//make sure not already in the list
            m_LogDateMutex.WaitOne();
            if (!m_LogDates.Exists(delegate(DateTime d) { return d.Date == dt.Date; }))
                m_LogDates.Add(dt);
            m_LogDateMutex.ReleaseMutex();
        }


        /// <summary>
        /// Returns the server's reply, or the exception message on failure, so the caller gets a
        /// string either way.
        /// </summary>
        public string PruneLogs(int DaysBeforeToday)
        {
            m_LogMutex.WaitOne();
            try
            {
                string stCommand = "LOGS PRUNE ";
                stCommand += DaysBeforeToday.ToString() + " ";

                return m_mwapi.SendCommand(stCommand, 30000);
            }
            catch(Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
                return e.Message;
            }
            finally { m_LogMutex.ReleaseMutex(); }
        }



        /// <summary>
        /// Empty Server, To or Reply values throw to the caller before the lock is taken; later
        /// failures come back as the exception message. An empty user or password becomes "X" so
        /// the space-separated command keeps its field count. The fields are server, port, TLS
        /// flag, user, password, To, Reply and SSL flag.
        /// </summary>
        public string SetupAutoLogAccount(string Server, int Port, bool UseSSL, bool UseTLS, string User, string Pass, string ToEmailAddress, string ReplyEmailAddress)
        {
            if (Server == "") throw new Exception("Empty Server");
            if (User == "") User = "X";
            if (Pass == "") Pass = "X";
            if (ToEmailAddress == "") throw new Exception("Empty ToEmailAddress name");
            if (ReplyEmailAddress == "") throw new Exception("Empty ReplyEmailAddress name");

            m_LogMutex.WaitOne();
            try
            {

                string stCommand = "LOGS AUTOACCOUNT ";
                stCommand += Server + " ";
                stCommand += Port.ToString() + " ";
                if (UseTLS) stCommand += "1 "; else stCommand += "0 ";
                stCommand += (User) + " ";
                stCommand += (Pass) + " ";
                stCommand += (ToEmailAddress) + " ";
                stCommand += (ReplyEmailAddress) + " ";
                if (UseSSL) stCommand += "1 "; else stCommand += "0 ";

                string stResp = m_mwapi.SendCommand(stCommand, 10000);  //***** 10 sec inliude for dialer launch
                // Only an exact ACK marks the account as set and saves the command text to
                // AutoLogAccount.txt in DataPath. ToFile takes m_LogMutex again on this thread,
                // which the Mutex allows. Any other reply clears the flag.
                if (stResp == "<RESPONSE>ACK</RESPONSE>")
                {   //Save account
                    m_AutoLogAccountSet = true;
                    ToFile("AutoLogAccount.txt", stCommand);
                }
                else m_AutoLogAccountSet = false; ;
                return stResp;
            }
            catch (Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
                return e.Message;
            }
            finally { m_LogMutex.ReleaseMutex(); }
        }

        /// <summary>
        /// If the marker is present here, no earlier Shutdown or ResetCrashFlag has removed it.
        /// </summary>
        private void DetectCrashedFlag()
        {
            m_LogMutex.WaitOne();
            if (File.Exists(m_ShutdownFile)) m_ItCrashed = true;
            else m_ItCrashed = false;
            m_LogMutex.ReleaseMutex();
        }

        /// <summary>
        /// Same checks and field layout as SetupAutoLogAccount, sent as LOGS MANUALACCOUNT; an ACK
        /// sets the manual flag and saves ManualLogAccount.txt.
        /// </summary>
        public string SetupManualLogAccount(string Server, int Port, bool UseSSL, bool UseTLS, string User, string Pass, string ToEmailAddress, string ReplyEmailAddress)
        {
            if (Server == "") throw new Exception("Empty Server");
            if (User == "") User = "X";
            if (Pass == "") Pass = "X";
            if (ToEmailAddress == "") throw new Exception("Empty ToEmailAddress name");
            if (ReplyEmailAddress == "") throw new Exception("Empty ReplyEmailAddress name");

            m_LogMutex.WaitOne();
            try
            {

                string stCommand = "LOGS MANUALACCOUNT ";
                stCommand += Server + " ";
                stCommand += Port.ToString() + " ";
                if (UseTLS) stCommand += "1 "; else stCommand += "0 ";
                stCommand += (User) + " ";
                stCommand += (Pass) + " ";
                stCommand += (ToEmailAddress) + " ";
                stCommand += (ReplyEmailAddress) + " ";
                if(UseSSL) stCommand += "1 "; else stCommand += "0 ";

                string stResp = m_mwapi.SendCommand(stCommand, 10000);  //***** 10 sec inliude for dialer launch
                if (stResp == "<RESPONSE>ACK</RESPONSE>")
                {   //Save account
                    m_ManualLogAccountSet = true;
                    ToFile("ManualLogAccount.txt", stCommand);
                }
                else m_ManualLogAccountSet = false; ;
                return stResp;
            }
            catch (Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
                return e.Message;
            }
            finally { m_LogMutex.ReleaseMutex(); }
        }


        /// <summary>
        /// Returns an empty string when no manual account is set, when the reply is empty, or on
        /// any exception. The command is LOGS MANUALPREV, the line count, the Base64 support ID,
        /// the date count and each date as MM-DD-YYYY, the Base64 of the extra text plus machine
        /// details, and the machine name with spaces changed to underscores so it stays one field.
        /// </summary>
        public string ManualLogPreview(int NumLines, string AdditionalText, string SupportID)
        {
            m_LogMutex.WaitOne();
            try
            {
                CheckManualAccountSettings();

                List<DateTime> LogDates = GetLogDateList();
                // AddLogDate adds to the same list object LogDates refers to, so the count and
                // loop below see today's date: an empty list sends "1 " followed by one date.
                if (LogDates.Count < 1) AddLogDate(System.DateTime.Now);
                string DateList = LogDates.Count.ToString() + " ";
                foreach (DateTime dt in LogDates)
                {
                    DateList += string.Format("{0}-{1}-{2}", dt.Month.ToString("00"), dt.Day.ToString("00"), dt.Year.ToString("0000")) + " ";
                }

                // An empty ID is replaced so that a field is still sent.
                if (SupportID.Length < 1) SupportID = "Mailwasher Support Message";

                string mn = System.Environment.MachineName;
                string un = System.Environment.UserName;
                string os = System.Environment.OSVersion.ToString();
                int cc = System.Environment.ProcessorCount;
                float f = ApiBase.AvailableRAM();

                string info = AdditionalText + "\r\n\r\n";
                info += string.Format("MachineName: {0}\r\n", mn);
                info += string.Format("UserName: {0}\r\n", un);
                info += string.Format("OSVersion: {0}\r\n", os);
                info += string.Format("CPUcount: {0}\r\n", cc);
                info += string.Format("AvailableRAM: {0}\r\n", f);
 
               
                string stCommand = "LOGS MANUALPREV ";
                stCommand += NumLines.ToString() + " ";
                stCommand += ToBase64String(SupportID) + " ";
                stCommand += DateList;
                stCommand += System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(info)) + " ";
                stCommand += mn.Replace(' ', '_') + " ";
                
                String recCommand = m_mwapi.SendCommand(stCommand, 30000);
                if (recCommand == "") throw new Exception("ManualSendLogLines Failed");
                return recCommand;
            }
            catch (Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
                return "";
            }
            finally { m_LogMutex.ReleaseMutex(); }
        }

        /// <summary>
        /// True only on an exact ACK; any other reply, or an exception, is logged and gives false.
        /// </summary>
        public bool ManualSendLogLines()
        {
            m_LogMutex.WaitOne();
            try
            {
                string stCommand = "LOGS MANUALSEND ";

                String recCommand = m_mwapi.SendCommand(stCommand, 30000);
                if (recCommand != "<RESPONSE>ACK</RESPONSE>") throw new Exception("ManualSendLogLines Failed");
                return true;
            }
            catch (Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
                return false;
            }
            finally { m_LogMutex.ReleaseMutex(); }
        }
      
        /// <summary>
        /// Same layout as ManualLogPreview but sent as LOGS AUTOPREV, and it needs the auto
        /// account.
        /// </summary>
        public string AutoLogPreview(int NumLines, string AdditionalText, string SupportID)
        {
            m_LogMutex.WaitOne();
            try
            {
                CheckAutoAccountSettings();

                List<DateTime> LogDates = GetLogDateList();
                // An empty list is filled with the marker's date. With no marker,
                // GetStoredCrashDate throws and this preview returns an empty string. Both mutexes
                // taken along that path can be re-entered by this thread.
                if (LogDates.Count < 1) AddStoredCrashDate();
                string DateList = LogDates.Count.ToString() + " ";
                foreach (DateTime dt in LogDates)
                {
                    DateList += string.Format("{0}-{1}-{2}", dt.Month.ToString("00"), dt.Day.ToString("00"), dt.Year.ToString("0000")) + " ";
                }

                if (SupportID.Length < 1) SupportID = "Mailwasher Support Message";

                string mn = System.Environment.MachineName;
                string un = System.Environment.UserName;
                string os = System.Environment.OSVersion.ToString();
                int cc = System.Environment.ProcessorCount;
                float f = ApiBase.AvailableRAM();

                string info = AdditionalText + "\r\n\r\n";
                info += string.Format("MachineName: {0}\r\n", mn);
                info += string.Format("UserName: {0}\r\n", un);
                info += string.Format("OSVersion: {0}\r\n", os);
                info += string.Format("CPUcount: {0}\r\n", cc);
                info += string.Format("AvailableRAM: {0}\r\n", f);


                string stCommand = "LOGS AUTOPREV ";
                stCommand += NumLines.ToString() + " ";
                stCommand += ToBase64String(SupportID) + " ";
                stCommand += DateList;
                stCommand += System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(info)) + " ";
                stCommand += mn.Replace(' ', '_') + " ";
                
                String recCommand = m_mwapi.SendCommand(stCommand, 30000);
                if (recCommand == "") throw new Exception("ManualSendLogLines Failed");
                return recCommand;
            }
            catch (Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
                return "";
            }
            finally { m_LogMutex.ReleaseMutex(); }
        }

        /// <summary>
        /// Works like ManualSendLogLines but sends LOGS AUTOSEND.
        /// </summary>
        public bool AutoSendLogLines()
        {
            m_LogMutex.WaitOne();
            try
            {
                string stCommand = "LOGS AUTOSEND ";

                String recCommand = m_mwapi.SendCommand(stCommand, 30000);
                if (recCommand != "<RESPONSE>ACK</RESPONSE>") throw new Exception("AutoSendLogLines Failed");
                return true;
            }
            catch (Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
                return false;
            }
            finally { m_LogMutex.ReleaseMutex(); }
        }

        /// <summary>
        /// These throw inside the previews' try block, so they show up as a logged error and an
        /// empty result.
        /// </summary>
        private void CheckAutoAccountSettings() { if (!m_AutoLogAccountSet) throw new Exception("Auto logging SMTP account not setup"); }
        private void CheckManualAccountSettings() { if (!m_ManualLogAccountSet) throw new Exception("Manual logging SMTP account not setup"); }

        /// <summary>
        /// Writes today's date only when the marker is missing, so a marker left by an earlier run
        /// keeps that run's date.
        /// </summary>
        public void  SetStartDate()
        {
            m_LogMutex.WaitOne();
            try
            {
                //set fresh start file
                DateTime dt = System.DateTime.Now;
                string fname = m_ShutdownFile;
                
                if (!File.Exists(fname))
                {
                    StreamWriter sw = new StreamWriter(fname, false);
                    string fdata = string.Format("{0}-{1}-{2}", dt.Month.ToString("00"), dt.Day.ToString("00"), dt.Year.ToString("0000"));
                    sw.Write(fdata);
                    sw.Close();
                }
            }
            catch (Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
            }
            finally { m_LogMutex.ReleaseMutex(); }
        }

        /// <summary>
        /// Has three outcomes: an empty string when the marker is absent, its first line when
        /// reading works, or today's date if reading throws, since fdata is preset.
        /// </summary>
        private string GetCrashDate()
        {
            m_LogMutex.WaitOne();

            DateTime dt = System.DateTime.Now;
            string fdata = string.Format("{0}-{1}-{2}", dt.Month.ToString("00"), dt.Day.ToString("00"), dt.Year.ToString("0000"));

            try
            {
                string fname = m_ShutdownFile;
                // Returning inside try still runs finally, so the mutex is released.
                if(!File.Exists(fname)) return "";

                StreamReader sr = new StreamReader(fname);
                fdata = sr.ReadLine(); // One Line and return that
                sr.Close();
            }
            catch (Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
            }
            finally { m_LogMutex.ReleaseMutex(); }

            return fdata;
        }
        /// <summary>
        /// Static, and separate from ApiBase.Shutdown, so it does not set the logger stop flag. The
        /// marker is deleted only after the PING reply is an exact ACK, so a failed ping leaves it
        /// in place and the next construction reports ItCrashed.
        /// </summary>
        public static void Shutdown()
        {
            m_LogMutex.WaitOne();
            try
            {
                string fname = m_ShutdownFile;

                string stCommand = "LOGS PING ";

                string stResp = m_mwapi.SendCommand(stCommand, 30000);
                
                if (stResp != "<RESPONSE>ACK</RESPONSE>")
                  throw new Exception("The server application failed to respond in MWPlogs.Shutdown()");

                if (File.Exists(fname)) File.Delete(fname);
                   
            }
            catch (Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
            }
            finally { m_LogMutex.ReleaseMutex(); }
           
        }

        /// <summary>
        /// Deletes the marker without asking the server; ItCrashed keeps its value until the next
        /// construction.
        /// </summary>
        public static void ResetCrashFlag()
        {
            m_LogMutex.WaitOne();
            try
            {
                string fname = m_ShutdownFile;
                if (File.Exists(fname)) File.Delete(fname);
            }
            catch (Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
            }
            finally { m_LogMutex.ReleaseMutex(); }

        }
    }

}
