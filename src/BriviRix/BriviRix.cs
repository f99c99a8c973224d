/*
 * Plain data holders passed to and from the library database layer: document details, checkout and
 * checkin outcomes, a reader's PIN check and debt permissions. Only DocInfo has a constructor, and
 * ShelfDbWorker reads DocInfo.Title, DocInfo.State and CheckinResult.Result.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ManagedClient;
using ManagedClient.Readers;
using RfidStation.Utils.SIP2;
using Binding = System.ServiceModel.Channels.Binding;

namespace BriviRix
{
	public class DocInfo
	{
		public string Title { get; set; }
		public string Duedate { get; set; }
		public string Inv { get; set; }
		public string Cipher { get; set; }
		public string Location { get; set; }
		public string State { get; set; }
		public string Owner { get; set; }
		public string DocType { get; set; }
		public bool NeedUnsetEas { get; set; }
		/// <summary>
		/// needEas defaults to true, so a caller that omits it gets NeedUnsetEas set to true.
		/// </summary>
		public DocInfo(string title, string duedate, string inv, string cipher, string location, string state, string owner, string docType, bool needEas=true)
		{
			Title = title;
			Duedate = duedate;
			Inv = inv;
			Cipher = cipher;
			Location = location;
			State = state;
			Owner = owner;
			DocType = docType;
			NeedUnsetEas = needEas;
		}
	}

	public class CheckoutResult
	{
		public bool Result { get; set; }
		public string Name { get; set; }
		public DateTime DueDate { get; set; }
	}
	public class CheckinResult
	{
		public bool Result { get; set; }
		public string ClientID { get; set; }
	}
	public class UserWithPin
	{
		public bool IsPinOk;
		public string Category;
		public string EMail;
        /// <summary>
        /// readerInfo starts as a new ReaderInfo, so it is not null unless something assigns null
        /// to it.
        /// </summary>
        public ReaderInfo readerInfo = new ReaderInfo();
        public bool HasOverdueBooks;
	}

	public class DebtInfo
	{
		public bool AllowTake { get; set; }
		public bool AllowReturn { get; set; }
		public string TakeError { get; set; }
		public string ReturnError { get; set; }
	}
	/// <summary>
	/// Irbis fills only the parts the library system's settings configure; the rest stays allowed.
	/// </summary>
	public class UserDebt
	{
		/// <summary>
		/// With these defaults a UserDebt that nobody fills allows both taking and returning and
		/// carries empty messages.
		/// </summary>
		public bool CanTake { get; set; } = true;
		public bool CanReturn { get; set; } = true;
		public string TakeMsg { get; set; } = "";
		public string ReturnMsg { get; set; } = "";
	}
}
