// Replacement of the BytexDigital.BattlEye.Rcon NuGet package, which no registry here serves:
// a BattlEye RCon client over UDP with only the members that DayZ Server Manager uses.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BytexDigital.BattlEye.Rcon.Domain;

namespace BytexDigital.BattlEye.Rcon
{
    public class RconClient
    {
        private readonly UdpClient udp = new UdpClient();
        private readonly string password;
        private readonly TaskCompletionSource<bool> login = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly ConcurrentDictionary<byte, TaskCompletionSource<string>> answers = new ConcurrentDictionary<byte, TaskCompletionSource<string>>();
        private readonly Dictionary<byte, byte[][]> parts = new Dictionary<byte, byte[][]>();
        private int sequence = -1;
        private Timer keepAlive;

        public RconClient(string host, int port, string password)
        {
            udp.Connect(host, port);
            this.password = password;
        }

        /// <summary>
        /// Logs in: false when the server refuses the password or does not answer.
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            _ = Task.Run(Receive);
            await udp.SendAsync(BePacket.Build([0x00], password));
            bool connected = await Task.WhenAny(login.Task, Task.Delay(5000)) == login.Task && login.Task.Result;
            if (connected)
            {
                // the server drops a client silent for 45 s
                keepAlive = new Timer(_ => _ = SendCommandAsync(""), null, 30000, 30000);
            }
            return connected;
        }

        /// <summary>
        /// Sends a command: its answer, or null when none comes.
        /// </summary>
        public async Task<string> SendCommandAsync(string command)
        {
            byte seq = (byte)Interlocked.Increment(ref sequence);
            TaskCompletionSource<string> answer = answers[seq] = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await udp.SendAsync(BePacket.Build([0x01, seq], command));
            bool answered = await Task.WhenAny(answer.Task, Task.Delay(5000)) == answer.Task;
            answers.TryRemove(seq, out _);
            return answered ? answer.Task.Result : null;
        }

        public async Task<List<Player>> FetchPlayersAsync()
        {
            List<Player> players = new List<Player>();
            string table = await SendCommandAsync("players") ?? "";
            foreach (string line in table.Split('\n'))
            {
                // [#] [IP Address]:[Port] [Ping] [GUID] [Name]
                string[] cells = line.Trim().Split(' ', 5, StringSplitOptions.RemoveEmptyEntries);
                if (cells.Length == 5 && int.TryParse(cells[0], out _))
                {
                    players.Add(new Player(cells[4].Replace(" (Lobby)", "")));
                }
            }
            return players;
        }

        private async Task Receive()
        {
            while (true)
            {
                byte[] payload;
                try
                {
                    payload = BePacket.Read((await udp.ReceiveAsync()).Buffer);
                }
                catch (SocketException)
                {
                    continue;
                }
                if (payload == null)
                    continue;
                if (payload[0] == 0x00)
                {
                    login.TrySetResult(payload[1] == 0x01);
                }
                else if (payload[0] == 0x02)
                {
                    await udp.SendAsync(BePacket.Build([0x02, payload[1]]));
                }
                else if (payload.Length > 4 && payload[2] == 0x00)
                {
                    // one part of a long answer: 0x00, count, index, text
                    byte[][] all = parts.TryGetValue(payload[1], out byte[][] got) ? got : parts[payload[1]] = new byte[payload[3]][];
                    all[payload[4]] = payload[5..];
                    if (all.All(part => part != null))
                    {
                        parts.Remove(payload[1]);
                        Answer(payload[1], all.SelectMany(part => part).ToArray());
                    }
                }
                else
                {
                    Answer(payload[1], payload[2..]);
                }
            }
        }

        private void Answer(byte seq, byte[] text)
        {
            if (answers.TryGetValue(seq, out TaskCompletionSource<string> answer))
                answer.TrySetResult(Encoding.UTF8.GetString(text));
        }
    }
}
