/*
 * Tests the certificate manager on the sample certificate, which has to be in the user's store
 * with its private key. The tests cover the name, organization and title parsed from its subject,
 * the error for an unknown thumbprint, the defaults for a subject with no title and a one-word
 * given name, and a round trip through a BinaryFormatter file named "obj" that refuses any other
 * serialized type.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using EDODB.CertificateManager;
using Xunit;

namespace EDODB.Tests
{
    public class CertificateTests
    {
        [Fact]
        public void CertsListsTheUsersCertificateWithFieldsFromItsSubject()
        {
            var cert = new Certs().FindCert(Sample.Thumbprint);

            Assert.True(cert.hasprivatekay);
            Assert.Equal("Иванов", cert.FamilyName);
            Assert.Equal("Иван", cert.FirstName);
            Assert.Equal("Иванович", cert.SecondName);
            Assert.Equal("ООО Ромашка", cert.Orgname);
            Assert.Equal("Директор", cert.Dolgnost);
            // An unknown thumbprint throws a plain Exception, not null, and the test pins its
            // exact message.
            Assert.Equal("Не найден сертификт с отпечатком 00", Assert.Throws<Exception>(() => new Certs().FindCert("00")).Message);
        }

        [Fact]
        public void SubjectWithoutTitleAndWithOneWordGivenName()
        {
            var cert = new Certs().FindCert(Sample.Thumbprint);
            // Replacing subject alone must change the derived properties below, so they are worked
            // out from subject each time they are read and not stored at lookup.
            cert.subject = new Cert.Subject("C=RU, G=Петр, SN=Петров, CN=Петров Петр");

            // The subject has no T= part, so a fixed title is expected in its place.
            Assert.Equal("Индивидульный предприниматель", cert.Dolgnost);
            Assert.Equal("Петр", cert.FirstName);
            // G= holds just "Петр", with no second word, so FirstName is that word and SecondName
            // is null rather than empty.
            Assert.Null(cert.SecondName);
        }

        [Fact]
        public void SerializeThenDeserializeGivesTheSameCertificateAndOtherTypesAreRefused()
        {
            var cert = new Certs().FindCert(Sample.Thumbprint);

            // Serialize takes no path, and the next line reads "obj", so the test relies on
            // Serialize writing to the file "obj" in the current directory.
            cert.Serialize();
            var copy = Cert.Deserialize("obj");
            Assert.Equal(cert.Thumbprint, copy.Thumbprint);
            Assert.Equal(cert.FIO, copy.FIO);
            Assert.Equal(cert.Dolgnost, copy.Dolgnost);

            // Overwrites "obj" with a serialized System.Version, so the file holds valid
            // BinaryFormatter data of the wrong type.
            using (var file = File.Create("obj"))
                new BinaryFormatter().Serialize(file, new Version(1, 0));
            // Deserialize must reject a type other than Cert with SerializationException, not hand
            // back some other object or fail with a cast error.
            Assert.Throws<SerializationException>(() => Cert.Deserialize("obj"));
        }
    }
}
