/*
 * Immutable event payloads derived from System.EventArgs: each constructor copies its arguments
 * into private fields, and read-only properties hand them back, so a handler cannot reassign them.
 * Per-message classes carry UID, account, addresses, subject, size and user, while the Done
 * classes carry counts for one account. The exception, message and notify classes carry a source
 * or code with text. Every class also holds an XmlDocument returned by reference, so all handlers
 * of one event share the same mutable document. No constructor checks or substitutes its
 * arguments, so a null passed in is exactly what the property returns.
 */
using System;
using System.Net.Sockets;
using System.Xml;

namespace MWP_API
{
    /// <summary>
    /// Unlike the other per-message classes, this one keeps two account strings, AccountNameText
    /// and AccountName, each set from its own constructor argument.
    /// </summary>
    public class FetchMailEventArgs : System.EventArgs
	{
		private string m_AccountNameText = String.Empty;
		private string m_AccountName = String.Empty;
		private string m_UID = String.Empty;
		private string m_Date = String.Empty;
		private string m_From = String.Empty;
		private string m_To = String.Empty;
		private string m_Subject = String.Empty;
        private string m_User = String.Empty;
		private XmlDocument m_Xml = new XmlDocument();
		/// <summary>
		/// The -1 initializer holds only until the constructor assigns the caller's Size.
		/// </summary>
		private int m_Size = -1;

		/// <summary>
		/// Argument order is UID, AccountNameText, AccountName, Date, From, To, Subject, Size,
		/// User, Xml. The two account strings are adjacent and of the same type, so swapping them
		/// still compiles.
		/// </summary>
		public FetchMailEventArgs(string UID, string AccountNameText, string AccountName, string Date, string From, string To, string Subject, int Size, string User, XmlDocument Xml)
		{
			m_UID = UID;
			m_AccountNameText = AccountNameText;
			m_AccountName = AccountName;
			m_Date = Date;
			m_From = From;
			m_To = To;
			m_Subject = Subject;
			m_Xml = Xml;
			m_Size = Size;
            m_User = User;
		}

		public string UID
		{
			get{return(m_UID);}
		}
		/// <summary>
		/// Exposes m_AccountNameText under the shorter name AccountText, independent of
		/// AccountName.
		/// </summary>
		public string AccountText
		{
			get{return(m_AccountNameText);}
		}
		public string AccountName
		{
			get{return(m_AccountName);}
		}
		public string Date
		{
			get{return(m_Date);}
		}
		public string To
		{
			get{return(m_To);}
		}
		public string From
		{
			get{return(m_From);}
		}
		public string Subject
		{
			get{return(m_Subject);}
		}
		public int Size
		{
			get{return(m_Size);}
		}
		public string User
		{
			get{return(m_User);}
		}
        /// <summary>
        /// Returns the caller's XmlDocument itself rather than a copy, so a change made by one
        /// handler is seen by the next.
        /// </summary>
        public XmlDocument Xml
        {
            get{return(m_Xml);}
        }
    }


	 


	/// <summary>
	/// Has the same fields as WashedMailEventArgs, but its constructor orders two of them
	/// differently.
	/// </summary>
	public class DeleteMailEventArgs : System.EventArgs
	{
		private string m_AccountName = String.Empty;
		private string m_UID = String.Empty;
		private string m_Date = String.Empty;
		private string m_From = String.Empty;
		private string m_To = String.Empty;
		private string m_Subject = String.Empty;
        private string m_User = String.Empty;
		private XmlDocument m_Xml = new XmlDocument();
		private int m_Size = -1;

		/// <summary>
		/// User comes before Size here, the reverse of the washed, RBL, FirstAlert and RegEx
		/// constructors. The two differ in type, so a call copied from those classes fails to
		/// compile rather than misassigning values.
		/// </summary>
		public DeleteMailEventArgs(string UID, string AccountName, string Date, string From, string To, string Subject, string User, int Size, XmlDocument Xml)
		{
			m_UID = UID;
			m_AccountName = AccountName;
			m_Date = Date;
			m_From = From;
			m_To = To;
			m_Subject = Subject;
			m_Xml = Xml;
			m_Size = Size;
            m_User = User;
	}

