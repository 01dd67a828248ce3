// Stand-in for the DayZ server, which cannot be had here: only its BattlEye RCon side, no game.
// DayZServer <port> <password> [player names]: listens on 127.0.0.1, answers the login and "players",
// takes a player off on kick and ban, prints every command it gets, and ends on #shutdown.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using BytexDigital.BattlEye.Rcon;

UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(args[0])));
Dictionary<int, string> players = new Dictionary<int, string>();
for (int i = 2; i < args.Length; i++)
    players[i - 2] = args[i];
IPEndPoint admin = null;
Console.WriteLine("RCon listening on " + udp.Client.LocalEndPoint);
while (true)
{
    IPEndPoint from = null;
    byte[] payload = BePacket.Read(udp.Receive(ref from));
    if (payload == null)
        continue;
    if (payload[0] == 0x00)
    {
        bool accepted = Encoding.UTF8.GetString(payload[1..]) == args[1];
        admin = accepted ? from : admin;
        udp.Send(BePacket.Build([0x00, (byte)(accepted ? 1 : 0)]), from);
        if (accepted)
            udp.Send(BePacket.Build([0x02, 0], "RCon admin #0 (" + from + ") logged in"), from);
    }
    else if (payload[0] == 0x01 && from.Equals(admin))
    {
        string command = Encoding.UTF8.GetString(payload[2..]);
        Console.WriteLine(command);
        string[] words = command.Split(' ');
        if (words[0] == "kick" || words[0] == "ban")
            players.Remove(int.Parse(words[1]));
        string answer = words[0] != "players" ? "" :
            "Players on server:\n[#] [IP Address]:[Port] [Ping] [GUID] [Name]\n--------------------------------------------------\n"
            + string.Concat(players.Select(player => player.Key + "   127.0.0.1:" + (2304 + player.Key) + "     0   "
                + Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(player.Value))) + "(OK) " + player.Value + "\n"))
            + "(" + players.Count + " players in total)";
        udp.Send(BePacket.Build([0x01, payload[1]], answer), from);
        if (command == "#shutdown")
            return;
    }
}
