/*
 * Builds acceptance info objects for acts and for Torg12 documents from a certificate holder's
 * data. Both methods copy the holder's name parts into a new Signer's Person and use Dolgnost as
 * the signer's Title. Both stamp the result with the current local time. Only the act variant sets
 * an explicit Action and can attach a warrant.
 */
using System;
using Korus.Eds.Api;
using Korus.Eds.Core;

namespace EDOCon
{
    public class CreateAcceptInfo
    {
        public static AcceptanceCertificateAcceptInfo CreateActAccept(EDODB.CertificateManager.Cert cert, Warrant warrant = null)
        {
            var actInfo = new AcceptanceCertificateAcceptInfo
                                            {
                                                Acceptor = new Signer {Person = new Person()}
                                            };

            actInfo.Acceptor.Person.FirstName = cert.FirstName;
            // The certificate's SecondName is stored as the person's MiddleName.
            actInfo.Acceptor.Person.MiddleName = cert.SecondName;
            actInfo.Acceptor.Person.LastName = cert.FamilyName;
            actInfo.Acceptor.Title = cert.Dolgnost;
            actInfo.Action = Actions.AcceptanceCertificateAccept;
            // DateTime.Now is local machine time, not UTC.
            actInfo.Date = DateTime.Now;
            // The contents of the passed warrant are never read. A non-null argument only triggers
            // building a new Warrant whose issuer organization is cert.Orgname.
            if (warrant != null)
            {
                // Issuer and Subject share the same Person instance as the Acceptor, so a later
                // change to one shows in all three.
                actInfo.Warrant = new Warrant
                                                   {
                                                       Issuer = new WarrantIssuer
                                                                    {
                                                                        Organization = cert.Orgname,
                                                                        Person = actInfo.Acceptor.Person
                                                                    },
                                                       Subject = new WarrantSubject
                                                                     {
                                                                         Person = actInfo.Acceptor.Person
                                                                     }
                                                   };
            }
            return actInfo;
        }

        public static Torg12AcceptInfo CreateTorg12Accept(EDODB.CertificateManager.Cert cert)
        {
            var torg12AcceptInfo = new Torg12AcceptInfo
                                       {
                                           Acceptor = new Signer {Person = new Person()}
                                       };


            torg12AcceptInfo.Acceptor.Person.FirstName = cert.FirstName;
            torg12AcceptInfo.Acceptor.Person.MiddleName = cert.SecondName;
            torg12AcceptInfo.Acceptor.Person.LastName = cert.FamilyName;
            torg12AcceptInfo.Acceptor.Title = cert.Dolgnost;
            // Unlike CreateActAccept, no Action is set here, so it keeps whatever default
            // Torg12AcceptInfo gives it.
            torg12AcceptInfo.Date = DateTime.Now;
            return torg12AcceptInfo;
        }
    }
}
