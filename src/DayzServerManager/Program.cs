/*
 * Loads the JSON settings from Config.txt into the static fields of Util, then copies any DZSA
 * folder, sends a start webhook and takes a backup. Next it runs steamcmd.exe to update the server
 * and any listed workshop mods, and copies each finished mod into the server folder. It then
 * connects over RCon, locks the server, and polls once a second until a configured restart hour or
 * a shutdown.now file appears. Finally it announces the restart and shuts the server down. Util
 * must be filled from the config before any backup, SteamCMD or RCon step, since those read its
 * static fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DayzServerManager;
using DayzServerManager.Util;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace DayzServerManager
{
    internal class Program
    {
        public enum ServerStatusType
        {
            Run,
            Locked,
            Shutdown
        }
        /// <summary>
        /// Shared across the process; Main sets it to Shutdown after the update and again when a
        /// restart is triggered.
        /// </summary>
        public static Program.ServerStatusType ServerStatus;

        public static async Task Main(string[] args)
        {
            await Util.Util.CheckServer();

            // Config.txt is resolved against the working directory. Json.NET builds ConfigClass
            // through its only constructor, matching parameters by name, then fills the remaining
            // settable properties.
            Program.ConfigClass config = JsonConvert.DeserializeObject<Program.ConfigClass>(File.ReadAllText("Config.txt"));
            string backupPath = config.BackupPath;
            // An empty BackupPath falls back to a DayZBackup folder under the working directory.
            bool noBackupPath = backupPath.Length == 0;
            if (noBackupPath)
            {
                backupPath = Environment.CurrentDirectory + "/DayZBackup";
            }
            Util.Util.BackupPath = backupPath;
            Util.Util.ServerPath = config.ServerPath;
            Util.Util.RestartTimes = config.RestartTimes;
            Util.Util.Mods = config.ModIDs;
            Util.Util.modValidate = config.Validate;
            Util.Util.NameAlert = config.NameAlert;
            Util.Util.RConPort = config.RConPort;
            Util.Util.RConPassword = config.RConPassword;
            // DirectoryCopy appends the source folder's own name, so this produces <working
            // directory>/DZSA holding only the top-level files.
            string path = Util.Util.ServerPath + "/DZSA";
            bool dzsaExists = Directory.Exists(path);
            if (dzsaExists)
            {
                Util.Util.DirectoryCopy(path, Environment.CurrentDirectory, false);
            }
            Util.Util.PrintDebug("[Version] Version: " + Util.Util.AppVersion, Util.Util.MessageColor.Green);
            Util.Util.PrintDebug("[SteamCMD] Preparing repository..", Util.Util.MessageColor.Yellow);

            Util.Util.PrintDebug("[Tasks] SendHook", Util.Util.MessageColor.Yellow);
            await Util.Util.SendHook("Normal Start", "Server update is ready!", Util.Util.MessageColor.Green, false);

            Util.Util.Backup(null, null);

            Util.Util.PrintDebug("[SteamCMD] Downloading server update..", Util.Util.MessageColor.Green);

            // With mods [111, 222] and Validate on, the finished arguments read "... +app_update
            // <AppID> +workshop_download_item <GameID> 111 validate +workshop_download_item
            // <GameID> 222 validate +quit".
            string cmd = "+force_install_dir \"" + Util.Util.ServerPath + "\"" + " +login anonymous" + " +app_update " + ConfigClass.AppID + " ";
            // Validation is only appended when there is at least one mod; with no mods both
            // branches add nothing.
            bool validateMods = Util.Util.modValidate && Util.Util.Mods.Count > 0;
            if (validateMods)
            {
                string workshopItems = "";
                foreach (uint modId in Util.Util.Mods)
                {
                    workshopItems = workshopItems + "+workshop_download_item " + ConfigClass.GameID.ToString() + " " + modId.ToString() + " validate ";
                }
                cmd += workshopItems;
            }
            else
            {
                bool hasMods = Util.Util.Mods.Count > 0;
                if (hasMods)
                {
                    string workshopItems = "";
                    foreach (uint modId in Util.Util.Mods)
                    {
                        workshopItems = workshopItems + "+workshop_download_item " + ConfigClass.GameID.ToString() + " " + modId.ToString() + " ";
                    }
                    cmd += workshopItems;
                }
            }
            cmd += "+quit";
            Util.Util.PrintDebug(cmd);
            // WaitForExit below blocks until steamcmd quits, so the file sync that follows only
            // sees completed downloads.
            Process process = new Process
            {
                EnableRaisingEvents = true,
                StartInfo =
                {
                    WindowStyle = ProcessWindowStyle.Minimized,
                    FileName = "steamcmd.exe",
                    Arguments = cmd
                }
            };

            process.Start();
            process.WaitForExit();

            Util.Util.PrintDebug("[SyncFiles] Synchronizing files", Util.Util.MessageColor.Yellow);
            string workshopPath = Util.Util.ServerPath + "/steamapps/workshop/content/" + ConfigClass.GameID.ToString();
            // Only mod folders that contain meta.cpp are copied; for mod 111 the whole tree at
            // <ServerPath>/steamapps/workshop/content/<GameID>/111 lands in <ServerPath>/111.
            foreach (uint modId in Util.Util.Mods)
            {
                bool hasMeta = Util.Util.FileExist("meta.cpp", workshopPath + "/" + modId.ToString());
                if (hasMeta)
                {
                    Util.Util.PrintDebug("[SyncFiles] Updating mod " + modId.ToString(), Util.Util.MessageColor.Yellow);
                    Util.Util.DirectoryCopy(workshopPath + "/" + modId.ToString(), Util.Util.ServerPath, true);
                }
            }

            Util.Util.PrintDebug("[Server] Updated.");

            Program.ServerStatus = Program.ServerStatusType.Shutdown;

            Util.Util.PrintDebug("[Setup] Trying to connect to RCon.");

            // Waits three seconds before the first RCon connection attempt.
            Thread.Sleep(3000);

            await Util.Util.CheckRCon();

            // If the connection fails, Main returns here with no lock, no restart loop and no
            // shutdown.
            if (Util.Util.IsRConConnected)
            {
                Util.Util.PrintDebug("[RCon] Connection successfully.");
                await Util.Util.LockServer();

                Util.Util.SetLog("[Server] _____ DayZ Server START _____");

                bool restart = false;
                // Polled once a second; with RestartTimes [6, 18], any check during 18:00 ends the
                // loop.
                while (!restart)
                {
                    DateTime time = DateTime.Now;

                    foreach (int restartHour in Util.Util.RestartTimes)
                    {
                        if (time.Hour == restartHour && time.Minute == 0)
                        {
                            Program.ServerStatus = Program.ServerStatusType.Shutdown;
                            restart = true;
                        }
                    }
                    // The shutdown.now file is a manual trigger and is deleted after it is seen,
                    // so the next run does not restart straight away.
                    if (File.Exists(Util.Util.ServerPath + "/shutdown.now"))
                    {
                        Program.ServerStatus = Program.ServerStatusType.Shutdown;
                        restart = true;
                        File.Delete(Util.Util.ServerPath + "/shutdown.now");
                    }

                    await Task.Delay(1000);
                }

                // Players get a broadcast and ten seconds' notice before the RCon shutdown
                // command.
                await Util.Util.Announcement("The server will restart in a few seconds.");
                await Task.Delay(10000);
                await Util.Util.ShutDown();
            }
        }

        /// <summary>
        /// Deserialization target for Config.txt. The static members, including the JsonIgnore IDs,
        /// are shared by every instance and are set whenever the constructor runs.
        /// </summary>
        internal class ConfigClass
        {
            [JsonIgnore]
            public static uint AppID;

            [JsonIgnore]
            public static uint GameID;

            public ConfigClass(string backupPath, List<int> restartTimes, List<uint> modIDs, bool validate, string announce, bool webHook, string webHookAddress, List<string> ownerList, uint appId, uint gameId, int playersToRestart, bool nameAlert)
            {
                BackupPath = backupPath;
                RestartTimes = restartTimes;
                ModIDs = modIDs;
                Validate = validate;
                AnnouncementMessage = announce;
                WebHook = webHook;
                Webhook = webHookAddress;
                OwnerIDs = ownerList;
                AppID = appId;
                GameID = gameId;
                PlayersToRestart = playersToRestart;
                NameAlert = nameAlert;
            }

            public string BackupPath { get; set; }
            public List<int> RestartTimes { get; set; }
            public List<uint> ModIDs { get; set; }
            public bool Validate { get; set; }
            public string AnnouncementMessage { get; set; }
            public bool WebHook { get; set; }
            /// <summary>
            /// Webhook and OwnerIDs are static so SendHook can read them without holding a config
            /// instance.
            /// </summary>
            public static string Webhook { get; set; }
            public static List<string> OwnerIDs { get; set; }
            public int PlayersToRestart { get; set; }
            public bool NameAlert { get; set; }
            public string ServerPath { get; set; }
            public int RConPort { get; set; }
            public string RConPassword { get; set; }
        }
    }
}
