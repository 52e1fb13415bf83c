/*
 * Serves a listing of a directory tree over TCP. Every folder and file under the root becomes one
 * line of type and value attributes, and file lines also carry an MD5 hash of the file's contents.
 * Main builds the list once, keeps a FileSystemWatcher that rebuilds it on any change, and gives
 * each accepted connection its own thread, which sends the latest list and closes. The list field
 * is shared by watcher callbacks and client threads, and each rebuild replaces it whole. Any
 * failure while listening disposes the watcher and restarts the whole setup after a second.
 */
namespace TalroRia
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Threading;

    internal class Program
    {
        private const int STD_INPUT_HANDLE = -10;
        private static string path = "C:/xampp/htdocs/@dravenex-life";
        /// <summary>
        /// Character index where reported paths begin, so each entry is relative to the root and
        /// includes the root folder's own name.
        /// </summary>
        private static int fullNameOffset;
        private static FileSystemWatcher fsw;
        private static List<string> folderStructure;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll")]
        private static extern bool GetConsoleMode(IntPtr hConsoleHandle, out int lpMode);

        [DllImport("kernel32.dll")]
        private static extern bool SetConsoleMode(IntPtr hConsoleHandle, int dwMode);

        private static void Main(string[] args)
        {
            // A command-line argument replaces the default root; it is made absolute so the offset
            // search below works on a full path.
            if (args.Length > 0) path = Path.GetFullPath(args[0]);
            while (true)
            {
                configConsole();

                fullNameOffset = path.IndexOf("@dravenex-life");
                // If the path lacks the fixed folder name, entries start at the root's own name
                // instead: for D:\srv\game the offset is 7, so D:\srv\game\a.txt is reported as
                // game\a.txt.
                if (fullNameOffset < 0) fullNameOffset = path.LastIndexOf(new DirectoryInfo(path).Name);
                fsw = new FileSystemWatcher();
                fsw.Path = path;
                fsw.IncludeSubdirectories = true;
                fsw.Created += new FileSystemEventHandler(folderStructureChanged);
                fsw.Changed += new FileSystemEventHandler(folderStructureChanged);
                fsw.Renamed += new RenamedEventHandler(folderStructureChanged);
                fsw.Deleted += new FileSystemEventHandler(folderStructureChanged);
                // Events are raised from here on, so a change during the first build also triggers
                // a rebuild.
                fsw.EnableRaisingEvents = true;
                folderStructure = buildFolderStructure();
                Console.WriteLine("Creating the folder Structure");
                Console.WriteLine("Changed folder Structure:\n" + string.Join("\n", folderStructure) + "\n\n");

                try
                {
                    Int32 port = 60420;
                    // Listens only on the first address the host name resolves to, not on all
                    // interfaces.
                    IPAddress ipAddress = Dns.GetHostByName(Dns.GetHostName()).AddressList[0];
                    using TcpListener listener = new TcpListener(ipAddress, port);

                    listener.Start();
                    Console.WriteLine("Current path: " + path);
                    Console.WriteLine("Server opened at " + ipAddress + "/" + port);
                    Console.WriteLine("Waiting for connections...\n\n");

                    while (true)
                    {
                        Socket socket = listener.AcceptSocket();
                        new Thread(() =>
                        {
                            Console.WriteLine("---------------------" + DateTime.Now + "---------------------");
                            Console.WriteLine("Client recieved at " + socket.RemoteEndPoint + "\n");
                            // The list is joined once here, so a rebuild during the send cannot
                            // mix two listings.
                            string folderStructureString = string.Join("\n", folderStructure);
                            try
                            {
                                // The character count is sent first as bare ASCII digits with no
                                // separator, then the text; a 1234-character listing goes out as
                                // 1234 followed by the listing. ASCII encodes one byte per
                                // character, so the count equals the payload's byte length.
                                socket.Send(new System.Text.ASCIIEncoding().GetBytes(folderStructureString.Length.ToString()));
                                socket.Send(new System.Text.ASCIIEncoding().GetBytes(folderStructureString));
                                Console.WriteLine("Sended folder structure successfully! \n\n");
                            }
                            catch (SocketException e)
                            {
                                Console.WriteLine("Error: " + e.Message + "\n\n");
                            }
                            socket.Close();
                        }).Start();
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error: " + e.Message);
                    // The watcher is disposed because the outer loop creates a new one; the
                    // listener is closed by its using declaration.
                    fsw.Dispose();
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Runs on watcher threads for creates, changes, renames and deletes alike, and rebuilds
        /// and rehashes the whole tree each time.
        /// </summary>
        private static void folderStructureChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                folderStructure = buildFolderStructure();
            }
            catch (IOException ex)
            {
                // An IOException, such as a file still held open by another writer, leaves the
                // previous listing in place.
                Console.WriteLine("Error: " + ex.Message);
                return;
            }
            Console.WriteLine("Creating the folder Structure");
            Console.WriteLine("Changed folder Structure:\n" + string.Join("\n", folderStructure) + "\n\n");
        }

        /// <summary>
        /// Lists the root as a folder entry with its bare name, then its files, then each
        /// subdirectory depth-first. A missing root yields the single entry error, which clients
        /// then receive as the whole listing.
        /// </summary>
        private static List<string> buildFolderStructure()
        {
            DirectoryInfo dir = new DirectoryInfo(path);
            List<string> arrDir = new List<string>();
            if (dir.Exists)
            {
                arrDir.Add(@"type=""folder"" value=""" + dir.Name + @"""");

                foreach (FileInfo file in dir.GetFiles())
                {
                    arrDir.Add(@"type=""file"" value=""" + file.FullName.Substring(fullNameOffset) + @""" hash=""" + getHash(file.FullName) + @"""");
                }

                foreach (DirectoryInfo directory in dir.GetDirectories())
                {
                    arrDir.AddRange(getSubdirectoryStructure(directory));
                }
            }
            else
            {
                Console.WriteLine("Error: Download directory doesnt exist!");
                arrDir.Add("error");
            }

            return arrDir;
        }

        /// <summary>
        /// Each folder's entry comes before its files and its nested subfolders, so a reader always
        /// meets a parent before its contents.
        /// </summary>
        private static List<string> getSubdirectoryStructure(DirectoryInfo dir)
        {
            List<string> arrDir = new List<string>();
            arrDir.Add(@"type=""folder"" value=""" + dir.FullName.Substring(fullNameOffset) + @"""");

            foreach (FileInfo file in dir.GetFiles())
            {
                arrDir.Add(@"type=""file"" value=""" + file.FullName.Substring(fullNameOffset) + @""" hash=""" + getHash(file.FullName) + @"""");
            }

            foreach (DirectoryInfo directory in dir.GetDirectories())
            {
                arrDir.AddRange(getSubdirectoryStructure(directory));
            }
            return arrDir;
        }

        private static string getHash(string filename)
        {
            using FileStream file = System.IO.File.OpenRead(filename);
            using MD5 md5 = new MD5CryptoServiceProvider();
            byte[] retVal = md5.ComputeHash(file);
            file.Close();
            // Produces 32 lowercase hex digits: BitConverter's AB-12-... becomes ab12....
            return BitConverter.ToString(retVal).Replace("-", "").ToLower();
        }

        private static void configConsole()
        {
            IntPtr consoleHandle = GetStdHandle(STD_INPUT_HANDLE);
            int mode;
            // The current mode is read first, so clearing the single 0x0040 bit leaves every other
            // console setting as it was.
            GetConsoleMode(consoleHandle, out mode);
            mode &= ~(0x0040);
            SetConsoleMode(consoleHandle, mode);
        }
    }
}
