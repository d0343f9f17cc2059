/*
 * Wraps certificates from the current user's personal store into Cert objects, parsing identity
 * fields out of the certificate subject string, and can save or restore a single Cert with
 * BinaryFormatter. Certs opens the store once in its constructor, keeps only certificates that
 * have a private key, and looks them up by thumbprint. Each Cert holds a nested Subject that keeps
 * only the raw subject text and re-parses it with a regular expression on every property read.
 * Serialize writes to a fixed file name, and Deserialize reads a given file through CertBinder,
 * which resolves only the Cert and Subject types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;


namespace EDODB.CertificateManager
{
   /// <summary>
   /// Snapshot of one certificate. The fields are copied at construction, while most properties
   /// delegate to subject, so they reflect the subject text rather than the fields.
   /// </summary>
   [Serializable]
	public class Cert : ISerializable
	{  
        public string company;
        public bool hasprivatekay;
        public string inn;
        public string signer;
        public string thumbprint;
        public Subject subject;

        /// <summary>
        /// Restores the fields by the same keys GetObjectData writes. If a key is renamed on one
        /// side only, GetValue throws a SerializationException for the missing name.
        /// </summary>
        public Cert(SerializationInfo sInfo, StreamingContext contextArg)
        {
            inn = (string)sInfo.GetValue("inn", typeof(string));
            company = (string)sInfo.GetValue("company", typeof(string));
            thumbprint = (string)sInfo.GetValue("thumbprint",typeof(string));
            signer = (string)sInfo.GetValue("signer", typeof (string));
            hasprivatekay = (bool)sInfo.GetValue("hasprivatekay", typeof(bool));
            subject = (Subject)sInfo.GetValue("subject", typeof(Subject));
        }
        /// <summary>
        /// Parses the subject once to copy INN, O and CN into inn, company and signer.
        /// hasprivatekay records whether the store supplied a private key, which Certs uses as its
        /// filter.
        /// </summary>
        public Cert(X509Certificate2 certificate)
        {
            subject = new Subject(certificate.Subject);
            inn = subject.INN;
            company = subject.O;
            thumbprint = certificate.Thumbprint;
            signer = subject.CN;
            hasprivatekay = certificate.HasPrivateKey;
        }
        /// <summary>
        /// Returns the subject's T value, or a fixed fallback string when T is empty. T is empty
        /// for every subject where the T entry is not both preceded and followed by a comma.
        /// </summary>
        public string Dolgnost
        {
            get
            {
               
                string s = this.subject.T;
                if (!string.IsNullOrEmpty(s))
                    return s;

                return "Индивидульный предприниматель";
            }
        }

        public string FIO
        {
            get
            {
                return subject.FIO;
            }
        }

        public string FamilyName
        {
            get
            {
                return subject.FamilyName;
            }
        }

        public string FirstName
        {
            get
            {
                return subject.FirstName;
            }
        }

        /// <summary>
        /// Re-parses the subject on each read instead of returning the inn field, so the two can
        /// differ if the public field inn is reassigned.
        /// </summary>
        public string INN
        {
            get
            {
                return subject.INN;
            }
        }

        /// <summary>
        /// Returns signer, the CN captured at construction, while FIO re-reads CN from the subject.
        /// </summary>
        public string Name
        {
            get
            {
                return signer;
            }
        }

        public string Orgname
        {
            get
            {
                return subject.Orgname;
            }
        }

        public string SecondName
        {
            get
            {
                return subject.SecondName;
            }
        }

        public string Thumbprint
        {
            get
            {
                return thumbprint;
            }
        }

        public string Title
        {
            get
            {
                // With FIO "A B", Orgname "Org" and INN "123", this yields "A B (Org 123)".
                // Missing parts become empty strings, giving for example "A B ( )".
                return string.Format("{0} ({1} {2})", FIO, Orgname, INN);
            }
        }

        /// <summary>
        /// Opens fname and lets CertBinder reject any type other than Cert or Cert.Subject. A file
        /// holding any other type throws SerializationException.
        /// </summary>
        public static Cert Deserialize(string fname)
        {
            //десериализуем
            FileStream fileStream = new FileStream(fname, FileMode.Open);
            BinaryFormatter binFormat = new BinaryFormatter();
            binFormat.Binder = new CertBinder();
            Cert cert = (Cert)binFormat.Deserialize(fileStream);
           fileStream.Close();
            return cert;

        }

        /// <summary>
        /// Writes the six fields under fixed keys. subject is stored as a nested object, which
        /// BinaryFormatter serializes through Subject.GetObjectData.
        /// </summary>
        public void GetObjectData(SerializationInfo sInfo, StreamingContext contextArg)
        {
            sInfo.AddValue("inn", inn);
            sInfo.AddValue("company", company);
            sInfo.AddValue("thumbprint",thumbprint);
            sInfo.AddValue("signer",signer);
            sInfo.AddValue("hasprivatekay", hasprivatekay);
            sInfo.AddValue("subject", subject);
        }

        /// <summary>
        /// Writes to a file named obj in the current working directory, deleting any previous one
        /// first, so each call overwrites the last saved Cert. Deserialize("obj") reads it back.
        /// </summary>
        public void Serialize()
        {
            BinaryFormatter binFormat = new BinaryFormatter();

            string conFile = @"obj";
            if (File.Exists(conFile))
            {
                File.Delete(conFile);
            }

            FileStream fileStream = new FileStream(conFile, FileMode.Create);
            binFormat.Serialize(fileStream, this);
            fileStream.Close();

        }
        /// <summary>
        /// Holds only the raw subject string, which is set once at construction. Each property runs
        /// its regex against it on every read, and nothing is cached.
        /// </summary>
        [Serializable]
        public class Subject : ISerializable
        {
            string subjecttext;
            public Subject(SerializationInfo sInfo, StreamingContext contextArg)
            {
                subjecttext = (string)sInfo.GetValue("subjecttext", typeof(string));
        }         
            public Subject(string subj)
            {
                subjecttext = subj;
            }

            public string C
            {
                get
                {
                    // The lazy .*? stops at the first comma or the end of the text, and Replace
                    // then strips the key and every comma. With no match, Value is empty, so the
                    // property returns an empty string rather than null.
                    Regex myReg = new Regex("(C=).*?(,|$)");
                    string str = myReg.Match(subjecttext).Value;
                    return str.Replace("C=", string.Empty).Replace(",", string.Empty);
                }
            }

            public string CN
            {
                get
                {
                    // For "CN=Name, O=Org, C=XX" the match is "CN=Name," and the result is "Name".
                    // A value that itself contains a comma is cut at that comma.
                    Regex myReg = new Regex("(CN=).*?(,|$)");
                    string str = myReg.Match(subjecttext).Value;
                    return str.Replace("CN=", string.Empty).Replace(",", string.Empty);
                }
            }

            public string E
            {
                get
                {
                    Regex myReg = new Regex("(E=).*?(,|$)");
                    string str = myReg.Match(subjecttext).Value;
                    return str.Replace("E=", string.Empty).Replace(",", string.Empty);
                }
            }

            public string FIO
            {
                get
                {
                    return CN;
                }
            }

            /// <summary>
            /// Takes the first space-separated token of SN. An empty SN gives an empty string,
            /// because Split on "" returns one empty element.
            /// </summary>
            public string FamilyName
            {
                get
                {
                    return SN.Split(' ')[0];
                }
            }

            /// <summary>
            /// First token of G; for G "Given Middle" this is "Given".
            /// </summary>
            public string FirstName
            {
                get
                {
                    return G.Split(' ')[0];
                }
            }

            public string G
            {
                get
                {
                    Regex myReg = new Regex("(G=).*?(,|$)");
                    string str = myReg.Match(subjecttext).Value;
                    return str.Replace("G=", string.Empty).Replace(",", string.Empty);
                }
            }

            public string INN
            {
                get
                {
                    Regex myReg = new Regex("(ИНН=).*?(,|$)");
                    string str = myReg.Match(subjecttext).Value;
                    return str.Replace("ИНН=", string.Empty).Replace(",", string.Empty);
                }
            }

            public string L
            {
                get
                {
                    Regex myReg = new Regex("(L=).*?(,|$)");
                    string str = myReg.Match(subjecttext).Value;
                    return str.Replace("L=", string.Empty).Replace(",", string.Empty);
                }
            }

            public string O
            {
                get
                {
                    Regex myReg = new Regex("(O=).*?(,|$)");
                    string str = myReg.Match(subjecttext).Value;
                    return str.Replace("O=", string.Empty).Replace(",", string.Empty);
                }
            }

            public string OGRN
            {
                get
                {
                    Regex myReg = new Regex("(ОГРН=).*?(,|$)");
                    string str = myReg.Match(subjecttext).Value;
                    return str.Replace("ОГРН=", string.Empty).Replace(",", string.Empty);
                }
            }

            public string OU
            {
                get
                {
                    Regex myReg = new Regex("(OU=).*?(,|$)");
                    string str = myReg.Match(subjecttext).Value;
                    return str.Replace("OU=", string.Empty).Replace(",", string.Empty);
                }
            }

            public string Orgname
            {
                get
                {
                    return O;
                }
            }

            public string S
            {
                get
                {
                    Regex myReg = new Regex("(S=).*?(,|$)");
                    string str = myReg.Match(subjecttext).Value;
                    return str.Replace("S=", string.Empty).Replace(",", string.Empty);
                }
            }

            public string SN
            {
                get
                {
                    Regex myReg = new Regex("(SN=).*?(,|$)");
                    string str = myReg.Match(subjecttext).Value;
                    return str.Replace("SN=", string.Empty).Replace(",", string.Empty);
                }
            }

            public string SNILS
            {
                get
                {
                    Regex myReg = new Regex("(СНИЛС=).*?(,|$)");
                    string str = myReg.Match(subjecttext).Value;
                    return str.Replace("СНИЛС=", string.Empty).Replace(",", string.Empty);
                }
            }

            public string STREET
            {
                get
                {
                    Regex myReg = new Regex("(STREET=).*?(,|$)");
                    string str = myReg.Match(subjecttext).Value;
                    return str.Replace("STREET=", string.Empty).Replace(",", string.Empty);
                }
            }

            /// <summary>
            /// Second token of G, or null when G has fewer than two tokens. "Given Middle" gives
            /// "Middle", while "Given" or an empty G gives null.
            /// </summary>
            public string SecondName
            {
                get
                {
                    string[] arr = G.Split(' ');
                    if (arr.Length < 2)
                    {
                        return null;
                    }
                    else
                    {
                        return arr[1];
                    }
                }
            }

            public string T
            {
                get
                {
                    // Unlike the other keys, T must sit between two commas, with optional spaces
                    // around T and =. A T entry that comes first or last in the subject does not
                    // match and yields an empty string. For ", T=Manager, O=Org", group 1 is
                    // "Manager".
                    Regex myReg = new Regex(@",\s*T\s*=\s*([^,]+)\s*,");
                    string str = myReg.Match(subjecttext).Groups[1].Value.Trim();
                    return str;
                }
            }
	
		
            /// <summary>
            /// Stores only subjecttext, the single key the deserialization constructor reads back.
            /// </summary>
            public void GetObjectData(SerializationInfo sInfo, StreamingContext contextArg)
            {
                sInfo.AddValue("subjecttext", subjecttext);
        }
    }
	}	

    /// <summary>
    /// Loads the user's certificates eagerly in the constructor. certsLst and Certificates hold the
    /// same Cert objects, and FindCert searches only certsLst.
    /// </summary>
    public class Certs
	{
		public Cert[] Certificates;
        public List<Cert> certsLst;
		public Certs()
		{
			
			X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
			// OpenExistingOnly makes Open fail instead of creating the store when it does not
			// exist.
			store.Open(OpenFlags.OpenExistingOnly);
			X509Certificate2Collection certificates = store.Certificates;
            certsLst = new List<Cert>();
            
			foreach (X509Certificate2 cert in certificates)
			{
                Cert c = new Cert(cert);
                if (c.hasprivatekay)
					certsLst.Add(c);

			}
			store.Close();
			// Certificates is an array copy taken here, so later changes to certsLst do not appear
			// in it.
			Certificates = certsLst.ToArray();
		}

		public Cert FindCert(string thumbprint)
		{

			// Compares thumbprints with ordinal, case-sensitive equality and returns the first
			// match. X509Certificate2 thumbprints are uppercase hex, so a lowercase argument finds
			// nothing. No match throws a plain Exception that includes the requested thumbprint.
			Cert c = certsLst.Find(delegate(Cert x) { return x.Thumbprint == thumbprint; });
            if (c == null)
				throw new Exception("Не найден сертификт с отпечатком " + thumbprint);
			return c;
		}
	}

    /// <summary>
    /// Resolves types by full name only and ignores assemblyName. Any type other than Cert or
    /// Cert.Subject throws SerializationException with the type name.
    /// </summary>
    sealed class CertBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (typeName == typeof(Cert).FullName)
                return typeof(Cert);
            if (typeName == typeof(Cert.Subject).FullName)
                return typeof(Cert.Subject);
            throw new SerializationException("Недопустимый тип " + typeName);
        }
    }
}
