/*
 * Holds the summary fields of a document, filled either from a server Document or from a database
 * DataRow by column position. Permission flags are derived from the comma-separated actions text
 * by substring tests, so action names that contain one another are handled by removal or by
 * checking order. Update compares a fresh server Document with the stored actions, status time and
 * status name, and reports whether any of them changed. EDODocument overrides ActionsString and
 * StatusName to read its live document.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using Korus.Eds.Api;

namespace EDODB
{
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Guid("6B8E3DF1-5BB0-4A4E-B79A-1B904E8487F5")]
    [ComVisible(true)]
    [ProgId("EDODB.EDODocumentTitle")]
    public class EDODocumentTitle:IEDODocumentTitle
    {
        /// <summary>
        /// Set only by the Document constructor; it stays null for titles built from a DataRow or
        /// with the empty constructor.
        /// </summary>
        internal Document _Doc; 

        public EDODocumentTitle() { }
        public EDODocumentTitle(Document document)
        {
            _Doc = document;
            Id = document.Id;
            StatusName = document.StatusName;
            FormType = (int)document.FormType;
            TypeName = document.TypeName;
            Number = document.Number;
            Date = document.Date;
            // Format ddMMyyyy: two-digit day, two-digit month and four-digit year, with no
            // separators.
            Date1c = document.Date.ToString("ddMMyyyy");
            Created = document.Created;
            SendDate = document.SendDate;
            ReceiveDate = document.ReceiveDate;
            StatusChanged = document.StatusChanged;
            TotalSum = document.TotalSum;
            Description = document.Description;
            ActionsString = document.Actions.ToString();
            SenderId = document.SenderId;
            SenderName = document.SenderName;
            ReceiverId = document.ReceiverId;
            ReceiverName = document.ReceiverName;
            IsDocflowCompleted = document.IsDocflowCompleted;
            VatSum = document.VatSum;
            NetSum = document.NetSum;
            
        }

        /// <summary>
        /// Expects the columns in a fixed order. Each cast throws if its column holds DBNull or
        /// another type, except columns 6 and 7, which become null. The three sum columns are
        /// strings: an empty string gives a null sum, and any other text is parsed with the current
        /// culture.
        /// </summary>
        public EDODocumentTitle(DataRow dataRow)
        {
            Id = (long)dataRow[0];
            TypeName = (string)dataRow[1];
            FormType = (int)dataRow[2];
            Number = (string)dataRow[3];
            Date = (DateTime)dataRow[4];
            Created = (DateTime)dataRow[5];
            SendDate = dataRow[6] as DateTime?;
            ReceiveDate = dataRow[7] as DateTime?;
            StatusChanged = (DateTime)dataRow[8];
            SenderId = (long)dataRow[9];
            SenderInn = (string)dataRow[10];     
            SenderName = (string) dataRow[11];
            ReceiverId = (long) dataRow[12];
            ReceiverInn = (string) dataRow[13];
            ReceiverName = (string) dataRow[14];
            StatusName = (string) dataRow[15];
            Description = (string) dataRow[16];
            if (((string)dataRow[17]).Count() != 0)
            { TotalSum = Decimal.Parse((string)dataRow[17]); }
            else { TotalSum = null; }
            if (((string)dataRow[18]).Count() != 0)
            { VatSum = Decimal.Parse((string)dataRow[18]); }
            else { VatSum = null; }

            if (((string)dataRow[19]).Count() != 0)
            { NetSum = Decimal.Parse((string)dataRow[19]); }
            else { NetSum = null; }
            ActionsString = (string)dataRow[20];
            IsDocflowCompleted = (bool)dataRow[21];
            Direction =(string) dataRow[23];
            Link = (string)dataRow[24];
            ErrorInfo = (string)dataRow[25];
            Date1c = ((DateTime)dataRow[4]).ToString("ddMMyyyy");
            ReceiverKpp = (string)dataRow[26];
            SenderKpp = (string)dataRow[27];
        }

        /// <summary>
        /// Splits ActionsString on commas and trims each part, e.g. "Sign, Reject" gives Sign and
        /// Reject; an empty string gives one empty entry.
        /// </summary>
        public string[] Actions
        {
            get
            {
                var actions = new List<string>();
                foreach (var s in ActionsString.Split(new char[]{','}))
                {
                    actions.Add(s.Trim());
                }
                return actions.ToArray();
            }
        }

        public virtual string ActionsString { get; set; }
        /// <summary>
        /// AcceptRevoke is removed before the test so it alone does not count. For example,
        /// "AcceptRevoke, Sign" gives false, while "AcceptWithTicket" gives true.
        /// </summary>
        public bool CanAccept {
            get
            {
                return
                    ActionsString.Replace("AcceptRevoke", string.Empty).Contains("Accept");
            }
        }

        public bool CanEditRoute
        {
            get
            {
                // Requires both the EditableRoute action and the exact Russian status text for a
                // document without a route.
                if (ActionsString.Contains("EditableRoute") && StatusName == "Без маршрута")
                {
                    return true;
                }
                return false;
            }
        }
        public bool CanReject
        {
            get
            {
                // True for either reject action; Reject in EDODocument decides which one runs.
                return ActionsString.Contains("RejectWithTicket") || ActionsString.Contains("Reject");
            }
        }
        public bool CanSign
        {
            get
            {
                // Substring test, so any action name containing Sign makes this true.
                if (ActionsString.Contains("Sign"))
                {
                    return true;
                }
                return false;
            }
        }

        public string Comment { get; private set; }

        public DateTime Created { get; set; }

        public DateTime Date { get; set; }

        public string Date1c { get; set; }

        public string Description { get; set; }

        public string Direction { get; set; }

        public string ErrorInfo { get; set; }
        public int FormType { get; set; }

        public long Id { get; set; }

        public bool IsDocflowCompleted { get; set; }

        public string Link { get; set; }

        public decimal? NetSum { get; set; }

        public string Number { get; set; }

        public DateTime? ReceiveDate { get; set; }

        public long ReceiverId { get; set; }

        public string ReceiverInn { get; set; }

        public string ReceiverKpp { get; set; }

        public string ReceiverName { get; set; }

        public DateTime? SendDate {get; set;}
        public long SenderId {get; set;}

        public string SenderInn { get; set; }

        public string SenderKpp { get; set; }

        public string SenderName {get; set;}
        public DateTime StatusChanged { get; set; }

        public virtual string StatusName { get; set; }

        public decimal? TotalSum { get; set; }

        public string TypeName { get; set; }

        public decimal? VatSum { get; set; }

        /// <summary>
        /// Internal, so COM callers do not see it; EDODocument uses it to prefer ticket acceptance
        /// over plain Accept.
        /// </summary>
        internal bool CanAcceptWithTicket
        {
            get
            {
                return ActionsString.Contains("AcceptWithTicket");
            }
        }

        /// <summary>
        /// Comment is always replaced but not counted as a change, so a difference only in the
        /// comment returns false.
        /// </summary>
        internal bool Update(Document serverDocument)
        {
            var isChanged = false;
            if (ActionsString != serverDocument.Actions.ToString())
            {
                isChanged = true;
                ActionsString = serverDocument.Actions.ToString();
            }
            if (StatusChanged != serverDocument.StatusChanged)
            {
                isChanged = true;
                StatusChanged = serverDocument.StatusChanged;
            }
            if (StatusName != serverDocument.StatusName)
            {
                isChanged = true;
                StatusName = serverDocument.StatusName;
            }
            Comment = serverDocument.Comment;
            return isChanged;
        }
    }
}
