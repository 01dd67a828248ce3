// Replacement of the BytexDigital.BattlEye.Rcon NuGet package, which no registry here serves:
// only the members that DayZ Server Manager uses.
namespace BytexDigital.BattlEye.Rcon.Domain
{
    public class Player
    {
        public Player(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; }
        public string Name { get; }
    }
}
