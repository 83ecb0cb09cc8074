/*
 * Runs end-to-end tests of NotenChecker.exe. Each test picks a free loopback port and starts the
 * QisServer portal on it with a temporary records file, or starts no server at all so the portal
 * cannot be reached. It then runs NotenChecker against that port through QIS_SERVER with the
 * webkit engine. Finally it compares the XML written to standard output and the state lines from
 * standard error. Check owns both processes and the temporary file and always cleans them up in
 * its finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

namespace NotenChecker.Tests
{
    /// <summary>
    /// Runs "mono NotenChecker.exe USER PASSWORD" as its users do, against the portal stand-in on a
    /// free local port, with the engine stand-in beside the exe.
    /// </summary>
    public class NotenCheckerTests
    {
        private static readonly string dir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly XNamespace nsp = "http://notes.example/NotenChecker/Notenspiegel.xsd";

        private static int FreePort()
        {
            // Binding to port 0 makes the operating system pick an unused port, which is read back
            // and released so QisServer can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Process Start(string file, string arguments, int port)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, file) + "\" " + arguments)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            info.EnvironmentVariables["QIS_SERVER"] = "http://127.0.0.1:" + port;
            info.EnvironmentVariables["MONO_BROWSER_ENGINE"] = "webkit";
            return Process.Start(info);
        }

        /// <summary>Runs a check with the portal serving the records (none: no portal); returns its output and states.</summary>
        private static Tuple<string, string[]> Check(string password, params string[] records)
        {
            int port = FreePort();
            string recordsFile = Path.GetTempFileName();
            File.WriteAllLines(recordsFile, records);
            // The portal accepts only user max with password geheim, so tests pass geheim to log
            // in and any other password to be rejected.
            Process server = records.Length > 0 ? Start("QisServer.exe", port + " max geheim \"" + recordsFile + "\"", port) : null;
            try
            {
                // Polls up to 100 times, 100 ms apart (about ten seconds), until the server
                // accepts a connection. Without a server the loop is skipped, and if the server
                // never answers the check still runs.
                for (int i = 0; server != null && i < 100; i++)
                {
                    try { new TcpClient("127.0.0.1", port).Close(); break; }
                    catch (SocketException) { System.Threading.Thread.Sleep(100); }
                }
                Process checker = Start("NotenChecker.exe", "max " + password, port);
                // Both pipes are drained asynchronously before WaitForExit, so a full standard
                // output or standard error buffer cannot stall the child process and cause the
                // wait to time out.
                var output = checker.StandardOutput.ReadToEndAsync();
                var errors = checker.StandardError.ReadToEndAsync();
                bool ended = checker.WaitForExit(60000);
                // A hung process is killed before the assertion fails, so it does not outlive the
                // test run.
                if (!ended)
                    checker.Kill();
                Assert.True(ended, "NotenChecker did not end");
                // Mono's X11 driver may warn on standard error before the program's own lines.
                return Tuple.Create(output.Result, errors.Result.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(line => !line.StartsWith("Could not set X locale")).ToArray());
            }
            finally
            {
                if (server != null && !server.HasExited)
                    server.Kill();
                File.Delete(recordsFile);
            }
        }

        [Fact]
        public void GradeSheet()
        {
            var result = Check("geheim",
                "2100;Datenbanken;SS 2025;03.07.2025;1,3 (sehr gut);bestanden;;1",
                "2200;Statistik;WS 2025/26;; 4,0 (ausreichend);bestanden;AN;2",
                "2300;Physik;SS 2025;28.07.2025;5,0 (nicht ausreichend);nicht bestanden;PV;3");
            XElement[] notes = XDocument.Parse(result.Item1).Root.Elements(nsp + "note").ToArray();
            // Flattens a note to PrNr, Status and then each child element as name=value in
            // document order, so the whole note can be compared as one string.
            Func<XElement, string> fields = note => string.Join("|", new[] { (string)note.Attribute("PrNr"), (string)note.Attribute("Status") }
                .Concat(note.Elements().Select(element => element.Name.LocalName + "=" + element.Value)));
            // The expected lines show the mapping: a grade cell such as "1,3 (sehr gut)" becomes
            // Note=1,3, bestanden becomes Status true, and an empty date cell becomes 0001-01-01.
            Assert.Equal(new[] {
                "2100|true|Pruefungstext=Datenbanken|Semester=SS 2025|Pruefungsdatum=2025-07-03|Note=1,3|Vermerk=|Versuch=1",
                "2200|true|Pruefungstext=Statistik|Semester=WS 2025/26|Pruefungsdatum=0001-01-01|Note=4,0|Vermerk=AN|Versuch=2",
                "2300|false|Pruefungstext=Physik|Semester=SS 2025|Pruefungsdatum=2025-07-28|Note=5,0|Vermerk=PV|Versuch=3" },
                notes.Select(fields));
            Assert.Equal(new[] { "NOTHING", "CONNECT", "LOGIN", "PARSE_MARKS", "DISCONNECT", "NOTHING" }, result.Item2);
        }

        [Fact]
        public void WrongCredentials()
        {
            var result = Check("falsch", "2100;Datenbanken;SS 2025;03.07.2025;1,3 (sehr gut);bestanden;;1");
            Assert.Equal("", result.Item1);
            // LOGIN_FAILED ends the program directly, so no PARSE_MARKS, DISCONNECT or XML follow.
            Assert.Equal(new[] { "NOTHING", "CONNECT", "LOGIN", "LOGIN_FAILED" }, result.Item2);
        }

        [Fact]
        public void FailingStepReportsAndLogsOut()
        {
            // With no records, no server is started. The connection error text appears between
            // CONNECT and DISCONNECT, and the run still returns to NOTHING.
            var unreachable = Check("geheim");
            Assert.Equal(new[] { "NOTHING", "CONNECT", "Verbindung zum Hochschuldienst konnte nicht aufgebaut werden.", "DISCONNECT", "NOTHING" }, unreachable.Item2);

            // The attempt column holds the word "erster" instead of a number, so reading the marks
            // fails after PARSE_MARKS and no XML is written.
            var unreadable = Check("geheim", "2100;Datenbanken;SS 2025;03.07.2025;1,3 (sehr gut);bestanden;;erster");
            Assert.Equal("", unreadable.Item1);
            Assert.Equal(new[] { "NOTHING", "CONNECT", "LOGIN", "PARSE_MARKS", "Noten konnten nicht ausgelesen werden.", "DISCONNECT", "NOTHING" }, unreadable.Item2);
        }
    }
}
