// Replacement of the BytexDigital.BattlEye.Rcon NuGet package, which no registry here serves:
// only the members that DayZ Server Manager uses.
namespace BytexDigital.BattlEye.Rcon.Domain
{
    public class Player
    {
        public Player(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
