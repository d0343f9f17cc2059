/*
 * Wraps one server document as a COM-visible object with its file content and the actions a user
 * can take on it: accepting, rejecting, self-routing, signing and saving to disk. Each
 * state-changing action calls ComClient with the document Id, then reloads the server document
 * into _Doc and, when a DBClient was given, writes it to the database before returning "OK". The
 * signing certificate is found each time by the thumbprint the server reports for the current
 * user. Acceptance and signing choose their path from TypeName and the action flags. With a
 * ticket, they build a reply from the document's first ticket and sign it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Korus.Eds.Api;
using Korus.Eds.Core;
using EDODB.CertificateManager;
using EDOCon;


namespace EDODB
{
    [Guid("19B0096F-E07E-46CB-A554-6DB5FDB6B899")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ProgId("EDODB.EDODocument")]
    [ComVisible (true)]
    public class EDODocument: EDODocumentTitle, IEDODocument
    {
        /// <summary>
        /// Shared with the EDOClient that created this document; every property and action here
        /// goes through it.
        /// </summary>
        private ComClient _Client;
        /// <summary>
        /// Fetched once in the constructor and not refreshed when _Doc is reloaded, so Content,
        /// Filename and Mimetype describe the file as it was at construction.
        /// </summary>
        private FileContent _FileContent { get; set; }
        private string _Iuedo;
        /// <summary>
        /// Evaluated on every read, so each use makes a server request for the user certificate
        /// rather than using EDOClient.Thumbprint.
        /// </summary>
        private string _Thumbprint { get { return _Client.UserCertificate().Thumbprint; } }

        /// <summary>
        /// Null when the three-argument constructor is used; every database update is then skipped
        /// through the ?. operator.
        /// </summary>
        private DBClient _dbclient;

        /// <summary>
        /// The file content comes from a second Document request by Id, not from the document
        /// argument.
        /// </summary>
        public EDODocument(Document document, ComClient client, string Iuedo):
            base (document)
        {
            _Client = client;
            _FileContent = client.Document(Id).Content;
            _Iuedo = Iuedo;
        }

        public EDODocument(Document document, ComClient client, string Iuedo, DBClient dbclient):
           base(document)
        {
            _Client = client;
            _dbclient = dbclient;
            _FileContent = client.Document(Id).Content;
            _Iuedo = Iuedo;
        }
        /// <summary>
        /// ActionsString and StatusName read live from _Doc, so after each reload they show the new
        /// state. The other base properties keep the values copied at construction.
        /// </summary>
        public override string ActionsString
        {
            get { return _Doc.Actions.ToString(); }
        }

        public byte[] Content { get { return _FileContent.Content; }}
        public string Extension
        {
            get { return Path.GetExtension(_FileContent.Filename);}
        }

        public string Filename
        {
            get { return _FileContent.Filename; }
        }

        public String Mimetype
        {
            get { return _FileContent.MimeType; }
        }

        public override string StatusName
        {
            get
            {
                return _Doc.StatusName;
            }
        }

        /// <summary>
        /// Decodes with code page 1251 only when the file name contains .XML in any case; every
        /// other file gives null.
        /// </summary>
        public string TextContent
        {
            get
            {
                if(Filename.ToUpper().Contains(".XML"))
                     return Encoding.GetEncoding(1251).GetString(Content);
                  return null;
            }
        }

        public string Accept ()
        {
           return PrivateAccept();
        }

        /// <summary>
        /// Requires both the AcceptWithTicket action and the waybill type name, and otherwise
        /// throws before any server call. SignedContentForTorg12 overwrites the caller's consignee
        /// and date with values from the certificate. Errors are logged and rethrown with the inner
        /// message when there is one, without the original stack.
        /// </summary>
        public string AcceptTorg12(Torg12AcceptInfo  acceptInfo)
        {
            if (!CanAcceptWithTicket || TypeName.ToUpper() != "ТОВАРНАЯ НАКЛАДНАЯ")
            {
                   throw new Exception("Невозможно принять с квитанцие документ. Документ не содержит действие AcceptWithTicket или тип не ТОРГ12.");
            }
            try
                {
                    if (CanAcceptWithTicket)
                    {
                        var certs = new Certs();
                        var cert = certs.FindCert(_Thumbprint);
                        var acceptSignedContent = SignedContentForTorg12(cert, acceptInfo);
                        _Client.DocumentAccept(Id, acceptSignedContent);
                    }
                    else if (CanAccept)
                    {
                        _Client.DocumentAccept(Id);
                    }
                    else
                    {
                        throw new Exception("Документ невозможно принять.");
                    }
                    // Reloads the document so ActionsString and StatusName show the new state
                    // before the database copy is updated.
                    _Doc = _Client.Document(Id);
                    _dbclient?.UpdateDocumentToDB(_Doc);
                    return "OK";
                
                    }
                catch (Exception e)
                {
                    Logger.Instance.Error(string.Format("  PrivateAccept(IAcceptInfo acceptInfo = null) :{0} Stack {1}", e.Message, e.StackTrace));
                    throw new Exception(e.InnerException!=null?e.InnerException.Message:e.Message );
                }
           
        }

        /// <summary>
        /// Any failure is rethrown as a plain Exception with the inner exception's message if
        /// present, otherwise with the outer message.
        /// </summary>
        public string DocumentSelfRoute()
        {
               
                try
                {
                    _Client.DocumentSelfRoute(Id);
                    _Doc = _Client.Document(Id);
					_dbclient?.UpdateDocumentToDB(_Doc);
                    return "OK";
                }
                catch (Exception ex)
                {
                    if (ex.InnerException != null)
                    {
                        throw new Exception(ex.InnerException.Message);
                    }
                    else
                    {
                        throw new Exception(ex.Message);
                    }
                }
        }

        /// <summary>
        /// RejectWithTicket is checked first because a plain Contains("Reject") would also match
        /// it. That case sends a signed clarification request carrying the comment instead of a
        /// plain rejection.
        /// </summary>
        public string Reject(string comment)
        {
            if (!CanReject)
            {
                throw new Exception("Документ не может быть отклонён.");
            }
            if (ActionsString.Contains("RejectWithTicket"))
            {
                DocumentRequestClarification(comment);
            }
            else if (ActionsString.Contains("Reject"))
            {
                _Client.DocumentReject(Id, comment);
            }
            _Doc = _Client.Document(Id);
            _dbclient?.UpdateDocumentToDB(_Doc);
            return "OK";
        }
        /// <summary>
        /// FileMode.CreateNew throws if the file already exists, so an existing file is never
        /// overwritten.
        /// </summary>
        public void Save(string fullfilename)
        {
            var fileStream = new FileStream(fullfilename, FileMode.CreateNew);
            fileStream.Write(Content, 0, Content.Length);
            fileStream.Close();
        }

        /// <summary>
        /// Fetches the protocol from the server on each call and writes it with the same
        /// no-overwrite rule as Save.
        /// </summary>
        public void SaveProtocol(string fullfilename)
        {
            var protocol = _Client.DocumentProtocol(Id);
            var fileStream = new FileStream(fullfilename, FileMode.CreateNew);
           
            fileStream.Write(protocol.Content, 0, protocol.Content.Length);
            fileStream.Close();
        }
        /// <summary>
        /// Uses only the last path component of the server file name and refuses empty, "." or ".."
        /// names, so the file lands directly in path. For example, a Filename of a/b/doc.xml is
        /// saved as path/doc.xml.
        /// </summary>
        public void SaveTo(string path)
        {
            var fileName = Path.GetFileName(Filename);
            if (string.IsNullOrEmpty(fileName) || fileName == "." || fileName == "..")
            {
                throw new Exception("Недопустимое имя файла документа: " + Filename);
            }
            var fileStream = new FileStream(Path.Combine(path, fileName), FileMode.CreateNew);
            fileStream.Write(Content, 0, Content.Length);
            fileStream.Close();
        }

        public string Sign ()
        {
            return Sign(null);
        }

        /// <summary>
        /// Asks the server to build a clarification ticket for the comment, signs that ticket's
        /// content with the current user's certificate and sends it back. Reject calls it for
        /// RejectWithTicket.
        /// </summary>
        private void DocumentRequestClarification(string comment)
        {
            var certs = new Certs();
            var cert = certs.FindCert(_Thumbprint);
            var rejectfilecontent = _Client.TicketCreateClarification(Id,comment);

            var clarificationSignedContent = new SignedContent { Content = rejectfilecontent.Content, Filename = rejectfilecontent.Filename, MimeType = rejectfilecontent.MimeType };
            clarificationSignedContent.Signature = _Client.CreateSignature(clarificationSignedContent.Content, cert.Thumbprint);
            _Client.DocumentRequestClarification(Id, clarificationSignedContent);
        }
          /// <summary>
        /// Принятие документа.
        /// </summary>
        /// <returns>Результат операции</returns>
        private string PrivateAccept(string acceptInfo = null)
        {
                // AcceptWithTicket takes precedence over plain Accept. With a ticket, the signed
                // reply is built for an act or a waybill according to the type name, and any other
                // type throws. Failures are logged and rethrown with the inner message when there
                // is one.
                try
                {
                    if (CanAcceptWithTicket)
                    {
                        var certs = new Certs();
                        var cert = certs.FindCert(_Thumbprint);
                        SignedContent acceptSignedContent;
                        switch (TypeName.ToUpper())
                        {
                            case "АКТ О ВЫПОЛНЕНИИ РАБОТ (ОКАЗАНИИ УСЛУГ)":
                                acceptSignedContent = SignedContentForAct(cert, null);
                                break;
                            case "ТОВАРНАЯ НАКЛАДНАЯ":
                                acceptSignedContent = SignedContentForTorg12(cert, new Torg12AcceptInfo());
                                break;

                            default:
                                throw new Exception(string.Format("Не возможно принять с квитанцией документ типа {0}", TypeName.ToUpper()));
                        }
                   
                        _Client.DocumentAccept(Id, acceptSignedContent);
                    }
                    else if (CanAccept)
                    {
                        _Client.DocumentAccept(Id);
                    }
                    else
                    {
                       
                        throw new Exception("Документ невозможно принять.");
                    }
                    _Doc = _Client.Document(Id);
                    _dbclient?.UpdateDocumentToDB(_Doc);
                    return "OK";
                
                    }
                catch (Exception e)
                {
                    Logger.Instance.Error(string.Format("  PrivateAccept(IAcceptInfo acceptInfo = null) :{0} Stack {1}", e.Message, e.StackTrace));
                    throw new Exception(e.InnerException!=null?e.InnerException.Message:e.Message );
                }
           
        }

        /// <summary>
        ///  Подпись документа
        /// </summary>
        /// <returns>Результат подписания документа</returns>
        
        private string Sign(string acceptInfo)
        {
            // Waybills and acts are signed together with an acceptance ticket; invoices and every
            // other type get a plain signature. Any failure is logged and passed to
            // ProcessingFatalException, which always throws, so errors reach the caller as an
            // exception carrying the full details.
            try
            {
                // Reading _Thumbprint makes a server request here, even though the ticket paths
                // look the certificate up again.
                var thumbPrint = _Thumbprint;
                
                switch (TypeName.ToUpper())
                {
                    case "ТОВАРНАЯ НАКЛАДНАЯ":
                        return SignTorg12 (new Torg12AcceptInfo());
                    case "АКТ О ВЫПОЛНЕНИИ РАБОТ (ОКАЗАНИИ УСЛУГ)":
                        return SignAct (null);
                    case "СЧЕТ-ФАКТУРА":
                        return SignDefault(thumbPrint);
                    default:
                        return SignDefault(thumbPrint);
                }

               }
            catch (Exception e)
            {
                Logger.Instance.Error(string.Format(" Sign(IAcceptInfo acceptInfo) :{0} Stack {1}", e.Message, e.StackTrace));
                Globals.ProcessingFatalException(e);
            }
            return "Ошибка";
        }

        /// <summary>
        /// Подписание АКТА 
        /// </summary>
        /// <returns>Результат выполнения операции</returns>
        private string SignAct(AcceptanceCertificateAcceptInfo acceptInfo)
        {
            // Signs the document together with the act ticket. A null acceptInfo lets
            // SignedContentForAct build default accept info from the certificate.
            _Client.DocumentSign(Id, SignatureWithTicketForAct (acceptInfo));
            _Doc = _Client.Document(Id);
            _dbclient?.UpdateDocumentToDB(_Doc);
            return "OK";
        }
        /// <summary>
        ///  Формирование SignatureWithTicket для АКТА 
        /// </summary>
        /// <returns>Подпись с квитанцией</returns>
        private SignatureWithTicket SignatureWithTicketForAct(AcceptanceCertificateAcceptInfo acceptInfo)
        {
            // Combines a signature over the document content with the signed acceptance ticket.
            // SignerCode holds the company code passed from EDOClient, and Uuid holds the
            // certificate thumbprint. The ticket type is InvoiceActAccept, while the waybill
            // variant uses InvoiceAccept.
            var signedContentWithTicket = new SignatureWithTicket();
            var certs = new Certs();
            var cert = certs.FindCert(_Thumbprint);
            var acceptSignedContent = SignedContentForAct(cert, acceptInfo);
            signedContentWithTicket.Content = _Client.CreateSignature(Content, cert.Thumbprint);
            signedContentWithTicket.SignerCode = _Iuedo;
            signedContentWithTicket.Uuid = cert.Thumbprint;
            signedContentWithTicket.Ticket = acceptSignedContent;
            signedContentWithTicket.TicketType = TransportDocumentType.InvoiceActAccept;
            return signedContentWithTicket;

        }
        /// <summary>
        ///  Формирование SignatureWithTicket для Торг-12
        /// </summary>
        private SignatureWithTicket SignatureWithTicketForTorg12(Torg12AcceptInfo acceptInfo)
        {
            // Same structure as the act variant, but with the waybill ticket and the InvoiceAccept
            // ticket type.
            var certs = new Certs();
            var cert = certs.FindCert(_Thumbprint);
            var signedContentWithTicket = new SignatureWithTicket();
            var acceptSignedContent = SignedContentForTorg12(cert, acceptInfo);
            signedContentWithTicket.Content = _Client.CreateSignature(Content, cert.Thumbprint);
            signedContentWithTicket.SignerCode = _Iuedo;
            signedContentWithTicket.Uuid = cert.Thumbprint;
            signedContentWithTicket.Ticket = acceptSignedContent;
            signedContentWithTicket.TicketType = TransportDocumentType.InvoiceAccept;
            return signedContentWithTicket;

        }

        /// <summary>
        /// Подписание документа сертификатом с указанным отпечатком
        /// </summary>
        private string SignDefault(string thumbPrint)
        {
            // Signs the cached file content without a ticket; failures are rethrown with the inner
            // message when there is one.
            var certs = new Certs();
            var cert = certs.FindCert(thumbPrint);
            var sign = new SignatureWithTicket();
            try
            {
                sign.Content = _Client.CreateSignature(_FileContent.Content, cert.Thumbprint);
                sign.SignerCode = _Iuedo;
                sign.Uuid = cert.Thumbprint;
                _Client.DocumentSign(Id, sign);
                _Doc = _Client.Document(Id);
                _dbclient?.UpdateDocumentToDB(_Doc);
                return "OK";
            }
            catch (Exception e)
            {
                throw new Exception(e.InnerException != null? e.InnerException.Message: e.Message);
            }
        }

        private SignedContent SignedContentForAct(Cert cert, AcceptanceCertificateAcceptInfo acceptInfo)
        {
            // Always uses the first ticket the server lists for the document, so an empty list
            // throws. The ticket file the server builds is then signed with the certificate into
            // the Signature field.
            var tickets = _Client.TicketsGet(Id);
            var ticketId = tickets[0].Id;
            var filecontent = _Client.TicketCreateAcceptenceCertificateAcceptTicket(ticketId, acceptInfo ?? CreateAcceptInfo.CreateActAccept(cert, null));
               var acceptSignedContent = new SignedContent { Content = filecontent.Content, Filename = filecontent.Filename, MimeType = filecontent.MimeType };
               acceptSignedContent.Signature = _Client.CreateSignature(acceptSignedContent.Content, cert.Thumbprint);
               return acceptSignedContent;

        }
        private SignedContent SignedContentForTorg12(Cert cert, Torg12AcceptInfo acceptInfo)
        {
            // Also takes the first listed ticket. A given acceptInfo has its consignee and date
            // overwritten with the certificate holder's name, the certificate's title field and
            // the current time. A null acceptInfo is replaced by default info built from the
            // certificate.
            var tickets = _Client.TicketsGet(Id);
            var ticketId = tickets[0].Id;
            FileContent filecontent;
            if (acceptInfo != null)
            {
                acceptInfo.Consignee = new Signer()
                {
                    Person = new Person()
                    {
                        FirstName = cert.FirstName,
                        MiddleName = cert.SecondName,
                        LastName = cert.FamilyName
                    },
                    Title = cert.Dolgnost
                };
                acceptInfo.Date = DateTime.Now;

                filecontent = _Client.TicketCreateTorg12AcceptTicket(ticketId, acceptInfo);
            }
            else
            filecontent = _Client.TicketCreateTorg12AcceptTicket(ticketId, CreateAcceptInfo.CreateTorg12Accept(cert));
            
            // A null ticket file yields null, and the callers pass that null on as the ticket.
            if (filecontent == null) {return null;}

            var acceptSignedContent = new SignedContent
            {
                Content = filecontent.Content,
                Filename = filecontent.Filename,
                MimeType = filecontent.MimeType
            };
            acceptSignedContent.Signature = _Client.CreateSignature(acceptSignedContent.Content, cert.Thumbprint);
            return acceptSignedContent;
        }

        /// <summary>
        /// Signs the document together with the waybill ticket, then reloads it and updates the
        /// database copy when there is one.
        /// </summary>
        private string SignTorg12(Torg12AcceptInfo acceptInfo)
        {
            _Client.DocumentSign(Id, SignatureWithTicketForTorg12 (acceptInfo));
            _Doc = _Client.Document(Id);
            _dbclient?.UpdateDocumentToDB(_Doc);
            return "OK";
        }
    }

    
}
