/*
 * Stores license fields as one UTF-8 string "Inn;Kpp;dd.MM.yyyy;Time", encrypted with the RSA key
 * held in key. ToByte, Encrypt and SaveTo produce a license file. LoadLicense and Decrypt read it
 * back and parse the four fields in the same order.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EDOCon
{
    public class LicenseData
    {
        public DateTime Date { get; set; }
        public string Inn { get; set; }
        public string Kpp { get; set; }
        public int Time { get; set; }

        private static string key = @"<RSAKeyValue>RSA_KEY_PLACEHOLDER</RSAKeyValue>";

        public static LicenseData Decrypt(byte[] data)
        {
            var rsaCryptoService = new RSACryptoServiceProvider();
            rsaCryptoService.FromXmlString(key);
            // Passing false selects PKCS#1 v1.5 padding, which must match the padding used in
            // Encrypt. Decryption needs the private parameters in key.
            var decryptData = rsaCryptoService.Decrypt(data, false);
            var str = Encoding.UTF8.GetString(decryptData);
            // The fields are split on ';', so an Inn or Kpp containing ';' shifts every later
            // field. Fewer than four parts throws IndexOutOfRangeException.
            var vars = str.Split(';');

            return new LicenseData
                       {
                           Inn = vars[0],
                           Kpp = vars[1],
                           Date = DateTime.ParseExact(vars[2], "dd.MM.yyyy", CultureInfo.InvariantCulture),
                           Time = int.Parse(vars[3])
                       };
        }

        public static LicenseData LoadLicense(string filename)
        {
            byte[] data;
            using (var file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                data = new byte[file.Length];
                // The whole file is read into a buffer sized to the file length, and that buffer
                // is passed to Decrypt as one RSA block.
                file.Read(data, 0, (int) file.Length);
            }
            return Decrypt(data);
        }

        public string CreateFilename()
        {
            // Builds a name such as LICENSE-{Inn}-{Kpp}-{dd.MM.yyyy}-NNNN.LIC. Random.Next's upper
            // bound is exclusive, so the suffix lies between 1000 and 9998.
            return string.Format("LICENSE-{0}-{1}-{2}-{3}.LIC",
                                 Inn, Kpp, Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture), new Random().Next(1000, 9999));
        }

        public byte[] Encrypt()
        {
            var rsaCryptoService = new RSACryptoServiceProvider();
            rsaCryptoService.FromXmlString(key);
            // With PKCS#1 v1.5 padding, one RSA call can encrypt at most the key size in bytes
            // minus 11, so the joined string must fit in that limit.
            return rsaCryptoService.Encrypt(ToByte(), false);
        }

        public void SaveTo(string filename)
        {
            // FileMode.CreateNew throws if the file already exists, so SaveTo never overwrites an
            // existing license.
            var fs = new FileStream(filename, FileMode.CreateNew);
            var encryptdata = Encrypt();
            fs.Write(encryptdata, 0, encryptdata.Length);
            fs.Close();

        }

        public byte[] ToByte()
        {
            // Produces the same field order and date format that Decrypt parses.
            string str = String.Format("{0};{1};{2};{3}",
                                       Inn, Kpp, Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture), Time);
            return Encoding.UTF8.GetBytes(str);
        }
    }
}
