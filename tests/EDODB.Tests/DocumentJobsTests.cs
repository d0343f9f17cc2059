/*
 * Exercises the document operations of EDOClient: company lookup, list filters, content and its
 * decoding, relations, sign, accept, reject, self-route and saving. xUnit builds a new instance of
 * the class for each test, so every test gets a fresh server folder and a freshly logged-in
 * client, and one test's changes never reach another. Results are read back through a separate
 * operator client, which sees only what was written to the server state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Korus.Eds.Core;
using Xunit;

namespace EDODB.Tests
{
    public class DocumentJobsTests
    {
        private readonly string _server = Sample.Server();
        private readonly EDOClient _client;

        public DocumentJobsTests()
        {
            _client = Sample.Connect<EDOClient>(_server);
        }

        [Fact]
        public void CompanyByIdIsNullWhenUnknown()
        {
            // The server's ComClient throws for an unknown company id, so EDOClient.Company has to
            // turn that failure into null.
            Assert.Equal("ООО Василек", _client.Company(1002).Orgname);
            Assert.Null(_client.Company(999));
        }

        [Fact]
        public void DocumentsListFiltersByFolderTypeAndContragent()
        {
            // Folder names match whatever their case, as "IN", "out" and "DRAFT" show. Empty
            // INN/KPP and type name mean no filter on contragent or type. IN lists received
            // documents that were sent, and DRAFT lists the company's own unsent ones.
            Assert.Equal(new long[] { 1, 2, 3, 4 }, Ids("", "", "IN", ""));
            Assert.Equal(new long[] { 6 }, Ids("", "", "out", ""));
            Assert.Equal(new long[] { 5 }, Ids("", "", "DRAFT", ""));
            // The type is given by name in other case than the server's "СЧЕТ-ФАКТУРА", yet only
            // document 1 is expected, so the name is matched whatever its case.
            Assert.Equal(new long[] { 1 }, Ids("", "", "IN", "Счет-фактура"));
            Assert.Equal(new long[] { 1, 2, 3, 4, 5, 6 }, Ids("7702345678", "770201001", "ALL", ""));
            // A contragent with no documents gives an empty list.
            Assert.Empty(Ids("7703456789", "770301001", "ALL", ""));
        }

        [Fact]
        public void GetDocumentGivesTheContentAndDecodesItsXmlFromWindows1251()
        {
            var document = _client.GetDocument(1);

            Assert.Equal("ON_NSCHFDOPPR_15.xml", document.Filename);
            Assert.Equal(".xml", document.Extension);
            Assert.Equal("text/xml", document.Mimetype);
            // TextContent is the content decoded from windows-1251, so encoding it back must give
            // the exact original bytes.
            Assert.Equal(document.Content, Encoding.GetEncoding(1251).GetBytes(document.TextContent));
            Assert.Contains("Покупатель=\"ООО Ромашка\"", document.TextContent);
            // Document 1 awaits a signature, so it allows Sign and Reject but not Accept.
            Assert.True(document.CanSign && document.CanReject && !document.CanAccept);
            Assert.ThrowsAny<Exception>(() => _client.GetDocument(999));
        }

        [Fact]
        public void DocumentRelationGivesRelatedDocumentsOrNull()
        {
            // Document 1 has a single relation, to document 2 as its child. RelationType is the
            // enum name as a string, and a document without relations gives null rather than an
            // empty array.
            var relation = Assert.Single(_client.GetDocumentRelation(1));
            Assert.Equal(2, relation.Id);
            Assert.Equal(1, relation.ParentId);
            Assert.Equal("Related", relation.RelationType);
            Assert.Null(_client.GetDocumentRelation(4));
        }

        /// <summary>
        /// Document 1 is signed with no ticket. Documents 2 and 3 each end with two tickets, the
        /// last of which names the signer from the certificate. The server refuses a ticket of type
        /// InvoiceActAccept for anything but an ACT, and the other type for an ACT, so passing here
        /// shows the ticket type was chosen by document type.
        /// </summary>
        [Theory]
        [InlineData(1, 0)]
        [InlineData(2, 2)]
        [InlineData(3, 2)]
        public void SignSignsTheDocumentAndForTorg12AndActASignedTicket(long id, int tickets)
        {
            var document = _client.GetDocument(id);

            Assert.Equal("OK", document.Sign());
            Assert.Equal("Подписан", document.StatusName);
            Assert.Equal("None", document.ActionsString);
            var kept = Sample.Operator(_server).TicketsGet(id);
            Assert.Equal(tickets, kept.Length);
            if (tickets > 0)
                Assert.Contains("Фамилия=\"Иванов\"", Encoding.UTF8.GetString(kept.Last().Content.Content));
        }

        [Fact]
        public void AcceptPlainOrWithATicketNamingTheSigner()
        {
            // Document 4 allows plain Accept, so no ticket is made.
            var plain = _client.GetDocument(4);
            Assert.Equal("OK", plain.Accept());
            Assert.Equal("Принят", plain.StatusName);

            // Accepting document 2 goes the ticket way. The signer's name and title in the ticket
            // come from the certificate subject, as CertificateTests checks.
            Assert.Equal("OK", _client.GetDocument(2).Accept());
            var ticket = Sample.Operator(_server).TicketsGet(2).Last().Content;
            var text = Encoding.UTF8.GetString(ticket.Content);
            Assert.Contains("Фамилия=\"Иванов\" Имя=\"Иван\" Отчество=\"Иванович\" Должность=\"Директор\"", text);
            // The result of GetDocument(2) was not kept, so its status is read from the server.
            Assert.Equal("Принят", Sample.Operator(_server).Document(2).StatusName);
        }

        [Fact]
        public void AcceptRefusesWhatCanNotBeAccepted()
        {
            // Accept on a document that awaits a signature fails with EDOClient's own message, not
            // the server's.
            Assert.Equal("Документ невозможно принять.", Assert.Throws<Exception>(() => _client.GetDocument(1).Accept()).Message);
            Assert.Throws<Exception>(() => _client.GetDocument(4).AcceptTorg12(new Torg12AcceptInfo()));
        }

        [Fact]
        public void RejectPlainOrWithASignedClarificationRequest()
        {
            // Plain reject stores the comment on the document itself.
            var plain = _client.GetDocument(4);
            Assert.Equal("OK", plain.Reject("Неверная сумма"));
            Assert.Equal("Отклонён", plain.StatusName);
            Assert.Equal("Неверная сумма", Sample.Operator(_server).Document(4).Comment);

            // Rejecting the waybill sends a signed clarification ticket carrying the comment,
            // instead of closing the document.
            var waybill = _client.GetDocument(2);
            Assert.Equal("OK", waybill.Reject("Уточните количество"));
            Assert.Equal("Запрошено уточнение", waybill.StatusName);
            var ticket = Sample.Operator(_server).TicketsGet(2).Last().Content;
            Assert.Contains("Уточните количество", Encoding.UTF8.GetString(ticket.Content));

            // Document 6 is outgoing and already sent, so only the receiver may act on it and
            // rejecting is refused.
            Assert.Equal("Документ не может быть отклонён.", Assert.Throws<Exception>(() => _client.GetDocument(6).Reject("")).Message);
        }

        [Fact]
        public void SelfRouteRoutesADocumentWithoutRoute()
        {
            // Document 5 is an unsent draft, so its route can still be edited.
            var document = _client.GetDocument(5);
            Assert.True(document.CanEditRoute);

            Assert.Equal("OK", document.DocumentSelfRoute());
            Assert.Equal("На подписании", document.StatusName);
            Assert.True(document.CanSign);
        }

        [Fact]
        public void SaveWritesContentAndProtocolToNewFilesOnly()
        {
            var document = _client.GetDocument(1);
            var file = Path.Combine(_server, "copy.xml");
            var folder = Directory.CreateDirectory(Path.Combine(_server, "saved")).FullName;
            var protocol = Path.Combine(_server, "protocol.txt");

            // Save writes to the given path, SaveTo writes under the document's own file name in
            // the folder, and SaveProtocol writes the protocol the server builds.
            document.Save(file);
            document.SaveTo(folder);
            document.SaveProtocol(protocol);

            Assert.Equal(document.Content, File.ReadAllBytes(file));
            Assert.Equal(document.Content, File.ReadAllBytes(Path.Combine(folder, "ON_NSCHFDOPPR_15.xml")));
            Assert.Contains("СЧЕТ-ФАКТУРА № 15", File.ReadAllText(protocol));
            // Save does not overwrite: a second save to the same path throws IOException.
            Assert.Throws<IOException>(() => document.Save(file));

            // With the server folder gone, fetching the protocol fails. The file must not exist
            // afterwards, so the protocol is fetched before the file is created.
            _client.SetBaseUrl(Path.Combine(_server, "unreachable"));
            Assert.ThrowsAny<Exception>(() => document.SaveProtocol(file + ".protocol"));
            Assert.False(File.Exists(file + ".protocol"));
        }

        private long[] Ids(string inn, string kpp, string folder, string typeName)
        {
            // The last three filters are left null and the ids are sorted, since the list order is
            // not what the tests check.
            return _client.GetDocumentsList(inn, kpp, folder, typeName, null, null, null).Select(d => d.Id).OrderBy(id => id).ToArray();
        }
    }
}
