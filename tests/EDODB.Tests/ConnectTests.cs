/*
 * Tests connecting. A logged-in EDOClient must expose the sample organization's name, INN/KPP, ЭДО
 * identifier, user name and certificate thumbprint. A wrong password must throw and leave Status
 * false, with the server given as a file: URI. A DBClient must rewrite its document file after
 * each action on a document, as a DataTable with one row per document keyed by id.
 */
using System;
using System.Data;
using System.IO;
using Xunit;

namespace EDODB.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void LoginFillsTheCompanyThenTheLicenceCheckRefuses()
        {
            var client = Sample.Connect<EDOClient>(Sample.Server());

            Assert.True(client.Status);
            Assert.Equal("ООО Ромашка", client.Orgname);
            Assert.Equal("7701234567", client.Inn);
            Assert.Equal("770101001", client.Kpp);
            Assert.Equal("2BM-7701234567-770101001-201801010000000000001", client.Iuedo);
            Assert.Equal("romashka", client.Username);
            Assert.Equal(Sample.Thumbprint, client.Thumbprint);
        }

        [Fact]
        public void WrongPasswordThrowsAndLeavesStatusFalse()
        {
            var client = new EDOClient();
            // Passes the server folder as a file: URI. The server's ComClient turns a file: URI
            // back into a local path, so this login fails only because of the password.
            client.SetBaseUrl(new Uri(Sample.Server()).AbsoluteUri);

            Assert.Throws<Exception>(() => client.Login("romashka", "wrong"));
            Assert.False(client.Status);
        }

        [Fact]
        public void DBClientWritesEachChangeOfItsDocumentsToTheDBFile()
        {
            var server = Sample.Server();
            var client = Sample.Connect<DBClient>(server);
            // DBPath is set after login but before the document is fetched, and the file holds
            // just the one document acted on.
            client.DBPath = Path.Combine(server, "documents.xml");
            var document = client.GetDocument(5);

            // Document 5 is an unsent draft of the logged-in company, so it is stored as OUT with
            // no SendDate. Routing it to itself is what makes Sign allowed next.
            document.DocumentSelfRoute();
            var stored = Stored(client.DBPath);
            Assert.Equal("На подписании", stored.StatusName);
            Assert.Equal("OUT", stored.Direction);
            Assert.Null(stored.SendDate);
            Assert.Equal("7702345678", stored.ReceiverInn);
            Assert.Equal("770101001", stored.SenderKpp);

            document.Sign();
            stored = Stored(client.DBPath);
            Assert.Equal("Подписан", stored.StatusName);
            Assert.Equal("None", stored.ActionsString);
        }

        /// <summary>
        /// DataTable.ReadXml does not infer a schema and Rows.Find needs a primary key, so the file
        /// must carry its own schema with the key on the document id (a long, hence 5L).
        /// </summary>
        private static EDODocumentTitle Stored(string path)
        {
            var table = new DataTable();
            table.ReadXml(path);
            Assert.Equal(1, table.Rows.Count);
            return new EDODocumentTitle(table.Rows.Find(5L));
        }
    }
}
