/*
 * Tests DayZ Server Manager against stub programs. One test runs the built manager as a child
 * process with a generated Config.txt, the stub DayZServer on a free loopback port and a local
 * HTTP listener as its webhook, then checks the manager's output, the files it writes and the RCon
 * commands the stub printed. The other tests call Util.Util and Program.ConfigClass statics
 * directly. Parallel runs are turned off because the tests set shared static fields and
 * Console.Out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DayzServerManager.Tests
{
    public class ManagerTests
    {
        /// <summary>
        /// Four levels up from the test output folder (bin, configuration, framework) is the
        /// repository root, and its stubs folder is put ahead of PATH for the manager, so programs
        /// it starts by name are found there first.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));

        static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dsm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        static int FreePort()
        {
            // Port 0 lets the OS pick an unused port, and stopping the listener frees it so the
            // stub server, the webhook or the manager can bind that number, over UDP as well as
            // HTTP.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// A local webhook: its address, and the decoded body of the first post it gets.
        static (string, Task<string>) Webhook()
        {
            string address = "http://127.0.0.1:" + FreePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(address);
            // Listening starts before the address is returned, so a post sent right away is not
            // refused.
            listener.Start();
            return (address, Task.Run(async () =>
            {
                HttpListenerContext context = await listener.GetContextAsync();
                string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                context.Response.Close();
                // Only the first request is served, since the listener stops after answering it;
                // the body is URL-decoded so asserts can match the JSON text inside it.
                listener.Stop();
                return WebUtility.UrlDecode(body);
            }));
        }

        static Process StartServer(int port, params string[] players)
        {
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "DayZServer"))
            {
                RedirectStandardOutput = true
            };
            // The stub takes the port, the password (here always "secret"), then player names,
            // which get ids 0, 1, 2 in order.
            foreach (string argument in new[] { port.ToString(), "secret" }.Concat(players))
                start.ArgumentList.Add(argument);
            Process server = Process.Start(start);
            // The first line is the stub's "RCon listening on" message: waiting for it means the
            // socket is bound before the test uses it, and later reads of stdout then see only
            // received commands.
            server.StandardOutput.ReadLine();
            return server;
        }

        [Fact]
        public async Task StartUpdatesSyncsModsAndRestartsTheServer()
        {
            string work = NewFolder(), server = Path.Combine(work, "server");
            Directory.CreateDirectory(server + "/DZSA");
            File.WriteAllText(server + "/serverDZ.cfg", "hostname = \"test\";");
            // An empty DZSALModServer.exe is enough; the test only checks that it gets copied into
            // the working folder's DZSA.
            File.WriteAllText(server + "/DZSA/DZSALModServer.exe", "");
            File.WriteAllText(server + "/shutdown.now", "");
            int port = FreePort();
            Process dayz = StartServer(port);
            (string address, Task<string> hook) = Webhook();
            // Config.txt in the working folder drives the manager: the server path above, one
            // restart time, two mods with validation, the webhook, and the stub's RCon port and
            // password.
            File.WriteAllText(work + "/Config.txt", JsonConvert.SerializeObject(new
            {
                ServerPath = server, BackupPath = "", RestartTimes = new[] { 6 }, ModIDs = new[] { 111, 222 }, Validate = true,
                webHookAddress = address, ownerList = new string[0], appId = 223350, gameId = 221100, RConPort = port, RConPassword = "secret"
            }));
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "DayzServerManager"))
            {
                WorkingDirectory = work, RedirectStandardOutput = true
            };
            start.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            Process manager = Process.Start(start);
            // The manager must end on its own within 60 s, and its stdout is read only after it
            // exits.
            Assert.True(manager.WaitForExit(60000));
            string output = manager.StandardOutput.ReadToEnd();

            // Output must show the app update by appId and a validated download of each mod by
            // gameId; each mod folder under the server path must then hold meta.cpp and exactly
            // one key file.
            Assert.Contains("app_update 223350", output);
            foreach (string mod in new[] { "111", "222" })
            {
                Assert.Contains("workshop_download_item 221100 " + mod + " validate", output);
                Assert.True(File.Exists(server + "/" + mod + "/meta.cpp"));
                Assert.Single(Directory.GetFiles(server + "/" + mod + "/keys"));
            }
            Assert.True(File.Exists(work + "/DZSA/DZSALModServer.exe"));
            Assert.Single(Directory.GetFiles(work + "/DayZBackup", "serverDZ.cfg", SearchOption.AllDirectories));
            Assert.Contains("\"title\":\"Normal Start\"", await hook);
            // The log file is named after the current date in day.month.year form.
            Assert.Contains("DayZ Server START", File.ReadAllText(work + "/DayZServerControlLog/Log-" + DateTime.Now.ToString("dd.MM.yyyy") + ".txt"));
            Assert.True(dayz.WaitForExit(5000));
            // The stub prints every command it accepts, and its login line was already consumed,
            // so this exact text means the manager sent only #lock, one broadcast say and
            // #shutdown, in that order.
            Assert.Equal("#lock\nsay -1 The server will restart in a few seconds.\n#shutdown\n", await dayz.StandardOutput.ReadToEndAsync());
        }

        [Fact]
        public void ModSyncSkipsFoldersWithoutMetaAndOverwrites()
        {
            string folder = NewFolder();
            Directory.CreateDirectory(folder + "/content/1/keys");
            Directory.CreateDirectory(folder + "/content/2");
            File.WriteAllText(folder + "/content/1/meta.cpp", "");
            File.WriteAllText(folder + "/content/1/keys/1.bikey", "new");
            Directory.CreateDirectory(folder + "/server/1/keys");
            File.WriteAllText(folder + "/server/1/keys/1.bikey", "old");

            // FileExist must find meta.cpp in content/1 but not in content/2, which lacks it.
            Assert.True(Util.Util.FileExist("meta.cpp", folder + "/content/1"));
            Assert.False(Util.Util.FileExist("meta.cpp", folder + "/content/2"));
            // The assertion expects the copy to land under server/1, keeping the source folder's
            // name, and the true flag to replace the existing "old" key with "new".
            Util.Util.DirectoryCopy(folder + "/content/1", folder + "/server", true);
            Assert.Equal("new", File.ReadAllText(folder + "/server/1/keys/1.bikey"));
        }

        [Fact]
        public async Task SendHookNeedsAnAddressAndPutsOwnersFirst()
        {
            // With an empty address SendHook must return without posting; nothing is listening
            // yet, and the test passes just by completing.
            Program.ConfigClass.Webhook = "";
            await Util.Util.SendHook("Restart", "soon");

            (string address, Task<string> hook) = Webhook();
            Program.ConfigClass.Webhook = address;
            Program.ConfigClass.OwnerIDs = new List<string> { "<@1>", "<@2>" };
            // With the final true, the owner mentions, joined by a space, must come before the
            // message text in the description.
            await Util.Util.SendHook("Restart", "soon", Util.Util.MessageColor.Red, true);
            Assert.Contains("\"description\":\"<@1> <@2> soon\"", await hook);
        }

        [Fact]
        public void StatusPrinterShowsModsAndRestartTimes()
        {
            Util.Util.Mods = new List<uint> { 111, 222 };
            Util.Util.RestartTimes = new List<int> { 6, 18 };
            // Console.Out stays on this writer after the test, so output from later tests also
            // goes to it.
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Util.Util.StatusPrinter();
            Assert.Contains("> Mod IDs: 111, 222", output.ToString());
            Assert.Contains("> Restart Times: 6, 18", output.ToString());
        }
    
        [Fact]
        public async Task RConLogsInAndRunsTheAdminCalls()
        {
            int port = FreePort();
            Process server = StartServer(port, "Alice", "Bob", "Carol");
            Util.Util.RConPort = port;
            // A wrong password must leave IsRConConnected false, because the stub answers that
            // login with 0.
            Util.Util.RConPassword = "wrong";
            await Util.Util.CheckRCon();
            Assert.False(Util.Util.IsRConConnected);

            Util.Util.RConPassword = "secret";
            await Util.Util.CheckRCon();
            Assert.True(Util.Util.IsRConConnected);
            await Util.Util.CheckServer();
            Assert.True(Util.Util.IsServerRunning);
            await Util.Util.GetPlayers();
            // GetPlayers must read back the stub's Alice, Bob and Carol, ids 0, 1 and 2, in that
            // order.
            Assert.Equal(new[] { "Alice", "Bob", "Carol" }, Util.Util.OnlinePlayers.Select(player => player.Name));
            // Kick and ban pass the player id. The stub removes the player named by the command's
            // second word, so after these two calls only Carol, id 2, remains.
            await Util.Util.KickPlayer(0, "afk");
            await Util.Util.BanPlayer(1, 0, "cheating");
            await Util.Util.SendPrivateMessage(2, "hello");
            await Util.Util.GetPlayers();
            Assert.Equal("Carol", Assert.Single(Util.Util.OnlinePlayers).Name);
            await Util.Util.ShutDown();
            Assert.True(server.WaitForExit(5000));
            // ShutDown must send #shutdown, which ends the stub, and the printed commands must
            // include the private message as say with the player id.
            Assert.Contains("say 2 hello\n", await server.StandardOutput.ReadToEndAsync());
        }

        [Fact]
        public void KillProcessEndsTheProcessesOfThatName()
        {
            // A random six-digit name means only the process started here carries it, so killing
            // by that name reaches nothing else.
            string name = "dsm" + Random.Shared.Next(100000, 1000000);
            string copy = Path.Combine(NewFolder(), name);
            // The copy of /bin/sleep would run for 60 s, so it exits within the 5 s wait only if
            // KillProcess ends it.
            File.Copy("/bin/sleep", copy);
            Process process = Process.Start(copy, "60");
            Util.Util.KillProcess(name);
            Assert.True(process.WaitForExit(5000));
        }
    }
}
