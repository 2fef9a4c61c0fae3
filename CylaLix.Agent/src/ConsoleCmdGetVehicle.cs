/*
 * Console command that recovers vehicles through ConsoleCmdGetDriveableBase; it overrides no
 * Flavor, so the inherited one applies.
 */
namespace CylaLix.Agent
{
    public class ConsoleCmdGetVehicle : ConsoleCmdGetDriveableBase
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("getvehicle", new string[] { "rb-getvehicle" }, new string[] { "getvehicle" }); }
        public override string getDescription() { return "CylaLix: recover a player's owned vehicle(s) (any driveable type) to them."; }
        public override string getHelp() { return "rb-getvehicle [player] [all]   (any driveable type; for drones use rb-getdrone)"; }

        protected override string TypeLabel { get { return "vehicle"; } }
        /// <summary>
        /// The test is by base class, so every subclass of EntityVehicle passes.
        /// </summary>
        protected override bool IsMatch(Entity e) { return e is EntityVehicle; }
    }
}
