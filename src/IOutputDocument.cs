/*
 * Declares the COM-visible outgoing-document contract: adding a file to drafts for a counterparty
 * given by INN and KPP, listing active counterparties, and sending a file to one.
 */
using System;   
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using EDODB.CertificateManager;

namespace EDODB
{
   [ComVisibleAttribute(true)]
    [Guid("663E2A27-5F11-4EE1-8B8F-F1B7C5069071")]
       public interface IOutputDocument
    {
           EDODocument AddDocumentToDrafts(string inn, string kpp, string number, string filepath);
           EDOCompany[] GetActiveContragents();
           EDODocument SendDocumentToContragent(string inn,string kpp, string number, string fullfilename, string typeCode ="DOCUMENT", bool requestSign = false);
    }
}
