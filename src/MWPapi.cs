using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using System.Diagnostics;
using System.Security;
using System.Diagnostics.CodeAnalysis;
using MWPBridgeDLL;
using System.Windows.Forms;

namespace MWP_API
{
    /// -------------------------------------------------------------------
    /// <summary>
    /// This class provides control over the MailWasher Pro App.
    /// The dll is instantiated and then used to pass commands to the server.
    /// The server must be started via the StartApi method before sending commands.
    /// The API methods are primarily command issuers where command data is passed to the 
    /// API and the API passes commands to the server and returns the results as Xml.
    /// 
    /// To end the server the Shutdown method is passed the amount of seconds
    /// to timeout parameter.  This method closes the events server, the cmnd server and the server itself.
    /// 
    /// The server can be re-started via the method RestartMWPapp,
    /// optionally passing different port numbers.
    /// </summary>
    /// -------------------------------------------------------------------
    public class MWPapi : ApiBase
    {
        #region EXE IDENTIFICATION
        //Name of Exe for scanning running processes on local machine
        private const string c_EXEname = "MailWasherProApp";
        #endregion // EXE IDENTIFICATION

        #region CLASS MEMBER VARIABLES
        /// <summary>
        /// Event channel paired with m_CmndSock. StartApi and RestartMWPapp build it after the
        /// command socket because its constructor takes that socket, and Shutdown sets it to null.
        /// </summary>
        private MWPeventSock m_EventSock = null;

        //XML Data Documents Rather Than Using Local Text Files
        //
        private XmlDocument m_BayesKnobXml = new XmlDocument();

        /// <summary>
        /// Deletion batch: a DELETE root holding one child element per normalised account name,
        /// each with UID elements carrying a Reason attribute. DeleteEmails reads it, and only
        /// ClearDeletetionList or InitDeletetionList empty it.
        /// </summary>
        private XmlDocument m_DelListXml = new XmlDocument();
        /// <summary>
        /// Send batch: a SEND root with one element per upper-cased account, each holding UID
        /// elements with sendto and sendfrom attributes that SendCachedEmails flattens into its
        /// command.
        /// </summary>
        private XmlDocument m_SendListXml = new XmlDocument();
        /// <summary>
        /// Exclusion batch: an EXCLUDE root of UID elements. SendAppendExclutions and
        /// SendRemoveExclutions send it, and the two Clear methods empty it locally.
        /// </summary>
        private XmlDocument m_ExclutionListXml = new XmlDocument();
        /// <summary>
        /// Cache removal batch: a UIDLIST root of UID elements, each optionally followed by an
        /// EXTRAXML sibling. DoRemoveCacheItems reads only the UID elements.
        /// </summary>
        private XmlDocument m_RemoveCacheItemsXml = new XmlDocument();
        /// <summary>
        /// Corpus assignment batch: an ASSIGNLIST root of ASSIGNMENT elements, each with
        /// ACCOUNT_TEXT, ACCOUNT, UID and CORPUS children, which DoAssignCorpusItems flattens in
        /// that order.
        /// </summary>
        private XmlDocument m_AssignCorpusItemsXml = new XmlDocument();
        /// <summary>
        /// Extra-data batch: an XTRALIST root of XTRA elements, each holding ACCOUNT, UID and an
        /// inner XTRA whose text is a serialised XML document. DoCachedXtraDataItems Base64-encodes
        /// that text.
        /// </summary>
        private XmlDocument m_CachedXtraDataItemsXml = new XmlDocument();

        #endregion // CLASS MEMBER VARIABLES

        #region CLASS MEMBER VARIABLES THREAD SAFETY

        //Used to serialise Fetch Mail threads
        static private MWPBridgeDLL.MWPBridgeDLL m_bridgeDll = null;
        /// <summary>
        /// Static, so every MWPapi instance shares it. All queue, fetch and abort calls take it, so
        /// an abort waits until a fetch command already being sent has returned.
        /// </summary>
        static private Mutex m_FetchMutex = new Mutex();
        /// <summary>
        /// One mutex guards both m_ServeReady and m_CachingActive, so setting one briefly blocks
        /// readers of the other.
        /// </summary>
        static private Mutex m_FlagMutex = new Mutex();
        /// <summary>
        /// Guards m_DelListXml across init, add, clear, the DeletetionList getter and the read in
        /// DeleteEmails.
        /// </summary>
        static private Mutex m_DeletetionListItemsMutex = new Mutex();
        /// <summary>
        /// Guards m_WatchDog and m_WatchDogToggle together.
        /// </summary>
        static private Mutex m_WatchDogMutex = new Mutex();
        /// <summary>
        /// Guards m_ExclutionListXml. The send methods hold it only while building the command, not
        /// while waiting for the reply.
        /// </summary>
        static private Mutex m_ExclutionListMutex = new Mutex();
        /// <summary>
        /// Guards m_RemoveCacheItemsXml. DoRemoveCacheAccountsOtherThanThese also takes it, so that
        /// command is serialised with the cache-item list methods.
        /// </summary>
        static private Mutex m_RemoveCacheItemsMutex = new Mutex();
        /// <summary>
        /// Guards m_AssignCorpusItemsXml for init, add, remove and the read in DoAssignCorpusItems.
        /// </summary>
        static private Mutex m_AssignCorpusItemsMutex = new Mutex();
        /// <summary>
        /// Guards m_CachedXtraDataItemsXml. DoCachedXtraDataItems holds it only while selecting the
        /// nodes.
        /// </summary>
        static private Mutex m_CachedXtraDataItemsMutex = new Mutex();

        #endregion // CLASS MEMBER VARIABLES THREAD SAFETY

        #region STATIC SAFETY MEMBERS
        /// <summary>
        /// Backing value for ExtraLogging. It is internal, so other classes in the assembly can
        /// read it without going through the property's mutex.
        /// </summary>
        static internal bool m_ExtraLogging = false;
        /// <summary>
        /// Serialises the reads and writes of m_ExtraLogging made through ExtraLogging.
        /// </summary>
        static private Mutex m_ExtraLoggingtMutex = new Mutex();
        /// <summary>
        /// Ready flag read through ServerReady and IntenalServerReady. StartApi clears it at the
        /// start and sets it only on its bridge path. KillMWPapp clears it, and so does
        /// RestartMWPapp when the server gives no POLLREADY reply.
        /// </summary>
        static private bool m_ServeReady = false;
        /// <summary>
        /// Flag reached through CachingActive; it shares m_FlagMutex with the ready flag.
        /// </summary>
        static private bool m_CachingActive = false;
        /// <summary>
        /// Watchdog state, exposed read-write through InternalWatchDogState and read-only through
        /// WatchDogState.
        /// </summary>
        static private bool m_WatchDog = false;
        /// <summary>
        /// Alternating bit that WatchDogToggle flips on every call.
        /// </summary>
        static private bool m_WatchDogToggle = false;

        #endregion // STATIC SAFETY MEMBERS

        #region PROPERTIES

        /// <summary>
        /// Read-only pass-through to the counter kept in MWPevents. AbortMailActionsKillThreads
        /// resets that counter after a kill.
        /// </summary>
        public static int FetchThreadCount
        {
            get
            {
                return MWPevents.FetchThreadCount;
            }
        }

        /// <summary>
        /// Pass-through to the wash thread counter in MWPevents.
        /// </summary>
        public static int WashThreadCount
        {
            get
            {
                return MWPevents.WashThreadCount;
            }
        }

        /// <summary>
        /// Pass-through to the RBL thread counter in MWPevents.
        /// </summary>
        public static int RBLthreadCount
        {
            get
            {
                return MWPevents.RBLthreadCount;
            }
        }

        /// <summary>
        /// Pass-through to the FA thread counter in MWPevents.
        /// </summary>
        public static int FAthreadCount
        {
            get
            {
                return MWPevents.FAthreadCount;
            }
        }

        /// <summary>
        /// Reads and writes m_ExtraLogging under m_ExtraLoggingtMutex, so get and set are
        /// serialised with each other.
        /// </summary>
        public static bool ExtraLogging
        {
            get
            {
                bool b = false;
                m_ExtraLoggingtMutex.WaitOne();
                b = m_ExtraLogging;
                m_ExtraLoggingtMutex.ReleaseMutex();
                return b;
            }
            set
            {
                m_ExtraLoggingtMutex.WaitOne();
                m_ExtraLogging = value;
                m_ExtraLoggingtMutex.ReleaseMutex();
             }
        }

        /// <summary>
        /// Internal writable view of m_ServeReady. ServerReady below exposes the same flag
        /// read-only to callers outside the assembly.
        /// </summary>
        internal static bool IntenalServerReady
        {
            get
            {
                m_FlagMutex.WaitOne();
                bool ret = m_ServeReady;
                m_FlagMutex.ReleaseMutex();
                return ret;
            }
            set
            {
                m_FlagMutex.WaitOne();
                m_ServeReady = value;
                m_FlagMutex.ReleaseMutex();
            }
        }
        
        /// <summary>
        /// Public read-only form of the ready flag, taken under the same m_FlagMutex as the
        /// internal setter.
        /// </summary>
        public static bool ServerReady
        {
            get
            {
                m_FlagMutex.WaitOne();
                bool ret = m_ServeReady;
                m_FlagMutex.ReleaseMutex();
                return ret;
            }
        }