		public string UID
		{
			get{return(m_UID);}
		}
		public string AccountName
		{
			get{return(m_AccountName);}
		}
		public string Date
		{
			get{return(m_Date);}
		}
		public string To
		{
			get{return(m_To);}
		}
		public string From
		{
			get{return(m_From);}
		}
		public string Subject
		{
			get{return(m_Subject);}
		}
		public int Size
		{
			get{return(m_Size);}
		}
		public string User
		{
			get{return(m_User);}
		}
		public XmlDocument Xml
		{
			get{return(m_Xml);}
		}
	}

	/// <summary>
	/// This per-message payload has the same shape as RBL_EventArgs, FirstAlertEventArgs and
	/// RegExEventArgs. Because they share constructor order, the same argument list fits any of
	/// them.
	/// </summary>
	public class WashedMailEventArgs : System.EventArgs
	{
		private string m_AccountName = String.Empty;
		private string m_UID = String.Empty;
		private string m_Date = String.Empty;
		private string m_From = String.Empty;
		private string m_To = String.Empty;
		private string m_Subject = String.Empty;
        private string m_User = String.Empty;
		private XmlDocument m_Xml = new XmlDocument();
		private int m_Size = -1;

		public WashedMailEventArgs(string UID, string AccountName, string Date, string From, string To, string Subject, int Size, string User, XmlDocument Xml)
		{
			m_UID = UID;
			m_AccountName = AccountName;
			m_Date = Date;
			m_From = From;
			m_To = To;
			m_Subject = Subject;
			m_Xml = Xml;
			m_Size = Size;
            m_User = User;
	}

		public string UID
		{
			get{return(m_UID);}
		}
		public string AccountName
		{
			get{return(m_AccountName);}
		}
		public string Date
		{
			get{return(m_Date);}
		}
		public string To
		{
			get{return(m_To);}
		}
		public string From
		{
			get{return(m_From);}
		}
		public string Subject
		{
			get{return(m_Subject);}
		}
		public int Size
		{
			get{return(m_Size);}
		}
		public string User
		{
			get{return(m_User);}
		}
		public XmlDocument Xml
		{
			get{return(m_Xml);}
		}
	}

	/// <summary>
	/// Fields and constructor order are identical to WashedMailEventArgs, so only the type tells
	/// which event produced it.
	/// </summary>
	public class RBL_EventArgs : System.EventArgs
	{
		private string m_AccountName = String.Empty;
		private string m_UID = String.Empty;
		private string m_Date = String.Empty;
		private string m_From = String.Empty;
		private string m_To = String.Empty;
		private string m_Subject = String.Empty;
		private string m_User = String.Empty;
		private XmlDocument m_Xml = new XmlDocument();
		private int m_Size = -1;

		public RBL_EventArgs(string UID, string AccountName, string Date, string From, string To, string Subject, int Size, string User, XmlDocument Xml)
		{
			m_UID = UID;
			m_AccountName = AccountName;
			m_Date = Date;
			m_From = From;
			m_To = To;
			m_Subject = Subject;
			m_Xml = Xml;
			m_Size = Size;
            m_User = User;
		}

		public string UID
		{
			get{return(m_UID);}
		}
		public string AccountName
		{
			get{return(m_AccountName);}
		}
		public string Date
		{
			get{return(m_Date);}
		}
		public string To
		{
			get{return(m_To);}
		}
		public string From
		{
			get{return(m_From);}
		}
		public string Subject
		{
			get{return(m_Subject);}
		}
		public int Size
		{
			get{return(m_Size);}
		}
		public string User
		{
			get{return(m_User);}
		}
		public XmlDocument Xml
		{
			get{return(m_Xml);}
		}
	}

	/// <summary>
	/// Has the same shape as RBL_EventArgs, so handlers tell the two apart by type, not by content.
	/// </summary>
	public class FirstAlertEventArgs : System.EventArgs
	{
		private string m_AccountName = String.Empty;
		private string m_UID = String.Empty;
		private string m_Date = String.Empty;
		private string m_From = String.Empty;
		private string m_To = String.Empty;
		private string m_Subject = String.Empty;
		private string m_User = String.Empty;
		private XmlDocument m_Xml = new XmlDocument();
		private int m_Size = -1;

