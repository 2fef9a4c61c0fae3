/*
 * Console command that recovers blimp entities, supplying its command names, help text, a type
 * label, an EntityVBlimp type test and a landing message as overrides of
 * ConsoleCmdGetDriveableBase.
 */
namespace CylaLix.Agent
{
    public class ConsoleCmdGetBlimp : ConsoleCmdGetDriveableBase
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("getblimp", new string[] { "rb-getblimp" }, new string[] { "getblimp", "pc-getblimp" }); }
        public override string getDescription() { return "CylaLix: recover a player's owned blimp/jetpack(s) to them."; }
        public override string getHelp() { return "rb-getblimp [player] [all]"; }

        protected override string TypeLabel { get { return "blimp"; } }
        protected override bool IsMatch(Entity e) { return e is EntityVBlimp; }
        /// <summary>
        /// The count is ignored, so the same message is returned however many were recovered.
        /// </summary>
        protected override string Flavor(int count) { return "Brought your blimp in for a landing beside you."; }
    }
}
