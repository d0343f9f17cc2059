/*
 * Exposes a COM-visible client for an electronic document exchange service, wrapping a ComClient
 * that makes the server calls. Login must come first. It authenticates, fills the company identity
 * properties from the first listed user's company, reads the user certificate thumbprint and then
 * checks local license files, throwing if none matches and is still current. Later calls rely on
 * that state: GetDocument passes Iuedo into each EDODocument, and EnableAutosignTickets passes
 * Thumbprint to the autosigner. The send and draft methods look up the counterparty by INN and KPP
 * before creating a draft. Server lists are copied into plain title and relation objects for COM
 * callers.
 */
using Korus.Eds.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Korus.Eds.Core;
using System.Runtime.InteropServices;
using EDODB.CertificateManager;
using EDOCon;

namespace EDODB
{
    [Guid("226E5622-9FFB-4510-9D6F-A87A8FBDDE73")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ProgId("EDODB.EDOClient")]
    [ComVisible(true)]
    public  class EDOClient:IEDOClient, IOutputDocument
    {
        /// <summary>
        /// Server client shared with every document this object creates, because GetDocument passes
        /// the same instance into each EDODocument.
        /// </summary>
        protected ComClient Client;
        /// <summary>
        /// Null until EnableAutosignTickets runs; DisableAutosignTickets does nothing while it is
        /// null.
        /// </summary>
        private AutosignerTickets _autosigner;
        public EDOClient()
        {
            Client = new ComClient();
            // Person has only a getter, so it stays the empty string set here.
            Person = string.Empty;
        }
        public long Id { get; private set; }

        public string Inn { get; private set; }

        public string Iuedo { get; private set; }

        public string Kpp { get; private set; }

        public string Orgname { get; private set; }

        public string Person { get;}

        /// <summary>
        /// Id stays 0 until Login assigns a company Id, so this is false before a successful login
        /// or when the user has no ClientId.
        /// </summary>
        public bool Status { get { return Id != 0; } }

        public string Thumbprint { get; private set; }

        public string Username { get; private set; }
        /// <summary>
        /// Any exception from the server lookup or the EDOCompany constructor is swallowed and
        /// reported as null, so callers must check for null instead of catching.
        /// </summary>
        public virtual EDOCompany Company(long id)
        {
            try
            {
                return new EDOCompany(Client.Company(id));
            }
            catch
            {
                return null;
            }
        }

        public void DisableAutosignTickets()
        {
            if (_autosigner != null)
            {
                _autosigner.Stop();
            }
        }

        /// <summary>
        /// period is in minutes and is converted to milliseconds, e.g. 5 gives 5 * 60 * 1000 =
        /// 300000. Thumbprint is read at this moment, so this must run after Login.
        /// </summary>
        public void EnableAutosignTickets(int period)
        {
            _autosigner = new AutosignerTickets(Client, Thumbprint, period * 60 * 1000);
            _autosigner.Start();
        }

        /// <summary>
        /// A null reply becomes an exception that carries the id. The EDODocument constructor
        /// requests the same document again for its file content, so each call makes two server
        /// requests.
        /// </summary>
        public virtual EDODocument GetDocument(long id)
        {
            var document = Client.Document(id);

            if (document == null)
                throw new Exception("Не удалость получить документ от сервера с id = "+ id);
           return new EDODocument(document, Client,Iuedo);

        }

        public object[] ConvertToArray(List<Object> list)
        {
            return list.ToArray();
         }

