// Stand-in for the ЭДО operator's client SDK: the Korus.Eds.Api types that EDODB uses, and what the
// stand-in server keeps of them in its state (ServerState).
using System;
using System.Collections.Generic;
using Korus.Eds.Core;

namespace Korus.Eds.Api
{
    public class Company
    {
        public long Id { get; set; }
        public string Inn { get; set; }
        public string Kpp { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
    }

    public class User
    {
        public string Login { get; set; }
        public string Password { get; set; }
        public long? ClientId { get; set; }
        public byte[] Certificate { get; set; }
    }

    public class FileContent
    {
        public string Filename { get; set; }
        public string MimeType { get; set; }
        public byte[] Content { get; set; }
    }

    public class SignedContent : FileContent
    {
        public byte[] Signature { get; set; }
    }

    public class SignatureWithTicket
    {
        public byte[] Content { get; set; }
        public string SignerCode { get; set; }
        public string Uuid { get; set; }
        public SignedContent Ticket { get; set; }
        public TransportDocumentType TicketType { get; set; }
    }

    public class DocumentSign
    {
        public string Filename { get; set; }
        public byte[] Image { get; set; }
    }

    public enum DocumentRelationType { Related, Correction }

    public class DocumentRelation
    {
        public long Id { get; set; }
        public long? ParentId { get; set; }
        public DocumentRelationType Relation { get; set; }
        public string Description { get; set; }
    }

    public enum DocumentFormType { Unformalized, Formalized }

    public class Document
    {
        public long Id { get; set; }
        public string TypeCode { get; set; }
        public string TypeName { get; set; }
        public DocumentFormType FormType { get; set; }
        public string Number { get; set; }
        public DateTime Date { get; set; }
        public DateTime Created { get; set; }
        public DateTime? SendDate { get; set; }
        public DateTime? ReceiveDate { get; set; }
        public DateTime StatusChanged { get; set; }
        public string StatusName { get; set; }
        public string Description { get; set; }
        public decimal? TotalSum { get; set; }
        public decimal? VatSum { get; set; }
        public decimal? NetSum { get; set; }
        public Actions Actions { get; set; }
        public long SenderId { get; set; }
        public string SenderName { get; set; }
        public long ReceiverId { get; set; }
        public string ReceiverName { get; set; }
        public bool IsDocflowCompleted { get; set; }
        public string Comment { get; set; }
        public FileContent Content { get; set; }
        public DocumentRelation[] Relations { get; set; }
        public List<DocumentSign> Signs { get; set; } = new List<DocumentSign>();
    }

    public class Ticket
    {
        public long Id { get; set; }
        public long DocumentId { get; set; }
        /// <summary>Организация, которой адресована квитанция или которая её отправила.</summary>
        public long CompanyId { get; set; }
        public bool AwaitsReply { get; set; }
        public SignedContent Content { get; set; }
        public SignedContent Reply { get; set; }
    }

    public class ApiDocumentFilter
    {
        public DocumentFolder? Folder { get; set; }
        public long? ParticipantId { get; set; }
        public string DocumentTypeCode { get; set; }
    }

    public class Exchange
    {
        public long CompanyId { get; set; }
        public long ContragentId { get; set; }
    }

    public class ServerState
    {
        public List<Company> Companies { get; set; } = new List<Company>();
        public List<User> Users { get; set; } = new List<User>();
        public List<Exchange> Exchanges { get; set; } = new List<Exchange>();
        public List<Document> Documents { get; set; } = new List<Document>();
        public List<Ticket> Tickets { get; set; } = new List<Ticket>();
    }
}
