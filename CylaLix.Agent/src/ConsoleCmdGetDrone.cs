/*
 * Console command that recovers drones. Unlike the blimp and vehicle commands, it derives from
 * ConsoleCmdGetVehicleBase and supplies its own candidate list.
 */
using System.Collections.Generic;
using System.Linq;

namespace CylaLix.Agent
{
    public class ConsoleCmdGetDrone : ConsoleCmdGetVehicleBase
    {
        public override string[] getCommands() { return PrismaCompat.Cmds("getdrone", new string[] { "rb-getdrone" }, new string[] { "getdrone", "pc-getdrone" }); }
        public override string getDescription() { return "CylaLix: recover a player's owned drone(s) to them."; }
        public override string getHelp() { return "rb-getdrone [player] [all]"; }

        protected override string TypeLabel { get { return "drone"; } }
        /// <summary>
        /// Filters the world's entity list down to EntityDrone instances, then casts them back to
        /// Entity to fit the return type; IsMatch repeats the same type test.
        /// </summary>
        protected override IEnumerable<Entity> Candidates(World world) { return world.Entities.list.OfType<EntityDrone>().Cast<Entity>(); }
        protected override bool IsMatch(Entity e) { return e is EntityDrone; }
        protected override string Flavor(int count) { return "Your drone buzzed back to your side."; }
    }
}