        /// <summary>
        /// Internal flag that shares m_FlagMutex with the ready flag.
        /// </summary>
        internal static bool CachingActive
        {
            get
            {
                m_FlagMutex.WaitOne();
                bool ret = m_CachingActive;
                m_FlagMutex.ReleaseMutex();
                return ret;
            }
            set
            {
                m_FlagMutex.WaitOne();
                m_CachingActive = value;
                m_FlagMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Flips m_WatchDogToggle and returns the new value in one locked step, so successive calls
        /// alternate. Starting from false, the first call returns true, the next false, then true
        /// again, and two racing callers each see a different flip.
        /// </summary>
        internal static bool WatchDogToggle()
        {
            m_WatchDogMutex.WaitOne();
            if (m_WatchDogToggle)
            {
                m_WatchDogToggle = false;
            }
            else
            {
                m_WatchDogToggle = true;
            }
            bool flag = m_WatchDogToggle;
            m_WatchDogMutex.ReleaseMutex();
            return flag;

        }

        /// <summary>
        /// Internal read-write access to m_WatchDog under m_WatchDogMutex.
        /// </summary>
        internal static bool InternalWatchDogState
        {
            get
            {
                m_WatchDogMutex.WaitOne();
                bool flag = m_WatchDog;
                m_WatchDogMutex.ReleaseMutex();
                return flag;
            }
            set
            {
                m_WatchDogMutex.WaitOne();
                m_WatchDog = value;
                m_WatchDogMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Public read-only view of m_WatchDog under the same mutex.
        /// </summary>
        public static bool WatchDogState
        {
            get
            {
                m_WatchDogMutex.WaitOne();
                bool flag = m_WatchDog;
                m_WatchDogMutex.ReleaseMutex();
                return flag;
            }
        }

        #endregion // PROPERTIES

        #region CONSTRUCTORS
        /// <summary>
        /// Leaves ports and paths at whatever ApiBase sets, and does none of the folder creation or
        /// CPUtest that the full constructor does.
        /// </summary>
        public MWPapi()
            : base()
        {
        }

        ~MWPapi()
        { }

        /// <summary>
        /// Records the server address, the four ports and the paths, creates the data and log
        /// folders, then runs CPUtest. Nothing is started here, so StartApi still has to be called
        /// before any command.
        /// </summary>
        public MWPapi(
                        string ServerIP,
                        int CmndPort,
                        int CmndPort2,
                        int EventPort,
                        int HandShakePort,
                        string DataPath,
                        bool StartServer,
                        bool HideWindow
            )
        {
            m_ServerIP = ServerIP;
            m_CmndPort = CmndPort;
            m_CmndPort2 = CmndPort2;
            m_EventPort = EventPort;
            m_HandShakePort = HandShakePort;
            m_DataPath = DataPath;
            // The log folder is built by plain concatenation, so DataPath is expected to end in a
            // backslash: "C:\Data\" gives "C:\Data\logs\", while "C:\Data" would give
            // "C:\Datalogs\".
            m_LogPath = DataPath + "logs\\";
            // StartServer decides whether StartApi launches the executable on the TCP path;
            // HideWindow is passed on to that launch.
            m_StartServer = StartServer;
            m_HideWindow = HideWindow;

            try
            {
                API_Logger("MWP_API::" + GetType().ToString(),
                            eLogLevel.info,
                            "INSTANTIATE MWPapi()"
                          );

                // The data folder is created before the log folder inside it. Any I/O failure,
                // such as a bad path or missing rights, is rethrown to the caller, and CPUtest is
                // then never reached.
                if (System.IO.Directory.Exists(m_DataPath) == false)
                    System.IO.Directory.CreateDirectory(m_DataPath);
                if (System.IO.Directory.Exists(m_LogPath) == false)
                    System.IO.Directory.CreateDirectory(m_LogPath);
            }
            catch (Exception ex)
            {
                throw ex; //runtime handover to user of the MWPapi method(s)
            }

            CPUtest();
        }
        #endregion // CONSTRUCTORS

        /// <summary>
        /// Pass-through that lets other classes in the assembly send a raw command with their own
        /// timeout. After Shutdown, which nulls m_CmndSock, it throws a null reference.
        /// </summary>
        internal string SendCommand(string Cmnd,int tout)
        { 
            return m_CmndSock.SendCmnd(Cmnd, tout);
        }

        /// <summary>
        /// Builds version_api_A_app_B_db_C, where A is this assembly's version and B and C are the
        /// APPVER and DBVER texts of the server's RESPONSE, with a 500 timeout.
        /// </summary>
        public string Version()
        {
            // Any failure is logged and returns an empty string, including a reply that is not XML
            // or lacks an APPVER or DBVER node. m_VersionInfo is updated only when all three parts
            // were read.
            try
            {
                string version = "version_api_" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(m_CmndSock.SendCmnd("MWPCMND VERSION ", 500));//Session Cmnd Port           

                version += "_app_" + doc.SelectSingleNode("RESPONSE/APPVER").InnerText;
                version += "_db_" + doc.SelectSingleNode("RESPONSE/DBVER").InnerText;              
                m_VersionInfo = version;
                return m_VersionInfo;
            }
            catch (Exception ex)
            {
                API_Logger("MWPapi.Version()", eLogLevel.error, ex.StackTrace);
                return "";
            }

        }

        /// <summary>
        /// Sends the address unencoded after TESTSMTP, then parses the reply and returns it
        /// re-serialised. A non-XML reply ends in the catch, which logs under the MWPapi.Version()
        /// label and returns an empty string.
        /// </summary>
        public string TestSMTP(string SendTo)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(m_CmndSock.SendCmnd("MWPCMND TESTSMTP " + SendTo + " ",500));
                return doc.OuterXml;
            }

            catch (Exception ex)
            {
                API_Logger("MWPapi.Version()", eLogLevel.error, ex.StackTrace);
                return "";
            }
        }

        /// <summary>
        /// Clears the ready flag before asking the server to quit, so ServerReady reads false while
        /// MWPquit waits up to Timeout_Secs. Unlike Shutdown, the sockets and app are left in
        /// place.
        /// </summary>
        public void KillMWPapp(int Timeout_Secs)
        {
            IntenalServerReady = false;
            app.MWPquit(Timeout_Secs);
        }

        /// -------------------------------------------------------------------
        /// <summary>
        /// Restarts the MWPapp(EXE) using the previous or the given port settings.
        /// Not available when the bridge DLL is in use or the server was never started.
        /// </summary>
        /// <param name="StartToutSeconds"></param>
        /// <param name="spam"></param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public int RestartMWPapp(
                                    int StartToutSeconds,
                                    string spam
                                )
        {

            // Convenience overload that restarts on the ports stored from the last start or
            // restart.
            return RestartMWPapp(
                                    StartToutSeconds,
                                    m_CmndPort,
                                    m_CmndPort2,
                                    m_EventPort,
                                    m_HandShakePort,
                                    spam
                                );
        }

        /// <summary>
        /// Relaunches the server on new ports by building fresh sockets and a new MWPapp. It
        /// returns -1 before touching any state when the bridge object exists or no earlier start
        /// succeeded; this is the same value LaunchServer uses for a missing POLLREADY reply. Other
        /// return values follow LaunchServer: 0 is a failed start, 1 started and 2 already running.
        /// </summary>
        public int RestartMWPapp(
                                    int StartToutSeconds, 
                                    int CmndPort,
                                    int CmndPort2, 
                                    int EventPort, 
                                    int HandShakePort,
                                    string spam
                                )
        {

            if (m_bridgeDll != null)
                return -1;

            if (!m_StartedOnce)
                return -1;
                                    
            // The new ports are stored before launching, so the short overload reuses them on the
            // next restart even when this launch fails.
            m_CmndPort = CmndPort;
            m_CmndPort2 = CmndPort2;
            m_EventPort = EventPort;
            m_HandShakePort = HandShakePort;

            // The command socket is rebuilt first because both the event socket and MWPapp below
            // take it.
            m_CmndSock = new MWPcmndSock(this,
                                            m_ServerIP,
                                            m_CmndPort,
                                            m_CmndPort2);

            m_EventSock = new MWPeventSock(this,
                                            m_ServerIP,
                                            m_EventPort,
                                            m_HandShakePort,
                                            m_CmndSock);

            app = new MWPapp(this, m_CmndSock, m_EventSock);
            int ret = app.LaunchServer(
                                       m_ExePath,
                                       c_EXEname,
                                       DataPath,
                                       m_HideWindow,
                                       m_CmndPort,
                                       m_CmndPort2,
                                       m_EventPort,
                                       m_HandShakePort,
                                       StartToutSeconds,                                        
                                       spam
                                      );

            // m_StartedOnce is cleared on -1 and 0. After such a failed restart, the next
            // RestartMWPapp call returns -1 at once until StartApi succeeds again.
            switch (ret)
            {
                // Only this case also clears the ready flag; case 0 leaves the flag as it was.
                case -1:
                    IntenalServerReady = false;
                    MWPevents.SendMWPexception("StartApi","API", "MWPapp Failed To Respond To POLLREADY Query", "");
                    m_StartedOnce = false;
                    break;
                case 0:
                    MWPevents.SendMWPexception("StartApi","API", "MWPapp Failed ToolBar Start", "");
                    m_StartedOnce = false;
                    break;
                // A fresh start persists settings; the already-running case 2 does not.
                case 1:
                    MWPevents.SendMWPmessage("StartApi","API", "MWPapp Started", "");
                    m_StartedOnce = true;
                    app.PersistSettings();
                    break;
                case 2:
                    MWPevents.SendMWPmessage("StartApi","API", "MWPapp Allready Started", "");
                    m_StartedOnce = true;
                    break;
               
             }
            return ret;

           
        }

        /// -------------------------------------------------------------------
        /// <summary>
        /// Starts the server, using the data path given at construction
        /// (or the EXE path when none was given).
        /// Accept user defined timeout in seconds to start the EXE  
        /// </summary>
        /// <param name="StartToutSeconds"></param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public int StartApi(int StartToutSeconds)
        {
            // Supplies CalcHash() as the spam argument of the full overload.
            return StartApi(StartToutSeconds, CalcHash());
        }

        /// <summary>
        /// Creates the bridge and both channels, derives the executable folder, starts the server,
        /// then gives every batch list its root element and persists settings. It returns 1 when
        /// started, 2 when already running, -1 on no POLLREADY reply, 0 on a failed start and -2
        /// when an exception was caught. It returns -999 when no launch was tried because
        /// StartServer was false.
        /// </summary>
        public int StartApi(int StartToutSeconds, string spam)
        {
            int ret = -999;
            try
            {

                // The start time is stamped before anything can fail, so it records the attempt
                // rather than a success.
                Startdatetime = System.DateTime.Now;
                // The ready flag reads false for the whole start; only the bridge branch below
                // sets it back to true.
                IntenalServerReady = false;
                m_bridgeDll = new MWPBridgeDLL.MWPBridgeDLL();
                // With a bridge, both channels are bound to it. Otherwise they are TCP channels on
                // the configured address and ports, and the event channel is also given the
                // command socket.
                if (m_bridgeDll != null)
                {
                    m_CmndSock = new MWPcmndSock(this, m_bridgeDll);
                    m_EventSock = new MWPeventSock(this, m_bridgeDll, m_CmndSock);
                }
                else
                {
                    m_CmndSock = new MWPcmndSock(this,
                                                    m_ServerIP,
                                                    m_CmndPort,
                                                    m_CmndPort2);

                    m_EventSock = new MWPeventSock(this,
                                                      m_ServerIP,
                                                      m_EventPort,
                                                      m_HandShakePort,
                                                      m_CmndSock);
                }
                // MWPapp receives both channels; it is what launches the server, persists settings
                // and later quits it.
                app = new MWPapp(this, m_CmndSock, m_EventSock);

                // Takes the folder of this assembly with a trailing backslash. For example,
                // "C:\A\B\api.dll" gives "C:\A\B\". It is built afresh on every start.
                string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // Splitting on backslashes and rejoining all but the last piece keeps the folder
                // and drops the file name. A path without backslashes gives an empty m_ExePath.
                String[] array = path.Split('\\');
                m_ExePath = "";
                for (int i = 0; i < array.Length-1; i++)
                    m_ExePath += array[i]+"\\";
                

                // Spaces become '#' so the folder travels as one command field, e.g. "C:\My Apps\"
                // becomes "C:\My#Apps\". When no DataPath was given, the data path takes this
                // encoded folder.
                m_ExePath = m_ExePath.Replace(' ','#');
                if (DataPath.Length==0)
                    m_DataPath = m_ExePath;

                // Bridge path: no process is launched. Initialise gets the exe and data folders,
                // and the start is reported as ret 1 with the ready flag set.
                if (m_bridgeDll != null)
                {
                    m_bridgeDll.Initialise(m_ExePath, DataPath);
                    MWPevents.SendMWPmessage("StartApi", "API", "MWPapp Started", "");
                    ret = 1;
                    m_StartedOnce = true;
                    IntenalServerReady = true;
                }
                else
                {
                    // On the TCP path the executable is launched only when the constructor was
                    // told to start it; otherwise ret keeps its -999 value.
                    if (m_StartServer == true)
                    {
                        ret = app.LaunchServer(
                                           m_ExePath,
                                           c_EXEname,
                                           DataPath,
                                           m_HideWindow,
                                           m_CmndPort,
                                           m_CmndPort2,
                                           m_EventPort,
                                           m_HandShakePort,
                                           StartToutSeconds,
                                           spam
                                          );

                        // Same outcome codes as RestartMWPapp, except that case 2 is reported as a
                        // re-start and the ready flag is not touched here.
                        switch (ret)
                        {
                            case -1:
                                MWPevents.SendMWPexception("StartApi", "API", "MWPapp Failed To Respond To POLLREADY Query", "");
                                m_StartedOnce = false;
                                break;
                            case 0:
                                MWPevents.SendMWPexception("StartApi", "API", "MWPapp Failed ToolBar Start", "");
                                m_StartedOnce = false;
                                break;
                            case 1:
                                MWPevents.SendMWPmessage("StartApi", "API", "MWPapp Started", "");
                                m_StartedOnce = true;
                                break;
                            case 2:
                                MWPevents.SendMWPmessage("StartApi", "API", "MWPapp Re-Started", "");
                                m_StartedOnce = true;
                                break;

                        }


                    }
                }
                // These run whatever ret is, so every batch list has its root element afterwards.
                // The Add methods append to that root and fail with a null reference if it is
                // missing.
                InitDeletetionList();
                InitSendMailList();
                InitExclutionListXml();
                InitRemoveCacheItemsList();
                InitCachedXtraDataItemsList();
                InitAssignCorpusItemsList();
                // Settings are persisted on every path that reaches here, including a failed
                // launch.
                app.PersistSettings();
            }
            catch (Exception ex)
            {
                // Any exception is raised as an API exception event and shown in a message box,
                // which blocks the calling thread until it is dismissed. The method then returns
                // -2.
                MWPevents.SendMWPexception(
                                        ex.Source,
                                        ex.StackTrace,
                                        ex.Message,
                                        "StartApi"
                                        );

                System.Windows.Forms.MessageBox.Show(ex.Message);
                ret = -2;
            }

            return ret;
        }

        #region SERVER SHUTDOWN
        /// -------------------------------------------------------------------
        /// <summary>
        /// Shuts down the EXE and returns(Idle)
        /// </summary>
        /// <param name="Timeout_Secs">Secs to allow until forced shutdown of EXE</param>
        /// -------------------------------------------------------------------
        public void Shutdown(int Timeout_Secs)
        {
            API_Logger("MWPapi.Shutdown()",
                        eLogLevel.info,
                        "Shutdown Method Called" + " " +
                         Timeout_Secs.ToString() + " " +
                         "Secs");

            // Bridge path: the bridge is destroyed before the event channel shuts down, then
            // disposed and nulled, which lets RestartMWPapp run again. On the TCP path, MWPquit
            // asks the server to exit within Timeout_Secs.
            if (m_bridgeDll != null)
            {
                m_bridgeDll.Destroy();
                m_EventSock.Shutdown();
                m_bridgeDll.Dispose();
                m_bridgeDll = null;
            }
            else
            app.MWPquit(Timeout_Secs);
            // Both channels are dropped, so any command sent after Shutdown fails with a null
            // reference until StartApi builds new ones.
            m_EventSock = null;
            m_CmndSock = null;
            app.Shutdown();
            base.Shutdown();

        }// EOI
        #endregion // SERVER SHUTDOWN

        /// <summary>
        /// Fills the caller's document and returns that same instance. When the reply is not
        /// well-formed XML, the document is replaced by an EXCEPTION element holding the parse
        /// error message. Callers therefore get a document either way and should check the root
        /// element name.
        /// </summary>
        private XmlDocument LoadXml(XmlDocument doc, string Xml)
        {
            try
            {
                doc.LoadXml(Xml);
            }
            catch (Exception ex)
            {
                // The message is encoded, so markup in it cannot make this second LoadXml throw.
                doc.LoadXml("<EXCEPTION>" + Util.FastXmlEncode(ex.Message) + "</EXCEPTION>");
            }

            return doc;
        }



        #region WORK FLOW COMMANDS

        /// <summary>
        /// Public route into ApiBase's logger for client code.
        /// </summary>
        public void APIlog(string ClientName, eLogLevel LogLevel, string Msg)
        {
            API_Logger(ClientName, LogLevel, Msg);
            
        }


        /// <summary>
        /// Sends the current executable folder and a new data folder with spaces turned into '#',
        /// e.g. "D:\Mail Data\" becomes "D:\Mail#Data\". m_DataPath is replaced with the encoded
        /// form before the reply arrives, whatever the server answers.
        /// </summary>
        public string MWPinit(string NewDataPath)
        {
            string NewDataPath2 = NewDataPath.Replace(' ', '#');
            string ExePath = m_ExePath.Replace(' ','#');
            m_DataPath = NewDataPath2;
            string Cmnd = "MWPCMND INIT ";
            Cmnd += ExePath + " ";
            Cmnd += NewDataPath2 + " ";
            
            return m_CmndSock.SendCmnd(Cmnd);
        }

        #region STORE POP3 ACCOUNT
        /// -------------------------------------------------------------------
        /// <summary>
        /// Method to queue an account for fetching.  
        /// </summary>
        /// <param name="AccountNameText">User defined account name</param> 
        /// <param name="AccountNameHash">Hash identifying the account</param>
        /// <param name="host">Name of host</param>
        /// <param name="port">IP-port of host</param>
        /// <param name="user">User name</param>
        /// <param name="password">Password</param>
        /// <param name="LoginType">The login style USER/PASS AUTH etc</param>
        /// <param name="SSLmode">Unsecure/Secure or Specified On port</param>
        /// <param name="MaxEmails">Maximum number of emails to fetch</param>
        /// <param name="NumLines">Number of emails lines to store for 
        /// the later spam or cleaning process</param>
        /// <param name="NewMailOnly">Flag to indicate that only new messages should be fetched from account</param>
        /// <param name="OptionBits">Bit field of account options</param>
        /// <returns></returns>
        /// -------------------------------------------------------------------     
        public string QuePOP3accountFetch
        (
          string AccountNameText,
          string AccountNameHash,       
          string host,
          int port,
          string user,
          string password,
          eLoginType LoginType,
          eSSLmode SSLmode,
          int MaxEmails,
          int NumLines,
          bool NewMailOnly,
          eOptionBits OptionBits
        )
        {
            // The static fetch mutex is held across the whole send, so only one queue, fetch or
            // abort command from any instance is in flight at a time. The finally block releases
            // it even when the send throws.
            m_FetchMutex.WaitOne();
            try
            {
                // An empty document has no IMAP element, so the command ends with a parameter
                // count of 0 and no folder fields.
                XmlDocument doc = new XmlDocument();

                return QueFetchAccount(AccountNameText,
                                                 AccountNameHash,
                                                 eAccountType.ePOP3,
                                                 host,
                                                 port,
                                                 user,
                                                 password,
                                                 LoginType,
                                                 SSLmode,
                                                 MaxEmails,
                                                 NumLines,
                                                 NewMailOnly,
                                                 false,//NO IMAP4 Idle
                                                 OptionBits,
                                                 doc
                                                 );
            }
            finally
            {
                m_FetchMutex.ReleaseMutex();
            }
        }

        public string QueIMAPaccountFetch
        (
          string AccountNameText,
          string AccountNameHash,       
          string host,
          int port,
          string user,
          string password,
          eLoginType LoginType,
          eSSLmode SSLmode,
          int MaxEmails,
          int NumLines,
          bool NewMailOnly,
          bool UseIdleMode,
          eOptionBits OptionBits,
          XmlDocument AddXml
        )
        {
            // AddXml, for instance one built with GetIMAPxml, supplies the folder fields.
            // UseIdleMode is passed through in place of the fixed false used for POP3.
            m_FetchMutex.WaitOne();
            try
            {
                return QueFetchAccount(AccountNameText,
                                                 AccountNameHash,
                                                 eAccountType.eIMAP4,
                                                 host,
                                                 port,
                                                 user,
                                                 password,
                                                 LoginType,
                                                 SSLmode,
                                                 MaxEmails,
                                                 NumLines,
                                                 NewMailOnly,
                                                 UseIdleMode,
                                                 OptionBits,
                                                 AddXml
                                                 );
            }
            finally
            {
                m_FetchMutex.ReleaseMutex();
            }
        }
        #endregion

        #region FETCH MESSAGE

        /// <summary>
        /// Builds the FETCHMAIL QUEFETCH command from normalised account names, Base64 credentials,
        /// numeric enums and limits, two flags and the option bits, followed by a count and the
        /// IMAP fields. Fields carry no names, so the order of the appends is what identifies each
        /// one.
        /// </summary>
        private string QueFetchAccount
        (
          string AccountNameText,
          string AccountNameHash,
          eAccountType AccountType,
          string host,
          int port,
          string user,
          string password,
          eLoginType LoginType,
          eSSLmode SSLmode,
          int MaxEmails,
          int NumLines,
          bool NewMailOnly,
          bool UseIdleMode,
          eOptionBits OptionBits,
          XmlDocument AddXml
        )
        {
            // Names are trimmed and inner spaces become underscores so each stays one field, e.g.
            // " My Mail " becomes "My_Mail".
            AccountNameText = AccountNameText.Trim();
            AccountNameText = AccountNameText.Replace(' ', '_');
            AccountNameHash = AccountNameHash.Trim();
            AccountNameHash = AccountNameHash.Replace(' ', '_');

            //IMPORTANT: user stored as Base64 to avoid issues
            //with illegal characters interfering with protocol delimiter(s)
            user = ToBase64String(user.Trim());
            password = ToBase64String(password.Trim());
            
            // The log line records the Base64-encoded user, not the plain one.
            API_Logger(Application.ProductName, 
                        eLogLevel.info, 
                        "QUEFETCH" + " " +
                        AccountNameText + " " +
                        host + " " +
                        user + "  " +
                        LoginType.ToString() + " " +
                        SSLmode.ToString() 
                      );
            
            string Cmnd = "FETCHMAIL ";
            Cmnd += "QUEFETCH ";
            // A literal uid takes the slot where MSGFETCH sends a real message id, which keeps the
            // two layouts aligned.
            Cmnd += "uid ";            
            Cmnd += AccountNameText + " ";
            Cmnd += AccountNameHash + " ";
            // Enums travel as their integer values, so reordering or renumbering an enum changes
            // what the server receives.
            Cmnd += Convert.ToInt32(AccountType).ToString() + " ";
            Cmnd += host + " ";
            Cmnd += port.ToString() + " ";
            Cmnd += user + " ";
            Cmnd += password + " ";
            Cmnd += Convert.ToInt32(LoginType).ToString() + " ";
            Cmnd += Convert.ToInt32(SSLmode).ToString() + " ";
            Cmnd += MaxEmails.ToString() + " ";
            Cmnd += NumLines.ToString() + " ";//MAX NUMBER OF LINES ASSIGNED TO MESSAGE BODY FOR SPAM PROCESSING
            // The idle flag comes first, then the new-mail-only flag, each as 1 or 0.
            if (UseIdleMode)
                Cmnd += "1 ";
            else
                Cmnd += "0 ";
            if (NewMailOnly)
                Cmnd += "1 ";
            else
                Cmnd += "0 ";
            Cmnd += "1 ";
            Cmnd += ((int)OptionBits).ToString() + " ";

            string imaps = "";            
            int ParamCount = 0;

            // Each child of the IMAP element contributes its inner XML with spaces as '#', and the
            // child count goes in front. The GetIMAPxml template yields a count of 2, then INBOX,
            // then an empty field for FOLDER. Without an IMAP element the count is 0 and nothing
            // follows.
            if (AddXml.SelectSingleNode("IMAP") != null)
            {
                XmlNodeList IMAPnodes = AddXml.SelectSingleNode("IMAP").ChildNodes;
                foreach (XmlNode childnode in IMAPnodes)
                {
                    string s = childnode.InnerXml;
                    imaps += s.Replace(' ','#') + " ";                    
                }
                ParamCount = IMAPnodes.Count;
            }

            Cmnd += ParamCount + " ";
            Cmnd += imaps;
            return m_CmndSock.SendCmnd(Cmnd);

        }//EOM
        #endregion


        #region FETCH MESSAGE

        /// <summary>
        /// POP3 single-message fetch. It is serialised by the static fetch mutex and sent with an
        /// empty IMAP document, so no folder fields follow.
        /// </summary>
        public string DoPOP3fetchMessage
        (
          string uid,
          string AccountNameText,
          string AccountNameHash,
          string host,
          int port,
          string user,
          string password,
          eLoginType LoginType,
          eSSLmode SSLmode,
          bool AutoWash,
          int NumLines,
          eOptionBits OptionBits
         )
        {
            m_FetchMutex.WaitOne();
            try
            {
                XmlDocument doc = new XmlDocument();
                return DoFetchMessage(
                                            uid,
                                            AccountNameText,
                                            AccountNameHash,
                                            eAccountType.ePOP3,
                                            host,
                                            port,
                                            user,
                                            password,
                                            LoginType,
                                            SSLmode,
                                            NumLines,
                                            AutoWash,
                                            OptionBits,
                                            doc
                                           );
            }
            finally
            {
                m_FetchMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// IMAP single-message fetch; AddXml supplies the folder fields.
        /// </summary>
        public string DoIMAPfetchMessage
        (
          string uid,
          string AccountNameText,
          string AccountNameHash,
          string host,
          int port,
          string user,
          string password,
          eLoginType LoginType,
          eSSLmode SSLmode,
          bool AutoWash,
          int NumLines,
          eOptionBits OptionBits,
          XmlDocument AddXml
         )
        {
            m_FetchMutex.WaitOne();
            try
            {
                return DoFetchMessage(
                                          uid,
                                          AccountNameText,
                                          AccountNameHash,
                                          eAccountType.eIMAP4,
                                          host,
                                          port,
                                          user,
                                          password,
                                          LoginType,
                                          SSLmode,
                                           NumLines,
                                          AutoWash,
                                          OptionBits,
                                          AddXml
                     );
            }
            finally
            {
                m_FetchMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Builds FETCHMAIL MSGFETCH for one message id. It shares the field layout of
        /// QueFetchAccount up to the SSL mode, then sends a zero fetch count, the line limit, two
        /// zero slots, the AutoWash flag, the option bits and the IMAP fields.
        /// </summary>
        private string DoFetchMessage
               (
                 string uid,
                 string AccountNameText,
                 string AccountNameHash,
                 eAccountType AccountType,
                 string host,
                 int port,
                 string user,
                 string password,
                 eLoginType LoginType,
                 eSSLmode SSLmode,
                 int NumLines,
                 bool AutoWash,
                 eOptionBits OptionBits,
                 XmlDocument AddXml
                )
        {
            // Same trimming and underscore replacement as QueFetchAccount.
            AccountNameText = AccountNameText.Trim();
            AccountNameText = AccountNameText.Replace(' ', '_');
            AccountNameHash = AccountNameHash.Trim();
            AccountNameHash = AccountNameHash.Replace(' ', '_');

            //IMPORTANT: user stored as Base64 to avoid issues
            //with illegal characters interfering with protocol delimiter(s)
            user = ToBase64String(user.Trim());
            password = ToBase64String(password.Trim());

            int fetchcount = 0; //ALWAYS ZERO
            API_Logger(Application.ProductName,
                       eLogLevel.info,
                       "MSGFETCH" + " " +
                        AccountNameText + " " +
                        host + " " +
                        user + "  " +
                        LoginType.ToString() + " " +
                        SSLmode.ToString()
                       );

            string Cmnd = "FETCHMAIL ";
            Cmnd += "MSGFETCH ";
            Cmnd += uid + " ";
            Cmnd += AccountNameText + " ";
            Cmnd += AccountNameHash + " ";
            Cmnd += Convert.ToInt32(AccountType).ToString() + " ";
            Cmnd += host + " ";
            Cmnd += port.ToString() + " ";
            Cmnd += user + " ";
            Cmnd += password + " ";
            Cmnd += Convert.ToInt32(LoginType).ToString() + " ";
            Cmnd += Convert.ToInt32(SSLmode).ToString() + " ";
            Cmnd += fetchcount.ToString() + " ";
            Cmnd += NumLines.ToString() + " ";//MAX NUMBER OF LINES ASSIGNED TO MESSAGE BODY FOR SPAM PROCESSING            
            Cmnd += "0 ";//CLEAR PREVIOUS UIDS LIST
            Cmnd += "0 ";//MAX EMAILS ZERO!!
            // AutoWash fills the slot in which QueFetchAccount always sends 1.
            if (AutoWash)
                Cmnd += "1 ";
            else
                Cmnd += "0 ";
            Cmnd += ((int)OptionBits).ToString() + " ";

            string imaps = "";
            int ParamCount = 0;

            // Same IMAP suffix as QueFetchAccount: a count, then one '#'-encoded field per child.
            if (AddXml.SelectSingleNode("IMAP") != null)
            {
                XmlNodeList IMAPnodes = AddXml.SelectSingleNode("IMAP").ChildNodes;
                foreach (XmlNode childnode in IMAPnodes)
                {
                    string s = childnode.InnerXml;
                    imaps += s.Replace(' ', '#') + " ";
                }
                ParamCount = IMAPnodes.Count;
            }

            Cmnd += ParamCount + " ";
            Cmnd += imaps;
            return m_CmndSock.SendCmnd(Cmnd);


        }//EOM
        #endregion


        /// <summary>
        /// Returns a fresh template with ROOTFOLDER set to INBOX and an empty FOLDER. FOLDER can be
        /// filled in before the document is passed to an IMAP method, and child order decides field
        /// order in the command.
        /// </summary>
        public XmlDocument GetIMAPxml()
        { 
            XmlDocument doc = new XmlDocument();
            string s = "";
            s += "<IMAP>";
            s += "<ROOTFOLDER>INBOX</ROOTFOLDER>";
            s += "<FOLDER></FOLDER>";
            s += "</IMAP>";
            doc.LoadXml(s);
            return doc;
        }

        #region TEST ACCOUNT
        /// -------------------------------------------------------------------
        /// <summary>
        /// Method to test a single account
        /// </summary>
        /// <param name="AccountNameText">Name to identiy account in human readable form</param> 
        /// <param name="AccountNameHash">Name to identiy account in hash</param> 
        /// <param name="host">Name of host</param>
        /// <param name="port">IP-port of host</param>
        /// <param name="user">User name</param>
        /// <param name="password">Password</param>
        /// <param name="LoginType">The login style USER/PASS AUTH etc</param>
        /// <param name="SSLmode">Unsecure/Secure or Specified On port</param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public string TestAccount
        (
          string AccountNameText,
          string AccountNameHash,
          eAccountType AccountType,
          string host,
          int port,
          string user,
          string password,
          eLoginType LoginType,
          eSSLmode SSLmode
        )
        {
            // Defaults the folder argument to "Inbox".
            return TestAccount(
                    AccountNameText,
                    AccountNameHash,
                    AccountType,
                    host,
                    port,
                    user,
                    password,
                    LoginType,
                    SSLmode,
                    "Inbox");
        }

        /// <summary>
        /// Sends TESTACCOUNT TEST with a 20-second timeout. Only the password is Base64-encoded
        /// here; the user name goes out exactly as passed, whereas the fetch and delete commands
        /// trim and encode it. The folder name is not '#'-encoded.
        /// </summary>
        public string TestAccount
        (
          string AccountNameText,
          string AccountName,
          eAccountType AccountType,
          string host,
          int port,
          string user,
          string password,
          eLoginType LoginType,
          eSSLmode SSLmode,
          string Inbox
        )
        {
            AccountNameText = AccountNameText.Trim();
            AccountNameText = AccountNameText.Replace(' ', '_');
            AccountName = AccountName.Trim();
            AccountName = AccountName.Replace(' ', '_');

            //IMPORTANT: password stored as Base64 to avoid issues
            //with illegal characters interfering with protocol delimiter(s)
            password = ToBase64String(password.Trim());
                    
            string Cmnd = "TESTACCOUNT ";
            Cmnd += "TEST ";
            Cmnd += AccountNameText + " ";
            Cmnd += AccountName + " ";
            Cmnd += Convert.ToInt32(AccountType).ToString() + " ";
            Cmnd += host + " ";
            Cmnd += port.ToString() + " ";
            Cmnd += user + " ";
            Cmnd += password + " ";
            Cmnd += Convert.ToInt32(LoginType).ToString() + " ";
            Cmnd += Convert.ToInt32(SSLmode).ToString() + " ";
            Cmnd += Inbox + " ";
            return m_CmndSock.SendCmnd(Cmnd,20000);

        }//EOM
        #endregion // TEST ACCOUNT

        #region GET POP3 UID LIST


        /// -------------------------------------------------------------------
        /// <summary>
        /// Method to query the UID's for a single account
        /// </summary>
        /// <param name="host">Name of host</param>
        /// <param name="port">IP-port of host</param>
        /// <param name="user">User name</param>
        /// <param name="password">Password</param>
        /// <param name="LoginType">The login style USER/PASS AUTH etc</param>
        /// <param name="SSLmode">Unsecure/Secure or Specified On port</param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public string GetUIDlist
        (
          string AccountNameText,
          string AccountName,
          eAccountType AccountType,
          string host,
          int port,
          string user,
          string password,
          eLoginType LoginType,
          eSSLmode SSLmode
         )
        {
            // Defaults the folder argument to "Inbox".
            return GetUIDlist(
                    AccountNameText,
                    AccountName,
                    AccountType,
                    host,
                    port,
                    user,
                    password,
                    LoginType,
                    SSLmode,
                    "Inbox");
        }

        /// <summary>
        /// Same field layout as TestAccount under the GETUIDLIST verb, with the same 20-second
        /// timeout and the same raw user field.
        /// </summary>
        public string GetUIDlist
        (
          string AccountNameText,
          string AccountName,
          eAccountType AccountType,
          string host,
          int port,
          string user,
          string password,
          eLoginType LoginType,
          eSSLmode SSLmode,
          string Inbox
        )
        {
            AccountNameText = AccountNameText.Trim();
            AccountNameText = AccountNameText.Replace(' ', '_');
            AccountName = AccountName.Trim();
            AccountName = AccountName.Replace(' ', '_');

            //IMPORTANT: password stored as Base64 to avoid issues
            //with illegal characters interfering with protocol delimiter(s)
            password = ToBase64String(password.Trim());
            
            string Cmnd = "TESTACCOUNT ";
            Cmnd += "GETUIDLIST ";
            Cmnd += AccountNameText + " ";
            Cmnd += AccountName + " ";
            Cmnd += Convert.ToInt32(AccountType).ToString() + " ";
            Cmnd += host + " ";
            Cmnd += port.ToString() + " ";
            Cmnd += user + " ";
            Cmnd += password + " ";
            Cmnd += Convert.ToInt32(LoginType).ToString() + " ";
            Cmnd += Convert.ToInt32(SSLmode).ToString() + " ";
            Cmnd += Inbox + " ";
            return m_CmndSock.SendCmnd(Cmnd,20000);
        }//EOM

        /// <summary>
        /// Lists IMAP folders below RootFolder. The account type is fixed to IMAP4, and RootFolder
        /// gets '#' for spaces.
        /// </summary>
        public string GetIMAPfolders
        (
          string AccountNameText,
          string AccountName,
          string host,
          int port,
          string user,
          string password,
          eLoginType LoginType,
          eSSLmode SSLmode,
          string RootFolder
         )
        {
            AccountNameText = AccountNameText.Trim();
            AccountNameText = AccountNameText.Replace(' ', '_');
            AccountName = AccountName.Trim();
            AccountName = AccountName.Replace(' ', '_');

            //IMPORTANT: password stored as Base64 to avoid issues
            //with illegal characters interfering with protocol delimiter(s)
            password = ToBase64String(password.Trim());

            string Cmnd = "TESTACCOUNT ";
            Cmnd += "IMAPFOLDERS ";
            Cmnd += AccountNameText + " ";
            Cmnd += AccountName + " ";
            Cmnd += Convert.ToInt32(eAccountType.eIMAP4).ToString() + " ";
            Cmnd += host + " ";
            Cmnd += port.ToString() + " ";
            Cmnd += user + " ";
            Cmnd += password + " ";
            Cmnd += Convert.ToInt32(LoginType).ToString() + " ";
            Cmnd += Convert.ToInt32(SSLmode).ToString() + " ";
            Cmnd += RootFolder.Replace(' ', '#') + " ";
            string response = m_CmndSock.SendCmnd(Cmnd, 20000);
            // The reply is parsed only as a check. A reply that is not well-formed XML throws
            // XmlException here instead of being returned; a valid one is returned as the raw
            // string.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);
            return response;
        }//EOM

        #endregion // GET POP3 UID LIST

        #region DELETE POP3 EMAIL

        //BUILD XML DOCUMENT THE EMAILS TO DELETE.  
        public void InitDeletetionList()
        {
            // RemoveAll drops the old root as well as its children, so the DELETE root is added
            // again. StartApi calls this, and the Add and Clear methods depend on the root
            // existing.
            m_DeletetionListItemsMutex.WaitOne();
            m_DelListXml.RemoveAll();
            XmlElement el = m_DelListXml.CreateElement("DELETE");
            m_DelListXml.AppendChild(el);
            m_DeletetionListItemsMutex.ReleaseMutex();
        }//EOM
        
        /// -------------------------------------------------------------------
        /// <summary>
        /// 
        /// </summary>
        /// <param name="AccountName"></param>
        /// <param name="UID"></param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public bool AddMessageToDeletetionList(string AccountName, string UID,eDeleteReason Reason)
        {
            // Appends one UID with its numeric Reason under the account's element, creating that
            // element on first use. The name is upper-cased, trimmed and has spaces turned into
            // underscores, so " my acct " and "MY ACCT" both map to DELETE/MY_ACCT. Duplicate UIDs
            // are kept. A name that is not a valid XML element name makes the lookup or the
            // creation throw, and the exception reaches the caller after the mutex is released.
            m_DeletetionListItemsMutex.WaitOne();
            try
            {
                string IdentUpper = AccountName.ToUpper().Trim();
                IdentUpper = IdentUpper.Replace(' ', '_');

                if (m_DelListXml.SelectSingleNode("DELETE/" + IdentUpper) == null)
                {
                    XmlElement elm = m_DelListXml.CreateElement(IdentUpper);
                    m_DelListXml.DocumentElement.AppendChild(elm);
                }
                XmlNode parent = m_DelListXml.SelectSingleNode("DELETE/" + IdentUpper);
                XmlElement el = m_DelListXml.CreateElement("UID");
                parent.AppendChild(el);
                el.InnerText = UID;
                el.SetAttribute("Reason",Convert.ToInt32(Reason).ToString());
             }
             catch (Exception ex)
             {
                 throw ex;
             }
            finally
            {
                m_DeletetionListItemsMutex.ReleaseMutex();
            }
            // Always true on return; failures surface only as exceptions.
            return true;
        }//EOM

        /// <summary>
        /// Removes the account elements but keeps the DELETE root, so adding can continue.
        /// InitDeletetionList must have run first.
        /// </summary>
        public void ClearDeletetionList()
        {
            m_DeletetionListItemsMutex.WaitOne();
            m_DelListXml.DocumentElement.RemoveAll();
            m_DeletetionListItemsMutex.ReleaseMutex();
        }

        //Used to shows dialog boxes in the forms client on delete op.
        public XmlDocument DeletetionList
        {
            // Hands out the live document, not a copy. The mutex covers only fetching the
            // reference, and the caller's later reads and edits are not covered by it.
            get 
            {
                XmlDocument list;
                m_DeletetionListItemsMutex.WaitOne();
                list = m_DelListXml;
                m_DeletetionListItemsMutex.ReleaseMutex();
                return list;
            }
        }

        /// -------------------------------------------------------------------
        /// <summary>
        /// Method to delete the messages in the deletion list from an account
        /// </summary>
        /// <param name="host">Name of host</param>
        /// <param name="port">IP-port of host</param>
        /// <param name="user">User name</param>
        /// <param name="password">Password</param>
        /// <param name="LoginType">The login style USER/PASS AUTH etc</param>
        /// <param name="SSLmode">Unsecure/Secure or Specified On port</param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public string DeleteEmails
        (
          string AccountText,
          string AccountHash,
          eAccountType AccountType,
          string host,
          int port,
          string user,
          string password,
          eLoginType LoginType,
          eSSLmode SSLmode,
          eOptionBits OptionBits
        )
        {
            // Builds DELETEMAIL with the account fields and Base64 credentials, then appends each
            // UID queued for this account as uid_reason, e.g. UID 123 with reason 2 becomes
            // "123_2". The queue is looked up by AccountHash upper-cased, so entries must have
            // been added with that hash as the account name. The list is not emptied after
            // sending.
            AccountText = AccountText.Trim();
            AccountText = AccountText.Replace(' ', '_');
            AccountHash = AccountHash.Trim();
            AccountHash = AccountHash.Replace(' ', '_');

            //IMPORTANT: user stored as Base64 to avoid issues
            //with illegal characters interfering with protocol delimiter(s)
            user = ToBase64String(user.Trim());
            password = ToBase64String(password.Trim());
            
            StringBuilder Cmnd = new StringBuilder();

            Cmnd.Append("DELETEMAIL ");
            
            Cmnd.Append(AccountText + " ");
            Cmnd.Append(AccountHash + " ");
            Cmnd.Append(Convert.ToInt32(AccountType).ToString() + " ");
            Cmnd.Append(host + " ");
            Cmnd.Append(port.ToString() + " ");
            Cmnd.Append(user + " ");
            Cmnd.Append(password + " ");
            Cmnd.Append(Convert.ToInt32(LoginType).ToString() + " ");
            Cmnd.Append(Convert.ToInt32(SSLmode).ToString() + " ");
            Cmnd.Append(((int)OptionBits).ToString() + " ");

            // The mutex covers only reading the list. The send below runs after release, so other
            // threads can queue more deletions meanwhile.
            m_DeletetionListItemsMutex.WaitOne();



            string Ident = AccountHash.ToUpper().Trim();
            XmlNodeList nodes = m_DelListXml.SelectNodes("DELETE/" + Ident + "/UID");
            foreach (XmlNode node in nodes)
                Cmnd.Append(node.InnerText + "_" + node.Attributes.GetNamedItem("Reason").Value + " ");
            // An extra space closes the UID run, so the command ends in two spaces.
            Cmnd.Append(" ");
            string cmnd = Cmnd.ToString();
            m_DeletetionListItemsMutex.ReleaseMutex();


            return m_CmndSock.SendCmnd(cmnd);





        }//EOM
        #endregion // DELETE POP3 EMAIL


        #region DELETE EMAIL FROM CACHE AND RECYCLE BIN


        /// <summary>
        /// Rejects an empty UID or account name with an exception before sending. It then uses the
        /// command socket's SendCmnd2 with a 10-second timeout, and the values are not encoded.
        /// </summary>
        public string GetCachedEmail(string UID, string AccountName)
        {
            if (UID == "")
                throw new Exception("Empty UID in GetCachedEmail");
            if (AccountName == "")
                throw new Exception("Empty AccountName in GetCachedEmail");

             
            string Cmnd = "GETCACHEDEMAIL MSG " + UID + " " + AccountName;

            return m_CmndSock.SendCmnd2(Cmnd, 10000);
        }

        /// <summary>
        /// Same request with the WORDS subcommand, but without the empty checks, through the normal
        /// send method and with a 30-second timeout.
        /// </summary>
        public string GetCachedWords(string UID, string AccountName)
        {
            string Cmnd = "GETCACHEDEMAIL WORDS " + UID + " " + AccountName;
            return m_CmndSock.SendCmnd(Cmnd,30000);
        }

        /// <summary>
        /// Shares the static fetch mutex, so the abort is sent only after any fetch command already
        /// in flight has returned.
        /// </summary>
        public string AbortMailActions()
        {
            m_FetchMutex.WaitOne();
            string Cmnd = "ABORTMAILACTIONS ALL ";

            string ret = m_CmndSock.SendCmnd(Cmnd);
            m_FetchMutex.ReleaseMutex();
            return ret;
        }

        public string AbortMailActionsKillThreads()
        {
            m_FetchMutex.WaitOne();

            // The kind is fixed to FETCH, so the command always reads "ABORTMAILACTIONS KILL FETCH
            // ". Of the branches below, only the one that resets the fetch thread counter runs.
            string com = "FETCH";
            string Cmnd = "ABORTMAILACTIONS KILL " + com.ToUpper() + " ";

            string ret = m_CmndSock.SendCmnd(Cmnd);
            m_FetchMutex.ReleaseMutex();
            // Counters are reset locally after the mutex is released, whatever the reply says.
            if (com.ToUpper() == "ALL")
            {
                MWPevents.ResetFetchThreadCount();
                MWPevents.ResetWashThreadCount();
            }
            else if (com.ToUpper() == "FETCH")
            {
                MWPevents.ResetFetchThreadCount();
                
            }
            else if (com.ToUpper() == "WASH")
            { 
                MWPevents.ResetWashThreadCount();
            }
            return ret;
        }



        /// <summary>
        /// Variant that aborts only FETCH actions; like every abort, it waits on the static fetch
        /// mutex.
        /// </summary>
        public string AbortFetchMailActions()
        {
            m_FetchMutex.WaitOne();
            string Cmnd = "ABORTMAILACTIONS FETCH ";

            string ret = m_CmndSock.SendCmnd(Cmnd);
            m_FetchMutex.ReleaseMutex();
            return ret;
        }

        /// <summary>
        /// FETCHWASH variant, under the same mutex.
        /// </summary>
        public string AbortFetchAndWashMailActions()
        {
            m_FetchMutex.WaitOne();
            string Cmnd = "ABORTMAILACTIONS FETCHWASH ";

            string ret = m_CmndSock.SendCmnd(Cmnd);
            m_FetchMutex.ReleaseMutex();
            return ret;
        }

        /// <summary>
        /// SEND variant. It uses the fetch mutex as well, so it queues behind fetch commands.
        /// </summary>
        public string AbortSendMailActions()
        {
            m_FetchMutex.WaitOne();
            string Cmnd = "ABORTMAILACTIONS SEND ";

            string ret = m_CmndSock.SendCmnd(Cmnd);
            m_FetchMutex.ReleaseMutex();
            return ret;
        }

        /// <summary>
        /// DELETE variant, also under the fetch mutex.
        /// </summary>
        public string AbortDeleteMailActions()
        {
            m_FetchMutex.WaitOne();
            string Cmnd = "ABORTMAILACTIONS DELETE ";

            string ret = m_CmndSock.SendCmnd(Cmnd);
            m_FetchMutex.ReleaseMutex();
            return ret;
        }

        #endregion // DELETE EMAIL FROM CACHE AND RECYCLE BIN

        #region SET FRIENDS LIST
        /// -------------------------------------------------------------------
        /// <summary>
        /// 
        /// </summary>
        /// <param name="EmailAddress"></param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public string AddFriend(
                           string EmailAddress
                           )
        {
            // Addresses shorter than four characters, such as "a@b", are answered locally with a
            // RESPONSE element holding FALSE and never reach the server. Spaces become '#', and
            // the subcommand is sent as eFriendsCommand's integer value.
            if (EmailAddress.Length < 4)
                return "<RESPONSE>FALSE</RESPONSE>";

            EmailAddress = EmailAddress.Replace(' ', '#');

            string Cmnd = "FRIENDSLIST " + (int)eFriendsCommand.eAddFriend + " " +
                           EmailAddress;
            return m_CmndSock.SendCmnd(Cmnd);
        }

        /// -------------------------------------------------------------------
        /// <summary>
        /// 
        /// </summary>
        /// <param name="EmailAddress"></param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public string FindFriend(string EmailAddress)
        {
            // Same local length check and '#' encoding; the lookup gets a 10-second timeout.
            if (EmailAddress.Length < 4)
                return "<RESPONSE>FALSE</RESPONSE>";

            EmailAddress = EmailAddress.Replace(' ', '#');

            string Cmnd = "FRIENDSLIST " + (int)eFriendsCommand.eFindFriend + " " +
                           EmailAddress;

            return m_CmndSock.SendCmnd(Cmnd,10000);
        }

        /// -------------------------------------------------------------------
        /// <summary>
        /// 
        /// </summary>
        /// <param name="EmailAddress"></param>
        /// <param name="NewEmailAddress"></param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public string EditFriend
        (
            string EmailAddress,
            string NewEmailAddress
                           )
        {
            // Both the old and the new address must be at least four characters; if either is
            // shorter, FALSE is returned locally.
            if (EmailAddress.Length < 4)
                return "<RESPONSE>FALSE</RESPONSE>";

            if (NewEmailAddress.Length < 4)
                return "<RESPONSE>FALSE</RESPONSE>";

            EmailAddress = EmailAddress.Replace(' ', '#');
            NewEmailAddress = NewEmailAddress.Replace(' ', '#');

            string Cmnd = "FRIENDSLIST " + (int)eFriendsCommand.eEditFriend + " " +
                           EmailAddress + " " + NewEmailAddress;

            return m_CmndSock.SendCmnd(Cmnd);
        }

        /// -------------------------------------------------------------------
        /// <summary>
        /// 
        /// </summary>
        /// <param name="EmailAddress"></param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public string DeleteFriend(string EmailAddress)
        {
            // Same validation and encoding as AddFriend, under the delete subcommand.
            if (EmailAddress.Length < 4)
                return "<RESPONSE>FALSE</RESPONSE>";

            EmailAddress = EmailAddress.Replace(' ', '#');

            string Cmnd = "FRIENDSLIST " + (int)eFriendsCommand.eDeleteFriend + " " +
                           EmailAddress;
            return m_CmndSock.SendCmnd(Cmnd);
        }//EOM

        /// -------------------------------------------------------------------
        /// <summary>
        /// This function will clear the entire friends list form the
        /// DataBase
        /// </summary>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public string PurgeFriendlist()
        {
            // Sends only the subcommand code with no trailing space. The MaxCount and MaxDays
            // variants append a keyword and a number to the same code.
            string Cmnd = "FRIENDSLIST " + (int)eFriendsCommand.ePurgeFriendsList;
            
            return m_CmndSock.SendCmnd(Cmnd);
        }

        /// -------------------------------------------------------------------
        /// <summary>
        /// This function will clear the FriendsList such that the total
        /// number of entries will be no greater than MaxCount specied.
        /// </summary>
        /// <param name="MaxCount"></param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public string PurgeFriendlistMaxCount(int MaxCount)
        {
            // A limit of 500, for example, appends " MAXCOUNT 500" after the purge code.
            string Cmnd = "FRIENDSLIST " + (int)eFriendsCommand.ePurgeFriendsList;
            Cmnd += " MAXCOUNT " + MaxCount.ToString();

            return m_CmndSock.SendCmnd(Cmnd);
        }

        /// -------------------------------------------------------------------
        /// <summary>
        /// This function will clear the FriendsList such that the total
        /// number of entries will be no olderthan MaxDays specied.
        /// </summary>
        /// <param name="MaxDays"></param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public string PurgeFriendlistMaxDays(int MaxDays)
        {
            // Appends " MAXDAYS n" after the same purge code.
            string Cmnd = "FRIENDSLIST " + (int)eFriendsCommand.ePurgeFriendsList;
            Cmnd += " MAXDAYS " + MaxDays.ToString();

            return m_CmndSock.SendCmnd(Cmnd);
        }

        /// -------------------------------------------------------------------
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public XmlDocument GetFriendsList(int Page, int PageSize,string Pattern)
        {
            // Page, page size and pattern go out raw, in that order. The reply passes through the
            // LoadXml helper, so a non-XML reply comes back as an EXCEPTION document instead of
            // throwing.
            string Cmnd = "FRIENDSLIST " + (int)eFriendsCommand.eGetFriendsList + " " + 
                            Page.ToString() + " " + PageSize.ToString() + " " + Pattern;

            string xml = m_CmndSock.SendCmnd(Cmnd,20000);
            XmlDocument doc = new XmlDocument();
            LoadXml(doc,xml);
            return doc;
        }

        /// -------------------------------------------------------------------
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public XmlDocument ExportFriendsListToFile()
        {
            // Export takes no arguments; it has a 20-second timeout and the same EXCEPTION
            // fallback.
            string Cmnd = "FRIENDSLIST " + (int)eFriendsCommand.eExportFriendsList;

            string xml = m_CmndSock.SendCmnd(Cmnd, 20000);
            XmlDocument doc = new XmlDocument();
            LoadXml(doc, xml);
            return doc;
        }


        /// <summary>
        /// The file name is sent unencoded, followed by 1 to append or 0 to replace. The wait uses
        /// WATCHDOG_TOUT_mS rather than a fixed number.
        /// </summary>
        public XmlDocument ImportFriendsListFromFile(string FileName, bool Append)
        {
            string Cmnd = "FRIENDSLIST " + (int)eFriendsCommand.eImportFriendsList  + " " +
                            FileName;

            if (Append)
                Cmnd += " 1";
            else
                Cmnd += " 0";

            string xml = m_CmndSock.SendCmnd(Cmnd, WATCHDOG_TOUT_mS);
            XmlDocument doc = new XmlDocument();
            LoadXml(doc, xml);
            return doc;
        }






        #endregion // SET FRIENDS LIST

        #region SET BLACKLIST
        /// -------------------------------------------------------------------
        /// <summary>
        /// 
        /// </summary>
        /// <param name="EmailAddress"></param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public string AddBlacked(
                           string EmailAddress
                           )
        {
            // Blacklist counterpart of AddFriend: under four characters it returns FALSE locally,
            // spaces become '#', and the subcommand comes from eBlacklistCommand.
            if (EmailAddress.Length < 4)
                return "<RESPONSE>FALSE</RESPONSE>";

            EmailAddress = EmailAddress.Replace(' ', '#');

            string Cmnd = "BLACKLIST " + (int)eBlacklistCommand.eAddBlacked + " "
                            +
                           EmailAddress;
            return m_CmndSock.SendCmnd(Cmnd);
        }

        /// -------------------------------------------------------------------
        /// <summary>
        /// 
        /// </summary>
        /// <param name="EmailAddress"></param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public string FindBlacked(string EmailAddress)
        {
            // Same checks as AddBlacked, with a 10-second lookup timeout.
            if (EmailAddress.Length < 4)
                return "<RESPONSE>FALSE</RESPONSE>";

            EmailAddress = EmailAddress.Replace(' ', '#');

            string Cmnd = "BLACKLIST " + (int)eBlacklistCommand.eFindBlackend + " " +
                           EmailAddress;

            return m_CmndSock.SendCmnd(Cmnd, 10000);
        }

        /// -------------------------------------------------------------------
        /// <summary>
        /// 
        /// </summary>
        /// <param name="EmailAddress"></param>
        /// <param name="NewEmailAddress"></param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public string EditBlacked
        (
            string EmailAddress,
            string NewEmailAddress
                           )
        {
            // Both addresses are checked for length before either is encoded.
            if (EmailAddress.Length < 4)
                return "<RESPONSE>FALSE</RESPONSE>";

            if (NewEmailAddress.Length < 4)
                return "<RESPONSE>FALSE</RESPONSE>";

            EmailAddress = EmailAddress.Replace(' ', '#');
            NewEmailAddress = NewEmailAddress.Replace(' ', '#');

            string Cmnd = "BLACKLIST " + (int)eBlacklistCommand.eEditBlackend + " " +
                           EmailAddress + " " + NewEmailAddress;

            return m_CmndSock.SendCmnd(Cmnd);
        }

        /// -------------------------------------------------------------------
        /// <summary>
        /// 
        /// </summary>
        /// <param name="EmailAddress"></param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public string DeleteBlacked(string EmailAddress)
        {
            // Same validation as AddBlacked, with the delete code.
            if (EmailAddress.Length < 4)
                return "<RESPONSE>FALSE</RESPONSE>";

            EmailAddress = EmailAddress.Replace(' ', '#');

            string Cmnd = "BLACKLIST " + (int)eBlacklistCommand.eDeleteBlacked + " " +
                           EmailAddress;
            return m_CmndSock.SendCmnd(Cmnd);
        }//EOM

        /// -------------------------------------------------------------------
        /// <summary>
        /// This function will clear the entire Blacklist from the
        /// DataBase
        /// </summary>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public string PurgeBlacklist()
        {
            // Purge with no arguments; the two variants below add MAXCOUNT or MAXDAYS.
            string Cmnd = "BLACKLIST " + (int)eBlacklistCommand.ePurgeBlackList;
            
            return m_CmndSock.SendCmnd(Cmnd);
        }

        /// -------------------------------------------------------------------
        /// <summary>
        /// This function will clear the Blacklist such that the total
        /// number of entries will be no greater than MaxCount specied.
        /// </summary>
        /// <param name="MaxCount"></param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public string PurgeBlacklistMaxCount(int MaxCount)
        {
            // Appends " MAXCOUNT n" after the purge code.
            string Cmnd = "BLACKLIST " + (int)eBlacklistCommand.ePurgeBlackList;
            Cmnd += " MAXCOUNT " + MaxCount.ToString();

            return m_CmndSock.SendCmnd(Cmnd);
        }

        /// -------------------------------------------------------------------
        /// <summary>
        /// This function will clear the Blacklist such that the total
        /// number of entries will be no olderthan MaxDays specied.
        /// </summary>
        /// <param name="MaxDays"></param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public string PurgeBlacklistMaxDays(int MaxDays)
        {
            // Appends " MAXDAYS n" after the purge code.
            string Cmnd = "BLACKLIST " + (int)eBlacklistCommand.ePurgeBlackList;
            Cmnd += " MAXDAYS " + MaxDays.ToString();

            return m_CmndSock.SendCmnd(Cmnd);
        }

        /// -------------------------------------------------------------------
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public XmlDocument GetBlackList(int Page, int PageSize, string Pattern)
        {
            // Same layout and EXCEPTION fallback as GetFriendsList.
            string Cmnd = "BLACKLIST " + (int)eBlacklistCommand.eGetBlackList + " " +
                            Page.ToString() + " " + PageSize.ToString() + " " + Pattern;

            string xml = m_CmndSock.SendCmnd(Cmnd,20000);
            XmlDocument doc = new XmlDocument();
            LoadXml(doc, xml);
            return doc;
        }

        /// -------------------------------------------------------------------
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public XmlDocument ExportBlackListToFile()
        {
            // Export with a 20-second timeout and the EXCEPTION fallback.
            string Cmnd = "BLACKLIST " + (int)eBlacklistCommand.eExportBlackList;

            string xml = m_CmndSock.SendCmnd(Cmnd, 20000);
            XmlDocument doc = new XmlDocument();
            LoadXml(doc, xml);
            return doc;
        }


        /// <summary>
        /// Same as the friends import: raw file name, then 1 to append or 0 to replace, with a
        /// WATCHDOG_TOUT_mS timeout.
        /// </summary>
        public XmlDocument ImportBlackListFromFile(string FileName, bool Append)
        {
            string Cmnd = "BLACKLIST " + (int)eBlacklistCommand.eImportBlackList + " " +
                            FileName;

            if (Append)
                Cmnd += " 1";
            else
                Cmnd += " 0";

            string xml = m_CmndSock.SendCmnd(Cmnd, WATCHDOG_TOUT_mS);
            XmlDocument doc = new XmlDocument();
            LoadXml(doc, xml);
            return doc;
        }

        #endregion // SET BLACKLIST

        #region SET RECYCLEBIN

        /// <summary>
        /// An empty account means all accounts and is sent as "*". The two trailing "*" fill the
        /// field and search-text slots that SearchRecycleBin fills with real values, so page 0 of
        /// 50 over every account reads "RECYCLEBIN f 0 50 * * * ".
        /// </summary>
        public XmlDocument GetRecycleBin(int Page,int PageSize, eRecycleBinAction RecycleBinFilter,string Account)
        {
            if (Account == "")
                Account = "*";

            string Cmnd = "RECYCLEBIN " + Convert.ToInt32(RecycleBinFilter).ToString()
                            + " " + Page.ToString() + " " + PageSize.ToString() + " "
                            + Account + " * * ";

            string xml = m_CmndSock.SendCmnd(Cmnd, WATCHDOG_TOUT_mS);
            XmlDocument doc = new XmlDocument();
            LoadXml(doc, xml);
            return doc;
        } //EOM

        /// <summary>
        /// Date form: eRecycleBinDateSearch is OR-ed into the filter, and both dates go out as
        /// year-month-day joined by hyphens, with the time of day dropped, ahead of the paging
        /// fields.
        /// </summary>
        public XmlDocument GetRecycleBin(DateTime StartDate,DateTime EndDate,int Page, int PageSize, eRecycleBinAction RecycleBinFilter, string Account)
        {
            if (Account == "")
                Account = "*";

            string StartStr = StartDate.ToString("yyyy-MM-dd");
            string EndStr = EndDate.ToString("yyyy-MM-dd");

            string Cmnd = "RECYCLEBIN " +
                Convert.ToInt32(RecycleBinFilter | eRecycleBinAction.eRecycleBinDateSearch).ToString()
                            + " " + 
                            StartStr + " " + EndStr + " " + 
                            Page.ToString() + " " + PageSize.ToString() + " "
                            + Account + " * * ";

            string xml = m_CmndSock.SendCmnd(Cmnd, WATCHDOG_TOUT_mS);
            XmlDocument doc = new XmlDocument();
            LoadXml(doc, xml);
            return doc;
        } //EOM

        /// <summary>
        /// Fixed, comma-separated list of names offered for the Field argument of SearchRecycleBin.
        /// </summary>
        public string SearchRecycleBinFieldList
        {
            get
            {
                return "from,to,subject,header,words,accountname,uid";
            }
        }

        /// <summary>
        /// Date-bounded search. It works like the dated GetRecycleBin, but the field name and
        /// search text replace the two "*" slots; the search text is not encoded.
        /// </summary>
        public XmlDocument SearchRecycleBin(DateTime StartDate, DateTime EndDate, int Page, int PageSize, eRecycleBinAction RecycleBinFilter, string Account,string Field, string SearchText)
        {
            if (Account == "")
                Account = "*";

            string StartStr = StartDate.ToString("yyyy-MM-dd");
            string EndStr = EndDate.ToString("yyyy-MM-dd");

            string Cmnd = "RECYCLEBIN " +
                Convert.ToInt32(RecycleBinFilter | eRecycleBinAction.eRecycleBinDateSearch).ToString()
                            + " " + 
                            StartStr + " " + EndStr + " " + 
                            Page.ToString() + " " + PageSize.ToString() + " "
                            + Account + " " + Field + " " + SearchText + " ";

            string xml = m_CmndSock.SendCmnd(Cmnd, WATCHDOG_TOUT_mS);
            XmlDocument doc = new XmlDocument();
            LoadXml(doc, xml);
            return doc;
        }


        /// <summary>
        /// Undated search; the filter is sent as given, without the date flag.
        /// </summary>
        public XmlDocument SearchRecycleBin(int Page, int PageSize, eRecycleBinAction RecycleBinFilter, string Account, string Field, string SearchText)
        {
            if (Account == "")
                Account = "*";

            string Cmnd = "RECYCLEBIN " + 
                            Convert.ToInt32(RecycleBinFilter).ToString()
                            + " " + Page.ToString() + " " + PageSize.ToString() + " "
                            + Account + " " + Field + " " + SearchText + " ";

            string xml = m_CmndSock.SendCmnd(Cmnd, WATCHDOG_TOUT_mS);
            XmlDocument doc = new XmlDocument();
            LoadXml(doc, xml);
            return doc;
        } //EOM




        /// <summary>
        /// Sends only the filter code and the account, with no paging and no trailing space; an
        /// empty account becomes "*".
        /// </summary>
        public XmlDocument EmptyRecycleBin(eRecycleBinAction DeletionFilter, string Account)
        {
            if (Account == "")
                Account = "*";

            string Cmnd = "RECYCLEBIN " +
                            Convert.ToInt32(DeletionFilter).ToString() + " " +
                            Account;

            string xml = m_CmndSock.SendCmnd(Cmnd, WATCHDOG_TOUT_mS);
            XmlDocument doc = new XmlDocument();
            LoadXml(doc, xml);
            return doc;
        }//EOM

        /// <summary>
        /// The action code comes first, and the caller's DeletionFilter goes in the second slot,
        /// followed by the trimmed and underscored account and the UID.
        /// </summary>
        public string RemoveRecycleBinItem(eRecycleBinAction DeletionFilter, string AccountName,string uid)
        {
            AccountName = AccountName.Trim();
            AccountName = AccountName.Replace(' ', '_');
            string Cmnd = "RECYCLEBIN ";
            //Always RecycleBinDeleteItem
            Cmnd += Convert.ToInt32(eRecycleBinAction.eRecycleBinDeleteItem).ToString() + " ";
            Cmnd += Convert.ToInt32(DeletionFilter).ToString() + " ";
            Cmnd += AccountName + " ";
            Cmnd += uid + " ";

            //10 secs                                        
            return m_CmndSock.SendCmnd(Cmnd, 10000);
        }

        /// <summary>
        /// Returns the live cache-removal document without taking its mutex.
        /// </summary>
        public XmlDocument RemoveCacheItemsXml()
        {
            return m_RemoveCacheItemsXml;
        }

        /// <summary>
        /// Resets the list to an empty UIDLIST root. StartApi calls it, and both Add overloads
        /// depend on the root.
        /// </summary>
        public void InitRemoveCacheItemsList()
        {
            m_RemoveCacheItemsMutex.WaitOne();
            m_RemoveCacheItemsXml.RemoveAll();

            XmlElement el = m_RemoveCacheItemsXml.CreateElement("UIDLIST");
            m_RemoveCacheItemsXml.AppendChild(el);
            m_RemoveCacheItemsMutex.ReleaseMutex();
        }//EOM

        /// <summary>
        /// Appends a UID and then an EXTRAXML element as siblings under UIDLIST, not nested.
        /// ExtraXml's root is deep-copied with ImportNode because a node cannot be appended to a
        /// different document, and an ExtraXml with no root leaves EXTRAXML empty.
        /// DoRemoveCacheItems sends only the UID elements.
        /// </summary>
        public bool AddToRemoveCacheItemsList(string uid,
                                               XmlDocument ExtraXml)
        {
            m_RemoveCacheItemsMutex.WaitOne();
            try
            {
          
                XmlNode parent = m_RemoveCacheItemsXml.SelectSingleNode("UIDLIST");
                XmlElement el;

                el = m_RemoveCacheItemsXml.CreateElement("UID");
                parent.AppendChild(el);
                el.InnerText = uid;

                el = m_RemoveCacheItemsXml.CreateElement("EXTRAXML");
                parent.AppendChild(el);
                if (ExtraXml.DocumentElement != null)
                    el.AppendChild(m_RemoveCacheItemsXml.ImportNode(ExtraXml.DocumentElement, true));


            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                m_RemoveCacheItemsMutex.ReleaseMutex();
            }
            return true;
        }//EOM

        
        /// <summary>
        /// UID-only form; no EXTRAXML sibling is added.
        /// </summary>
        public bool AddToRemoveCacheItemsList(string uid)
        {
            m_RemoveCacheItemsMutex.WaitOne();
            try
            {
                XmlNode parent = m_RemoveCacheItemsXml.SelectSingleNode("UIDLIST");
                XmlElement el = m_RemoveCacheItemsXml.CreateElement("UID");
                parent.AppendChild(el);
                el.InnerText = uid;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                m_RemoveCacheItemsMutex.ReleaseMutex();
            }
            return true;
        }//EOM

        /// -------------------------------------------------------------------
        /// <summary>
        /// Method to delete one or more messages from the recycle bin 
        /// </summary>
        /// <returns>RESponse doc</returns>
        /// -------------------------------------------------------------------
        public string DoRemoveCacheItems()
        {
            // Sends every queued UID after the eRecycleBinDeleteUIDlist code, e.g. UIDs 7 and 9
            // give "RECYCLEBIN n 7 9 ". The list is not cleared, so InitRemoveCacheItemsList has
            // to run before the next batch or those UIDs go out again.
            m_RemoveCacheItemsMutex.WaitOne();
            StringBuilder Cmnd = new StringBuilder();
            Cmnd.Append("RECYCLEBIN ");
            Cmnd.Append( Convert.ToInt32(eRecycleBinAction.eRecycleBinDeleteUIDlist).ToString() + " " );

            XmlNodeList nodes = m_RemoveCacheItemsXml.SelectNodes("UIDLIST/UID");
            foreach (XmlNode node in nodes)
                Cmnd.Append(node.InnerText + " ");

            m_RemoveCacheItemsMutex.ReleaseMutex();
            //Delete these uids from cache

            return m_CmndSock.SendCmnd(Cmnd.ToString());
        }//EOM

        /// -------------------------------------------------------------------
        /// <summary>
        /// Method to delete one or more messages from the cache
        /// The Accounts that you want to be in the cache being the list
        /// </summary>
        /// <returns>RESponse doc</returns>
        /// -------------------------------------------------------------------
        public string DoRemoveCacheAccountsOtherThanThese(List<string> AccountList)
        {
            // Sends the eDeleteAccountDataForAccounts code followed by each account name raw; an
            // empty list sends the code alone.
            m_RemoveCacheItemsMutex.WaitOne();
            StringBuilder Cmnd = new StringBuilder();
            Cmnd.Append("RECYCLEBIN ");
            Cmnd.Append( Convert.ToInt32(eRecycleBinAction.eDeleteAccountDataForAccounts).ToString() + " " );
            foreach (string item in AccountList)
                Cmnd.Append(item + " ");

            m_RemoveCacheItemsMutex.ReleaseMutex();

            return m_CmndSock.SendCmnd(Cmnd.ToString());
        }//EOM



        #endregion // SET RECYCLEBIN

        #region SET SEND MAIL

        /// <summary>
        /// Resets the send list to an empty SEND root. StartApi calls this before any
        /// AddMessageToSendMailList.
        /// </summary>
        public void InitSendMailList()
        {
            m_SendListXml.RemoveAll();
            XmlElement el = m_SendListXml.CreateElement("SEND");
            m_SendListXml.AppendChild(el);
        }//EOM

        /// -------------------------------------------------------------------
        /// <summary>
        /// 
        /// </summary>
        /// <param name="AccountName"></param>
        /// <param name="UID"></param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public bool AddMessageToSendMailList(string AccountName,string UID,string SendToEmailAddress,string SendFromEmailAddress)
        {
            // Appends a UID under the account's element, with the name upper-cased, trimmed and
            // underscored as for deletions, and keeps the recipient and sender as attributes for
            // SendCachedEmails.
            string IdentUpper = AccountName.ToUpper().Trim();
            IdentUpper = IdentUpper.Replace(' ', '_');

            if (m_SendListXml.SelectSingleNode("SEND/" + IdentUpper) == null)
            {                
                XmlElement elm = m_SendListXml.CreateElement(IdentUpper.ToUpper());
                m_SendListXml.DocumentElement.AppendChild(elm);                
            }
            XmlNode parent = m_SendListXml.SelectSingleNode("SEND/" + IdentUpper);
            XmlElement el = m_SendListXml.CreateElement("UID");
            parent.AppendChild(el);
            el.InnerText = UID;
            el.SetAttribute("sendto", SendToEmailAddress);
            // An empty sender is stored as "X", so every entry has three '#'-joined parts when
            // sent, e.g. "42#TO#X".
            if (SendFromEmailAddress == "")
                SendFromEmailAddress = "X";
            el.SetAttribute("sendfrom", SendFromEmailAddress);
             return true;
        }

        /// <summary>
        /// Empties the account elements but keeps the SEND root; InitSendMailList must have run
        /// first.
        /// </summary>
        public void ClearSendMailList()
        {
            m_SendListXml.DocumentElement.RemoveAll();
        }

        /// <summary>
        /// Returns the live send document, not a copy.
        /// </summary>
        public XmlDocument SendMailListXml
        {
            get
            {
                return m_SendListXml;
            }
        }

        /// <summary>
        /// Asks the server to clear its stored send queue; the local send list is left untouched.
        /// </summary>
        public string ClearMessageToSendMailList()
        {
            string Cmnd = "SENDMAIL ";
            Cmnd += "CLEAR ";
 
            //5 secs                                        
            return m_CmndSock.SendCmnd(Cmnd,5000);
 
        }

        //BYPASSES THE XML DOCUMENT FOR SENDING EMAILS, USED FOR SENDING EMAILS TO 
        //ADDRESSEES THAT ARE OUTSIDE OF MAILWASHER. 
        public string xBuildMessageForSendMailList(string EncodingType, string From,string To,string Subject,string cc,string bcc,string Body)
        {
            // Assembles a raw message: From, To, optional Cc and Bcc, Subject and a custom
            // encoding-type header carrying EncodingType, each ended by CRLF, then Body as given.
            // Any blank line between the headers and the body has to come from Body itself. An
            // empty From, To, Subject or Body throws.
            try
            {
                if (From == "")
                    throw new Exception("Empty From field");
                if (To == "")
                    throw new Exception("Empty To field");
                if (Subject == "")
                    throw new Exception("Empty Subject field");
                if (Body == "")
                    throw new Exception("Empty Body");

                StringBuilder s = new StringBuilder();
                s.Append("From: " + From + "\r\n");
                s.Append("To: " + To + "\r\n");
                if (cc != "")
                    s.Append("Cc: " + cc + "\r\n");
                if (bcc != "")
                    s.Append("Bcc: " + bcc + "\r\n");
                s.Append("Subject: " + Subject + "\r\n");
                s.Append("Fenrorex-Encoding-Type: " + EncodingType + "\r\n");
                s.Append(Body);
                string Reply = s.ToString();
                
                // Convert to UTF8 bytes.
                byte[] bytes = Encoding.UTF8.GetBytes(Reply);

                // Convert back to a string.
                Reply = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
            
                // The UTF-8 round trip returns well-formed text unchanged; an unpaired surrogate
                // would come back as the replacement character.
                return Reply;
            }
            catch (Exception ex)
            {
                // The error is logged with its source, then rethrown as a plain Exception carrying
                // only the message, so the original type and stack trace are not passed on.
                API_Logger(ex.Source.ToString(),eLogLevel.error,ex.Message);
                throw new Exception(ex.Message);
            }
        }//EOM

        //SEND SINGLE MSG
        public string AddMessageToSendMailList
        (          
          string AccountNameText,
          string SMTPaccountName,          
          string Email
        )
        {
            // Stores one complete message on the server. The names are trimmed and underscored,
            // and the whole message is Base64-encoded into a single field, with a 5-second
            // timeout.
            AccountNameText = AccountNameText.Trim();
            AccountNameText = AccountNameText.Replace(' ', '_');
            SMTPaccountName = SMTPaccountName.Trim();
            SMTPaccountName = SMTPaccountName.Replace(' ', '_');
            string Cmnd = "SENDMAIL ";
            Cmnd += "STORE ";
            Cmnd += AccountNameText + " ";
            Cmnd += SMTPaccountName + " ";
            Cmnd += ToBase64String(Email) + " ";

            //5 secs                                        
            return m_CmndSock.SendCmnd(Cmnd, 5000);
        }//EOM

        public string AddMessageToReportingList
        (          
          string AccountNameText,
          string SMTPaccountName,          
          string Email
        )
        {
            // Reporting counterpart of the STORE call above, with the same layout under REPORTING.
            AccountNameText = AccountNameText.Trim();
            AccountNameText = AccountNameText.Replace(' ', '_');
            SMTPaccountName = SMTPaccountName.Trim();
            SMTPaccountName = SMTPaccountName.Replace(' ', '_');

            string Cmnd = "REPORTING ";
            Cmnd += "STORE ";
            Cmnd += AccountNameText + " ";
            Cmnd += SMTPaccountName + " ";
            Cmnd += ToBase64String(Email) + " ";

            //5 secs                                        
            return m_CmndSock.SendCmnd(Cmnd, 5000);
        }//EOM



        /// <summary>
        /// Builds SENDMAIL SEND with the SMTP settings and Base64 user and password, which are not
        /// trimmed here. It then adds, for each queued entry, the account and a uid#sendto#sendfrom
        /// field, e.g. "MY_ACCT 42#TO#X". The local send list is not cleared afterwards.
        /// </summary>
        public string SendCachedEmails
        (          
          string AccountNameText,
          string SMTPaccountName,          
          string host,
          int port,
          string user,
          string password,          
          eLoginType LoginType,
          eSSLmode SSLmode,
          int MaxBatchSize
        )
        {
            AccountNameText = AccountNameText.Trim();
            AccountNameText = AccountNameText.Replace(' ', '_');
            SMTPaccountName = SMTPaccountName.Trim();
            SMTPaccountName = SMTPaccountName.Replace(' ', '_');

            string Cmnd = "SENDMAIL ";
            Cmnd += "SEND ";
            Cmnd += AccountNameText + " ";
            Cmnd += SMTPaccountName + " ";
            Cmnd += host + " ";
            Cmnd += port.ToString() + " ";
            Cmnd += ToBase64String(user) + " ";
            Cmnd += ToBase64String(password) + " ";
            Cmnd += Convert.ToInt32(LoginType).ToString() + " ";
            Cmnd += Convert.ToInt32(SSLmode).ToString() + " ";
            Cmnd += MaxBatchSize.ToString() + " ";

            XmlNodeList roots = m_SendListXml.SelectSingleNode("SEND").ChildNodes;
            foreach (XmlNode root in roots)
            {
                // Element names were already upper-cased when added, so ToUpper leaves them
                // unchanged and the path below finds the same element.
                string AccountName = root.Name.ToUpper();
                XmlNodeList nodes = m_SendListXml.SelectNodes("SEND/" + AccountName + "/UID");
                foreach (XmlNode node in nodes)
                {
                    string SendTo = node.Attributes.GetNamedItem("sendto").Value;
                    string SendFrom = node.Attributes.GetNamedItem("sendfrom").Value;
                    Cmnd += AccountName + " " + node.InnerText + "#" + SendTo + "#" + SendFrom + " ";
                }
            }

            //5 secs                                        
            return m_CmndSock.SendCmnd(Cmnd, 5000);        
        }

        /// <summary>
        /// Sends the messages the server already holds from STORE calls. Only the SMTP settings go
        /// out, with no local list.
        /// </summary>
        public string SendMailList
        (          
          string AccountNameText,
          string SMTPaccountName,          
          string host,
          int port,
          string user,
          string password,          
          eLoginType LoginType,
          eSSLmode SSLmode,
          int MaxBatchSize
        )
        {
            AccountNameText = AccountNameText.Trim();
            AccountNameText = AccountNameText.Replace(' ', '_');
            SMTPaccountName = SMTPaccountName.Trim();
            SMTPaccountName = SMTPaccountName.Replace(' ', '_');
            string Cmnd = "SENDMAIL ";
            Cmnd += "SENDSTORED ";
            Cmnd += AccountNameText + " ";
            Cmnd += SMTPaccountName + " ";
            Cmnd += host + " ";
            Cmnd += port.ToString() + " ";
            Cmnd += ToBase64String(user) + " ";
            Cmnd += ToBase64String(password) + " ";
            Cmnd += Convert.ToInt32(LoginType).ToString() + " ";
            Cmnd += Convert.ToInt32(SSLmode).ToString() + " ";
            Cmnd += MaxBatchSize.ToString() + " ";
      
            //5 secs                                        
            return m_CmndSock.SendCmnd(Cmnd,5000);
        }

        /// <summary>
        /// Reporting form of SENDSTORED, with Email Base64-encoded as the last field.
        /// </summary>
        public string SendReportList
        (          
          string AccountNameText,
          string SMTPaccountName,          
          string host,
          int port,
          string user,
          string password,          
          eLoginType LoginType,
          eSSLmode SSLmode,
          int MaxBatchSize,
          string Email
        )
        {
            AccountNameText = AccountNameText.Trim();
            AccountNameText = AccountNameText.Replace(' ', '_');
            SMTPaccountName = SMTPaccountName.Trim();
            SMTPaccountName = SMTPaccountName.Replace(' ', '_');
            string Cmnd = "REPORTING ";
            Cmnd += "SENDSTORED ";
            Cmnd += AccountNameText + " ";
            Cmnd += SMTPaccountName + " ";
            Cmnd += host + " ";
            Cmnd += port.ToString() + " ";
            Cmnd += ToBase64String(user) + " ";
            Cmnd += ToBase64String(password) + " ";
            Cmnd += Convert.ToInt32(LoginType).ToString() + " ";
            Cmnd += Convert.ToInt32(SSLmode).ToString() + " ";
            Cmnd += MaxBatchSize.ToString() + " ";
            Cmnd += ToBase64String(Email) + " ";
            //5 secs                                        
            return m_CmndSock.SendCmnd(Cmnd, 5000);
        }

        #endregion //SET SEND MAIL
                                  
        #region SET EXCLUTIONS LIST XML

        /// <summary>
        /// Clears the local exclusion list first, then asks the server to clear its own. A reply
        /// whose RESPONSE text is not ACK throws with a message naming active fetch threads as the
        /// cause, and the local list stays cleared in that case. A reply without a RESPONSE element
        /// throws a null reference.
        /// </summary>
        public string ClearExclutionListAll()
        {
            XmlDocument fdoc = new XmlDocument();

            m_ExclutionListMutex.WaitOne();
            m_ExclutionListXml.DocumentElement.RemoveAll();
            m_ExclutionListMutex.ReleaseMutex();

            string Cmnd = "EXCLUTIONS ";
            Cmnd += "CLEAR ";

            fdoc.LoadXml(m_CmndSock.SendCmnd(Cmnd, 20000));
            string response = fdoc.SelectSingleNode("RESPONSE").InnerXml;
            if (fdoc.SelectSingleNode("RESPONSE").InnerXml != "ACK")
                throw new Exception("CAN'T CHANGE EXCLUSTION LIST WHILE FETCH THREADS ARE ACTIVE " + response);
            return fdoc.OuterXml;
        }

        /// <summary>
        /// Local-only clear: the server's list is untouched, and the serialised, now childless
        /// EXCLUDE document is returned.
        /// </summary>
        public string ClearExclutionListXml()
        {
            m_ExclutionListMutex.WaitOne();
            m_ExclutionListXml.DocumentElement.RemoveAll();
            m_ExclutionListMutex.ReleaseMutex();
            return m_ExclutionListXml.OuterXml;
        }

        /// -------------------------------------------------------------------
        /// <summary>
        /// Used to shows dialog boxes in the forms client on wash op.
        /// </summary>
        /// -------------------------------------------------------------------
        public XmlDocument ExclutionListXml
        {
            // Returns the live document reference; the mutex covers only fetching it.
            get
            {
                XmlDocument list;
                m_ExclutionListMutex.WaitOne();
                list = m_ExclutionListXml;
                m_ExclutionListMutex.ReleaseMutex();
                return list;
            }
        }
        
        /// -------------------------------------------------------------------
        /// <summary>
        /// 
        /// </summary>
        /// -------------------------------------------------------------------
        public void InitExclutionListXml()
        {
            // Resets the list to an empty EXCLUDE root. StartApi calls it, and
            // AddMessageToExclutionXml needs the root.
            m_ExclutionListMutex.WaitOne();
            m_ExclutionListXml.RemoveAll();
            XmlElement el = m_ExclutionListXml.CreateElement("EXCLUDE");
            m_ExclutionListXml.AppendChild(el);            
            m_ExclutionListMutex.ReleaseMutex();
        }//EOM

        /// -------------------------------------------------------------------
        /// <summary>
        /// 
        /// </summary>
        /// <param name="UID"></param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public bool AddMessageToExclutionXml(string UID)
        {
            // Appends one UID; duplicates are kept, and each one is sent.
            m_ExclutionListMutex.WaitOne();            
            XmlNode parent = m_ExclutionListXml.SelectSingleNode("EXCLUDE");
            XmlElement el = m_ExclutionListXml.CreateElement("UID");
            parent.AppendChild(el);
            el.InnerText = UID;
            m_ExclutionListMutex.ReleaseMutex(); 
            return true;            
        }
        /// -------------------------------------------------------------------
        /// <summary>
        /// 
        /// </summary>
        /// -------------------------------------------------------------------
        public string SendAppendExclutions()
        {
            // Sends EXCLUTIONS APPEND followed by every queued UID, e.g. "EXCLUTIONS APPEND 5 8 ",
            // holding the mutex only while building. A reply other than ACK throws, and the local
            // list is not cleared either way.
            m_ExclutionListMutex.WaitOne();	
            StringBuilder Cmnd = new StringBuilder();
            Cmnd.Append("EXCLUTIONS ");
            XmlNodeList nodes = m_ExclutionListXml.SelectNodes("EXCLUDE/UID");
            Cmnd.Append("APPEND ");
            foreach (XmlNode node in nodes)
                Cmnd.Append(node.InnerText + " ");

            m_ExclutionListMutex.ReleaseMutex(); 

            XmlDocument fdoc = new XmlDocument();
            fdoc.LoadXml(m_CmndSock.SendCmnd(Cmnd.ToString(), 20000));
            string response = fdoc.SelectSingleNode("RESPONSE").InnerXml;
            if (fdoc.SelectSingleNode("RESPONSE").InnerXml != "ACK")
                throw new Exception("CAN'T CHANGE EXCLUSTION LIST WHILE FETCH THREADS ARE ACTIVE " + response);
            return fdoc.OuterXml;		

        }

        /// -------------------------------------------------------------------
        /// <summary>
        /// 
        /// </summary>
        /// -------------------------------------------------------------------
        public string SendRemoveExclutions()
        {
             // Same as SendAppendExclutions with REMOVE, over the same queued UIDs. Unless the
             // list is re-initialised, a remove batch resends the UIDs just appended.
             m_ExclutionListMutex.WaitOne();	
            StringBuilder Cmnd = new StringBuilder();
            Cmnd.Append("EXCLUTIONS ");
            XmlNodeList nodes = m_ExclutionListXml.SelectNodes("EXCLUDE/UID");
            Cmnd.Append("REMOVE ");
            foreach (XmlNode node in nodes)
                Cmnd.Append(node.InnerText + " ");

            m_ExclutionListMutex.ReleaseMutex(); 

            XmlDocument fdoc = new XmlDocument();
            fdoc.LoadXml(m_CmndSock.SendCmnd(Cmnd.ToString(), 20000));
            string response = fdoc.SelectSingleNode("RESPONSE").InnerXml;
            if (fdoc.SelectSingleNode("RESPONSE").InnerXml != "ACK")
                throw new Exception("CAN'T CHANGE EXCLUSTION LIST WHILE FETCH THREADS ARE ACTIVE " + response);
            return fdoc.OuterXml;
        }

        #endregion // SET EXCLUTIONS LIST XML

        #region SET GENERAL SETTINGS XML
        /// <summary>
        /// Fetches the settings with a 30-second timeout. The reply is parsed with
        /// XmlDocument.LoadXml directly, so a non-XML reply throws instead of giving an EXCEPTION
        /// document.
        /// </summary>
        public XmlDocument GetSettingXml()
        {
            XmlDocument doc = new XmlDocument();
            string Cmnd = "SETTINGS ";
            Cmnd += "GET ";
            string xml = m_CmndSock.SendCmnd(Cmnd,30000);
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>
        /// Writes the document to Setting.Xml first, then sends each non-comment child of SETTINGS
        /// as a name and value pair, with '#' for spaces. A SETTINGS element holding A = "x y", a
        /// comment and B = "1" gives "SETTINGS SET 2 A x#y B 1 ". A missing SETTINGS root throws a
        /// null reference after the file has been written.
        /// </summary>
        public string SetSettingXml(XmlDocument doc)
        {
            ToFile("Setting.Xml", doc.OuterXml);
            //ACKNOWLEDGEMENT REQUIRED            
            string Cmnd = "SETTINGS ";
            Cmnd += "SET ";
            string s = "";
            XmlNodeList nodes = doc.SelectSingleNode("SETTINGS").ChildNodes;
            int count = 0;

            foreach (XmlNode node in nodes)
            {
                if (node.NodeType != XmlNodeType.Comment)
                {
                    count++;
                    string n = node.Name;
                    s += n.Replace(' ', '#') + " ";
                    n = node.InnerXml;
                    s += n.Replace(' ', '#') + " ";

                }//eif
            }//efor
            // The count is the number of pairs sent, comments left out.
            Cmnd += count.ToString() + " ";
            Cmnd += s;            
            return m_CmndSock.SendCmnd(Cmnd,10000);
        }//EOM


        #endregion // SET GENERAL SETTINGS XML

        #region CACHE 

        /// <summary>
        /// Caches one message for the account. The message goes Base64 in one field, and the reply
        /// is parsed, which throws XmlException if it is not XML.
        /// </summary>
        public XmlDocument CacheEmail(string Account, string Email)
        {
            XmlDocument doc = new XmlDocument();
            string Cmnd = "CACHEMSG ";
            Cmnd += "EMAIL ";
            Cmnd += Account + " ";
            Cmnd += ToBase64String(Email) + " ";
            string xml = m_CmndSock.SendCmnd(Cmnd);
            doc.LoadXml(xml);
            return doc;
        }

        //DONT SEND IN SINGLE REQUEST, SINGLE REQUEST
        //AFTER EVERY 2 MB IS CONSUMING ALL MEMORY
        //INSTEAD RELY ON PERIODIC BATCH UPDATES
        //USING THE METHHODS PRECEDED WITH, INIT,ADD,DO
        public string DepricatedSetCachedXtra(string Account, string uid, XmlDocument doc)
        {
            string Cmnd = "CACHEMSG ";
            Cmnd += "SETXTRA ";
            Cmnd += Account + " ";
            Cmnd += uid + " ";
            // The XML is serialised as UTF-8 and then Base64, so its spaces and markup cannot
            // break the space-separated fields.
            string xml = doc.OuterXml;
            byte[] bytes = Encoding.UTF8.GetBytes(xml);
            Cmnd += Convert.ToBase64String(bytes) + " ";
            return m_CmndSock.SendCmnd(Cmnd);
        }

        /// <summary>
        /// An empty reply returns an empty document whose DocumentElement is null instead of
        /// throwing; any other non-XML reply throws.
        /// </summary>
        public XmlDocument GetCachedXtra(string Account, string uid)
        {
            XmlDocument doc = new XmlDocument();
            string Cmnd = "CACHEMSG ";
            Cmnd += "GETXTRA ";
            Cmnd += Account + " ";
            Cmnd += uid + " ";
            string xml = m_CmndSock.SendCmnd(Cmnd);
            if (xml != "")
                doc.LoadXml(xml);
            return doc;
        }//EOM

        /// <summary>
        /// DELXTRA with the raw account and UID.
        /// </summary>
        public string DeleteCachedXtra(string Account, string uid)
        {
            string Cmnd = "CACHEMSG ";
            Cmnd += "DELXTRA ";
            Cmnd += Account + " ";
            Cmnd += uid + " ";
            return m_CmndSock.SendCmnd(Cmnd);
        }

        /// <summary>
        /// Immediate single-message assignment. Unlike AddToAssignCorpusItemsList, neither name is
        /// trimmed or underscored; FilterAssign goes as its integer value, with a 20-second
        /// timeout.
        /// </summary>
        public string AssignToCorpus(string AccountText, string AccountHash, string uid, eFilterAssign FilterAssign)
        {

            string Cmnd = "FILTER ";
            Cmnd += "ASSIGN ";
            Cmnd += AccountText + " ";
            Cmnd += AccountHash + " ";
            Cmnd += uid + " ";
            Cmnd += Convert.ToInt32(FilterAssign).ToString() + " ";
            return m_CmndSock.SendCmnd(Cmnd,20000);
        }

        /// <summary>
        /// Here the test code comes before the account and UID, the reverse of most FILTER
        /// commands; 30-second timeout.
        /// </summary>
        public string FilterTest(string Account, string uid, eFilterTest FilterTest)
        {
            string Cmnd = "FILTER ";
            Cmnd += "TEST ";
            Cmnd += ((int)FilterTest).ToString() + " ";
            Cmnd += Account + " ";
            Cmnd += uid + " ";
            return m_CmndSock.SendCmnd(Cmnd, 30000);
        }

        /// <summary>
        /// Sends the account and one filter class. Every class but RBL adds a single "X" field,
        /// while RBL sends its deep-scan and exit-on-hit flags as 1 or 0, so deep scan on and exit
        /// off gives "FILTER FILTERSETTING ACCT RBL 1 0 ". A class not listed sends only the
        /// account.
        /// </summary>
        public string FilterSetOptions(string AccountName,FilterOptionsBase Setting)
        { 
            string Cmnd = "FILTER ";
            Cmnd += "FILTERSETTING ";
            Cmnd += AccountName + " ";
            switch (Setting.m_Class)
            { 
                case FilterOptionsClass.Bayes:
                    Cmnd += "BAYES ";
                    Cmnd += "X ";
                    break;
                case FilterOptionsClass.FirstAlert:
                    Cmnd += "FA ";
                    Cmnd += "X ";
                    break;
                case FilterOptionsClass.RBL:
                    Cmnd += "RBL ";
                    // The cast throws InvalidCastException if m_Class says RBL but Setting is not
                    // a FilterOptionsRBL.
                    if (((FilterOptionsRBL)(Setting)).m_DeepScan)
                        Cmnd += "1 ";
                    else
                        Cmnd += "0 ";
                    if (((FilterOptionsRBL)(Setting)).m_ExitOnHit)
                        Cmnd += "1 ";
                    else
                        Cmnd += "0 ";
                    break;
                case FilterOptionsClass.RegEx:
                    Cmnd += "REGEX ";
                    Cmnd += "X ";
                    break;
                case FilterOptionsClass.Lists:
                    Cmnd += "LISTS ";
                    Cmnd += "X ";
                    break;
            }

            return m_CmndSock.SendCmnd(Cmnd, 10000);
        }

        /// <summary>
        /// COMPILE followed by 1 to force a rebuild or 0 otherwise, with a 5-second timeout.
        /// </summary>
        public string CompileFilter(bool ForceBuild)
        {

            string Cmnd = "FILTER ";
            Cmnd += "COMPILE ";
            if (ForceBuild)
                Cmnd += "1 ";
            else
                Cmnd += "0 ";
            return m_CmndSock.SendCmnd(Cmnd, 5000);
        }

        /// <summary>
        /// Same as CompileFilter, under the FORK_COMPILE verb.
        /// </summary>
        public string ForkCompileFilter(bool ForceBuild)
        {

            string Cmnd = "FILTER ";
            Cmnd += "FORK_COMPILE ";
            if (ForceBuild)
                Cmnd += "1 ";
            else
                Cmnd += "0 ";
            return m_CmndSock.SendCmnd(Cmnd, 5000);
        }


        /// <summary>
        /// The export file path gets '#' for spaces so it stays one field. The account and UID go
        /// out raw after the eRecycleBinExportEmail code.
        /// </summary>
        public string ExportRecycleBinItem(string Account, string uid, string ExportFile)
        {
            ExportFile = ExportFile.Replace(' ', '#');  
            string Cmnd = "RECYCLEBIN ";
            Cmnd += Convert.ToInt32(eRecycleBinAction.eRecycleBinExportEmail).ToString() + " ";
            Cmnd += Account + " ";
            Cmnd += uid + " ";
            Cmnd += ExportFile + " ";
            //10 secs                                        
            return m_CmndSock.SendCmnd(Cmnd, 10000);
        }


        #endregion // CACHE 

        #region BAYESIAN KNOBS (ANALYZER SETTINGS)
        /// <summary>
        /// Fetches the Bayesian knobs, keeps the parsed document in m_BayesKnobXml and returns that
        /// same instance; a non-XML reply throws.
        /// </summary>
        public XmlDocument GetBayesianKnobsXml()
        {
            XmlDocument doc = new XmlDocument();
            string Cmnd = "SETTINGS ";
            Cmnd += "GETBAYES ";
            string xml = m_CmndSock.SendCmnd(Cmnd,10000);
            doc.LoadXml(xml);
            m_BayesKnobXml = doc;
            return doc;
        }

        /// <summary>
        /// Stores the document, writes it to BayesianKnobs.Xml, then sends only the values of the
        /// BayesKnobs children, in document order. Position identifies each knob, and an empty
        /// child is skipped without a placeholder, so later values move up a slot. Children holding
        /// "0.5", nothing and "x y" give "SETTINGS SETBAYES 2 0.5 x#y ".
        /// </summary>
        public string SetBayesianKnobsXml(XmlDocument doc)
        {
            m_BayesKnobXml = doc;
            ToFile("BayesianKnobs.Xml", doc.OuterXml);
            //ACKNOWLEDGEMENT REQUIRED            
            string Cmnd = "SETTINGS ";
            Cmnd += "SETBAYES ";
            string s = "";
            int ParamCount = 0;
            XmlNodeList nodes = doc.SelectSingleNode("BayesKnobs").ChildNodes;

            foreach (XmlNode node in nodes)
            {                
                string n = node.InnerXml.Trim();
                if (n.Length > 0)
                {                    
                    s += n.Replace(' ','#') + " ";         
                    ParamCount++;
                }//eif
            }//efor
            Cmnd += ParamCount.ToString() + " ";
            Cmnd += s;
            //10 secs                                
            return m_CmndSock.SendCmnd(Cmnd,10000);
        }//EOM
        
        #endregion // BAYESIAN KNOBS (ANALYZER SETTINGS)

        #region RBL1 KNOBS
        public XmlDocument GetRBLknobsXml()
        {
            XmlDocument doc = new XmlDocument();
            string Cmnd = "SETTINGS ";
            Cmnd += "GETRBL ";
            string xml = m_CmndSock.SendCmnd(Cmnd,10000);
            doc.LoadXml(xml);
            return doc;
        }

        /// -------------------------------------------------------------------
        /// <summary>
        /// 
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        /// -------------------------------------------------------------------
        public string SetRBLknobsXml(XmlDocument doc)
        {
            // Writes RBLknobs.Xml, then sends six fixed values in this order: enable, min score,
            // max score, cache enable, max cache days and the IP filter pattern. These go out even
            // when empty, and a missing one throws a null reference. The non-empty RBLservices
            // entries follow, then the non-empty RejectedIPs entries.
            ToFile("RBLknobs.Xml", doc.OuterXml);
            //ACKNOWLEDGEMENT REQUIRED
            string s = "";
            XmlNode node = doc.SelectSingleNode("RBLknobs/RBLenable");
            string n = node.InnerXml.Trim();
            s += n.Replace(' ', '#') + " ";

            node = doc.SelectSingleNode("RBLknobs/RBLminScore");
            n = node.InnerXml.Trim();
            s += n.Replace(' ', '#') + " ";

            node = doc.SelectSingleNode("RBLknobs/RBLmaxScore");
            n = node.InnerXml.Trim();
            s += n.Replace(' ', '#') + " ";

            node = doc.SelectSingleNode("RBLknobs/RBLcacheEnable");
            n = node.InnerXml.Trim();
            s += n.Replace(' ', '#') + " ";

            node = doc.SelectSingleNode("RBLknobs/RBLmaxCacheDays");
            n = node.InnerXml.Trim();
            s += n.Replace(' ', '#') + " ";

            node = doc.SelectSingleNode("RBLknobs/RBL_IPfilterRegEx");
            n = node.InnerXml.Trim();
            s += n.Replace(' ', '#') + " ";


            // The count starts at the six fixed values and grows by one for each non-empty list
            // entry, so two services and one rejected IP give 9.
            int ParamCount = 6;

            // A missing RBLservices or RejectedIPs element throws a null reference here.
            XmlNodeList nodes = doc.SelectSingleNode("RBLknobs/RBLservices").ChildNodes;

            //IMPORTANT: ELEMENT ORDER MUST BE IDENTIFIED AS SEQUENCED
            foreach (object item in nodes)
            {
                node = (XmlNode)item;

                n = node.InnerXml.Trim();                        
                if (n.Length > 0)
                {
                    ParamCount++;
                    s += n.Replace(' ', '#') + " ";
                }

            }//efor

            // Rejected IPs follow the services directly, with no separate count between the two
            // lists.
            nodes = doc.SelectSingleNode("RBLknobs/RejectedIPs").ChildNodes;

            //IMPORTANT: ELEMENT ORDER MUST BE IDENTIFIED AS SEQUENCED
            foreach (object item in nodes)
            {
                node = (XmlNode)item;

                n = node.InnerXml.Trim();                        
                if (n.Length > 0)
                {
                    ParamCount++;
                    s += n.Replace(' ', '#') + " ";
                }

            }//efor

            string Cmnd = "SETTINGS ";
            Cmnd += "SETRBL ";
            Cmnd += ParamCount.ToString() + " ";
            Cmnd += s;
            //20 secs                               
            return m_CmndSock.SendCmnd(Cmnd,20000);
        }//EOM
        #endregion // RBL1 KNOBS

        #region FA1 KNOBS
        /// <summary>
        /// Fetches the FA knobs; a non-XML reply throws.
        /// </summary>
        public XmlDocument GetFirstAlertKnobsXml()
        {
            XmlDocument doc = new XmlDocument();
            string Cmnd = "SETTINGS ";
            Cmnd += "GETFA ";            
            string xml = m_CmndSock.SendCmnd(Cmnd,10000);
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>
        /// Writes FirstAlertKnobs.Xml, then sends five fixed values: enable, min score, max score,
        /// cache enable and max cache days. Each is sent even when empty, and every non-empty
        /// FAservices entry follows. The count is 5 plus the services sent, so three services give
        /// 8.
        /// </summary>
        public string SetFirstAlertKnobsXml(XmlDocument doc)
        {
            ToFile("FirstAlertKnobs.Xml", doc.OuterXml);
            //ACKNOWLEDGEMENT REQUIRED
            string Cmnd = "SETTINGS ";
            Cmnd += "SETFA ";
            string s = "";
            XmlNode node = doc.SelectSingleNode("FAknobs/FAenable");
            string n = node.InnerXml.Trim();
            s += n.Replace(' ', '#') + " ";

            node = doc.SelectSingleNode("FAknobs/FAminScore");
            n = node.InnerXml.Trim();
            s += n.Replace(' ', '#') + " ";

            node = doc.SelectSingleNode("FAknobs/FAmaxScore");
            n = node.InnerXml.Trim();
            s += n.Replace(' ', '#') + " ";

            node = doc.SelectSingleNode("FAknobs/FAcacheEnable");
            n = node.InnerXml.Trim();
            s += n.Replace(' ', '#') + " ";

            node = doc.SelectSingleNode("FAknobs/FAmaxCacheDays");
            n = node.InnerXml.Trim();
            s += n.Replace(' ', '#') + " ";

            int ParamCount = 5;

            
            XmlNodeList nodes = doc.SelectSingleNode("FAknobs/FAservices").ChildNodes;
            //IMPORTANT: ELEMENT ORDER MUST BE IDENTIFIED AS SEQUENCED
            foreach (object item in nodes)
            {
                node = (XmlNode)item;

                n = node.InnerXml.Trim();                        
                if (n.Length > 0)
                {
                    s += n.Replace(' ', '#') + " ";                
                    ParamCount++;
                }

            }//efor
            Cmnd += ParamCount.ToString() + " ";
            Cmnd += s;
            //10 secs                             
            return m_CmndSock.SendCmnd(Cmnd,10000);
        }//EOM



        /// <summary>
        /// FAPURGE with no arguments and a 20-second timeout.
        /// </summary>
        public string PurgeFirstAlertCache()
        { 
            
                string Cmnd = "FILTER ";
                Cmnd += "FAPURGE ";
                
                //20 secs                                        
                return m_CmndSock.SendCmnd(Cmnd, 20000);

           
        }

        /// <summary>
        /// RBLPURGE, same shape as the FA purge.
        /// </summary>
        public string PurgeRBLcache()
        {
            string Cmnd = "FILTER ";
            Cmnd += "RBLPURGE ";

            //20 secs                                        
            return m_CmndSock.SendCmnd(Cmnd, 20000);
        }

       /// <summary>
       /// RBLPURGERANGE with the day count as its only field.
       /// </summary>
       public string PurgeRBLrange(int NumDays)
        { 
                string Cmnd = "FILTER ";
                Cmnd += "RBLPURGERANGE ";
                Cmnd += NumDays.ToString() + " ";

                //20 secs                                        
                return m_CmndSock.SendCmnd(Cmnd, 20000);
            
        }
        #endregion // FA1 KNOBS

        #region BLOCKED ENCODING CONTENT KNOBS


        /// <summary>
        /// Fetches the blocked-encoding knobs; a non-XML reply throws.
        /// </summary>
        public XmlDocument GetBlockedEncodingKnobsXml()
        {
            XmlDocument doc = new XmlDocument();
            string Cmnd = "SETTINGS ";
            Cmnd += "GETENC ";
            string xml = m_CmndSock.SendCmnd(Cmnd,10000);
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>
        /// Writes BlockedEncodingKnobs.Xml, then sends Enable, FilterHeader and FilterBody as fixed
        /// values, followed by each non-empty blocked type wrapped in BlockedType element tags with
        /// '#' for spaces. One type "a b" after the values 1, 1 and 0 gives a count of 4, then 1,
        /// 1, 0 and the wrapped a#b.
        /// </summary>
        public string SetBlockedEncodingKnobsXml(XmlDocument doc)
        {
            ToFile("BlockedEncodingKnobs.Xml", doc.OuterXml);
            //ACKNOWLEDGEMENT REQUIRED
            string Cmnd = "SETTINGS ";
            Cmnd += "SETENC ";
            string s = "";

            int ParamCount = 3;

            XmlNode node = doc.SelectSingleNode("EncodingKnobs/Enable");
            string n = node.InnerXml.Trim();
            s += n.Replace(' ', '#') + " ";

            node = doc.SelectSingleNode("EncodingKnobs/FilterHeader");
            n = node.InnerXml.Trim();
            s += n.Replace(' ', '#') + " ";

            node = doc.SelectSingleNode("EncodingKnobs/FilterBody");
            n = node.InnerXml.Trim();
            s += n.Replace(' ', '#') + " ";


            XmlNodeList nodes = doc.SelectSingleNode("EncodingKnobs/BlockedTypes").ChildNodes;
            //IMPORTANT: ELEMENT ORDER MUST BE IDENTIFIED AS SEQUENCED
            foreach (object item in nodes)
            {

                node = (XmlNode)item;
                n = node.InnerXml.Trim();
                if (n.Length > 0)
                {
                    s += "<BlockedType>" + n.Replace(' ', '#') + "</BlockedType> ";
                    ParamCount++;
                }

            }//efor

            Cmnd += ParamCount.ToString() + " ";
            Cmnd += s;
            //20 secs                             
            return m_CmndSock.SendCmnd(Cmnd, 20000);
        }//EOM
        #endregion

        #region PURGE EXPIRED
        /// <summary>
        /// Sends the eRecycleBinPurgeExpired code alone, with a 10-second timeout.
        /// </summary>
        public string PurgeExpiredCacheMessages()
        {
            string Cmnd = "RECYCLEBIN ";
            Cmnd += Convert.ToInt32(eRecycleBinAction.eRecycleBinPurgeExpired).ToString() + " ";

            //10 secs                                        
            return m_CmndSock.SendCmnd(Cmnd, 10000);
        }
        #endregion

        /// <summary>
        /// Sends the level number as given, with no range check and a 20-second timeout.
        /// </summary>
        public string LogLevel(int loglevel)        
        {
            string Cmnd = "MWPCMND ";
            Cmnd += "LOGLEVEL ";
            Cmnd += loglevel.ToString() + " ";

            //20 secs                             
            return m_CmndSock.SendCmnd(Cmnd, 20000);
        }

        #region WORD LISTS
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
         public string GetIncludedWordList()
        {
            // The reply has '#' turned back into spaces, undoing the outgoing encoding, so a real
            // '#' in a word also becomes a space.
            string Cmnd = "FILTER ";
            Cmnd += "WORDLIST ";
            Cmnd += "GETINC ";
            string s= m_CmndSock.SendCmnd(Cmnd,10000);
            s = s.Replace('#', ' ');
            return s;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string GetExcludedWordList()
        {
            // Same '#' decoding for the excluded list.
            string Cmnd = "FILTER ";
            Cmnd += "WORDLIST ";
            Cmnd += "GETEXC ";
            string s = m_CmndSock.SendCmnd(Cmnd,10000);
            s = s.Replace('#', ' ');
            return s;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="word"></param>
        /// <returns></returns>
        public string AddToIncludedWordList(string word)
        {
            // An empty word returns an empty string without sending; any other word is sent as
            // given, with no '#' encoding.
            if (word == "")
                return "";
            string Cmnd = "FILTER ";
            Cmnd += "WORDLIST ";            
            Cmnd += "ADDINC ";
            Cmnd += word + " " ;            
            return m_CmndSock.SendCmnd(Cmnd,10000);
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="word"></param>
        /// <returns></returns>
        public string AddToExcludedWordList(string word)
        {
            // Same empty check, with the ADDEXC verb.
            if (word == "")
                return "";

            string Cmnd = "FILTER ";
            Cmnd += "WORDLIST ";            
            Cmnd += "ADDEXC ";
            Cmnd += word + " ";            
            return m_CmndSock.SendCmnd(Cmnd,10000);
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="word"></param>
        /// <returns></returns>
        public string DeleteFromIncludedWordList(string word)
        {
            // DELINC, with the same empty check.
            if (word == "")
                return "";

            string Cmnd = "FILTER ";
            Cmnd += "WORDLIST ";
            Cmnd += "DELINC ";
            Cmnd += word + " ";
            return m_CmndSock.SendCmnd(Cmnd,10000);
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="word"></param>
        /// <returns></returns>
        public string DeleteFromExcludedWordList(string word)
        {
            // DELEXC, with the same empty check.
            if (word == "")
                return "";
            
            string Cmnd = "FILTER ";
            Cmnd += "WORDLIST ";
            Cmnd += "DELEXC ";
            Cmnd += word + " ";            
            return m_CmndSock.SendCmnd(Cmnd,10000);
        }
        #endregion // WORD LISTS


        #region SCORING AMOUNT LISTS

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string GetSpamWordList()
        {
            // GETSPA reply, with '#' decoded to spaces.
            string Cmnd = "FILTER ";
            Cmnd += "WORDLIST ";
            Cmnd += "GETSPA ";
            string s = m_CmndSock.SendCmnd(Cmnd,10000);
            s = s.Replace('#', ' '); 
            return s;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string GetNotSpamWordList()
        { 
            // GETNSP, with the same decoding.
            string Cmnd = "FILTER ";
            Cmnd += "WORDLIST ";
            Cmnd += "GETNSP ";
            string s = m_CmndSock.SendCmnd(Cmnd,10000);
            s = s.Replace('#', ' '); 
            return s;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string GetProbabilityMapList()
        {
            // GETPMA, with the same decoding.
            string Cmnd = "FILTER ";
            Cmnd += "WORDLIST ";
            Cmnd += "GETPMA ";
            string s = m_CmndSock.SendCmnd(Cmnd,10000);
            s = s.Replace('#', ' ');            
            return s;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string GetWordConversionList()
        {
            // GETWCL, with the same decoding.
            string Cmnd = "FILTER ";
            Cmnd += "WORDLIST ";
            Cmnd += "GETWCL ";
            string s = m_CmndSock.SendCmnd(Cmnd,10000);
            s = s.Replace('#', ' ');
            return s;
        }
        #endregion // SCORING AMOUNT LISTS

        #region REGEX FILTERS

        /// <summary>
        /// Returns the reply raw, without parsing.
        /// </summary>
        internal string GetRegExList()
        {
            string Cmnd = "FILTER ";
            Cmnd += "REGEX ";
            Cmnd += "GETLIST ";
            return m_CmndSock.SendCmnd(Cmnd, 10000);
        }

        /// <summary>
        /// The filter name is sent unencoded.
        /// </summary>
        internal string GetRegEx(string FilterName)
        {
            string Cmnd = "FILTER ";
            Cmnd += "REGEX ";
            Cmnd += "GETREGEX ";
            Cmnd += FilterName + " ";
            return m_CmndSock.SendCmnd(Cmnd, 10000);
        }

        /// <summary>
        /// The filter supplies its own Base64 form, so any text in it stays one field.
        /// </summary>
        internal string AddRegEx(RegExFilter RegEx)
        {
            string Cmnd = "FILTER ";
            Cmnd += "REGEX ";
            Cmnd += "ADD ";
            Cmnd += RegEx.ToBase64String() + " ";
            return m_CmndSock.SendCmnd(Cmnd, 10000);
        }

        /// <summary>
        /// Joins each filter's Base64 text with no separator, turns the result into ISO-8859-1
        /// bytes and Base64-encodes it again, ending the command with a newline instead of a space.
        /// The command is also written to regex.txt, which SendCurrentRegEx replays. An empty list
        /// gives an empty payload: just "FILTER REGEX SYNCALL " and the newline.
        /// </summary>
        internal string SyncAllRegEx(List<RegExFilter> RegExs)
        {
            string Cmnd = "FILTER ";
            Cmnd += "REGEX ";
            Cmnd += "SYNCALL ";
            string all = "";
            foreach (RegExFilter filter in RegExs)
                all += filter.ToBase64String();
            byte[] bytes = Encoding.GetEncoding("iso-8859-1").GetBytes(all);
            Cmnd += Convert.ToBase64String(bytes) + "\n";
            ToFile("regex.txt", Cmnd);
            //30 secs
            return m_CmndSock.SendCmnd(Cmnd, 30000);
        }

        /// <summary>
        /// The filter name is sent unencoded.
        /// </summary>
        internal string DeleteRegEx(string RegExName)
        {
            string Cmnd = "FILTER ";
            Cmnd += "REGEX ";
            Cmnd += "DEL ";
            Cmnd += RegExName + " ";
            return m_CmndSock.SendCmnd(Cmnd, 10000);
        }

        /// <summary>
        /// CLEAR with a 20-second timeout.
        /// </summary>
        internal string ClearAllRegEx()
        {
            string Cmnd = "FILTER ";
            Cmnd += "REGEX ";
            Cmnd += "CLEAR ";
            return m_CmndSock.SendCmnd(Cmnd, 20000);
        }

        #endregion //REGEX FILTERS

        #region THREADING KNOBS
        /// <summary>
        /// Fetches the threading knobs; a non-XML reply throws.
        /// </summary>
        public XmlDocument GetThreadingKnobsXml()
        {
            XmlDocument doc = new XmlDocument();
            string Cmnd = "SETTINGS ";
            Cmnd += "GETTHREAD ";
            string xml = m_CmndSock.SendCmnd(Cmnd,10000);
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>
        /// Same scheme as SetBayesianKnobsXml: it copies the document to ThreadingKnobs.Xml, then
        /// sends the count and the non-empty ThreadKnobs values in document order, dropping empty
        /// ones without a placeholder.
        /// </summary>
        public string SetThreadingKnobsXml(XmlDocument doc)
        {
            ToFile("ThreadingKnobs.Xml", doc.OuterXml);
            //ACKNOWLEDGEMENT REQUIRED            
            string Cmnd = "SETTINGS ";
            Cmnd += "SETTHREAD ";
            string s = "";
            int ParamCount = 0;
            XmlNodeList nodes = doc.SelectSingleNode("ThreadKnobs").ChildNodes;

            //IMPORTANT: ELEMENT ORDER MUST BE IDENTIFIED AS SEQUENCED
            foreach (XmlNode node in nodes)
            {
                string n = node.InnerXml.Trim();
                if (n.Length > 0)
                {
                    s += n.Replace(' ','#') + " ";         
                    ParamCount++;
                }//eif
            }//efor
            Cmnd += ParamCount.ToString() + " ";
            Cmnd += s;
            //10 secs                                
            return m_CmndSock.SendCmnd(Cmnd,10000);
        }//EOM

        #endregion // THREADING KNOBS

        #region ASSIGN TO CORPUS LIST

        /// <summary>
        /// Returns the live assignment document, without the mutex.
        /// </summary>
        public XmlDocument AssignCorpusItemsXml()
        {
            return m_AssignCorpusItemsXml;
        }

        /// <summary>
        /// Resets the list to an empty ASSIGNLIST root; StartApi calls it.
        /// </summary>
        public void InitAssignCorpusItemsList()
        {
            m_AssignCorpusItemsMutex.WaitOne();
            m_AssignCorpusItemsXml.RemoveAll();

            XmlElement el = m_AssignCorpusItemsXml.CreateElement("ASSIGNLIST");
            m_AssignCorpusItemsXml.AppendChild(el);
            m_AssignCorpusItemsMutex.ReleaseMutex();
        }//EOM

        /// <summary>
        /// Appends one ASSIGNMENT with four children, in the order DoAssignCorpusItems reads them.
        /// Only AccountHash is trimmed and underscored; AccountText is stored as given.
        /// </summary>
        public bool AddToAssignCorpusItemsList(string AccountText,string AccountHash,string uid, eFilterAssign FilterAssign)
        {
            m_AssignCorpusItemsMutex.WaitOne();
            try
            {
                AccountHash = AccountHash.Trim();
                AccountHash = AccountHash.Replace(' ', '_');
                XmlNode parent = m_AssignCorpusItemsXml.SelectSingleNode("ASSIGNLIST");

                XmlElement el = m_AssignCorpusItemsXml.CreateElement("ASSIGNMENT");
                // AppendChild returns the appended node, so parent now points at the new
                // ASSIGNMENT and the fields below go inside it.
                parent = parent.AppendChild(el);

                el = m_AssignCorpusItemsXml.CreateElement("ACCOUNT_TEXT");
                parent.AppendChild(el);
                el.InnerText = AccountText;

                el = m_AssignCorpusItemsXml.CreateElement("ACCOUNT");
                parent.AppendChild(el);
                el.InnerText = AccountHash;

                el = m_AssignCorpusItemsXml.CreateElement("UID");
                parent.AppendChild(el);
                el.InnerText = uid;

                el = m_AssignCorpusItemsXml.CreateElement("CORPUS");
                parent.AppendChild(el);
                el.InnerText = Convert.ToInt32(FilterAssign).ToString();

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                m_AssignCorpusItemsMutex.ReleaseMutex();
            }
            return true;
        }//EOM


        /// <summary>
        /// Removes the first ASSIGNMENT whose UID matches and returns true, or returns false when
        /// none does. Only the UID is compared; AccountName is normalised but takes no part in the
        /// match. The early return still releases the mutex through finally, and leaving the loop
        /// at once means the changed list is not iterated further.
        /// </summary>
        public bool RemoveFromAssignCorpusItemsList(string AccountName, string uid)
        {
            m_AssignCorpusItemsMutex.WaitOne();
            try
            {
                AccountName = AccountName.Trim();
                AccountName = AccountName.Replace(' ', '_');
                XmlNodeList nodes = m_AssignCorpusItemsXml.SelectNodes("ASSIGNLIST/ASSIGNMENT");

                foreach (XmlNode parent in nodes)
                    if (parent.SelectSingleNode("UID").InnerText == uid)
                    {
                        parent.ParentNode.RemoveChild(parent);
                        return true;
                    }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                m_AssignCorpusItemsMutex.ReleaseMutex();
            }
            return false;
        }//EOM

        /// <summary>
        /// Flattens every assignment into four fields, in the order ACCOUNT_TEXT, ACCOUNT, UID,
        /// CORPUS, e.g. "FILTER GROUPASSIGN Home HOME_H 42 1 ". The list is not cleared afterwards,
        /// and an empty list still sends the bare verb.
        /// </summary>
        public string DoAssignCorpusItems()
        {
            m_AssignCorpusItemsMutex.WaitOne();
            string Cmnd = "FILTER ";
            Cmnd += "GROUPASSIGN ";
            // The node list is taken and read under the lock, so concurrent edits wait until
            // the command is built.
            XmlNodeList nodes = m_AssignCorpusItemsXml.SelectNodes("ASSIGNLIST/ASSIGNMENT");

            StringBuilder sb = new StringBuilder(Cmnd);
            foreach (XmlNode node in nodes)
            {                
                sb.Append(node.SelectSingleNode("ACCOUNT_TEXT").InnerText + " ");
                sb.Append(node.SelectSingleNode("ACCOUNT").InnerText + " ");
                sb.Append(node.SelectSingleNode("UID").InnerText + " ");
                sb.Append(node.SelectSingleNode("CORPUS").InnerText + " ");
            }
            // The send happens after release, so the list is free while waiting for the 10-second
            // reply.
            m_AssignCorpusItemsMutex.ReleaseMutex();
            return m_CmndSock.SendCmnd(sb.ToString(), 10000);
        }
        #endregion // ASSIGN TO CORPUS LIST

        #region MODIFY CACHED XTRA DATA
        /// <summary>
        /// Returns the live extra-data document, without the mutex.
        /// </summary>
        public XmlDocument CachedXtraDataItemsXml()
        {
            return m_CachedXtraDataItemsXml;
        }

        /// <summary>
        /// Resets the list to an empty XTRALIST root; StartApi calls it.
        /// </summary>
        public void InitCachedXtraDataItemsList()
        {
            m_CachedXtraDataItemsMutex.WaitOne();
            m_CachedXtraDataItemsXml.RemoveAll();

            XmlElement el = m_CachedXtraDataItemsXml.CreateElement("XTRALIST");
            m_CachedXtraDataItemsXml.AppendChild(el);
            m_CachedXtraDataItemsMutex.ReleaseMutex();
        }//EOM

        /// <summary>
        /// Appends an XTRA element holding ACCOUNT, UID and an inner XTRA whose text is the
        /// serialised doc, so the markup is stored as escaped text, not as child nodes.
        /// </summary>
        public bool AddToCachedXtraDataItemsList(string AccountName, string uid, XmlDocument doc)
        {
            m_CachedXtraDataItemsMutex.WaitOne();
            try
            {
                AccountName = AccountName.Trim();
                AccountName = AccountName.Replace(' ', '_');
                XmlNode parent = m_CachedXtraDataItemsXml.SelectSingleNode("XTRALIST");

                XmlElement el = m_CachedXtraDataItemsXml.CreateElement("XTRA");
                parent = parent.AppendChild(el);

                el = m_CachedXtraDataItemsXml.CreateElement("ACCOUNT");
                parent.AppendChild(el);
                el.InnerText = AccountName;

                el = m_CachedXtraDataItemsXml.CreateElement("UID");
                parent.AppendChild(el);
                el.InnerText = uid;

                el = m_CachedXtraDataItemsXml.CreateElement("XTRA");
                parent.AppendChild(el);
                el.InnerText = doc.OuterXml;

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                m_CachedXtraDataItemsMutex.ReleaseMutex();
            }
            return true;
        }//EOM

        /// <summary>
        /// Removes the first XTRA entry with a matching UID, ignoring the account, and reports
        /// whether one was found. The mutex is released through finally on both returns.
        /// </summary>
        public bool RemoveFromCachedXtraDataItemsList(string AccountName, string uid)
        {
            m_CachedXtraDataItemsMutex.WaitOne();
            try
            {
                AccountName = AccountName.Trim();
                AccountName = AccountName.Replace(' ', '_');
                XmlNodeList nodes = m_CachedXtraDataItemsXml.SelectNodes("XTRALIST/XTRA");

                foreach (XmlNode parent in nodes)
                    if (parent.SelectSingleNode("UID").InnerText == uid)
                    {
                        parent.ParentNode.RemoveChild(parent);
                        return true;
                    }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                m_CachedXtraDataItemsMutex.ReleaseMutex();
            }
            return false;
        }//EOM

        /// <summary>
        /// Sends one CACHEMSG GROUPXTRA command for all entries, with the account, the UID and the
        /// stored XML as UTF-8 then Base64 for each. An empty list returns an empty string without
        /// sending. The path XTRALIST/XTRA matches only the outer entries, and
        /// SelectSingleNode("XTRA") on each one finds its inner child.
        /// </summary>
        public string DoCachedXtraDataItems()
        {
            m_CachedXtraDataItemsMutex.WaitOne();
            string Cmnd = "CACHEMSG ";
            Cmnd += "GROUPXTRA ";
            XmlNodeList nodes = m_CachedXtraDataItemsXml.SelectNodes("XTRALIST/XTRA");
            m_CachedXtraDataItemsMutex.ReleaseMutex();

            if (nodes.Count == 0)
                return "";

            StringBuilder sb = new StringBuilder(Cmnd);


            foreach (XmlNode node in nodes)
            {                               
                sb.Append(node.SelectSingleNode("ACCOUNT").InnerText + " ");
                sb.Append(node.SelectSingleNode("UID").InnerText + " ");
                byte[] bytes = Encoding.UTF8.GetBytes(node.SelectSingleNode("XTRA").InnerText);
                sb.Append(Convert.ToBase64String(bytes) + " ");
            }
            return m_CmndSock.SendCmnd(sb.ToString(), 10000);
        }
        #endregion // MODIFY CACHED XTRA DATA

        /// <summary>
        /// Replays the regex.txt command written by SyncAllRegEx, if the file exists, with a
        /// 30-second timeout; the reply is discarded.
        /// </summary>
        public void SendCurrentRegEx()
        { 
            //our data	
            string filex="regex.txt";
            if (FileExists(filex))
            {
                string Cmnd = FromFile(filex);				
                m_CmndSock.SendCmnd(Cmnd, 30000);
            }
        }

        /// <summary>
        /// Replays the command saved in AutoLogAccount.txt if the file exists; the reply is
        /// discarded.
        /// </summary>
        public void SendCurrentAutoLogAccount()
        {
            //our data	
            string filex = "AutoLogAccount.txt";
            if (FileExists(filex))
            {
                string Cmnd = FromFile(filex);
                m_CmndSock.SendCmnd(Cmnd, 30000);
            }
        }

        /// <summary>
        /// Same as above, for ManualLogAccount.txt.
        /// </summary>
        public void SendCurrentManualLogAccount()
        {
            //our data	
            string filex = "ManualLogAccount.txt";
            if (FileExists(filex))
            {
                string Cmnd = FromFile(filex);
                m_CmndSock.SendCmnd(Cmnd, 30000);
            }
        }

        /// <summary>
        /// Forwards the target to ApiBase's SetTargetCpuUsage.
        /// </summary>
        public void SetTargetCPU(float TargetCPU)
         {
             SetTargetCpuUsage(TargetCPU);
         }



        /// <summary>
        /// Asks for database metrics with a 5-second timeout and wraps the parsed reply in
        /// MWPdatabaseMetrics. On failure the stack trace is logged, and a new Exception is thrown
        /// with the same message and the original's inner exception, not the original itself.
        /// </summary>
        public MWPdatabaseMetrics DatabaseUpgradeCheck()
        {
            try
            {
                XmlDocument response = new XmlDocument();
                String cmnd = "MWPCMND DBUPGRADECHECK ";

                String xml = m_CmndSock.SendCmnd(cmnd, 5000);

                response.LoadXml(xml);
                
                //Convert Response Xml to MWPdatabaseMetrics
                return new MWPdatabaseMetrics(response);
            }
            catch (Exception ex)
            {
                API_Logger("MWPapi.DatabaseUpgradeCheck()", eLogLevel.error, ex.StackTrace);
                throw new Exception(ex.Message, ex.InnerException);
            }

        }

        /// <summary>
        /// Sends the four row counts in the order cache, corpus, friends list, blacklist, waits up
        /// to WATCHDOG_TOUT_mS and returns the re-serialised reply. Any failure is logged under the
        /// Version label and returns an empty string.
        /// </summary>
        public string DatabaseUpgrade( int CacheRows, int CorpusRows, int FriendsListRows, int BlackListRows )
        {
            try
            {
                XmlDocument doc = new XmlDocument();                
                String Cmnd = "MWPCMND DBUPGRADE ";

                Cmnd += CacheRows.ToString() + " ";
                Cmnd += CorpusRows.ToString() + " ";
                Cmnd += FriendsListRows.ToString() + " ";
                Cmnd += BlackListRows.ToString() + " ";                
                
                doc.LoadXml(m_CmndSock.SendCmnd(Cmnd, WATCHDOG_TOUT_mS));
                
                return doc.OuterXml;
            }
            catch (Exception ex)
            {
                API_Logger("MWPapi.Version()", eLogLevel.error, ex.StackTrace);
                return "";
            }                        
        }


        #endregion
    }//EOC
}//EON