		public FirstAlertEventArgs(string UID, string AccountName, string Date, string From, string To, string Subject, int Size, string User, XmlDocument Xml)
		{
			m_UID = UID;
			m_AccountName = AccountName;
			m_Date = Date;
			m_From = From;
			m_To = To;
			m_Subject = Subject;
			m_Xml = Xml;
			m_Size = Size;
            m_User = User;
		}

		public string UID
		{
			get{return(m_UID);}
		}
		public string AccountName
		{
			get{return(m_AccountName);}
		}
		public string Date
		{
			get{return(m_Date);}
		}
		public string To
		{
			get{return(m_To);}
		}
		public string From
		{
			get{return(m_From);}
		}
		public string Subject
		{
			get{return(m_Subject);}
		}
		public int Size
		{
			get{return(m_Size);}
		}
		public string User
		{
			get{return(m_User);}
		}
		public XmlDocument Xml
		{
			get{return(m_Xml);}
		}
	}

	/// <summary>
	/// Summary of one account's fetch. Counts start at -1 in the initializers, and the constructor
	/// accepts any values without checking that EmailsFetched stays within MaxToFetch or
	/// EmailsInDrop.
	/// </summary>
	public class MWPfetchDoneEventArgs : System.EventArgs
	{
		private string m_AccountName = String.Empty;
		private int m_EmailsInDrop = -1;
		private int m_MaxToFetch = -1;
		private int m_EmailsFetched = -1;
		private XmlDocument m_Xml = new XmlDocument();

		/// <summary>
		/// For example, an account holding 120 messages with a limit of 50 and 50 fetched would be
		/// built as (name, 120, 50, 50, xml).
		/// </summary>
		public MWPfetchDoneEventArgs( string AccountName,
				int EmailsInDrop,
				int MaxToFetch,
				int EmailsFetched,
				XmlDocument Xml)
		{
			m_AccountName = AccountName;
			m_EmailsInDrop = EmailsInDrop;
			m_MaxToFetch = MaxToFetch;
			m_EmailsFetched = EmailsFetched;
			m_Xml = Xml;
		}

		public string AccountName
		{
			get{return(m_AccountName);}
		}
		public int EmailsInDrop
		{
			get{return(m_EmailsInDrop);}
		}
		public int MaxToFetch
		{
			get{return(m_MaxToFetch);}
		}
		public int EmailsFetched
		{
			get{return(m_EmailsFetched);}
		}
		public XmlDocument Xml
		{
			get{return(m_Xml);}
		}
	}

	/// <summary>
	/// Wash counterpart of MWPfetchDoneEventArgs, with the same argument order: account, count in
	/// drop, limit, count washed, Xml.
	/// </summary>
	public class MWPwashDoneEventArgs : System.EventArgs
	{
		private string m_AccountName = String.Empty;
		private int m_EmailsInDrop = -1;
		private int m_MaxToWash = -1;
		private int m_EmailsWashed = -1;
		private XmlDocument m_Xml = new XmlDocument();

		public MWPwashDoneEventArgs( string AccountName,
									int EmailsInDrop,
									int MaxToWash,
									int EmailsWashed,
									XmlDocument Xml)
		{
			m_AccountName = AccountName;
			m_EmailsInDrop = EmailsInDrop;
			m_MaxToWash = MaxToWash;
			m_EmailsWashed = EmailsWashed;
			m_Xml = Xml;
		}

		public string AccountName
		{
			get{return(m_AccountName);}
		}
		public int EmailsInDrop
		{
            get{return(m_EmailsInDrop);}
		}
		public int MaxToWash
		{
            get{return(m_MaxToWash);}
		}
		public int EmailsWashed
		{
            get{return(m_EmailsWashed);}
		}
		public XmlDocument Xml
		{
            get{return(m_Xml);}
		}
	}

	/// <summary>
	/// Delete counterpart with the same argument order, and again no relation between the three
	/// counts is enforced.
	/// </summary>
	public class MWPdeleteDoneEventArgs : System.EventArgs
	{
		private string m_AccountName = String.Empty;
		private int m_EmailsInDrop = -1;
		private int m_MaxToDelete = -1;
		private int m_EmailsDeleted = -1;
		private XmlDocument m_Xml = new XmlDocument();

