// Stand-in for the ЭДО operator's client SDK (ComClient) and its server, which can't be had here.
// The server is a folder: SetBaseUrl names it (a path or a file: URI) and its whole state is state.xml
// there (ServerState). Every call reads that file and every change writes it back, under one lock:
// the auto-signer calls from its own thread. SetProxy only keeps its settings: the folder transport
// has no use for them. Signatures are detached CMS (SignedCms) made with a certificate from the
// CurrentUser "MY" store; the server checks each one against what it signs,
// and the type of a ticket sent with a signature against the document (InvoiceActAccept for an ACT).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using Korus.Eds.Core;

namespace Korus.Eds.Api
{
    public class ComClient
    {
        private static readonly object Sync = new object();
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ServerState));
        private static readonly Dictionary<string, string> TypeNames = new Dictionary<string, string>
        {
            { "SF", "СЧЕТ-ФАКТУРА" },
            { "WAYBILL", "ТОВАРНАЯ НАКЛАДНАЯ" },
            { "ACT", "АКТ О ВЫПОЛНЕНИИ РАБОТ (ОКАЗАНИИ УСЛУГ)" },
            { "DOCUMENT", "ДОКУМЕНТ" }
        };

        private string _folder;
        private User _user;
        private string _proxyUrl, _proxyUser, _proxyPassword, _proxyDomain;

        public void SetBaseUrl(string url)
        {
            _folder = url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url;
        }

        public void SetProxy(string url, string proxyUser, string proxyPassword, string domain)
        {
            _proxyUrl = url;
            _proxyUser = proxyUser;
            _proxyPassword = proxyPassword;
            _proxyDomain = domain;
        }

        public void Login(string login, string password)
        {
            var user = Read(s => s.Users.Find(u => u.Login == login && u.Password == password));
            if (user == null)
                throw new Exception("Неверный логин или пароль");
            _user = user;
        }

        public User[] UserList()
        {
            return Read(s => s.Users.Where(u => u.ClientId == Me).OrderBy(u => u.Login != _user.Login).ToArray());
        }

        public X509Certificate2 UserCertificate()
        {
            var user = Read(s => s.Users.Find(u => u.Login == _user.Login));
            if (user.Certificate == null)
                throw new Exception("На сервере нет сертификата пользователя " + user.Login);
            return new X509Certificate2(user.Certificate);
        }

        public Company Company(long id)
        {
            return Read(s => FindCompany(s, c => c.Id == id, "id = " + id));
        }

        public Company FindCompany(string inn, string name, string kpp)
        {
            return Read(s => FindCompany(s, c => c.Inn == inn && (kpp == null || c.Kpp == kpp),
                "ИНН/КПП " + inn + "/" + kpp));
        }

        public Company[] ContragentList()
        {
            return Read(s => s.Companies.Where(c => s.Exchanges.Any(e =>
                e.CompanyId == Me && e.ContragentId == c.Id || e.ContragentId == Me && e.CompanyId == c.Id)).ToArray());
        }

        public Document Document(long id)
        {
            return Read(s => View(FindDocument(s, id)));
        }

        public Document[] DocumentList(ApiDocumentFilter filter)
        {
            return Read(s => s.Documents.Where(d => (d.SenderId == Me || d.ReceiverId == Me)
                    && (filter.ParticipantId == null || (d.SenderId == Me ? d.ReceiverId : d.SenderId) == filter.ParticipantId)
                    && (filter.DocumentTypeCode == null || d.TypeCode == filter.DocumentTypeCode)
                    && InFolder(d, filter.Folder))
                .Select(View).ToArray());
        }

        public Document DraftCreate(long receiverId, string typeCode, string number, string filename, byte[] content)
        {
            if (!TypeNames.ContainsKey(typeCode))
                throw new Exception("Неизвестный тип документа " + typeCode);
            return Change(s =>
            {
                var sender = FindCompany(s, c => c.Id == Me, "id = " + Me);
                var receiver = FindCompany(s, c => c.Id == receiverId, "id = " + receiverId);
                var document = new Document
                {
                    Id = s.Documents.Max(d => d.Id) + 1,
                    TypeCode = typeCode,
                    TypeName = TypeNames[typeCode],
                    Number = number,
                    Date = DateTime.Today,
                    Created = DateTime.Now,
                    StatusChanged = DateTime.Now,
                    StatusName = "Черновик",
                    Description = TypeNames[typeCode] + " № " + number,
                    SenderId = sender.Id,
                    SenderName = sender.Name,
                    ReceiverId = receiver.Id,
                    ReceiverName = receiver.Name,
                    Content = new FileContent
                    {
                        Filename = filename,
                        MimeType = filename.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? "text/xml" : "application/octet-stream",
                        Content = content
                    }
                };
                s.Documents.Add(document);
                return document;
            });
        }

        public void DocumentSend(long id, bool requestSign)
        {
            Change(s =>
            {
                var document = FindDocument(s, id);
                if (document.SenderId != Me || document.SendDate != null)
                    throw new Exception("Документ " + id + " нельзя отправить");
                document.SendDate = document.ReceiveDate = document.StatusChanged = DateTime.Now;
                Move(document, requestSign ? "Ожидает подписи" : "Ожидает принятия",
                    requestSign ? Actions.Sign | Actions.Reject : Actions.Accept | Actions.Reject, false);
                return document;
            });
        }

        public void DocumentSign(long id, SignatureWithTicket signature)
        {
            Act(id, Actions.Sign, (s, d) =>
            {
                Verify(d.Content.Content, signature.Content);
                d.Signs.Add(new DocumentSign { Filename = d.Content.Filename, Image = signature.Content });
                if (signature.Ticket != null)
                {
                    if ((signature.TicketType == TransportDocumentType.InvoiceActAccept) != (d.TypeCode == "ACT"))
                        throw new Exception("Квитанция " + signature.TicketType + " не подходит к документу " + d.TypeCode);
                    AddTicket(s, d, signature.Ticket);
                }
                Move(d, "Подписан", Actions.None, true);
            });
        }

        public void DocumentAccept(long id)
        {
            Act(id, Actions.Accept, (s, d) => Move(d, "Принят", Actions.None, true));
        }

        public void DocumentAccept(long id, SignedContent ticket)
        {
            Act(id, Actions.AcceptWithTicket | Actions.AcceptanceCertificateAccept, (s, d) =>
            {
                AddTicket(s, d, ticket);
                Move(d, "Принят", Actions.None, true);
            });
        }

        public void DocumentReject(long id, string comment)
        {
            Act(id, Actions.Reject, (s, d) =>
            {
                d.Comment = comment;
                Move(d, "Отклонён", Actions.None, true);
            });
        }

        public void DocumentRequestClarification(long id, SignedContent ticket)
        {
            Act(id, Actions.RejectWithTicket, (s, d) =>
            {
                AddTicket(s, d, ticket);
                Move(d, "Запрошено уточнение", Actions.None, false);
            });
        }

        public void DocumentSelfRoute(long id)
        {
            Act(id, Actions.EditableRoute, (s, d) => Move(d, "На подписании", Actions.Sign, false));
        }

        public FileContent DocumentProtocol(long id)
        {
            return Read(s =>
            {
                var d = FindDocument(s, id);
                var text = new StringBuilder()
                    .AppendLine("Протокол документа " + d.TypeName + " № " + d.Number + " от " + d.Date.ToString("dd.MM.yyyy"))
                    .AppendLine("Отправитель: " + d.SenderName)
                    .AppendLine("Получатель: " + d.ReceiverName)
                    .AppendLine("Статус: " + d.StatusName);
                foreach (var sign in d.Signs)
                {
                    var cms = new SignedCms();
                    cms.Decode(sign.Image);
                    text.AppendLine("Подпись: " + sign.Filename + ", " + cms.SignerInfos[0].Certificate.GetNameInfo(X509NameType.SimpleName, false));
                }
                return new FileContent { Filename = "Протокол_" + d.Id + ".txt", MimeType = "text/plain", Content = Encoding.UTF8.GetBytes(text.ToString()) };
            });
        }

        public Ticket[] TicketsGet(long docId)
        {
            return Read(s =>
            {
                FindDocument(s, docId);
                return s.Tickets.Where(t => t.DocumentId == docId).ToArray();
            });
        }

        public Ticket[] TicketGetUnreplied()
        {
            return Read(s => s.Tickets.Where(t => t.CompanyId == Me && t.AwaitsReply).ToArray());
        }

        public FileContent TicketCreateReply(long ticketId)
        {
            return Read(s =>
            {
                var ticket = FindTicket(s, ticketId);
                var d = FindDocument(s, ticket.DocumentId);
                return Xml("Извещение", d, new XAttribute("Квитанция", ticket.Id),
                    new XAttribute("Получатель", FindCompany(s, c => c.Id == Me, "id = " + Me).Name), new XAttribute("Дата", Day(DateTime.Now)));
            });
        }

        public void TicketAdd(long ticketId, SignedContent reply)
        {
            Change(s =>
            {
                var ticket = FindTicket(s, ticketId);
                if (ticket.CompanyId != Me || !ticket.AwaitsReply)
                    throw new Exception("Квитанция " + ticketId + " не ожидает ответа");
                Verify(reply.Content, reply.Signature);
                ticket.Reply = reply;
                ticket.AwaitsReply = false;
                return ticket;
            });
        }

        public FileContent TicketCreateClarification(long docId, string comment)
        {
            return Read(s => Xml("УведомлениеОбУточнении", FindDocument(s, docId),
                new XAttribute("Комментарий", comment ?? string.Empty), new XAttribute("Дата", Day(DateTime.Now))));
        }

        public FileContent TicketCreateTorg12AcceptTicket(long ticketId, Torg12AcceptInfo info)
        {
            return Read(s => Xml("ПриемкаТорг12", FindDocument(s, FindTicket(s, ticketId).DocumentId),
                Signer(info.Consignee ?? info.Acceptor), new XAttribute("Дата", Day(info.Date))));
        }

        public FileContent TicketCreateAcceptenceCertificateAcceptTicket(long ticketId, AcceptanceCertificateAcceptInfo info)
        {
            return Read(s => Xml("ПриемкаАкта", FindDocument(s, FindTicket(s, ticketId).DocumentId),
                Signer(info.Acceptor), new XAttribute("Дата", Day(info.Date))));
        }

        public byte[] CreateSignature(byte[] content, string thumbprint)
        {
            var store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                if (found.Count == 0)
                    throw new Exception("Не найден сертификат с отпечатком " + thumbprint);
                var cms = new SignedCms(new ContentInfo(content), true);
                cms.ComputeSignature(new CmsSigner(found[0]));
                return cms.Encode();
            }
            finally
            {
                store.Close();
            }
        }

        private long Me
        {
            get
            {
                if (_user == null)
                    throw new Exception("Не выполнен вход на сервер");
                return _user.ClientId.Value;
            }
        }

        private T Read<T>(Func<ServerState, T> query)
        {
            lock (Sync)
            {
                return query(Load());
            }
        }

        private T Change<T>(Func<ServerState, T> change)
        {
            lock (Sync)
            {
                var state = Load();
                var result = change(state);
                using (var file = File.Create(StatePath))
                    Serializer.Serialize(file, state);
                return result;
            }
        }

        private ServerState Load()
        {
            if (_folder == null)
                throw new Exception("Не задан адрес сервера (SetBaseUrl)");
            using (var file = File.OpenRead(StatePath))
                return (ServerState)Serializer.Deserialize(file);
        }

        private string StatePath
        {
            get { return Path.Combine(_folder, "state.xml"); }
        }

        private void Act(long id, Actions allowed, Action<ServerState, Document> change)
        {
            Change(s =>
            {
                var document = FindDocument(s, id);
                if ((ActionsFor(document) & allowed) == 0)
                    throw new Exception("Действие " + allowed + " недоступно для документа " + id);
                change(s, document);
                document.StatusChanged = DateTime.Now;
                return document;
            });
        }

        private void AddTicket(ServerState s, Document document, SignedContent ticket)
        {
            Verify(ticket.Content, ticket.Signature);
            s.Tickets.Add(new Ticket { Id = s.Tickets.Max(t => t.Id) + 1, DocumentId = document.Id, CompanyId = Me, Content = ticket });
        }

        private static void Move(Document document, string status, Actions actions, bool completed)
        {
            document.StatusName = status;
            document.Actions = actions;
            document.IsDocflowCompleted = completed;
        }

        private static void Verify(byte[] content, byte[] signature)
        {
            var cms = new SignedCms(new ContentInfo(content), true);
            cms.Decode(signature);
            cms.CheckSignature(true);
        }

        /// <summary>Действия доступны только той стороне, чей ход: отправителю до отправки, получателю после.</summary>
        private Actions ActionsFor(Document document)
        {
            return (document.SendDate == null ? document.SenderId : document.ReceiverId) == Me ? document.Actions : Actions.None;
        }

        private Document View(Document document)
        {
            document.Actions = ActionsFor(document);
            return document;
        }

        private bool InFolder(Document document, DocumentFolder? folder)
        {
            switch (folder)
            {
                case DocumentFolder.In:
                    return document.ReceiverId == Me && document.SendDate != null;
                case DocumentFolder.Out:
                    return document.SenderId == Me && document.SendDate != null;
                case DocumentFolder.Draft:
                    return document.SenderId == Me && document.SendDate == null;
                case DocumentFolder.OnProcess:
                    return !document.IsDocflowCompleted;
                case DocumentFolder.Processed:
                    return document.IsDocflowCompleted;
                default:
                    return true;
            }
        }

        private Document FindDocument(ServerState s, long id)
        {
            var document = s.Documents.Find(d => d.Id == id && (d.SenderId == Me || d.ReceiverId == Me));
            if (document == null)
                throw new Exception("Документ не найден: id = " + id);
            return document;
        }

        private Ticket FindTicket(ServerState s, long id)
        {
            var ticket = s.Tickets.Find(t => t.Id == id);
            if (ticket == null)
                throw new Exception("Квитанция не найдена: id = " + id);
            FindDocument(s, ticket.DocumentId);
            return ticket;
        }

        private static Company FindCompany(ServerState s, Predicate<Company> match, string what)
        {
            var company = s.Companies.Find(match);
            if (company == null)
                throw new Exception("Организация не найдена: " + what);
            return company;
        }

        private static FileContent Xml(string name, Document document, params object[] content)
        {
            var xml = new XElement(name, new XAttribute("Документ", document.TypeName + " № " + document.Number), content);
            return new FileContent { Filename = name + "_" + document.Id + ".xml", MimeType = "text/xml", Content = Encoding.UTF8.GetBytes(xml.ToString()) };
        }

        private static object[] Signer(Signer signer)
        {
            if (signer == null)
                return new object[0];
            return new object[]
            {
                new XAttribute("Фамилия", signer.Person.LastName ?? string.Empty),
                new XAttribute("Имя", signer.Person.FirstName ?? string.Empty),
                new XAttribute("Отчество", signer.Person.MiddleName ?? string.Empty),
                new XAttribute("Должность", signer.Title ?? string.Empty)
            };
        }

        private static string Day(DateTime date)
        {
            return date.ToString("dd.MM.yyyy");
        }
    }
}
