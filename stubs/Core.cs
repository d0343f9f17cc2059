// Stand-in for the ЭДО operator's client SDK: the Korus.Eds.Core types that EDODB uses, with the members it uses.
using System;

namespace Korus.Eds.Core
{
    [Flags]
    public enum Actions
    {
        None = 0,
        Sign = 1,
        Accept = 2,
        AcceptWithTicket = 4,
        AcceptRevoke = 8,
        Reject = 16,
        RejectWithTicket = 32,
        EditableRoute = 64,
        AcceptanceCertificateAccept = 128
    }

    public enum DocumentFolder { In, Out, OnProcess, Draft, Processed }

    public enum TransportDocumentType { InvoiceAccept, InvoiceActAccept }

    public class Person
    {
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
    }

    public class Signer
    {
        public Person Person { get; set; }
        public string Title { get; set; }
    }

    public class WarrantIssuer
    {
        public string Organization { get; set; }
        public Person Person { get; set; }
    }

    public class WarrantSubject
    {
        public Person Person { get; set; }
    }

    public class Warrant
    {
        public WarrantIssuer Issuer { get; set; }
        public WarrantSubject Subject { get; set; }
    }

    public class Torg12AcceptInfo
    {
        public Signer Acceptor { get; set; }
        public Signer Consignee { get; set; }
        public DateTime Date { get; set; }
    }

    public class AcceptanceCertificateAcceptInfo
    {
        public Signer Acceptor { get; set; }
        public Actions Action { get; set; }
        public DateTime Date { get; set; }
        public Warrant Warrant { get; set; }
    }
}