		public MWPdeleteDoneEventArgs( string AccountName,
				int EmailsInDrop,
				int MaxToDelete,
				int EmailsDeleted,
				XmlDocument Xml)
		{
			m_AccountName = AccountName;
			m_EmailsInDrop = EmailsInDrop;
			m_MaxToDelete = MaxToDelete;
			m_EmailsDeleted = EmailsDeleted;
			m_Xml = Xml;
		}

		public string AccountName
		{
			get{return(m_AccountName);}
		}
		public int EmailsInDrop
		{
            get{return(m_EmailsInDrop);}
		}
		public int MaxToDelete
		{
            get{return(m_MaxToDelete);}
		}
		public int EmailsDeleted
		{
            get{return(m_EmailsDeleted);}
		}
		public XmlDocument Xml
		{
            get{return(m_Xml);}
		}
	}

	/// <summary>
	/// Carries a source, an account ID and a message describing a failure.
	/// </summary>
	public class MWPexceptionEventArgs : System.EventArgs
	{
		private string m_Source = String.Empty;
		private string m_Message = String.Empty;
		private string m_AccountID = String.Empty;
		private XmlDocument m_Xml = new XmlDocument();

		/// <summary>
		/// Order is Source, AccountID, Message, whereas MWPmessageEventArgs takes Source, Message,
		/// AccountID. All three are strings, so a call copied between the two compiles and silently
		/// swaps the ID and the text.
		/// </summary>
		public MWPexceptionEventArgs(string Source, string AccountID, string Message, XmlDocument Xml)
		{
			m_Source = Source;
			m_AccountID = AccountID;
			m_Message = Message;
			m_Xml = Xml;
		}

		public string Source
		{
			get{return(m_Source);}
		}
		public string Message
		{
			get{return(m_Message);}
		}
		public string AccountID
        {
            get { return (m_AccountID); }
		}
		public XmlDocument Xml
		{
			get{return(m_Xml);}
		}
	}

	/// <summary>
	/// Holds the same three strings and Xml as MWPexceptionEventArgs; only the constructor order
	/// differs.
	/// </summary>
	public class MWPmessageEventArgs : System.EventArgs
	{
		private string m_Source = String.Empty;
		private string m_Message = String.Empty;
		private string m_AccountID = String.Empty;
		private XmlDocument m_Xml = new XmlDocument();

		public MWPmessageEventArgs(string Source, string Message, string AccountID, XmlDocument Xml)
		{
			m_Source = Source;
			m_Message = Message;
			m_AccountID = AccountID;
			m_Xml = Xml;
		}

		public string Source
		{
			get{return(m_Source);}
		}
		public string Message
		{
			get{return(m_Message);}
		}
		public string AccountID
        {
            get { return (m_AccountID); }
		}
		public XmlDocument Xml
		{
			get{return(m_Xml);}
		}
	}

	/// <summary>
	/// Pairs an eNotifyEventId code with message text, an account ID and Xml.
	/// </summary>
	public class MWPnotifyEventArgs : System.EventArgs
	{
        /// <summary>
        /// eAccountException (0) is only the initializer, and the constructor always replaces it
        /// with NotifyID. That argument can be any int cast to the enum, including undefined
        /// values.
        /// </summary>
        private eNotifyEventId m_NotifyID = eNotifyEventId.eAccountException;
        private string m_Message = String.Empty;
        private string m_AccountID = String.Empty;
		private XmlDocument m_Xml = new XmlDocument();

		public MWPnotifyEventArgs(eNotifyEventId NotifyID, string Message, string AccountID, XmlDocument Xml)
		{
            m_NotifyID = NotifyID;
            m_Message = Message;
			m_AccountID = AccountID;
			m_Xml = Xml;
		}

        /// <summary>
        /// Returns the code set at construction, to be compared against members such as
        /// eCmdResponseProgress (34).
        /// </summary>
        public eNotifyEventId NotifyID
		{
            get{return(m_NotifyID);}
		}
        public string Message
        {
            get { return (m_Message); }
        }
        public string AccountID
        {
            get { return (m_AccountID); }
		}
		public XmlDocument Xml
		{
			get{return(m_Xml);}
		}
	}

