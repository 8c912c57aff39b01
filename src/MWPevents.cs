/*
 * Receives MailWasher event messages as XML strings, keeps them in a process-wide first-in
 * first-out list, and turns each one into a call on a single event-sink object whose virtual On*
 * methods a subclass overrides. PushEventStack appends a string and, for notify events, moves
 * per-activity thread counters. A background thread started by the constructor takes strings from
 * the front, parses them, calls TriggerOnEvent and then the trigger picked by EVENT/NAME;
 * EventProc runs the same dispatch for one string without the list. Trigger methods read fields by
 * XPath, build event-args and report failures through SendMWPexception, which builds an exception
 * event and triggers it directly. The list, counters and enable flags are static, guarded by
 * m_EventMutex and m_CounterMutex.
 */
namespace MWP_API
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Security.Cryptography.X509Certificates;
    using System.Windows.Forms;
    using System.Xml;
    using System.Threading;

    /// <summary>
    /// Events distributed by MailWasher Pro
    /// </summary>
    public class MWPevents : ApiBase
    {
        #region Private Data members

        /// <summary>
        /// Instance field, so Shutdown on one instance ends only the loop started by that
        /// instance's constructor. The list that loop drains is static and shared by every
        /// instance.
        /// </summary>
        private volatile bool m_EventThreadStop=false;

        // note:  called by static methods
        private static Mutex    m_EventMutex = new Mutex();
        /// <summary>
        /// Holds only the most recently started event thread. Each constructor call starts another
        /// thread and overwrites this reference.
        /// </summary>
        private static Thread   m_EventThread = null;
        /// <summary>
        /// Queue of raw event XML strings. PushEventStack appends at the end and PopEvent takes
        /// index 0, so the oldest string is handled first. Every access goes through m_EventMutex.
        /// Once a push takes the length past 100000, the oldest entry is dropped.
        /// </summary>
        private static List<string>  m_EventStack = new List<string>();

        /// <summary>
        /// Running totals kept by PushEventStack from start and stop notify IDs: +1 for each start,
        /// -1 for each stop. They are not clamped, so a stop with no matching start makes a counter
        /// go below zero. Only the Reset methods set a counter back to 0.
        /// </summary>
        private static int m_FetchThreadCount = 0;
        private static int m_WashThreadCount = 0;
        private static int m_RBLthreadCount = 0;
        private static int m_FAthreadCount = 0;

        /// <summary>
        /// Guards the four counters. A System.Threading.Mutex is owned by the thread that took it
        /// and must be released by that thread, so each WaitOne here is paired with a ReleaseMutex
        /// in the same method.
        /// </summary>
        private static Mutex m_CounterMutex = new Mutex();

        /// <summary>
        /// Static switches read by the matching Trigger methods. When one is false, its Trigger
        /// returns at once and the sink's handler is not called. Events that arrive while it is
        /// false are dropped, not held back. Because the fields are static, setting one through any
        /// instance changes it for all.
        /// </summary>
        private static bool m_FetchEventEnable = true;
        private static bool m_WashEventEnable = true;
        private static bool m_RBLeventEnable = true;
        private static bool m_FirstAlertEventEnable = true;
        private static bool m_DeleteEventEnable = true;
        private static bool m_ExceptionEventEnable = true;
        private static bool m_FetchDoneEventEnable = true;
        private static bool m_SendDoneEventEnable = true;
        private static bool m_DeleteDoneEventEnable = true;
        private static bool m_NotifyEventEnable = true;
        private static bool m_SentMailEventEnable = true;


        #endregion

        #region FetchThreadCount

        /// <summary>
        /// Reads under m_CounterMutex, so the value is never taken in the middle of an Inc or Reset
        /// on another thread. Example: after fetch-start, fetch-start, fetch-stop notifications
        /// have been pushed, this returns 1.
        /// </summary>
        public static int FetchThreadCount
        {
            get
            {
                m_CounterMutex.WaitOne();
                int iVal = m_FetchThreadCount;
                m_CounterMutex.ReleaseMutex();
                return iVal;
            }
        }


        #endregion

        #region WashThreadCount

        /// <summary>
        /// Same locked read as FetchThreadCount, for the counter moved by wash start and stop
        /// notifications.
        /// </summary>
        public static int WashThreadCount
        {
            get
            {
                m_CounterMutex.WaitOne();
                int iVal = m_WashThreadCount;
                m_CounterMutex.ReleaseMutex();
                return iVal;
            }
        }

        #endregion

        #region RBLthreadCount

        /// <summary>
        /// Locked read of the counter moved by RBL start and stop notifications.
        /// </summary>
        public static int RBLthreadCount
        {
            get
            {
                m_CounterMutex.WaitOne();
                int iVal = m_RBLthreadCount;
                m_CounterMutex.ReleaseMutex();
                return iVal;
            }
        }

        #endregion

        #region FAthreadCount

        /// <summary>
        /// Locked read of the counter moved by FirstAlert start and stop notifications.
        /// </summary>
        public static int FAthreadCount
        {
            get
            {
                m_CounterMutex.WaitOne();
                int iVal = m_FAthreadCount;
                m_CounterMutex.ReleaseMutex();
                return iVal;
            }
        }

        #endregion

        #region FetchEventEnable

        /// <summary>
        /// Instance property backed by a static field, so the value is shared by every instance and
        /// by the static Trigger methods that test it.
        /// </summary>
        public bool FetchEventEnable
        {
            get { return m_FetchEventEnable; }
            set { m_FetchEventEnable = value; }
        }

        #endregion

        #region WashEventEnable

        public bool WashEventEnable
        {
            get { return m_WashEventEnable; }
            set { m_WashEventEnable = value; }
        }

        #endregion

        #region RBLeventEnable

        public bool RBLeventEnable
        {
            get { return m_RBLeventEnable; }
            set { m_RBLeventEnable = value; }
        }

        #endregion

        #region RFirstAlertEventEnable

        public bool RFirstAlertEventEnable
        {
            get { return m_FirstAlertEventEnable; }
            set { m_FirstAlertEventEnable = value; }
        }

        #endregion

        #region DeleteEventEnable

        public bool DeleteEventEnable
        {
            get { return m_DeleteEventEnable; }
            set { m_DeleteEventEnable = value; }
        }

        #endregion

        #region ExceptionEventEnable

        public bool ExceptionEventEnable
        {
            get { return m_ExceptionEventEnable; }
            set { m_ExceptionEventEnable = value; }
        }

        #endregion

        #region FetchDoneEventEnable

        public bool FetchDoneEventEnable
        {
            get { return m_FetchDoneEventEnable; }
            set { m_FetchDoneEventEnable = value; }
        }

        #endregion

        #region SendDoneEventEnable

        public bool SendDoneEventEnable
        {
            get { return m_SendDoneEventEnable; }
            set { m_SendDoneEventEnable = value; }
        }

        #endregion
        
        #region DeleteDoneEventEnable
        
        public bool DeleteDoneEventEnable
        {
            get { return m_DeleteDoneEventEnable; }
            set { m_DeleteDoneEventEnable = value; }
        }
        
        #endregion

        #region NotifyEventEnable

        public bool NotifyEventEnable
        {
            get { return m_NotifyEventEnable; }
            set { m_NotifyEventEnable = value; }
        }

        #endregion

        #region SentMailEventEnable

        public bool SentMailEventEnable
        {
            get { return m_SentMailEventEnable; }
            set { m_SentMailEventEnable = value; }
        }

        #endregion

        /// <summary>
        /// Removes each queued event whose string contains "&lt;NAME&gt;MWPFETCHMAIL". Events
        /// already popped by the event thread are not affected.
        /// </summary>
        public void PurgeFetchEvents()
        {
            PurgeEvents("MWPFETCHMAIL");
        }

        public void PurgeWashEvents()
        {
            PurgeEvents("MWPWASHEDMAIL");
        }

        /// <summary>
        /// The match is on the name's start, so any queued event whose name begins with
        /// MWPDELETEMAIL is removed. MWPDELETEDONE entries do not match and stay.
        /// </summary>
        public void PurgeDeleteEvents()
        {
            PurgeEvents("MWPDELETEMAIL");
        }

        public void PurgeExceptionEvents()
        {
            PurgeEvents("MWPEXCEPTION");
        }

        public void PurgeFetchDoneEvents()
        {
            PurgeEvents("MWPFETCHDONE");
        }
        
        public void PurgeSendDoneEvents()
        {
            PurgeEvents("MWPSENDDONE");
        }

        public void PurgeDeleteDoneEvents()
        {
            PurgeEvents("MWPDELETEDONE");
        }

        public void PurgeNotifyEvents()
        {
            PurgeEvents("MWPNOTIFY");
        }

        public void PurgeSentMailEvents()
        {
            PurgeEvents("MWPSENTMAIL");
        }

        public void PurgeRBLevents()
        {
            PurgeEvents("MWP_RBL_MAIL");
        }

        public void PurgeFirstAlertEvents()
        {
            PurgeEvents("MWPFIRSTALERTMAIL");
        }

        /// <summary>
        /// Passes "*", which PurgeEvents treats as clear-all rather than as a name, so every queued
        /// string is removed in one step.
        /// </summary>
        public void PurgeAllEvents()
        {
            PurgeEvents("*");
        }
        
        /// <summary>
        /// Initialize object
        /// </summary>
        public MWPevents()
        {
            // Makes this instance the target of every static Trigger method. A later construction
            // replaces it, so only the newest instance receives handler calls.
            ApiBase.m_EventSink = this;

            m_EventThreadStop = false;

            // The consumer loop starts before the capacity is raised. It may already be popping,
            // and other threads may be pushing, so the capacity change below must take the queue
            // mutex.
            m_EventThread = new Thread(EventThreadProc);
            m_EventThread.Priority = System.Threading.ThreadPriority.Normal;
            m_EventThread.Start();

            // The capacity is set under the queue's mutex, and never below what the queue holds.
            m_EventMutex.WaitOne();
            // Example: with 12000 strings queued and a capacity of 16384, the capacity stays
            // 16384. On an empty list with a small capacity, it becomes 10000.
            m_EventStack.Capacity = Math.Max(m_EventStack.Capacity, 10000);
            m_EventMutex.ReleaseMutex();

            m_PersitsSet = DateTime.UtcNow.AddMinutes(60.0);

        }

        ~MWPevents()
        {
        }

        /// <summary>
        ///     disable and flush events, stop the event thread
        /// </summary>
        public void Shutdown()
        {
            // Purges first, then sets the stop flag. The loop finishes the event it is handling,
            // and an event pushed between the purge and the flag may still be dispatched. Shutdown
            // returns without waiting for the thread to end.
            try
            {
                PurgeAllEvents();
                m_EventThreadStop=true;
            }
            catch (Exception exp)
            {
                SendMWPexception(exp.Source, exp.StackTrace, exp.Message, "");
            }
        }

        #region EventStack
        //*********************************************************************
        //
        // Note: static methods that are used by the MWPController (local events)
        //

        public static int EventStackCount
        {
            get
            {
                // Same value as EventQueSize, but static, so it can be read without an instance.
                int count = 0;
                m_EventMutex.WaitOne();
                try
                {
                    count = m_EventStack.Count;
                }
                catch
                {

                }
                finally
                {
                    m_EventMutex.ReleaseMutex();
                }
                return count;
            }

        }

        /// <summary>
        ///     push a new event string into the event queue/stack
        /// </summary>
        /// <param name="sxml"></param>
        public static void PushEventStack(String sxml)
        {
            // The string is queued before it is parsed, so malformed XML still reaches the event
            // thread, which reports it there. The parse failure here is swallowed, and that push
            // then skips both the counter update and the overflow trim.
            XmlDocument doc = new XmlDocument();
            try
            {
                // LOCK
                m_EventMutex.WaitOne();

                m_EventStack.Add(sxml);

                doc.LoadXml(sxml);

                string sEvent = doc.SelectSingleNode("EVENT/NAME").InnerXml;

                #region Thread counters (Fetch,Wash,FirstAlert,RBL)

                // Counters move when a notify is queued, not when it is dispatched. Purging notify
                // events or dropping them on overflow therefore does not undo their counter
                // changes.
                if (sEvent == "MWPNOTIFY")
                {
                    // A missing NOTIFYID node or non-numeric text throws here. The catch below
                    // swallows it and the string stays queued.
                    int notifyID = Convert.ToInt32(doc.SelectSingleNode("EVENT/MWPNOTIFY/NOTIFYID").InnerXml);
                    switch ((eNotifyEventId)notifyID)
                    {
                        //
                        // These will keep a thread counter for each action type, so mailwasher's is working status is easy to discern
                        //
                        case eNotifyEventId.eAccountFetchStart: IncFetchThreadCount(1); break;
                        case eNotifyEventId.eAccountFetchStop: IncFetchThreadCount(-1); break;
                        case eNotifyEventId.eAccountWashStart: IncWashThreadCount(1); break;
                        case eNotifyEventId.eAccountWashStop: IncWashThreadCount(-1); break;
                        case eNotifyEventId.eAccountRBLstart: IncRBLthreadCount(1); break;
                        case eNotifyEventId.eAccountRBLstop: IncRBLthreadCount(-1); break;
                        case eNotifyEventId.eAccountFirstAlertStart: IncFAthreadCount(1); break;
                        case eNotifyEventId.eAccountFirstAlertStop: IncFAthreadCount(-1); break;
                    } // switch nofifyid
                }

                #endregion

                // Checked after the add: the push that makes 100001 entries removes index 0,
                // leaving 100000, so a count above 100000 never lasts past a push that parses.
                // SendMWPexception runs while this thread still holds m_EventMutex, so the
                // exception handler runs inside the lock. A Mutex lets its owner take it again, so
                // a nested push on the same thread re-enters rather than blocks.
                if (m_EventStack.Count > 100000)
                {
                    m_EventStack.RemoveAt(0);
                    SendMWPexception("MWPapp", "PushEventStack", "Event Stack Overflow", "");
                }
            }
            catch 
            {
            }
            finally
            {
                // UNLOCK
                m_EventMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Snapshot only. The event thread or other pushers may change the count as soon as the
        /// lock is released.
        /// </summary>
        public int EventQueSize()
        {
            int epos = 0;
            // LOCK
            m_EventMutex.WaitOne();

            try
            {
                epos = m_EventStack.Count;
            }
            catch
            {

            }
            finally
            {
                m_EventMutex.ReleaseMutex();
                // UNLOCK
            }
            return epos;
        }

      

        /// <summary>
        ///     pop/get a new event string from the event queue/stack
        ///     return an empty string if there's nothing there
        /// </summary>
        /// <returns></returns>
        public string PopEvent()
        {
            // LOCK
            m_EventMutex.WaitOne();
            // The empty string is the "nothing queued" marker that EventThreadProc tests for. A
            // queued empty string therefore looks the same as an empty queue.
            string sxml = "";
            try
            {
                if (m_EventStack.Count > 0)
                {
                    // Index 0 is the oldest entry, so events are handled first-in first-out
                    // despite the "stack" names.
                    sxml = m_EventStack[0];
                    m_EventStack.RemoveAt(0);	// alway remove it from beginning
                }
            }
            catch 
            {
            }
            finally
            {
                m_EventMutex.ReleaseMutex();
                // UNLOCK
            }
            return sxml;
        }




        /// <summary>
        /// A negative inc decrements. The log line reads the counter after the lock is released, so
        /// it may show a value another thread has already changed.
        /// </summary>
        public static void IncFetchThreadCount(int inc)
        {
            m_CounterMutex.WaitOne();
            m_FetchThreadCount += inc;
            m_CounterMutex.ReleaseMutex();
            API_Logger("EventThread", eLogLevel.debug, "FetchThreadCount " + m_FetchThreadCount.ToString());
        }

        /// <summary>
        /// Zeroes the counter however many start/stop pairs are still open. A stop that arrives
        /// afterwards takes it to -1.
        /// </summary>
        public static void ResetFetchThreadCount()
        {
            m_CounterMutex.WaitOne();
            m_FetchThreadCount = 0;
            m_CounterMutex.ReleaseMutex();
            API_Logger("EventThread", eLogLevel.debug, "ResetFetchThreadCount " + m_FetchThreadCount.ToString());
        }

        public static void ResetWashThreadCount()
        {
            // called by static functions so use LOCKs:
            m_CounterMutex.WaitOne();
            m_WashThreadCount = 0;
            m_CounterMutex.ReleaseMutex();
            API_Logger("EventThread", eLogLevel.debug, "ResetWashThreadCount " + m_WashThreadCount.ToString());
        }

        /// <summary>
        /// Called from PushEventStack with +1 or -1 under m_EventMutex, so m_CounterMutex is always
        /// taken second on that path.
        /// </summary>
        public static void IncWashThreadCount(int inc)
        {
            m_CounterMutex.WaitOne();
            m_WashThreadCount += inc;
            m_CounterMutex.ReleaseMutex();
            API_Logger("EventThread", eLogLevel.debug, "IncWashThreadCount " + m_WashThreadCount.ToString());
        }

        /// <summary>
        /// Unlike the fetch and wash versions, writes no debug log.
        /// </summary>
        public static void IncRBLthreadCount(int inc)
        {
            m_CounterMutex.WaitOne();
            m_RBLthreadCount += inc;
            m_CounterMutex.ReleaseMutex();
        }


        public static void IncFAthreadCount(int inc)
        {
            m_CounterMutex.WaitOne();
            m_FAthreadCount += inc;
            m_CounterMutex.ReleaseMutex();
        }

        #endregion

        #region ThreadProc
        /// <summary>
        ///     thread procedure to wait for an event, and trigger
        ///     the appropriate delegate 
        /// </summary>
        private void EventThreadProc()
        {
            // One XmlDocument is reused for every event, and LoadXml replaces its content each
            // time. Event-args objects receive this same instance, so a handler that keeps it will
            // see it overwritten by the next event.
            XmlDocument doc = new XmlDocument();
			// Declared outside the loop so the catch can attach the failing event's text to the
			// exception report.
			string sxml="";

            // ***
            // *** Important **** Do not trigger or invoke anything in a user event that requires using MWPapi 
            // functions. Only analyze data (xml) stored in "doc"
            // 

            try
            {

                // m_EventThreadStop is checked once per iteration and is volatile, so the
                // change made by Shutdown is seen here without a lock.
                while (!m_EventThreadStop)
                {

                    try
                    {
                        //
                        // local version from the queue
                        //

                        sxml = PopEvent();

                        // Events are taken one per pass, so a burst of queued events is drained
                        // without sleeping between them.
                        if (sxml != "")
                        {
                            sxml = sxml.Replace("\0x11", "");

                            // Parse errors, a missing EVENT/NAME node or a bad NOTIFYID fall to
                            // the catch below. Trigger methods catch their own failures, so those
                            // rarely reach it.
                            doc.LoadXml(sxml);

                            string sEvent = doc.SelectSingleNode("EVENT/NAME").InnerXml;

                            // The generic OnEvent handler sees every parsed event before the
                            // name-specific dispatch. Names not listed in the switch reach only
                            // this handler.
                            TriggerOnEvent(doc);

                            switch (sEvent)
                            {
                                case "MWPEXCEPTION":
                                    TriggerOnException(doc);
                                    break;

                                case "MWPMESSAGE":
                                    TriggerOnMessage(doc);
                                    break;

                                case "MWPNOTIFY":

                                    // Parsed again here, independently of the parse done in
                                    // PushEventStack.
                                    int notifyID = Convert.ToInt32(doc.SelectSingleNode("EVENT/MWPNOTIFY/NOTIFYID").InnerXml);

                                    // A watchdog tick is handled on its own. The break skips
                                    // TriggerOnNotify, so OnNotify never receives eAPPwatchDog
                                    // from this path.
                                    if (notifyID == (int)eNotifyEventId.eAPPwatchDog)
                                    {
                                        // The value returned by WatchDogToggle is passed on as the
                                        // tick state.
                                        TriggerOnWatchDogTick(MWPapi.WatchDogToggle());
                                        break;
                                    }

                                    // Check ID for the state, but always fire off the TriggerOnNotify for laziness

                                    if (notifyID == (int)eNotifyEventId.eServerReady)
                                    {
                                    }
                                    else if (notifyID == (int)eNotifyEventId.eCachingActive)
                                        MWPapi.CachingActive = true;
                                    else if (notifyID == (int)eNotifyEventId.eCachingComplete)
                                        MWPapi.CachingActive = false;
                                    else if (notifyID == (int)eNotifyEventId.eDatabaseUpdateStatus)
                                        TriggerOnDatabaseUpgrade(doc);

                                    // Runs for each non-watchdog notify after any state change
                                    // above. OnNotify therefore sees the updated CachingActive,
                                    // and for database status IDs it runs after
                                    // OnDatabaseUpgradeEvent.
                                    TriggerOnNotify(doc);

                                    break;

                                case "MWPFETCHMAIL":
                                    TriggerOnFetchEmail(doc);
                                    break;

                                case "MWPWASHEDMAIL" :
                                    // With ExtraLogging on, the whole event XML is written before
                                    // dispatch, tagged with the event name.
                                    if (MWPapi.ExtraLogging)
                                        API_Logger("EventThread", eLogLevel.info, doc.OuterXml, sEvent);

                                    TriggerOnWashedEmail(doc);
                                    break;

                                case "MWP_RBL_MAIL" :
                                    if (MWPapi.ExtraLogging)
                                        API_Logger("EventThread", eLogLevel.info, doc.OuterXml, sEvent);

                                    TriggerOnRBL_Email(doc);
                                    break;

                                case "MWPFIRSTALERTMAIL":
                                    if (MWPapi.ExtraLogging)
                                        API_Logger("EventThread", eLogLevel.info, doc.OuterXml, sEvent);

                                    TriggerOnFirstAlertEmail(doc);
                                    break;

                                case "MWP_REGEX_MAIL":
                                    if (MWPapi.ExtraLogging)
                                        API_Logger("EventThread", eLogLevel.info, doc.OuterXml, sEvent);

                                    TriggerOnRegExEmail(doc);
                                    break;

                                case "MWPFETCHDONE" :

                                    if (MWPapi.ExtraLogging)
                                        API_Logger("EventThread", eLogLevel.info, doc.OuterXml, sEvent);

                                    TriggerOnFetchDone(doc);
                                    // RAM and CPU are sampled after OnFetchDone returns, so the
                                    // logged figures include the handler's own work.
                                    float availableRAM = ApiBase.AvailableRAM();
                                    float cpu = ApiBase.CurrentCpuUsage();

                                    // Logged under the application's product name, whether or not
                                    // ExtraLogging is on.
                                    API_Logger(Application.ProductName, eLogLevel.info, sEvent +
                                        "\tAvailableRAM: " + availableRAM.ToString() + " MB" +
                                        "\tCpuUsage: " + cpu.ToString());
                                    break;

                                case "MWPDELETEMAIL" :
                                    TriggerOnDeleteEmail(doc);
                                    break;
                                
                                case "MWPDELETEDONE" :
                                    TriggerOnDeleteDone(doc);
                                    break;

                                case "MWPWASHDONE" :
                                    if (MWPapi.ExtraLogging)
                                        API_Logger("EventThread", eLogLevel.info, doc.OuterXml, "Events");
                                    TriggerOnWashDone(doc);

                                    // Same sampling as the fetch-done case; the variables declared
                                    // there are reused because both cases share one switch scope.
                                    availableRAM = ApiBase.AvailableRAM();
                                    cpu = ApiBase.CurrentCpuUsage();

                                    API_Logger(Application.ProductName, eLogLevel.info, sEvent +
                                        "\tAvailableRAM: " + availableRAM.ToString() + " MB" +
                                        "\tCpuUsage: " + cpu.ToString());
                                    break;
                                
                                case "MWPSENTMAIL":
                                    TriggerOnSentEmail(doc);
                                    break;

                                case "MWPSENDDONE":
                                    TriggerOnSendDone(doc);
                                    break;
                            }
                        }
                        else
                        { 
                            // An idle loop polls about once per sleep. The real delay depends on
                            // the system timer, so a new event can wait somewhat longer than 1 ms.
                            System.Threading.Thread.Sleep(1);
                            // no events, sleep a bit, we dont want to thrash the CPU
                        }
                    } 
                    catch (Exception exp)
                    {

                        // Only exceptions that escape a single event land here. The loop itself
                        // keeps running until the stop flag is set.
                        API_Logger("MWPapi.EventThreadProc()", eLogLevel.error, exp.Message);
                        
                        // sxml still holds the event that failed, so its XML goes into the
                        // report's extra text.
                        SendMWPexception(exp.Source, exp.StackTrace, exp.Message, sxml);
                        
                        // The failed event is dropped after it is logged and reported; the loop
                        // goes on with the next one.
                    }
                }  // while 
            }
            catch
            {
            }
        }

        // this duplicates EventThreadProc but uses the engine's events as a parameter instead of the local queue
        public static void EventProc(String sxml)
        {
            // Runs on the caller's thread. Nothing is taken from or added to m_EventStack, and the
            // thread counters are not updated, so they reflect only events that go through
            // PushEventStack.
            XmlDocument doc = new XmlDocument();
            try
            {
                try
                {
                    #region Process

                    // An empty string dispatches nothing and costs the caller a short sleep.
                    if (sxml != "")
                    {
                        sxml = sxml.Replace("\0x11", "");

                        doc.LoadXml(sxml);

                        string sEvent = doc.SelectSingleNode("EVENT/NAME").InnerXml;
                        
                        TriggerOnEvent(doc);

                        switch (sEvent)
                        {
                            case "MWPEXCEPTION":
                                TriggerOnException(doc);
                                break;

                            case "MWPMESSAGE":
                                TriggerOnMessage(doc);
                                break;

                            case "MWPNOTIFY":
                                //
                                // Special event checks go here, but always call TriggerOnNotify for a general event
                                //

                                int notifyID = Convert.ToInt32(doc.SelectSingleNode("EVENT/MWPNOTIFY/NOTIFYID").InnerXml);

                                // As in EventThreadProc, the watchdog tick breaks out before
                                // TriggerOnNotify.
                                if (notifyID == (int)eNotifyEventId.eAPPwatchDog)
                                {
                                    TriggerOnWatchDogTick(MWPapi.WatchDogToggle());
                                    break;
                                }

                                if (notifyID == (int)eNotifyEventId.eServerReady)
                                {
                                }
                                else if (notifyID == (int)eNotifyEventId.eCachingActive)
                                    MWPapi.CachingActive = true;
                                else if (notifyID == (int)eNotifyEventId.eCachingComplete)
                                    MWPapi.CachingActive = false;
                                else if (notifyID == (int)eNotifyEventId.eDatabaseUpdateStatus)
                                    TriggerOnDatabaseUpgrade(doc);

                                // Called for each non-watchdog notify, after the caching flag or
                                // database-upgrade branch above.
                                TriggerOnNotify(doc);
                                break;

                            case "MWPFETCHMAIL":
                                TriggerOnFetchEmail(doc);
                                break;

                            case "MWPWASHEDMAIL":
                                if (MWPapi.ExtraLogging)
                                    API_Logger("EventThread", eLogLevel.info, doc.OuterXml, sEvent);

                                TriggerOnWashedEmail(doc);
                                break;

                            case "MWP_RBL_MAIL":
                                if (MWPapi.ExtraLogging)
                                    API_Logger("EventThread", eLogLevel.info, doc.OuterXml, sEvent);

                                TriggerOnRBL_Email(doc);
                                break;

                            case "MWPFIRSTALERTMAIL":
                                if (MWPapi.ExtraLogging)
                                    API_Logger("EventThread", eLogLevel.info, doc.OuterXml, sEvent);

                                TriggerOnFirstAlertEmail(doc);
                                break;

                            case "MWP_REGEX_MAIL":
                                if (MWPapi.ExtraLogging)
                                    API_Logger("EventThread", eLogLevel.info, doc.OuterXml, sEvent);

                                TriggerOnRegExEmail(doc);
                                break;

                            case "MWPFETCHDONE":

                                if (MWPapi.ExtraLogging)
                                    API_Logger("EventThread", eLogLevel.info, doc.OuterXml, sEvent);

                                TriggerOnFetchDone(doc);

                                // Sampled after OnFetchDone returns, so the handler's own work is
                                // included.
                                float availableRAM = ApiBase.AvailableRAM();
                                float cpu = ApiBase.CurrentCpuUsage();

                                API_Logger(Application.ProductName, eLogLevel.info, sEvent +
                                    "\tAvailableRAM: " + availableRAM.ToString() + " MB" +
                                    "\tCpuUsage: " + cpu.ToString());
                                break;

                            case "MWPDELETEMAIL":
                                TriggerOnDeleteEmail(doc);
                                break;

                            case "MWPDELETEDONE":
                                TriggerOnDeleteDone(doc);
                                break;

                            case "MWPWASHDONE":
                                if (MWPapi.ExtraLogging)
                                    API_Logger("EventThread", eLogLevel.info, doc.OuterXml, "Events");
                                TriggerOnWashDone(doc);

                                availableRAM = ApiBase.AvailableRAM();
                                cpu = ApiBase.CurrentCpuUsage();

                                API_Logger(Application.ProductName, eLogLevel.info, sEvent +
                                    "\tAvailableRAM: " + availableRAM.ToString() + " MB" +
                                    "\tCpuUsage: " + cpu.ToString());
                                break;

                            case "MWPSENTMAIL":
                                TriggerOnSentEmail(doc);
                                break;

                            case "MWPSENDDONE":
                                TriggerOnSendDone(doc);
                                break;
                        }
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(1);
                        // no events, sleep a bit, we dont want to thrash the CPU
                    }

                    #endregion
                }
                catch (Exception exp)
                {
                    API_Logger("MWPapi.EventThreadProc()", eLogLevel.error, exp.Message);
                    SendMWPexception(exp.Source, exp.StackTrace, exp.Message, sxml);
                    // The rethrow is caught by the outer empty catch, so EventProc never throws to
                    // its caller. The failure shows only in the log and the exception event.
                    throw new Exception(exp.Message);
                }
            }
            catch
            {
            }
        }

        #endregion

        #region Process queue events

        /// <summary>
        ///     watchdog tick event
        /// </summary>
        /// <param name="State"></param>
        static public void TriggerOnWatchDogTick(bool State)
        {
            // ResetLastDateTime runs even when no sink is registered, so the watchdog timestamp
            // keeps moving whether or not anyone listens.
            try
            {
                ApiBase.ResetLastDateTime();	// by having a function, others can call it too, but it must reset in this case
                if (ApiBase.m_EventSink != null)
                    ApiBase.m_EventSink.OnWatchDogTick(ApiBase.m_EventSink,State);
            }
            catch(Exception exp)
            {
                SendMWPexception(exp.Source, exp.StackTrace, exp.Message, "");
            }
        }

        /// <summary>
        /// Empty default that subclasses override. Like every On* method here, it runs on whichever
        /// thread dispatched the event: the event thread for queued events, or the caller's thread
        /// for EventProc and the Send helpers.
        /// </summary>
        public virtual void OnWatchDogTick(object sender,bool State)
        {
            
        }

        public virtual void OnWatchDogTimeout(object sender, int Milliseconds)
        {

        }

        /// <summary>
        ///     server ready event
        /// </summary>
        /// <param name="ReadyTimeSpan"></param>
        static public void TriggerOnServerReady(TimeSpan ReadyTimeSpan)
        {
            // Takes its values directly rather than from XML, so no parsing can fail here; only
            // the handler's own exceptions are reported.
            try
            {
                if (ApiBase.m_EventSink != null)
                    ApiBase.m_EventSink.OnServerReady(ApiBase.m_EventSink,ReadyTimeSpan);
            }
            catch (Exception exp)
            {
                SendMWPexception(exp.Source, exp.StackTrace, exp.Message, "");
            }
        }

        public virtual void OnServerReady(object sender, TimeSpan ReadyTimeSpan)
        {

        }

        /// <summary>
        ///     trigger fetch email event 
        /// </summary>
        /// <param name="Xml"></param>
        static public void TriggerOnFetchEmail(XmlDocument Xml)
        {
            // Every field is read before validation. A missing node throws NullReferenceException,
            // and a non-integer SIZE throws FormatException (OverflowException past Int32), before
            // the empty checks run. Each of these ends in SendMWPexception, and the handler is not
            // called.
            if (!m_FetchEventEnable)
                return;
            try
            {
                // Text fields go through Util.FastXmlDecode, but USER is passed as raw InnerXml.
                // InnerXml returns markup, so escaped characters in USER reach the handler still
                // escaped.
                string uid = (Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFETCHMAIL/UID").InnerXml));
                string accountText = (Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFETCHMAIL/ACCOUNT_TEXT").InnerXml));
                string accountName = (Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFETCHMAIL/ACCOUNT").InnerXml));
                string date = (Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFETCHMAIL/DATE").InnerXml));
                string from = (Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFETCHMAIL/FROM").InnerXml));
                string to = (Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFETCHMAIL/TO").InnerXml));
                string subject = (Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFETCHMAIL/SUBJECT").InnerXml));
                int size = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPFETCHMAIL/SIZE").InnerXml);
                string user = Xml.SelectSingleNode("EVENT/MWPFETCHMAIL/USER").InnerXml;

                // An empty UID, ACCOUNT or ACCOUNT_TEXT aborts the event with an exception report.
                // DATE, FROM, TO, SUBJECT and USER may be empty.
                if (uid == "" )
                    throw (new Exception("Empty UID in TriggerOnFetchEmail"));

                if (accountName == "")
                    throw (new Exception("Empty AccountName in TriggerOnFetchEmail"));

                if (accountText == "")
                    throw (new Exception("Empty AccountNameText in TriggerOnFetchEmail"));

                // The sink itself is passed as sender.
                if (ApiBase.m_EventSink != null)
                    ApiBase.m_EventSink.OnFetchEmail(ApiBase.m_EventSink,new FetchMailEventArgs(uid, accountText, accountName, date, from, to, subject, size, user, Xml));
            }
            catch(Exception exp)
            {
                SendMWPexception(exp.Source, exp.StackTrace, exp.Message, "");
            }
        }

        public virtual void OnFetchEmail(object sender, FetchMailEventArgs e)
        {
            
        }

        /// <summary>
        ///     trigger delete email event
        /// </summary>
        /// <param name="Xml"></param>
        static public void TriggerOnDeleteEmail(XmlDocument Xml)
        {
            if (!m_DeleteEventEnable)
                return;
            try
            {
                // There are no emptiness checks here, unlike the fetch trigger, so an empty UID or
                // ACCOUNT reaches the handler.
                string uid = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPDELETEMAIL/UID").InnerXml);
                string accountName = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPDELETEMAIL/ACCOUNT").InnerXml);
                string date = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPDELETEMAIL/DATE").InnerXml);
                string from = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPDELETEMAIL/FROM").InnerXml);
                string to = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPDELETEMAIL/TO").InnerXml);
                string subject = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPDELETEMAIL/SUBJECT").InnerXml);
                int size = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPDELETEMAIL/SIZE").InnerXml);
                string user = Xml.SelectSingleNode("EVENT/MWPDELETEMAIL/USER").InnerXml;

                // DeleteMailEventArgs takes user before size, the reverse of the other mail args,
                // so keep this order when editing the call.
                if (ApiBase.m_EventSink != null)
                    ApiBase.m_EventSink.OnDeleteEmail(ApiBase.m_EventSink,new DeleteMailEventArgs(uid, accountName, date, from, to, subject, user, size, Xml));
            }
            catch(Exception exp)
            {
                SendMWPexception(exp.Source, exp.StackTrace, exp.Message, "");
            }
        }

        public virtual void OnDeleteEmail(object sender, DeleteMailEventArgs e)
        {
        }

        /// <summary>
        ///     trigger washed email event
        /// </summary>
        /// <param name="Xml"></param>
        static public void TriggerOnWashedEmail(XmlDocument Xml)
        {
            if (!m_WashEventEnable)
                return;
            try
            {
                // UID and ACCOUNT are passed as raw InnerXml without FastXmlDecode, while DATE,
                // FROM, TO and SUBJECT are decoded.
                string uid = (Xml.SelectSingleNode("EVENT/MWPWASHEDMAIL/UID").InnerXml);
                string accountName = (Xml.SelectSingleNode("EVENT/MWPWASHEDMAIL/ACCOUNT").InnerXml);
                string date = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPWASHEDMAIL/DATE").InnerXml);
                string from = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPWASHEDMAIL/FROM").InnerXml);
                string to = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPWASHEDMAIL/TO").InnerXml);
                string subject = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPWASHEDMAIL/SUBJECT").InnerXml);
                int size = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPWASHEDMAIL/SIZE").InnerXml);
                string user = Xml.SelectSingleNode("EVENT/MWPWASHEDMAIL/USER").InnerXml;

                // Unlike fetch, only UID and ACCOUNT are required; there is no account-text field
                // for this event.
                if (uid == "")
                    throw (new Exception("Empty UID in TriggerOnWashedEmail"));

                if (accountName == "")
                    throw (new Exception("Empty AccountName in TriggerOnWashedEmail"));

                if (ApiBase.m_EventSink != null)
                    ApiBase.m_EventSink.OnWashedEmail(ApiBase.m_EventSink,new WashedMailEventArgs(uid, accountName, date, from, to, subject, size, user, Xml));
            }
            catch(Exception exp)
            {
                // Failures are both logged as errors and reported. The report uses the method name
                // as its source instead of exp.Source.
                API_Logger("TriggerOnWashedEmail", eLogLevel.error, exp.Message, "TriggerOnWashedEmail");
                SendMWPexception("TriggerOnWashedEmail", exp.StackTrace, exp.Message, "");
            }
        }

        public virtual void OnWashedEmail(object sender, WashedMailEventArgs e)
        {
        }

        /// <summary>
        ///     trigger RBL email event
        /// </summary>
        /// <param name="Xml"></param>
        static public void TriggerOnRBL_Email(XmlDocument Xml)
        {
            if (!m_RBLeventEnable)
                return;
            try
            {
                string uid = (Xml.SelectSingleNode("EVENT/MWP_RBL_MAIL/UID").InnerXml);
                string accountName = (Xml.SelectSingleNode("EVENT/MWP_RBL_MAIL/ACCOUNT").InnerXml);
                string date = (Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWP_RBL_MAIL/DATE").InnerXml));
                string from = (Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWP_RBL_MAIL/FROM").InnerXml));
                string to = (Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWP_RBL_MAIL/TO").InnerXml));
                string subject = (Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWP_RBL_MAIL/SUBJECT").InnerXml));
                int size = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWP_RBL_MAIL/SIZE").InnerXml);
                string user = Xml.SelectSingleNode("EVENT/MWP_RBL_MAIL/USER").InnerXml;

                // Same rules as the washed-mail trigger: UID and ACCOUNT are raw and must be
                // non-empty, and the other text fields are decoded.
                if (uid == "")
                    throw (new Exception("Empty UID in TriggerOnRBL_Email"));

                if (accountName == "")
                    throw (new Exception("Empty AccountName in TriggerOnRBL_Email"));

                if (ApiBase.m_EventSink != null)
                    ApiBase.m_EventSink.OnRBL_Email(ApiBase.m_EventSink,new RBL_EventArgs(uid, accountName, date, from, to, subject, size, user, Xml));
            }
            catch(Exception exp)
            {
                API_Logger("TriggerOnRBL_Email", eLogLevel.error, exp.Message, "TriggerOnRBL_Email");
                SendMWPexception("TriggerOnRBL_Email", exp.StackTrace, exp.Message, "");
            }
        }

        public virtual void OnRBL_Email(object sender, RBL_EventArgs e)
        {
        }

        /// <summary>
        ///     trigger First Alert email event
        /// </summary>
        /// <param name="Xml"></param>
        static public void TriggerOnFirstAlertEmail(XmlDocument Xml)
        {
            if (!m_FirstAlertEventEnable)
                return;
            try
            {
                string uid = (Xml.SelectSingleNode("EVENT/MWPFIRSTALERTMAIL/UID").InnerXml);
                string accountName = (Xml.SelectSingleNode("EVENT/MWPFIRSTALERTMAIL/ACCOUNT").InnerXml);
                string date = (Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFIRSTALERTMAIL/DATE").InnerXml));
                string from = (Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFIRSTALERTMAIL/FROM").InnerXml));
                string to = (Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFIRSTALERTMAIL/TO").InnerXml));
                string subject = (Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFIRSTALERTMAIL/SUBJECT").InnerXml));
                int size = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPFIRSTALERTMAIL/SIZE").InnerXml);
                string user = Xml.SelectSingleNode("EVENT/MWPFIRSTALERTMAIL/USER").InnerXml;

                // Same required fields and decoding split as the washed and RBL triggers.
                if (uid == "")
                    throw (new Exception("Empty UID in TriggerOnFirstAlertEmail"));

                if (accountName == "")
                    throw (new Exception("Empty AccountName in TriggerOnFirstAlertEmail"));

                if (ApiBase.m_EventSink != null)
                    ApiBase.m_EventSink.OnFirstAlertEmail(ApiBase.m_EventSink,new FirstAlertEventArgs(uid, accountName, date, from, to, subject, size, user, Xml));
            }
            catch (Exception exp)
            {
                API_Logger("TriggerOnFirstAlertEmail", eLogLevel.error, exp.Message, "TriggerOnFirstAlertEmail");
                SendMWPexception("TriggerOnFirstAlertEmail", exp.StackTrace, exp.Message, "");
            }
        }

        public virtual void OnFirstAlertEmail(object sender, FirstAlertEventArgs e)
        {
        }

        /// <summary>
        ///     trigger exception event
        /// </summary>
        /// <param name="Xml"></param>
        static public void TriggerOnException(XmlDocument Xml)
        {
            // On failure this only logs and never calls SendMWPexception. An exception thrown by
            // an OnException handler therefore cannot loop back into another exception event.
            if (!m_ExceptionEventEnable)
                return;
            try
            {
                // These fields are not passed through FastXmlDecode, unlike most mail fields
                // elsewhere in this file.
                string source = Xml.SelectSingleNode("EVENT/MWPEXCEPTION/SOURCE").InnerXml;
                string aid = Xml.SelectSingleNode("EVENT/MWPEXCEPTION/AID").InnerXml;
                string message = Xml.SelectSingleNode("EVENT/MWPEXCEPTION/MESSAGE").InnerXml;

                if (ApiBase.m_EventSink != null)
                    ApiBase.m_EventSink.OnException(ApiBase.m_EventSink,new MWPexceptionEventArgs(source, aid, message, Xml));
            }
            catch (Exception exp)
            {
                API_Logger("MWPapi.TriggerOnException()", eLogLevel.info, exp.Message + exp.StackTrace);
            }
        }

        public virtual void OnException(object sender,MWPexceptionEventArgs e)
        {
        }

        /// <summary>
        ///     trigger Message event.  Used for feedback to a client (when there is one)
        /// </summary>
        /// <param name="Xml"></param>
        static public void TriggerOnMessage(XmlDocument Xml)
        {
            if (!m_ExceptionEventEnable)
                return;
            try
            {
                string source = Xml.SelectSingleNode("EVENT/MWPMESSAGE/SOURCE").InnerXml;
                string message = Xml.SelectSingleNode("EVENT/MWPMESSAGE/MESSAGE").InnerXml;
                string aid = Xml.SelectSingleNode("EVENT/MWPMESSAGE/AID").InnerXml;

                if (ApiBase.m_EventSink != null)
                    ApiBase.m_EventSink.OnMessage(ApiBase.m_EventSink,new MWPmessageEventArgs(source, message, aid, Xml));
            }
            catch (Exception exp)
            {
                // Unlike most triggers, the report carries the full event XML as its extra text.
                SendMWPexception(exp.Source, exp.StackTrace, exp.Message, Xml.OuterXml);
            }
        }

        public virtual void OnMessage(object sender,MWPmessageEventArgs e)
        {
        }

        /// <summary>
        ///     trigger fetch done event
        /// </summary>
        /// <param name="Xml"></param>
        static public void TriggerOnFetchDone(XmlDocument Xml)
        {
            // All three counts must parse as Int32. An empty element throws FormatException, and
            // the handler is skipped.
            if (!m_FetchDoneEventEnable)
                return;
            try
            {
                string accountName = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFETCHDONE/ACCOUNT").InnerXml);

                int emailsInDrop = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPFETCHDONE/EMAILSINDROP").InnerXml);
                int maxToFetch = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPFETCHDONE/MAXTOFETCH").InnerXml);
                int emailsFetched = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPFETCHDONE/EMAILSFETCHED").InnerXml);

                if (ApiBase.m_EventSink != null)
                {
                    ApiBase.m_EventSink.OnFetchDone(ApiBase.m_EventSink,new MWPfetchDoneEventArgs(accountName, emailsInDrop, maxToFetch, emailsFetched, Xml));
                    // FETCH DONE is logged only when a sink exists and its handler returned
                    // without throwing.
                    API_Logger("MWPevents", eLogLevel.info, "FETCH DONE");
                }

            }
            catch (Exception exp)
            {
                SendMWPexception(exp.Source, exp.StackTrace, exp.Message, "");
            }
        }

        /// <summary>
        ///     Fires a wash done event
        /// </summary>
        /// <param name="Xml">caller supplies an XML event doc</param>
        static public void TriggerOnWashDone(XmlDocument Xml)
        {
            if (!m_FetchDoneEventEnable)
                return;
            try
            {
                // Parallel to TriggerOnFetchDone, but it reads MAXTOWASH and EMAILSWASHED.
                string accountName = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPWASHDONE/ACCOUNT").InnerXml);

                int emailsInDrop = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPWASHDONE/EMAILSINDROP").InnerXml);
                int maxToWash = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPWASHDONE/MAXTOWASH").InnerXml);
                int emailsWashed = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPWASHDONE/EMAILSWASHED").InnerXml);

                if (ApiBase.m_EventSink != null)
                {
                    ApiBase.m_EventSink.OnWashDone(ApiBase.m_EventSink,new MWPwashDoneEventArgs(accountName, emailsInDrop, maxToWash, emailsWashed, Xml));
                    API_Logger("MWPevents", eLogLevel.info, "WASH DONE");
                }

            }
            catch (Exception exp)
            {
                SendMWPexception(exp.Source, exp.StackTrace, exp.Message, "");
            }
        }

        public virtual void OnFetchDone(object sender, MWPfetchDoneEventArgs e)
        {
        }

        /// <summary>
        ///     trigger delete done event
        /// </summary>
        /// <param name="Xml"></param>
        static public void TriggerOnDeleteDone(XmlDocument Xml)
        {
            if (!m_DeleteDoneEventEnable)
                return;
            try
            {
                // Same shape as the other done triggers, with MAXTODELETE and EMAILSDELETED as its
                // counts.
                string accountName = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPDELETEDONE/ACCOUNT").InnerXml);
                int emailsInDrop = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPDELETEDONE/EMAILSINDROP").InnerXml);
                int maxToDelete = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPDELETEDONE/MAXTODELETE").InnerXml);
                int emailsDeleted = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPDELETEDONE/EMAILSDELETED").InnerXml);

                if (ApiBase.m_EventSink != null)
                    ApiBase.m_EventSink.OnDeleteDone(ApiBase.m_EventSink,new MWPdeleteDoneEventArgs(accountName, emailsInDrop, maxToDelete, emailsDeleted, Xml));
            }
            catch (Exception exp)
            {
                SendMWPexception(exp.Source, exp.StackTrace, exp.Message, "");
            }
        }

        public virtual void OnDeleteDone(object sender, MWPdeleteDoneEventArgs e)
        {
        }

        /// <summary>
        ///     trigger Notify event
        /// </summary>
        /// <param name="Xml"></param>
        static public void TriggerOnNotify(XmlDocument Xml)
        {
            // Declared outside the try so the catch can add whatever was read to the report. If
            // the failure comes first, both are still empty.
            string notifyMessage = "";
            string aid = "";

            if (!m_NotifyEventEnable)
                return;
            try
            {
                // The cast accepts any integer, even one with no named eNotifyEventId member. Such
                // a value still reaches OnNotify and matches no log case below.
                eNotifyEventId notifyEventId = (eNotifyEventId)Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPNOTIFY/NOTIFYID").InnerXml);
                notifyMessage = Xml.SelectSingleNode("EVENT/MWPNOTIFY/ADDMSG").InnerXml;
                aid = Xml.SelectSingleNode("EVENT/MWPNOTIFY/AID").InnerXml;


                if (ApiBase.m_EventSink != null)
                    ApiBase.m_EventSink.OnNotify(ApiBase.m_EventSink,new MWPnotifyEventArgs(notifyEventId, notifyMessage, aid, Xml));
                // These log lines are written only after OnNotify returns, and only if it did not
                // throw. The RBL and FirstAlert start and stop cases log nothing.
                switch (notifyEventId)
                {
                    case eNotifyEventId.eAccountFetchStart:
                        API_Logger("MWPevents", eLogLevel.info, "FETCH START");
                        break;
                    case eNotifyEventId.eAccountFetchStop:
                        API_Logger("MWPevents", eLogLevel.info, "FETCH STOP");
                        break;
                    case eNotifyEventId.eAccountWashStart:
                        API_Logger("MWPevents", eLogLevel.info, "WASH START");
                        break;
                    case eNotifyEventId.eAccountWashStop:
                        API_Logger("MWPevents", eLogLevel.info, "WASH STOP");
                        break;
                    case eNotifyEventId.eAccountRBLstart:
                        break;
                    case eNotifyEventId.eAccountRBLstop:
                        break;
                    case eNotifyEventId.eAccountFirstAlertStart:
                        break;
                    case eNotifyEventId.eAccountFirstAlertStop:
                        break;
                    case eNotifyEventId.eRecycleBinActionComplete:
                        API_Logger("MWPevents", eLogLevel.info, "eRecycleBinActionComplete");
                        break;
                    case eNotifyEventId.eUpdateCacheComplete:
                        API_Logger("MWPevents", eLogLevel.info, "eUpdateCacheComplete");
                        break;
                } // switch

            }
            catch (Exception exp)
            {
                SendMWPexception(exp.Source, exp.StackTrace, exp.Message, notifyMessage + "    " + aid);
            }
        }

        public virtual void OnNotify(object sender, MWPnotifyEventArgs e)
        {
        }

        /// <summary>
        ///     trigger sent email event
        /// </summary>
        /// <param name="Xml"></param>
        static public void TriggerOnSentEmail(XmlDocument Xml)
        {
            if (!m_SentMailEventEnable)
                return;
            try
            {
                // No DATE field and no emptiness checks; only SIZE can fail to parse.
                string uid = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPSENTMAIL/UID").InnerXml);
                string accountName = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPSENTMAIL/ACCOUNT").InnerXml);
                string from = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPSENTMAIL/FROM").InnerXml);
                string to = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPSENTMAIL/TO").InnerXml);
                string subject = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPSENTMAIL/SUBJECT").InnerXml);
                int size = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPSENTMAIL/SIZE").InnerXml);
                string user = Xml.SelectSingleNode("EVENT/MWPSENTMAIL/USER").InnerXml;

                if (ApiBase.m_EventSink != null)
                    ApiBase.m_EventSink.OnSentEmail(ApiBase.m_EventSink,new MWPsentMailEventArgs(uid, accountName, from, to, subject, size, user, Xml));
            }
            catch (Exception exp)
            {
                SendMWPexception(exp.Source, exp.StackTrace, exp.Message, "");
            }
        }

        public virtual void OnSentEmail(object sender, MWPsentMailEventArgs e)
        {
        }

        /// <summary>
        ///     Fires a send done event
        /// </summary>
        /// <param name="Xml">caller supplies an XML event doc</param>
        static public void TriggerOnSendDone(XmlDocument Xml)
        {
            if (!m_SendDoneEventEnable)
                return;
            try
            {
                // Unlike the other done events, this one has no EMAILSINDROP field.
                string accountName = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPSENDDONE/ACCOUNT").InnerXml);
                int maxToSend = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPSENDDONE/MAXTOSEND").InnerXml);
                int emailsSent = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPSENDDONE/EMAILSSENT").InnerXml);

                if (ApiBase.m_EventSink != null)
                    ApiBase.m_EventSink.OnSendDone(ApiBase.m_EventSink,new MWPsendDoneEventArgs(accountName, maxToSend, emailsSent, Xml));
            }
            catch (Exception exp)
            {
                SendMWPexception(exp.Source, exp.StackTrace, exp.Message, "");
            }
        }

        public virtual void OnSendDone(object sender, MWPsendDoneEventArgs e)
        {
        }

        public virtual void OnWashDone(object sender, MWPwashDoneEventArgs e)
        {

        }

        #endregion

        #region Helpers to trigger some events

        /// <summary>
        ///     sends and triggers an MWPexception event 
        /// </summary>
        /// <param name="Source">source of the exception</param>
        /// <param name="Message">exeption message/description</param>
        /// <param name="AddTxt"></param>
        public static void SendMWPexception(string Source, string AID, string Message, string AddTxt)
        {
            try
            {
                // Logged at info level first, so the message is recorded even when no sink exists.
                // The catch blocks in this file pass exp.StackTrace as AID, so the exception
                // event's AID holds a stack trace in those cases.
                API_Logger(Source, eLogLevel.info, Message + "\t" + AddTxt);

                // String hash codes are not guaranteed stable between runs, so this UID and the ID
                // below only tell events apart within one process, and different texts can
                // collide.
                string exceptionID = "Exception " + (Source + Message).GetHashCode();

                // triggers an event (exception actually)
                string sXml =
                    "<EVENT>" +
                    "<NAME>MWPEXCEPTION</NAME>" +
                    "<ID>" + Message.GetHashCode() + "</ID>" +
                    "<DT>" + DateTime.Now.ToUniversalTime().ToString() + "</DT>" +
                    "<MWPEXCEPTION>" +
                    "<UID>" + exceptionID + "</UID>" +
                    "<AID>" + Util.FastXmlEncode(AID) + "</AID>" +
                    "<SOURCE>" + Util.FastXmlEncode(Source) + "</SOURCE>" +
                    "<MESSAGE>" + Util.FastXmlEncode(Message) + "</MESSAGE>" +
                    "<ADDTXT>" + Util.FastXmlEncode(AddTxt) + "</ADDTXT>" +
                    "</MWPEXCEPTION>" +
                    "</EVENT>";

                // DT is built with the current culture's ToString format. The document is
                // triggered directly, not pushed onto m_EventStack, so it runs on the calling
                // thread and skips OnEvent. It is discarded if ExceptionEventEnable is false.
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(sXml);

                // With no sink, nothing is triggered, and the log line above is the only record.
                if (ApiBase.m_EventSink != null)
                    TriggerOnException(doc);
            }
            catch (Exception exp)
            {
                // Any failure in building, parsing or handling is only logged. Nothing propagates
                // to the caller, so catch blocks that call this do not throw from this call.
                API_Logger("MWPapi.SendMWPexception()", eLogLevel.error, exp.Message + "\t" + AddTxt);
            }
        }

        /// <summary>
        ///     sends and triggers a MWPmessage event, general feedback messages for the MWP.NET user/client
        /// </summary>
        /// <param name="Source">message source</param>
        /// <param name="Message">the message to send</param>
        /// <param name="AddTxt"></param>
        public static void SendMWPmessage(string Source, string AID, string Message, string AddTxt)
        {
            try
            {
                // Unlike SendMWPexception, this writes no log line on success.
                string messageID = "Message " + (Source + Message).GetHashCode();

                // triggers a message event
                string sXml =
                    "<EVENT>" +
                    "<NAME>MWPMESSAGE</NAME>" +
                    "<ID>" + Message.GetHashCode() + "</ID>" +
                    "<DT>" + DateTime.Now.ToUniversalTime().ToString() + "</DT>" +
                    "<MWPMESSAGE>" +
                    "<UID>" + messageID + "</UID>" +
                    "<SOURCE>" + Util.FastXmlEncode(Source) + "</SOURCE>" +
                    "<MESSAGE>" + Util.FastXmlEncode(Message) + "</MESSAGE>" +
                    "<AID>" + Util.FastXmlEncode(AID) + "</AID>" +
                    "<ADDTXT>" + Util.FastXmlEncode(AddTxt) + "</ADDTXT>" +
                    "</MWPMESSAGE>" +
                    "</EVENT>";

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(sXml);

                // Goes straight to TriggerOnMessage on the caller's thread, bypassing the queue
                // and OnEvent.
                if (ApiBase.m_EventSink != null)
                    TriggerOnMessage(doc);
            }
            catch (Exception exp)
            {
                API_Logger("MWPapi.SendMWPmessage()", eLogLevel.error, exp.Message + "\t" + AddTxt);
            }
        }

        public static void SendMWPnotfication(eNotifyEventId NotifyEventId, string AID, string Message)
        {
            try
            {
                // NOTIFYID is written as the enum's integer value, the same form TriggerOnNotify
                // parses back.
                string notifyEventId = ((int)NotifyEventId).ToString();
                string notifyID = "Notify " + (notifyEventId + Message).GetHashCode();
                // triggers a notify event
                string sXml =
                    "<EVENT>" +
                     "<NAME>MWPNOTIFY</NAME>" +
                    "<ID>" + Message.GetHashCode() + "</ID>" +
                    "<DT>" + DateTime.Now.ToUniversalTime().ToString() + "</DT>" +
                     "<MWPNOTIFY>" +
                     "<UID>" + notifyID + "</UID>" +
                     "<AID>" + Util.FastXmlEncode(AID) + "</AID>" +
                    "<NOTIFYID>" + notifyEventId + "</NOTIFYID>" +
                     "<ADDMSG>" + Util.FastXmlEncode(Message) + "</ADDMSG>" +
                     "</MWPNOTIFY>" +
                     "</EVENT>";

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(sXml);

                // Because TriggerOnNotify is called directly, the thread counters, watchdog tick,
                // caching flag and database-upgrade trigger handled by the queue dispatch are not
                // touched.
                if (ApiBase.m_EventSink != null)
                    TriggerOnNotify(doc);
            }
            catch (Exception exp)
            {
                API_Logger("MWPapi.SendMWPnotfication()", eLogLevel.error, exp.Message);
            }
        }

        #endregion

        /// <summary>
        ///     purge events of a specific type from the queue
        /// </summary>
        /// <param name="EventType"></param>
        private static void PurgeEvents(string EventType)
        {
            // LOCK
            try
            {
                // The finally releases the mutex whatever happens, so an exception during a scan
                // does not leave the queue locked.
                m_EventMutex.WaitOne();

                if (EventType == "*")
                {
                    m_EventStack.Clear();
                }
                else
                {
                    string s;

                    int beginCount = 0;
                    // Each pass removes at most the first match and then restarts from the front.
                    // The loop ends on the first pass that removes nothing. Example, purging A
                    // from [A, B, A]: pass one removes index 0 (3 to 2), pass two removes index 1
                    // (2 to 1), pass three finds none and the count stays 1, so it stops.
                    do
                    {
                        s = "";

                        beginCount = m_EventStack.Count;

                        for (int i = 0; i < beginCount; i++)
                        {
                            s = m_EventStack[i];

                            // A substring test on the raw string: the name must directly follow
                            // "<NAME>" at a position past index 0, which holds for any string that
                            // begins with "<EVENT>". It also matches prefixes, so purging MWPFETCH
                            // would remove MWPFETCHMAIL and MWPFETCHDONE events alike.
                            if (s.IndexOf("<NAME>" + EventType) > 0)
                            {
                                m_EventStack.RemoveAt(i);
                                break;
                            }
                        }

                    } while (beginCount != m_EventStack.Count);
                }
            }
            catch (Exception exp)
            {
                API_Logger("MWPapi.PurgeEvents()", eLogLevel.error, exp.Message);
            }
            finally
            {
                m_EventMutex.ReleaseMutex();
                // UNLOCK
            }
        }

 
        /// <summary>
        ///     trigger RegEx email event
        /// </summary>
        /// <param name="Xml"></param>
        static public void TriggerOnRegExEmail(XmlDocument Xml)
        {
            if (!m_RBLeventEnable)
                return;
            try
            {
                string uid = (Xml.SelectSingleNode("EVENT/MWP_REGEX_MAIL/UID").InnerXml);
                string accountName = (Xml.SelectSingleNode("EVENT/MWP_REGEX_MAIL/ACCOUNT").InnerXml);
                string date = (Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWP_REGEX_MAIL/DATE").InnerXml));
                string from = (Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWP_REGEX_MAIL/FROM").InnerXml));
                string to = (Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWP_REGEX_MAIL/TO").InnerXml));
                string subject = (Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWP_REGEX_MAIL/SUBJECT").InnerXml));
                int size = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWP_REGEX_MAIL/SIZE").InnerXml);
                string user = Xml.SelectSingleNode("EVENT/MWP_REGEX_MAIL/USER").InnerXml;

                // Same required fields as the RBL trigger. UID and ACCOUNT are raw InnerXml; the
                // rest are decoded.
                if (uid == "")
                    throw (new Exception("Empty UID in TriggerOnRegExEmail"));

                if (accountName == "")
                    throw (new Exception("Empty AccountName in TriggerOnRegExEmail"));

                if (ApiBase.m_EventSink != null)
                    ApiBase.m_EventSink.OnRegExEmail(ApiBase.m_EventSink,new RegExEventArgs(uid, accountName, date, from, to, subject, size, user, Xml));
            }
            catch (Exception exp)
            {
                API_Logger("TriggerOnRegExEmail", eLogLevel.error, exp.Message, "TriggerOnRegExEmail");
                SendMWPexception("TriggerOnRegExEmail", exp.StackTrace, exp.Message, "");
            }
        }

        public virtual void OnRegExEmail(object sender, RegExEventArgs e)
        {
        }

        /// <summary>
        /// Handler failures are caught and logged without SendMWPexception, so a failing OnEvent
        /// cannot stop the name-specific dispatch that follows it.
        /// </summary>
        static public void TriggerOnEvent(XmlDocument Xml)
        {
            try
            {
                if (ApiBase.m_EventSink != null)
                    ApiBase.m_EventSink.OnEvent(ApiBase.m_EventSink,Xml);
            }
            catch (Exception exp)
            {
                API_Logger("MWPapi.TriggerOnEvent() Exception", eLogLevel.error, exp.Message);
            }
        }

        public virtual void OnEvent(object sender,XmlDocument doc)
        {

        }

        static public void TriggerOnDatabaseUpgrade(XmlDocument Xml)
        {
            try
            {
                // Check Notify ID for special events
                eNotifyEventId notifyEventId = (eNotifyEventId)Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPNOTIFY/NOTIFYID").InnerXml);
                // Called by the dispatchers for eDatabaseUpdateStatus before TriggerOnNotify, so
                // OnDatabaseUpgradeEvent runs first. A missing node or a non-numeric NOTIFYID ends
                // in a log entry only, with no exception event.
                string notifyMessage = Xml.SelectSingleNode("EVENT/MWPNOTIFY/ADDMSG").InnerXml;
                string aid = Xml.SelectSingleNode("EVENT/MWPNOTIFY/AID").InnerXml;

                if (ApiBase.m_EventSink != null)
                    ApiBase.m_EventSink.OnDatabaseUpgradeEvent(ApiBase.m_EventSink,Xml,aid,notifyMessage);
            }
            catch (Exception exp)
            {
                API_Logger("MWPapi.TriggerOnDatabaseUpgrade()", eLogLevel.error, exp.Message + exp.StackTrace);
            }
        }

        public virtual void OnDatabaseUpgradeEvent(object sender, XmlDocument doc, string ActionID, string Message)
        {

        }

    }

}
