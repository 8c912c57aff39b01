/*
 * Shared enumerations for the MWP_API namespace. Most are sequential codes, but eFilterTest and
 * LogLevel are bit masks whose members combine with bitwise OR. Neither mask carries the Flags
 * attribute, so ToString on a combined value prints the number instead of member names.
 */
namespace MWP_API
{
    /// <summary>
    /// These are sequential values 0 to 4, and the command socket code passes info and error to
    /// ApiBase.API_Logger. This is a separate type from the bit-valued LogLevel further down.
    /// </summary>
    public enum eLogLevel
    {
        debugThread,
        debug,
        info,
        warning,
        error
    }

	public enum eDeleteReason {eNotDeleted = -1, eDelete=0};
    	
	/// <summary>
	/// As with eDeleteReason, -1 means nothing has been assigned yet, and only 0 and 1 are actual
	/// results.
	/// </summary>
	public enum eFilterAssign { eNotAssigned = -1, eSpam = 0, eNotSpam =1};

	/// <summary>
	/// eFilterTestAll (0x0ff) sets all eight low bits, including 0x80, which no member names.
	/// Testing Bayes plus RegEx would be 0x01 | 0x20 = 0x21.
	/// </summary>
	public enum eFilterTest {
		eFilterTestAll = 0x0ff,
		eFilterTestBayes = 0x01,
		eFilterTestRBL = 0x02,
		eFilterTestFirstAlert = 0x04,
		eFilterTestLists = 0x08,
		eFilterTestIntuition = 0x10,
		eFilterTestRegEx = 0x20,
		eFilterDefaultRegEx = 0x40
	};

	// Add_Account POP3/SMTP login types
	public enum eLoginType {
		ePOP3_Clear = 0,
		ePOP3_AuthLogin = 1,

		/// <summary>
		/// Values 2 and 3 have no member, so casting either to eLoginType gives an undefined value.
		/// </summary>
		eSMTP_Plain = 4,
		eSMTP_AuthLogin = 5,
		eSMTP_Auto = 6,
		eSMTP_NTLM = 7,
		eSMTP_CRAM5 = 8,
		eSMTP_TLS = 9,
		eSMTP_NoAuth = 10,
        eIMAP_Clear = 11
	};

	public enum eAccountType { ePOP3=0, eIMAP4=1, eSMTP=2};

	public enum eOptionBits {
		eNoOptions = 0,
		eUsePipelining = 1
	};

    public enum eFriendsCommand {eDeleteFriend=0, eAddFriend=1, eGetFriendsList=2, eFindFriend=3, 
                    eEditFriend=4, eExportFriendsList=5, eImportFriendsList=6, ePurgeFriendsList=7 };
    
    public enum eBlacklistCommand {eDeleteBlacked=0, eAddBlacked=1, eGetBlackList=2, eFindBlackend=3, 
                    eEditBlackend=4, eExportBlackList=5, eImportBlackList=6, ePurgeBlackList=7 };

    /// <summary>
    /// Codes run contiguously from 0 to 50, with eAPPwatchDog at -1. SendCmnd raises
    /// eCmdResponseProgress for every response chunk after the first.
    /// </summary>
    public enum   eNotifyEventId
			{
				eAPPwatchDog   = -1,
				eAccountException = 0,
				eAccountLOGIN = 1,
				eAccountLIST = 2,
				eAccountUIDL = 3,
				eAccountTOP = 4,
				eAccountRETR = 5,
				eAccountQUIT = 6,
				eAccountFetchLIST = 7,
				eAccountFetchUIDL = 8,
				eServerReady = 9,
				eCachingActive = 10,
				eCachingComplete = 11,
				eUpdateCacheActive = 12,
				eUpdateCacheComplete = 13,
				eRecycleBinActionComplete = 14,
				eAccountFetchIMAP_UIDs = 15,
				eAccountFetchIMAP_FolderList = 16,
				eAccountFetchIMAP_Capability = 17,
				eAccountFetchUIDlist = 18,
				eAccountFetchStart = 19,
				eAccountFetchStop = 20,
				eAccountWashStart = 21,
				eAccountWashStop = 22,
				eAccountRBLstart = 23,
				eAccountRBLstop = 24,
				eAccountFirstAlertStart = 25,
				eAccountFirstAlertStop = 26,
				eAccountFirstAlertUploadStart = 27,
				eAccountFirstAlertUploadStop = 28,
				eAccountFirstAlertUploadResponse = 29,
				ePurgeCacheComplete = 30,
				eSendProgress = 31,
				eFetchProgress = 32,
				eMemCacheSize = 33,
				eCmdResponseProgress = 34,
                eFetchIntegratorStatus = 35,
				eAccountFetchCAPA = 36,
				eFilterBuilt = 37,
                eAPOPfailed = 38,
                eWashIntegratorStatus = 39,
                eSupportEmailSent = 40,
                eSupportEmailFailed = 41,
                eDatabaseUpdateStatus = 42,
                eListPurgeDone = 43,
                eFirstAlertWatchdogTimeoutDEPRICATED = 44,
                eAccountRBLfinishPeriodTick = 45,
                eAccountRBLfinishPeriodTimeout = 46,
                eAccountFirstAlertfinishPeriodTick = 47,
                eAccountFirstAlertfinishPeriodTimeout = 48,
                eMemCacheBatchBegin = 49,
                eMemCacheBatchDone = 50
	};

    /// <summary>
    /// Bayes starts at 1 and the rest count up, so RBL is 3 here while eFilterTest uses 0x02 for
    /// RBL. Values do not carry over between the two types.
    /// </summary>
    public enum FilterOptionsClass { Bayes = 1, FirstAlert, RBL, RegEx, Lists };

    /// <summary>
    /// These are bit masks with 0x04 and 0x800 unassigned. Enabling events and error gives 0x02 |
    /// 0x80 = 0x82.
    /// </summary>
    public enum LogLevel { DEPRICATEDmsglines=0x01, events=0x02, database=0x08, debug=0x10, info=0x20, warning=0x40, error=0x80, POPprotocol=0x100, IMAPprotocol=0x200,
             SMTPprotocol=0x400, POPmsglines=0x1000, IMAPmsglines=0x2000, SMTPmsglines=0x4000 };
}
