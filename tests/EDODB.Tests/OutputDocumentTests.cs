/*
 * Exercises a client's outgoing-document calls against its own copy of the sample server state.
 * xUnit builds a new instance for each test, so every test gets a fresh server folder, a client
 * logged in as romashka, and an invoice file written into that folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace EDODB.Tests
{
    public class OutputDocumentTests
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so the server folder exists by the
        /// time the constructor connects.
        /// </summary>
        private readonly string _server = Sample.Server();
        private readonly EDOClient _client;
        private readonly string _file;

        public OutputDocumentTests()
        {
            _client = Sample.Connect<EDOClient>(_server);
            _file = Path.Combine(_server, "Счет_42.xml");
            File.WriteAllText(_file, "<Счет Номер=\"42\"/>");
        }

        [Fact]
        public void ActiveContragentsAreTheCompaniesWithAnExchange()
        {
            var contragent = Assert.Single(_client.GetActiveContragents());
            Assert.Equal("ООО Василек", contragent.Orgname);
        }

        [Fact]
        public void AddDocumentToDraftsMakesADraftForTheContragent()
        {
            var draft = _client.AddDocumentToDrafts("7702345678", "770201001", "42", _file);

            Assert.Equal("Счет_42.xml", draft.Filename);
            Assert.Equal(File.ReadAllBytes(_file), draft.Content);
            Assert.Equal("42", draft.Number);
            Assert.Equal("ООО Василек", draft.ReceiverName);
            // Empty strings and nulls leave the other filters open, so only the DRAFT folder
            // narrows the list.
            Assert.Contains(draft.Id, _client.GetDocumentsList("", "", "DRAFT", "", null, null, null).Select(d => d.Id));
        }

        [Fact]
        public void SendDocumentToContragentReachesItsInFolderOpenToSigning()
        {
            var sent = _client.SendDocumentToContragent("7702345678", "770201001", "42", _file, "SF", true);

            Assert.Equal("СЧЕТ-ФАКТУРА", sent.TypeName);
            Assert.Contains(sent.Id, _client.GetDocumentsList("", "", "OUT", "", null, null, null).Select(d => d.Id));
            // A second client, logged in as the contragent on the same server folder, shows what
            // arrived on the receiving side.
            var contragent = Sample.Connect<EDOClient>(_server, "vasilek");
            Assert.Contains(sent.Id, contragent.GetDocumentsList("", "", "IN", "", null, null, null).Select(d => d.Id));
            Assert.True(contragent.GetDocument(sent.Id).CanSign);
        }

        [Fact]
        public void UnknownContragentOrMissingFileIsRefused()
        {
            // Assert.Throws matches the exact type, so an unknown INN and KPP must raise a plain
            // Exception rather than a subclass.
            Assert.Throws<Exception>(() => _client.AddDocumentToDrafts("7700000000", "770001001", "42", _file));
            Assert.Throws<FileNotFoundException>(() => _client.SendDocumentToContragent("7702345678", "770201001", "42", _file + ".missing"));
        }
    }
}
