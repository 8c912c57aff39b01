/*
 * Declares two enumerations with explicit integer values: one naming recycle-bin show, delete,
 * export and purge actions, the other choosing whether SSL is used.
 */
using MWP_API;
using MWPBridgeDLL;


namespace MWP_API
{
    public enum eRecycleBinAction
    {
        eRecycleBinShowAll = 1,
        eRecycleBinShowDeleted = 2,
        eRecycleBinShowNotDeleted = 3,
        eRecycleBinDeleteAll = 4,
        eRecycleBinDeleteDeleted = 5,
        eRecycleBinDeleteUndeleted = 6,
        eRecycleBinShowSpam = 7,
        eRecycleBinShowNotSpam = 8,
        eRecycleBinDeleteSpam = 9,
        eRecycleBinDeleteNotSpam = 10,
        eRecycleBinDeleteItem = 11,
        eRecycleBinExportEmail = 12,
        eRecycleBinDeleteUIDlist = 13,
        eRecycleBinPurgeExpired = 14,
        eDeleteAccountDataForAccounts = 15,
        /// <summary>
        /// This value breaks the 1 to 15 sequence with 256, a single bit above every other member.
        /// </summary>
        eRecycleBinDateSearch = 256,
    };

    /// <summary>
    /// SSL usage mode
    /// </summary>
    public enum eSSLmode
    {
        eNotSSL = 0,
        eUseSSL = 1,
    }
}
