/*
 * Fetches documents from the EDO server through the inherited client and keeps a local copy of
 * their header fields in a DataTable. That table is saved as XML with its schema at DBPath.
 * GetDocument passes this instance into each EDODocument it returns, so that document can later
 * call UpdateDocumentToDB. Each update reads the whole file through LoadTable, then either
 * refreshes the status fields of an existing row or appends a new row, and writes the full table
 * back. DBPath must be set before any update.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using Korus.Eds.Api;

namespace EDODB
{
    /// <summary>
    /// Клиент ЭДО, который хранит локальную копию полученных документов в файле БД (DataTable в XML со схемой).
    /// </summary>
    [Guid("5C0E8B6A-3F7D-4C2E-9A41-2D6B7E1F8C93")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ProgId("EDODB.DBClient")]
    [ComVisible(true)]
    public class DBClient : EDOClient, IDBClient
    {
        /// <summary>
        /// Path of the XML database file used for both reading and saving; if the file is missing,
        /// an empty table is built and the first update creates the file.
        /// </summary>
        public string DBPath { get; set; }

        /// <summary>
        /// Throws instead of returning null when the server gives no document, and passes this
        /// client so the EDODocument can write to the local database.
        /// </summary>
        public override EDODocument GetDocument(long id)
        {
            var dd = Client.Document(id);

            if (dd == null)
                throw new Exception("Не удалость получить документ от сервера с id = " + id);
            return new EDODocument(dd, Client, Iuedo, this);
        }

        internal void UpdateDocumentToDB(Document document)
        {
            var table = LoadTable();
            // Find searches by the Id primary key, so each document has at most one row.
            var row = table.Rows.Find(document.Id);
            if (row != null)
            {
                var title = new EDODocumentTitle(row);
                // The fields are copied back only when Update reports a change; indexes 8, 15, 20
                // and 22 are StatusChanged, StatusName, ActionsString and Comment in LoadTable's
                // column order.
                if (title.Update(document))
                {
                    row[8] = title.StatusChanged;
                    row[15] = title.StatusName;
                    row[20] = title.ActionsString;
                    row[22] = title.Comment;
                }
            }
            else
            {
                // The sender's and receiver's INN and KPP come from Company lookups by their ids.
                var sender = Company(document.SenderId);
                var receiver = Company(document.ReceiverId);
                // The values follow LoadTable's column order exactly. Direction is "IN" when the
                // receiver is this client's own Id, so receiver 42 with Id 42 gives "IN"; any
                // other receiver gives "OUT". Link and ErrorInfo start empty.
                table.Rows.Add(document.Id, document.TypeName, (int)document.FormType, document.Number, document.Date,
                    document.Created, document.SendDate, document.ReceiveDate, document.StatusChanged,
                    document.SenderId, sender.Inn, document.SenderName, document.ReceiverId, receiver.Inn, document.ReceiverName,
                    document.StatusName, document.Description, document.TotalSum?.ToString(), document.VatSum?.ToString(),
                    document.NetSum?.ToString(), document.Actions.ToString(), document.IsDocflowCompleted, document.Comment,
                    document.ReceiverId == Id ? "IN" : "OUT", string.Empty, string.Empty, receiver.Kpp, sender.Kpp);
            }
            // Rewrites the whole file on every call and stores the schema with the rows, so
            // ReadXml can rebuild the columns next time.
            table.WriteXml(DBPath, XmlWriteMode.WriteSchema);
        }

        /// <summary>
        /// Returns the stored table when the file exists; otherwise builds the empty 28-column
        /// layout.
        /// </summary>
        private DataTable LoadTable()
        {
            var table = new DataTable("Documents");
            if (File.Exists(DBPath))
            {
                table.ReadXml(DBPath);
                return table;
            }
            table.Columns.Add("Id", typeof(long));
            table.Columns.Add("TypeName", typeof(string));
            table.Columns.Add("FormType", typeof(int));
            table.Columns.Add("Number", typeof(string));
            table.Columns.Add("Date", typeof(DateTime));
            table.Columns.Add("Created", typeof(DateTime));
            table.Columns.Add("SendDate", typeof(DateTime));
            table.Columns.Add("ReceiveDate", typeof(DateTime));
            table.Columns.Add("StatusChanged", typeof(DateTime));
            table.Columns.Add("SenderId", typeof(long));
            table.Columns.Add("SenderInn", typeof(string));
            table.Columns.Add("SenderName", typeof(string));
            table.Columns.Add("ReceiverId", typeof(long));
            table.Columns.Add("ReceiverInn", typeof(string));
            table.Columns.Add("ReceiverName", typeof(string));
            table.Columns.Add("StatusName", typeof(string));
            table.Columns.Add("Description", typeof(string));
            table.Columns.Add("TotalSum", typeof(string));
            table.Columns.Add("VatSum", typeof(string));
            table.Columns.Add("NetSum", typeof(string));
            table.Columns.Add("ActionsString", typeof(string));
            table.Columns.Add("IsDocflowCompleted", typeof(bool));
            table.Columns.Add("Comment", typeof(string));
            table.Columns.Add("Direction", typeof(string));
            table.Columns.Add("Link", typeof(string));
            table.Columns.Add("ErrorInfo", typeof(string));
            table.Columns.Add("ReceiverKpp", typeof(string));
            table.Columns.Add("SenderKpp", typeof(string));
            // String columns default to an empty string rather than DBNull when a row omits them.
            foreach (DataColumn column in table.Columns)
            {
                if (column.DataType == typeof(string))
                    column.DefaultValue = string.Empty;
            }
            // Id becomes the primary key, which Rows.Find in UpdateDocumentToDB needs.
            table.PrimaryKey = new[] { table.Columns[0] };
            return table;
        }
    }
}
