// Does the COM host's (1C's) part: creates EDODB.EDOClient, points it at the stand-in server's
// sample state (stubs/sample, or the folder given) and logs in with the sample user.
using System;
using EDODB;

namespace EDODB.Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var client = new EDOClient();
            client.SetBaseUrl(args.Length > 0 ? args[0] : "stubs/sample");
            string answer = "лицензия найдена";
            try
            {
                client.Login("romashka", "romashka");
            }
            catch (Exception e)
            {
                answer = e.Message;
            }
            Console.WriteLine("Организация: " + client.Orgname);
            Console.WriteLine("ИНН/КПП: " + client.Inn + "/" + client.Kpp);
            Console.WriteLine("Идентификатор ЭДО: " + client.Iuedo);
            Console.WriteLine("Проверка лицензии: " + answer);
        }
    }
}
