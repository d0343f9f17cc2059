/*
 * Tests the background ticket auto-signer of EDOClient against the folder-backed server. One test
 * lets it answer the waiting tickets, checks that the reply carries a detached CMS signature made
 * with the sample certificate, and checks that disabling it ends its thread. The other plants a
 * ticket whose document does not exist and expects that ticket to stay unreplied, an error line in
 * the log, and the loop to carry on with the rest. The auto-signer runs on its own thread and its
 * changes reach the test only through state.xml, so both tests poll through a separate operator
 * client with WaitFor.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.Pkcs;
using System.Threading;
using System.Xml.Serialization;
using Korus.Eds.Api;
using Xunit;

namespace EDODB.Tests
{
    public class AutosignerTicketsTests
    {
        [Fact]
        public void AutosignerRepliesToWaitingTicketsWithASignatureAndStops()
        {
            var server = Sample.Server();
            var client = Sample.Connect<EDOClient>(server);

            // From here the auto-signer works on its own thread, so the next steps cannot assume
            // any ticket is answered yet and must wait for it.
            client.EnableAutosignTickets(1);
            // Polls through a fresh operator connection until no ticket is left awaiting a reply,
            // which happens once the auto-signer has answered each one.
            WaitFor(() => Sample.Operator(server).TicketGetUnreplied().Length == 0);
            // The reply kept for the first ticket of document 6 is the one the auto-signer sent
            // through TicketAdd.
            var reply = Sample.Operator(server).TicketsGet(6)[0].Reply;
            // The signature is detached, so the signed bytes must be handed to ContentInfo and the
            // second argument must be true, or Decode would expect the content inside the
            // signature.
            var cms = new SignedCms(new ContentInfo(reply.Content), true);
            cms.Decode(reply.Signature);
            // With true, CheckSignature checks only the signature and not the certificate chain,
            // so a certificate that no trusted root vouches for still passes.
            cms.CheckSignature(true);
            Assert.Equal(Sample.Thumbprint, cms.SignerInfos[0].Certificate.Thumbprint);

            // The thread is read right after this call, so DisableAutosignTickets has to leave the
            // thread finished by the time it returns, not merely ask it to stop.
            client.DisableAutosignTickets();
            Assert.False(AutosignerThread(client).IsAlive);
        }

        [Fact]
        public void AFailingTicketIsLoggedAndTheLoopGoesOn()
        {
            var server = Sample.Server();
            // Rewrites state.xml with the same XmlSerializer type the server's ComClient uses, so
            // the planted ticket loads like any other.
            var serializer = new XmlSerializer(typeof(ServerState));
            ServerState state;
            using (var file = File.OpenRead(Path.Combine(server, "state.xml")))
                state = (ServerState)serializer.Deserialize(file);
            // Ticket 99 points at document 999, which does not exist, so looking it up throws
            // "Документ не найден". It is inserted at index 0 so the auto-signer meets it before
            // the real tickets. If the loop stopped at the first failure, the real tickets would
            // stay unreplied and the wait below would time out.
            state.Tickets.Insert(0, new Ticket { Id = 99, DocumentId = 999, CompanyId = 1001, AwaitsReply = true });
            using (var file = File.Create(Path.Combine(server, "state.xml")))
                serializer.Serialize(file, state);
            var client = Sample.Connect<EDOClient>(server);

            client.EnableAutosignTickets(1);
            // Exactly one unreplied ticket left means every real ticket was answered after the
            // failing one.
            WaitFor(() => Sample.Operator(server).TicketGetUnreplied().Length == 1);
            client.DisableAutosignTickets();

            Assert.Equal(99, Sample.Operator(server).TicketGetUnreplied()[0].Id);
            // Expects the log to keep the server's message for the failed ticket, in exactly this
            // wording and spacing.
            Assert.Contains("Error SignTicket  message:Документ не найден: id = 999", Sample.Log());
        }

        /// <summary>
        /// Checks the condition every 100 ms and fails the test once 30 seconds have passed without
        /// it holding.
        /// </summary>
        private static void WaitFor(System.Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed.TotalSeconds < 30, "время ожидания истекло");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Reads the private EDOClient._autosigner field and then its AutosignerTickets._thread
        /// field by reflection. If either field is renamed, GetField gives null and the test fails
        /// with a NullReferenceException.
        /// </summary>
        private static Thread AutosignerThread(EDOClient client)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var autosigner = typeof(EDOClient).GetField("_autosigner", flags).GetValue(client);
            return (Thread)typeof(AutosignerTickets).GetField("_thread", flags).GetValue(autosigner);
        }
    }
}
