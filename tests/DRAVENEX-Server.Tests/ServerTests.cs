/*
 * Runs the built server as a child process over a temporary folder and checks it as a TCP client.
 * The tests cover the listing format, the survival of clients that reset, changes to the folder
 * and the port being in use. Each test first calls startServer, which parses the address the
 * server prints before any fetch connects. Server output is collected in one buffer that tests
 * poll for expected text.
 */
namespace TalroRia.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using Xunit;

    // Port 60420 is fixed, so these tests run one after another in one class, one server at a time.
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// Lives inside a fresh temp directory so Dispose can delete its parent; it is not readonly
        /// because the theory renames the folder.
        /// </summary>
        private string root = Path.Combine(Directory.CreateTempSubdirectory().FullName, "@dravenex-life");
        private readonly StringBuilder output = new StringBuilder();
        private Process server;
        private IPEndPoint endPoint;

        public ServerTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            File.WriteAllText(Path.Combine(root, "a.txt"), "first");
            File.WriteAllText(Path.Combine(root, "b.txt"), "second");
            File.WriteAllText(Path.Combine(root, "sub", "c.txt"), "third");
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree started through dotnet.
            server?.Kill(true);
            server?.WaitForExit();
            Directory.Delete(Path.GetDirectoryName(root), true);
        }

        private void startServer()
        {
            // Maps this test build's output path onto the server project's output path, assuming
            // both sit in the same build layout.
            string dir = AppContext.BaseDirectory.Replace(Path.Combine("tests", "DRAVENEX-Server.Tests"), Path.Combine("src", "DRAVENEX-Server"));
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(dir, "DRAVENEX-Server.dll"));
            info.ArgumentList.Add(root);
            server = Process.Start(info);
            // Output events arrive on another thread while tests read the buffer, so both sides
            // lock it.
            server.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            server.BeginOutputReadLine();
            Assert.True(poll(() => printed().Contains("Waiting for connections")), printed());
            // Skips the 17 characters of "Server opened at " to keep just the address.
            string where = printed().Split('\n').First(line => line.StartsWith("Server opened at ")).Substring(17).Trim();
            endPoint = IPEndPoint.Parse(where.Replace('/', ':'));
            Assert.True(IPAddress.IsLoopback(endPoint.Address), where);
        }

        private string printed()
        {
            lock (output) return output.ToString();
        }

        private static bool poll(Func<bool> done)
        {
            // Checks every 200 ms and gives up after 15 seconds.
            for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(15); Thread.Sleep(200))
            {
                if (done()) return true;
            }
            return false;
        }

        // Connects, reads to the end, checks the leading length and returns the listing.
        private string fetch()
        {
            using var client = new TcpClient();
            client.Connect(endPoint);
            var reply = new MemoryStream();
            client.GetStream().CopyTo(reply);
            string text = Encoding.ASCII.GetString(reply.ToArray());
            // The reply starts with its listing length in decimal digits; for example "5error"
            // splits into "5" and "error".
            string length = new string(text.TakeWhile(char.IsDigit).ToArray());
            string listing = text.Substring(length.Length);
            Assert.Equal(int.Parse(length), listing.Length);
            return listing;
        }

        private string fileLine(params string[] names)
        {
            // The expected hash is the lowercase hex MD5 of the file's bytes.
            string hash = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(Path.Combine(root, Path.Combine(names))))).ToLower();
            // Paths start with the folder's own name and use '/' on every platform.
            return @"type=""file"" value=""" + Path.GetFileName(root) + "/" + string.Join("/", names) + @""" hash=""" + hash + @"""";
        }

        [Theory]
        [InlineData("@dravenex-life")]
        [InlineData("downloads")]
        public void ServesTheListingOfTheFolder(string name)
        {
            // Renames the folder and updates root in the same step, so Dispose still deletes the
            // right parent.
            if (name != Path.GetFileName(root)) Directory.Move(root, root = Path.Combine(Path.GetDirectoryName(root), name));
            startServer();
            using (var reset = new TcpClient())
            {
                reset.Connect(endPoint);
                // Zero linger makes closing send a reset instead of a normal close, before the
                // server has replied.
                reset.LingerState = new LingerOption(true, 0);
            }
            // Waits until the server has either finished sending or logged the failure, so the
            // next fetch shows it kept running.
            Assert.True(poll(() => printed().Contains("Sended") || printed().Contains("Error: ")), "a client that left took the server down");
            string[] lines = fetch().Split('\n');
            // Sorts only the two top-level file lines, so the check does not depend on their
            // order.
            Array.Sort(lines, 1, 2, StringComparer.Ordinal);
            Assert.Equal(new[]
            {
                @"type=""folder"" value=""" + name + @"""",
                fileLine("a.txt"),
                fileLine("b.txt"),
                @"type=""folder"" value=""" + name + @"/sub""",
                fileLine("sub", "c.txt"),
            }, lines);
        }

        [Fact]
        public void ChangesAnywhereInTheFolderReachLaterClients()
        {
            startServer();
            File.WriteAllText(Path.Combine(root, "sub", "c.txt"), "rewritten");
            // Each poll opens a new connection, so this passes once a later client sees the new
            // hash of the nested file.
            Assert.True(poll(() => fetch().Split('\n').Contains(fileLine("sub", "c.txt"))), "nested rewrite never served");
            // FileShare.None keeps other readers out while the handle is open, so the server's
            // read of b.txt should fail and log an error.
            using (var held = new FileStream(Path.Combine(root, "b.txt"), FileMode.Append, FileAccess.Write, FileShare.None))
            {
                held.WriteByte(33);
                held.Flush();
                Assert.True(poll(() => printed().Contains("Error: ")), "a file being written was never reported");
            }
            File.WriteAllText(Path.Combine(root, "new.txt"), "added");
            // The new file must appear both in a served listing and in the server's printed
            // output.
            Assert.True(poll(() => fetch().Split('\n').Contains(fileLine("new.txt")) && printed().Contains(fileLine("new.txt"))), "top-level file never served and printed");
        }

        [Fact]
        public void APortInUseIsReportedAndTriedAgain()
        {
            // Binds the server's fixed port on the first host address, which is asserted to be
            // loopback.
            var holder = new TcpListener(Dns.GetHostByName(Dns.GetHostName()).AddressList[0], 60420);
            Assert.True(IPAddress.IsLoopback(((IPEndPoint)holder.LocalEndpoint).Address));
            holder.Start();
            // Frees the port only after the server has reported the clash, so its retry can then
            // succeed.
            new Thread(() => { poll(() => printed().Contains("Error: ")); holder.Stop(); }).Start();
            startServer();
            Assert.Contains("Error: Address already in use", printed());
            fetch();
        }

        [Fact]
        public void AFolderThatIsGoneMakesTheListingError()
        {
            startServer();
            string moved = root + "-moved";
            Directory.Move(root, moved);
            // Writes into the moved folder so there is a change after the move.
            File.WriteAllText(Path.Combine(moved, "late.txt"), "late");
            Assert.True(poll(() => printed().Contains("Error: Download directory doesnt exist!")), printed());
            // Once the folder is gone, the reply body is just "error".
            Assert.Equal("error", fetch());
        }
    }
}