        /// <summary>
        /// Builds an ApiDocumentFilter from the arguments and copies each matching server document
        /// into a title. folder and typeName are compared after ToUpper, so case does not matter.
        /// An unrecognised value leaves that filter field unset.
        /// </summary>
        public virtual EDODocumentTitle[] GetDocumentsList(string contragentInn, string contragentKpp, 
            string folder, string typeName, string status, DateTime? rStartDate, DateTime? rEndDate)
        {
            var filter = new ApiDocumentFilter();
            // The counterparty filter applies only when both INN and KPP are non-empty; one
            // without the other is ignored.
            if (!string.IsNullOrEmpty(contragentInn) && !string.IsNullOrEmpty(contragentKpp))
            {
                // The filter takes the counterparty's server Id, not its INN, so a lookup is
                // needed first.
                filter.ParticipantId = Client.FindCompany(contragentInn, null, contragentKpp).Id;
            }
            switch (folder.ToUpper())
            {
                case "IN":
                    filter.Folder = DocumentFolder.In;
                    break;
                case "OUT":
                    filter.Folder = DocumentFolder.Out;
                    break;
                case "ONPROCESS":
                    filter.Folder = DocumentFolder.OnProcess;
                    break;
                case "DRAFT":
                    filter.Folder = DocumentFolder.Draft;
                    break;
                case "PROCESSED":
                    filter.Folder = DocumentFolder.Processed;
                    break;
            }

            // Only these two Russian type names are mapped, to the codes SF and WAYBILL; any other
            // typeName leaves DocumentTypeCode unset.
            switch (typeName.ToUpper())
            {
                case "СЧЕТ-ФАКТУРА":
                    filter.DocumentTypeCode = "SF";
                    break;
                case "ТОВАРНАЯ НАКЛАДНАЯ":
                    filter.DocumentTypeCode = "WAYBILL";
                    break;
            }

            var documents = Client.DocumentList(filter);
            var doclist = new List<EDODocumentTitle>();
            for (var i = 0; i < documents.Count(); i++)
            {
                var document = documents[i];
                // Only these fields are copied; the remaining title properties, such as sender and
                // receiver names and dates other than Date, keep their defaults.
                var edoTitle = new EDODocumentTitle
                {
                    Date = document.Date,
                    Description = document.Description,
                    Id = document.Id,
                    IsDocflowCompleted = document.IsDocflowCompleted,
                    Number = document.Number,
                    ReceiverId = document.ReceiverId,
                    SenderId = document.SenderId,
                    StatusName = document.StatusName,
                    TypeName = document.TypeName,
                    TotalSum = document.TotalSum,
                };
                doclist.Add(edoTitle);
            }
            return doclist.ToArray();
        }

        /// <summary>
        /// Returns null, not an empty array, when the server document has no relations list; each
        /// relation's type enum is exposed as its name string.
        /// </summary>
        public virtual  EDODocumentRelation[] GetDocumentRelation(long docId)
        {
                var document = Client.Document(docId);

                if (document.Relations != null)
                {
                    var relations = new List<EDODocumentRelation>();
                    foreach (var documentRelation in document.Relations)
                    {
                        var edoRelation = new EDODocumentRelation
                        {
                            Id = documentRelation.Id,
                            ParentId = documentRelation.ParentId,
                            RelationType = documentRelation.Relation.ToString(),
                            Description = documentRelation.Description
                        };
                        relations.Add(edoRelation);
                    }
                    return relations.ToArray();
                }
                
                return null; 
        }
        /// <summary>
        /// Steps run in order: authentication, identity, certificate, then licenses. Only the first
        /// user from UserList is used. If its ClientId is null, the company properties stay unset.
        /// A failed certificate lookup is only logged and leaves Thumbprint null. A license failure
        /// throws out of Login after the server session is already established.
        /// </summary>
        public virtual void Login(string login, string password)
        {

            Client.Login(login, password);
            Username = login;
            var user = Client.UserList()[0];
            var clientId = user.ClientId;
            if (clientId.HasValue)
            {
                    var company = Client.Company(clientId.Value);
                    Id = company.Id;
                    Inn = company.Inn;
                    Kpp = company.Kpp;
                    Orgname = company.Name;
                    Iuedo = company.Code;
              }
            try
            {
                Thumbprint = Client.UserCertificate().Thumbprint;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(string.Format("Login error {0}  stack {1} ", e.Message, e.StackTrace));
            }
            CheckLicenses();
        }

        public virtual EDOCompany[] GetActiveContragents()
        {
            // Each contragent returned by the server is wrapped in an EDOCompany.
            return Client.ContragentList().Select(c => new EDOCompany(c)).ToArray();
        }