	/// <summary>
	/// Sent-message payload; unlike the received-message classes, it has no Date field.
	/// </summary>
	public class MWPsentMailEventArgs : System.EventArgs
	{
		private string m_AccountName = String.Empty;
		private string m_UID = String.Empty;
		private string m_From = String.Empty;
		private string m_To = String.Empty;
		private string m_Subject = String.Empty;
		private string m_User = String.Empty;
		private XmlDocument m_Xml = new XmlDocument();
		private int m_Size = -1;

		/// <summary>
		/// Order is UID, AccountName, From, To, Subject, Size, User, Xml, which is the washed-mail
		/// order without Date.
		/// </summary>
		public MWPsentMailEventArgs(string UID, string AccountName, string From, string To, string Subject, int Size, string User, XmlDocument Xml)
		{
			m_UID = UID;
			m_AccountName = AccountName;
			m_From = From;
			m_To = To;
			m_Subject = Subject;
			m_Xml = Xml;
			m_Size = Size;
			m_User = User;
	}

		public string UID
		{
			get{return(m_UID);}
		}
		public string AccountName
		{
			get{return(m_AccountName);}
		}
		public string To
		{
			get{return(m_To);}
		}
		public string From
		{
			get{return(m_From);}
		}
		public string Subject
		{
			get{return(m_Subject);}
		}
		public int Size
		{
			get{return(m_Size);}
		}
		public string User
		{
			get{return(m_User);}
		}
		public XmlDocument Xml
		{
			get{return(m_Xml);}
		}
	}

	/// <summary>
	/// Send summary holding only a limit and a sent count, with no in-drop count as in the fetch,
	/// wash and delete summaries.
	/// </summary>
	public class MWPsendDoneEventArgs : System.EventArgs
	{
		private string m_AccountName = String.Empty;
		private int m_MaxToSend = -1;
		private int m_EmailsSent = -1;
		private XmlDocument m_Xml = new XmlDocument();

		public MWPsendDoneEventArgs( string AccountName,
									int MaxToSend,
									int EmailsSent,
									XmlDocument Xml)
		{
			m_AccountName = AccountName;
			m_MaxToSend = MaxToSend;
			m_EmailsSent = EmailsSent;
			m_Xml = Xml;
		}

		public string AccountName
		{
            get{return(m_AccountName);}
		}
		public int MaxToSend
		{
            get{return(m_MaxToSend);}
		}
		public int EmailsSent
		{
            get { return (m_EmailsSent); }
		}
		public XmlDocument Xml
		{
            get { return (m_Xml); }
		}
	}

	/// <summary>
	/// Per-message payload with the same fields and constructor order as RBL_EventArgs and
	/// FirstAlertEventArgs.
	/// </summary>
	public class RegExEventArgs : System.EventArgs
	{
		private string m_AccountName = String.Empty;
		private string m_UID = String.Empty;
		private string m_Date = String.Empty;
		private string m_From = String.Empty;
		private string m_To = String.Empty;
		private string m_Subject = String.Empty;
		private string m_User = String.Empty;
		private XmlDocument m_Xml = new XmlDocument();
		private int m_Size = -1;

		/// <summary>
		/// Argument order matches WashedMailEventArgs, with Size before User and both ahead of Xml.
		/// </summary>
		public RegExEventArgs(string UID, string AccountName, string Date, string From, string To, string Subject, int Size, string User, XmlDocument Xml)
		{
			m_UID = UID;
			m_AccountName = AccountName;
			m_Date = Date;
			m_From = From;
			m_To = To;
			m_Subject = Subject;
			m_Xml = Xml;
			m_Size = Size;
            m_User = User;
	}

		public string UID
		{
			get{return(m_UID);}
		}
		public string AccountName
		{
			get{return(m_AccountName);}
		}
		public string Date
		{
			get{return(m_Date);}
		}
		public string To
		{
			get{return(m_To);}
		}
		public string From
		{
			get{return(m_From);}
		}
		public string Subject
		{
			get{return(m_Subject);}
		}
		public int Size
		{
			get{return(m_Size);}
		}
		public string User
		{
			get{return(m_User);}
		}
		public XmlDocument Xml
		{
			get{return(m_Xml);}
		}
	}
}
