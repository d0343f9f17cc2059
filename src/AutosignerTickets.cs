/*
 * Runs a background loop that, every period milliseconds, asks the ComClient for unreplied tickets
 * and answers each one with a signed reply. For each ticket, the client builds the reply content.
 * The content is signed with the certificate selected by the thumbprint and posted back under the
 * same ticket Id. Errors are logged at two levels, per ticket and per polling pass, so the loop
 * keeps going after failures. Start creates the worker thread, and Stop works only on that thread.
 */
using System.Linq;
using System.Threading;
using Korus.Eds.Api;

namespace EDODB
{
    public class AutosignerTickets
    {
        private ComClient _client;
        private int _period;
        private string _thumbprint;
        private Thread _thread;

        public AutosignerTickets(ComClient client, string thumbprint)
        {
            _client = client;
            _thumbprint = thumbprint;
            // Default polling interval is 5000 ms, so passes start five seconds after the previous
            // one finishes.
            _period = 5000;
        }

        public AutosignerTickets(ComClient client, string thumbprint, int period)
        {
            _client = client;
            _thumbprint = thumbprint;
            _period = period;
        }

        public void Start()
        {
            _thread = new Thread(AutosignerFunc);
            _thread.Start();
        }

        public void Stop()
        {
            // Abort followed by Join waits at most 200 ms for the worker to end, so Stop can
            // return while the thread is still finishing.
            if (_thread.IsAlive)
            {
                _thread.Abort();
                _thread.Join(200);
            }
        }

        private void SignTicket(Ticket ticket)
        {
            try
            {
                var ticketContent = _client.TicketCreateReply(ticket.Id);

                var signedContent = new SignedContent
                                        {
                                            Content = ticketContent.Content,
                                            Filename = ticketContent.Filename,
                                            MimeType = ticketContent.MimeType
                                        };
                // The signature covers the Content bytes copied from the reply, so those bytes
                // must not change between signing and TicketAdd.
                signedContent.Signature = _client.CreateSignature(signedContent.Content, _thumbprint);

                _client.TicketAdd(ticket.Id, signedContent);
            }
            catch (System.Exception e) {
                // Catching here keeps one failing ticket from stopping the remaining tickets of
                // the same pass.
                Logger.Instance.Error(string.Format(" Error SignTicket  message:{0} stacktrace: {1}", e.Message, e.StackTrace));
            }
        }

        private void AutosignerFunc()
        {
            while (true)
            {
                try
                {
                    var tickets = _client.TicketGetUnreplied();
                    // Count() is a LINQ call evaluated on every iteration, and indexing with
                    // tickets[i] requires the returned collection to have an indexer.
                    for (var i = 0; i < tickets.Count(); i++)
                    {
                        SignTicket(tickets[i]);
                    }
                }
                catch (System.Exception e) {
                    Logger.Instance.Error(string.Format(" thAutosigner:{0} Stack {1}",
                                                                       e.Message, e.StackTrace));
                }
                // The sleep runs after every pass, including passes that failed, so a failing
                // client is retried at the same period.
                Thread.Sleep(_period);
            }
        }
    }
}