        /// <summary>
        /// Creates a draft with the fixed type code DOCUMENT and the file name without its
        /// directory, then reloads it through GetDocument. The file is read before the counterparty
        /// lookup, so a missing file fails before any server call.
        /// </summary>
        public virtual EDODocument AddDocumentToDrafts(string inn, string kpp, string number, string filepath)
        {
            var content = File.ReadAllBytes(filepath);
            var contragent = Client.FindCompany(inn, null, kpp);
            return GetDocument(Client.DraftCreate(contragent.Id, "DOCUMENT", number, Path.GetFileName(filepath), content).Id);
        }

        /// <summary>
        /// Creates a draft the same way as AddDocumentToDrafts, but with a caller-chosen type code,
        /// then sends it with requestSign passed through. The result is reloaded so it shows the
        /// state after sending.
        /// </summary>
        public virtual EDODocument SendDocumentToContragent(string inn, string kpp, string number, string fullfilename, string typeCode = "DOCUMENT", bool requestSign = false)
        {
            var content = File.ReadAllBytes(fullfilename);
            var contragent = Client.FindCompany(inn, null, kpp);
            var draft = Client.DraftCreate(contragent.Id, typeCode, number, Path.GetFileName(fullfilename), content);
            Client.DocumentSend(draft.Id, requestSign);
            return GetDocument(draft.Id);
        }

        public void SetBaseUrl(string url)
        {
            Client.SetBaseUrl(url);
        }

        public void SetProxy(string url, string proxyUser, string proxyPassword, string domain)
        {
            Client.SetProxy(url, proxyUser, proxyPassword, domain);
        }

        #region licenses

        /// <summary>
        /// Throws unless some license file matches this company and is still within its term. A
        /// 12-digit INN is matched on INN alone; an INN of any other length must match on both INN
        /// and KPP. A license is current while now is earlier than its Date plus Time months; e.g.
        /// Time 12 accepts any moment before Date plus twelve months. The first current match is
        /// enough.
        /// </summary>
        protected void CheckLicenses()
        {
            var licences = GetLicenses();
            if (licences.Count > 0)
            {
                List<LicenseData> inncompanylist;
                if (Inn.Count() == 12)
                {
                   inncompanylist= licences.FindAll(delegate (LicenseData x) { return x.Inn == Inn; });
                }
                else
                {
                   inncompanylist = licences.FindAll(delegate (LicenseData x) { return x.Inn == Inn && x.Kpp == Kpp; });
                }

                if (inncompanylist.Count == 0)
                {
                    throw new Exception(string.Format("Не найдено лицензии для организации с ИНН/КПП : {0}/{1}", Inn, Kpp));
                }

                LicenseData license = null;
                 foreach (var licenseData in inncompanylist)
                {
                    if (DateTime.Now < licenseData.Date.AddMonths(licenseData.Time))
                    {
                        license = licenseData;
                        break;
                    }
                }
                if (license == null)
                {
                    throw new Exception(string.Format("Лицензии для данной организации истекли .{0}/{1}", Inn, Kpp));
                }
            }
            else
            {
                throw new Exception(string.Format("Не найдено ни одной лицензии, либо лицензии повреждены. Проверьте наличие лицензий в папке {0}.", Globals.ProgramPath));
            }
        }
        /// <summary>
        /// Loads every license file found by GetLicenseFilenames. A file that fails to load is
        /// logged and skipped, so a damaged file shows up later as a missing license rather than as
        /// an exception here.
        /// </summary>
        protected List<LicenseData> GetLicenses()
        {
            var filenames = GetLicenseFilenames();
            var licenses = new List<LicenseData>();
            var sync = new object();
            lock (sync)
            {
                foreach (var filename in filenames)
                {
                    try
                    {
                        licenses.Add(LicenseData.LoadLicense(filename));
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(string.Format("Ошибка загрузки данных лицензии message {0} StackTrace: {1}", ex.Message, ex.StackTrace));
                    }
                }
            }
            return licenses;
        }
        
        private string[] GetLicenseFilenames()
        {
                // Searches the program folder and all of its subfolders for .LIC files.
                return Directory.GetFiles(Globals.ProgramPath, "*.LIC", SearchOption.AllDirectories);
        }

        #endregion licenses
    }
}
