/*
 * Holds the shared runtime state as static fields and provides the helpers the startup flow calls.
 * These cover timestamped console and daily log-file output, webhook embeds, directory copies and
 * backups, SteamCMD download and extraction, and process checks. The RCon helpers all send
 * commands through a single client that CheckRCon creates. CheckRCon therefore has to run before
 * any player, lock, announcement or shutdown call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using BytexDigital.BattlEye.Rcon;
using BytexDigital.BattlEye.Rcon.Domain;
using DayzServerManager;
using Newtonsoft.Json;

namespace DayzServerManager.Util
{
    public static class Util
    {
        public static string AppVersion = "1.0.0";
        public static bool IsFilesSet;
        public static string ServerPath;
        public static List<uint> Mods = new List<uint>();
        public static bool modValidate;
        public static bool IsServerRunning;
        public static bool IsRConConnected;
        public static bool LogFileInstalled;
        public static List<int> RestartTimes = new List<int>();
        public static List<Player> OnlinePlayers = new List<Player>();
        public static string BackupPath;
        public static bool NameAlert;
        public static int NameAlertCount;
        public static int RConPort;
        public static string RConPassword;
        /// <summary>
        /// Created by CheckRCon and reused by every command method below; it stays null until
        /// CheckRCon runs.
        /// </summary>
        private static RconClient rconClient;

        /// <summary>
        /// Prints a debug message to the console.
        /// </summary>
        /// <param name="message">Message for console.</param>
        /// <param name="color">Color for information (Default is white)</param>
        public static void PrintDebug(string message, MessageColor color = MessageColor.White)
        {
            DateTime now = DateTime.Now;
            // At 9:05:03 this gives "[09:05:03] ", since D2 zero-pads each part.
            string timeStamp = "[" + now.Hour.ToString("D2") + ":" + now.Minute.ToString("D2") + ":" + now.Second.ToString("D2") + "] ";
            switch (color)
            {
                case MessageColor.Green:
                    Console.ForegroundColor = ConsoleColor.Green;
                    break;
                case MessageColor.Red:
                    Console.ForegroundColor = ConsoleColor.DarkRed;
                    break;
                case MessageColor.Yellow:
                    Console.ForegroundColor = ConsoleColor.DarkYellow;
                    break;
                default:
                    Console.ForegroundColor = ConsoleColor.White;
                    break;
            }
            Console.WriteLine(timeStamp + message);
            // Resets the colour so later plain Console output is not tinted.
            Console.ForegroundColor = ConsoleColor.White;
        }

        /// <summary>
        /// Prints the status of the server program
        /// </summary>
        public static void StatusPrinter()
        {
            // Builds one multi-line block, so PrintDebug stamps only its first line with the time.
            string outputMessage =
                $"[ DayZ Server Manager ]\n" +
                $"> Version: {Util.AppVersion}\n" +
                $"> Server Folder: {Util.ServerPath}\n" +
                $"> Online Players: {Util.OnlinePlayers.Count}\n" +
                $"> Restart Times: {string.Join(", ", Util.RestartTimes)}\n" +
                $"> Mod IDs: {string.Join(", ", Util.Mods)}\n" +
                $"> RCon Status: {(Util.IsRConConnected ? "Connected" : "Disconnected")}\n" +
                $"> Server Update [Admin Command]: {(Util.IsServerRunning ? "Cannot update while running!" : "Ready.")}";

            Console.Clear();
            PrintDebug(outputMessage);
        }
        /// <summary>
        /// Appends a timestamped line to one file per day, named Log-dd.MM.yyyy.txt, under
        /// DayZServerControlLog in the working directory, creating the folder and file first if
        /// needed.
        /// </summary>
        public static void SetLog(string logMessage)
        {
            if (!Directory.Exists(Environment.CurrentDirectory + "/DayZServerControlLog"))
            {
                Directory.CreateDirectory(Environment.CurrentDirectory + "/DayZServerControlLog");
            }
            if (!File.Exists(Environment.CurrentDirectory + "/DayZServerControlLog/Log-" + DateTime.Now.ToString("dd.MM.yyyy") + ".txt"))
            {
                // Close releases the handle that File.Create returns, so AppendAllText can open
                // the file.
                File.Create(Environment.CurrentDirectory + "/DayZServerControlLog/Log-" + DateTime.Now.ToString("dd.MM.yyyy") + ".txt").Close();
            }
            DateTime now = DateTime.Now;
            string timeStamp = "[" + now.Hour.ToString("D2") + ":" + now.Minute.ToString("D2") + ":" + now.Second.ToString("D2") + "] ";
            File.AppendAllText(Environment.CurrentDirectory + "/DayZServerControlLog/Log-" + DateTime.Now.ToString("dd.MM.yyyy") + ".txt", timeStamp + logMessage + "\n");
        }

        public static async Task SendHook(
            string title,
            string message,
            Util.MessageColor messageColor = Util.MessageColor.White,
            bool canMention = false)
        {
            // With no webhook address configured, nothing is sent and the call completes at once.
            bool noWebhook = string.IsNullOrEmpty(Program.ConfigClass.Webhook);
            if (!noWebhook)
            {
                HttpClient httpClient = new HttpClient();
                string color;
                // The embed colour is sent as a decimal string chosen by MessageColor, with White
                // for anything unmatched.
                switch (messageColor)
                {
                    case Util.MessageColor.Green:
                        color = "65280";
                        break;
                    case Util.MessageColor.Red:
                        color = "16726344";
                        break;
                    case Util.MessageColor.Yellow:
                        color = "16767312";
                        break;
                    default:
                        color = "15198183";
                        break;
                }
                List<string> ownerIDs = Program.ConfigClass.OwnerIDs;
                // Mentions are suppressed when the owner list is null or empty, even if the caller
                // asked for one.
                bool noOwners = ownerIDs == null || ownerIDs.Count == 0;
                if (noOwners)
                {
                    canMention = false;
                }

                string description;
                if (!canMention)
                {
                    description = message;
                }
                else
                {
                    string[] arrayOwner = Program.ConfigClass.OwnerIDs.ToArray();
                    // With owners ["a", "b"] and message "up", the description becomes "a b up".
                    description = string.Join(" ", arrayOwner) + " " + message;
                }
                List<object> embeds = new List<object>();
                Dictionary<string, object> embed = new Dictionary<string, object>();
                embed.Add("title", title);
                embed.Add("description", description);
                bool hasColor = color != null;
                if (hasColor)
                {
                    embed.Add("color", color);
                }

                embeds.Add(embed);
                // Sent as form-encoded fields: an empty content field and the embeds list
                // serialized to a JSON array.
                FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    {
                        "content",
                        ""
                    },
                    {
                        "embeds",
                        JsonConvert.SerializeObject(embeds)
                    }
                });
                await httpClient.PostAsync(Program.ConfigClass.Webhook, content);
            }
        }
        /// <summary>
        /// Copies into a new folder named after the source inside the target. For example,
        /// DirectoryCopy("C:/S/Mod", "C:/T", false) fills C:/T/Mod. If the source ends in a
        /// separator, Path.GetFileName returns empty and the files land directly in the target.
        /// Existing files are overwritten.
        /// </summary>
        public static void DirectoryCopy(string sourceDirectoryName, string targetDirectoryName, bool copySubDirectories)
        {
            string targetDirectory = Path.Combine(targetDirectoryName, Path.GetFileName(sourceDirectoryName));
            DirectoryInfo directory = new DirectoryInfo(sourceDirectoryName);
            DirectoryInfo targetDirectoryInfo = new DirectoryInfo(targetDirectory);
            if (!targetDirectoryInfo.Exists)
            {
                targetDirectoryInfo.Create();
            }

            foreach (FileInfo fileInfo in directory.GetFiles())
            {
                string path = Path.Combine(targetDirectory, fileInfo.Name);
                fileInfo.CopyTo(path, true);
            }
            // Without the flag only top-level files are copied; with it each subfolder recurses
            // with the flag still set.
            if (!copySubDirectories)
                return;

            foreach (DirectoryInfo subDirectory in directory.GetDirectories())
            {
                DirectoryCopy(subDirectory.FullName, targetDirectory, true);
            }
        }

        /// <summary>
        /// Without a path, the name is looked up in ServerPath.
        /// </summary>
        public static bool FileExist(string fileName, string path = null)
        {

            if(path != null)
                return File.Exists(path + "/" + fileName);

            return File.Exists(ServerPath + "/" + fileName);
        }

        /// <summary>
        /// A null argument falls back to ServerPath or BackupPath. Because DirectoryCopy appends
        /// the source's name and skips subfolders, this yields Backup-&lt;timestamp&gt;/&lt;last
        /// part of ServerPath&gt; holding only the server's top-level files.
        /// </summary>
        public static void Backup(string _sourcePath, string _targetPath)
        {
            string sourcePath = _sourcePath == null ? Util.ServerPath : _sourcePath;
            string targetPath = _targetPath == null ? Util.BackupPath : _targetPath;
            string backupFolder = targetPath + "/" + "Backup-" + DateTime.Now.ToString("dd.MM.yyyy-HH.mm.ss");
            PrintDebug("[Backup] " + backupFolder, Util.MessageColor.Green);
            SetLog("[Backup] " + backupFolder);
            DirectoryCopy(sourcePath, backupFolder, false);
        }

        public static async Task SetFiles()
        {
            // File.Open with OpenOrCreate does not truncate, so a leftover zip is deleted first;
            // otherwise a shorter download would keep the old file's trailing bytes.
            if (Directory.GetFiles(ServerPath, "steamcmd.zip").Length != 0)
            {
                File.Delete(ServerPath + "/steamcmd.zip");
            }

            PrintDebug("[Setup] Downloading SteamCMD...", Util.MessageColor.Green);
            SetLog("[Setup] Downloading SteamCMD...");

            HttpClient httpClient = new HttpClient();
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, "https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip");
            // .Result blocks the calling thread until the response headers arrive.
            HttpResponseMessage response = httpClient.SendAsync(httpRequestMessage).Result;
            string filesPath = ServerPath + "/steamcmd.zip";
            FileStream writer = File.Open(filesPath, FileMode.OpenOrCreate);

            await response.Content.CopyToAsync(writer);
            writer.Close();

            // The zip is extracted straight into ServerPath and then removed.
            System.IO.Compression.ZipFile.ExtractToDirectory(ServerPath + "/steamcmd.zip", ServerPath);
            File.Delete(ServerPath + "/steamcmd.zip");

            PrintDebug("[SteamCMD Setup] SteamCMD downloaded.", Util.MessageColor.Green);
            SetLog("[SteamCMD Setup] SteamCMD downloaded.");

            IsFilesSet = true;
        }

        /// <summary>
        /// Returns true only when two or more processes share the name.
        /// </summary>
        public static bool ProcessIsRunning(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);
            return processes.Length > 1;
        }
        public static void KillProcess(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);
            // Kills every process with that name.
            foreach (Process process in processes)
            {
                process.Kill();
            }
        }

        public static async Task CheckServer()
        {
            PrintDebug("[Server] Checking server status..", Util.MessageColor.Yellow);
            SetLog("[Server] Checking server status..");
            var procList = Process.GetProcesses();
            // Matches any process whose name contains the text, not only exact names.
            IsServerRunning = procList.Any(x => x.ProcessName.Contains("DayZServer"));
        }

        public static async Task UpdateServer()
        {
        }

        public static async Task CheckRCon()
        {
            PrintDebug("[RCon] Checking connection..", Util.MessageColor.Yellow);
            SetLog("[RCon] Checking connection..");
            // Always connects to the local machine on the configured port; IsRConConnected records
            // whether the connection succeeded.
            rconClient = new RconClient("127.0.0.1", RConPort, RConPassword);
            IsRConConnected = await rconClient.ConnectAsync();
        }

        public static async Task GetPlayers()
        {
            // Replaces the whole list with the latest fetch rather than merging.
            OnlinePlayers = await rconClient.FetchPlayersAsync();
        }

        public static async Task KickPlayer(int playerIndex, string reason = null)
        {
            // For player 3 and reason "afk" this sends "kick 3 afk"; a null reason leaves a
            // trailing space.
            await rconClient.SendCommandAsync("kick " + playerIndex + " " + reason);
        }

        public static async Task BanPlayer(int playerIndex, int time = 0, string reason = null)
        {
            // For player 3 with the default time this sends "ban 3 0 " followed by the reason.
            await rconClient.SendCommandAsync("ban " + playerIndex + " " + time + " " + reason);
        }

        public static async Task LockServer()
        {
            await rconClient.SendCommandAsync("#lock");
        }

        public static async Task Announcement(string message)
        {
            // Uses -1 as the target, unlike SendPrivateMessage, which passes a player id.
            await rconClient.SendCommandAsync("say -1 " + message);
        }

        public static async Task SendPrivateMessage(int id, string message)
        {
            await rconClient.SendCommandAsync("say " + id + " " + message);
        }

        public static async Task ShutDown()
        {
            await rconClient.SendCommandAsync("#shutdown");
        }

        /// <summary>
        /// PrintDebug maps these values to console colours and SendHook maps them to embed colours;
        /// any unmatched value falls back to White in both.
        /// </summary>
        public enum MessageColor
        {
            White = 0,
            Green = 1,
            Yellow = 2,
            Red = 3
        }
    }
}
