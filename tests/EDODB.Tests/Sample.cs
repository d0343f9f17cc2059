using System;
using System.IO;
using Korus.Eds.Api;
using Xunit;

// The library's log, licence folder and NLog set-up are shared by the whole process, and the COM host calls one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EDODB.Tests
{
    /// <summary>A fresh copy of the stand-in server's sample state, and clients connected to it.</summary>
    internal static class Sample
    {
        public const string Thumbprint = "FB06678F02021781758E3B101BBBB562ACA26230";

        public static string AssemblyFolder
        {
            get { return Path.GetDirectoryName(typeof(EDOClient).Assembly.Location); }
        }

        public static string Server()
        {
            // A new folder per call, so every caller starts from an unchanged copy of state.xml.
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servers", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample", "state.xml"), Path.Combine(folder, "state.xml"));
            return folder;
        }

        /// <summary>Logs in as the COM host does; the licence check refuses (no key exists), the client stays connected.</summary>
        public static T Connect<T>(string server, string login = "romashka") where T : EDOClient, new()
        {
            var client = new T();
            client.SetBaseUrl(server);
            // Login must throw from the licence check. The tests then rely on the client still
            // being usable.
            var e = Assert.Throws<Exception>(() => client.Login(login, login));
            Assert.StartsWith("Не найдено ни одной лицензии, либо лицензии повреждены.", e.Message);
            return client;
        }

        /// <summary>The server's side, to see what reached it.</summary>
        public static ComClient Operator(string server)
        {
            var client = new ComClient();
            client.SetBaseUrl(server);
            // Not wrapped in Assert.Throws, so a failing login here fails the test.
            client.Login("romashka", "romashka");
            return client;
        }

        public static string Log()
        {
            // Flushes first so buffered entries are in the file before it is read.
            NLog.LogManager.Flush();
            // The file is named by today's date, so a run crossing midnight reads the new day's
            // file.
            return File.ReadAllText(Path.Combine(AssemblyFolder, "Log", DateTime.Today.ToString("yyyy_MM_dd") + ".txt"));
        }
    }
}
