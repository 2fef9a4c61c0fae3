/*
 * Turns a killer's entity class name, or a damage-type key, into one random death line. Category
 * reduces a class name to a bucket key through ordered substring tests. ForEntity looks that key
 * up in the per-category pools, ForDamageType looks a damage key up in the damage pools, and
 * Generic draws from the "unknown" pool. Every draw goes through Pick, which uses one Random per
 * thread. The pool tables are never changed after static initialization, so threads only read
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLix.Agent
{
    /// <summary>
    /// Picks a one-line death message from the attacker's entity class or from the
    /// damage type. Lines carry no placeholders; the caller supplies every fact.
    /// </summary>
    internal static class DeathFlavor
    {
        /// <summary>
        /// Each thread gets its own Random because Random is not safe for concurrent use. A
        /// [ThreadStatic] field cannot rely on an initializer, since that runs only once and on one
        /// thread, so the field starts null on every thread and Rng creates it on first use.
        /// </summary>
        [System.ThreadStatic]
        private static Random _rng;
        /// <summary>
        /// Seeding from the tick count makes separate threads and runs usually draw different
        /// sequences. The multiply runs unchecked by default, so a large tick count wraps instead
        /// of throwing.
        /// </summary>
        private static Random Rng => _rng ?? (_rng = new Random(Environment.TickCount * 31 + 17));

        // ---- Attacker category -------------------------------------------
        // Map an entityclass id to one of the flavor buckets below.
        // We lowercase then match substrings so we cover both "zombieFeral" and
        // "animalZombieBear" style ids.
        internal static string Category(string entityClassName)
        {
            // Null or empty names go to the "unknown" bucket, which ForEntity then draws from like
            // any other bucket.
            if (string.IsNullOrEmpty(entityClassName)) return "unknown";
            // Lowercasing once lets every test below use plain lowercase substrings; for example
            // "animalZombieBear" becomes "animalzombiebear".
            string n = entityClassName.ToLowerInvariant();

            // Specific hostile escalations first (so "zombiecop" isn't tagged zombie).
            if (n.Contains("cop"))                         return "cop";
            if (n.Contains("demolition") || n.Contains("demolisher")) return "demolisher";
            if (n.Contains("screamer"))                    return "screamer";
            if (n.Contains("spider"))                      return "spider";
            if (n.Contains("vulture"))                     return "vulture";
            // A class counts as hounds through the joined "zombiedog" form or when "dog" and
            // "zombie" appear anywhere, so "dogZombie" also lands here. This test must come before
            // the StartsWith("zombie") branch, which would otherwise claim "zombiedog" as a plain
            // zombie.
            if (n.Contains("zombiedog") || (n.Contains("dog") && n.Contains("zombie"))) return "hounds";
            // Trace: "animalzombiebear" fails every earlier test, matches here and returns
            // "zombiebear". Placing this before the plain "bear" test below keeps it from becoming
            // "bear".
            if (n.Contains("zombiebear") || n.Contains("animalzombiebear")) return "zombiebear";

            // Only names that begin with "zombie" reach the variant checks, and this branch always
            // returns, so a zombie class never falls through to the animal tests. "zombieferal"
            // gives "feral", and any unlisted variant gives "zombie".
            if (n.StartsWith("zombie"))
            {
                // Radiated is tested before feral, so a name holding both words, such as
                // "zombieferalradiated", is tagged "radiated".
                if (n.Contains("radiated"))  return "radiated";
                if (n.Contains("infernal"))  return "infernal";
                if (n.Contains("feral") || n.Contains("charged")) return "feral";
                return "zombie";
            }

            // "direwolf" must be tested before "wolf" because every dire wolf name also contains
            // "wolf".
            if (n.Contains("direwolf"))    return "direwolf";
            if (n.Contains("wolf"))        return "wolf";
            if (n.Contains("bear"))        return "bear";
            if (n.Contains("mountainlion") || n.Contains("lion")) return "lion";
            if (n.Contains("snake"))       return "snake";
            if (n.Contains("boar") || n.Contains("pig")) return "boar";
            // Any remaining name that holds "animal" gets the generic wildlife pool.
            if (n.Contains("animal"))      return "animal";

            // Unknown custom mob — generic predator bucket.
            return "creature";
        }

        /// <summary>
        /// Maps the class name through Category and draws one line from that bucket's pool. Unlike
        /// ForDamageType, it never returns null, even for an unrecognised class id.
        /// </summary>
        internal static string ForEntity(string entityClassName)
        {
            string cat = Category(entityClassName);
            // Every key Category can return has a non-empty pool in _byCategory. The "creature"
            // fallback below runs only if a bucket is removed from that table or left empty.
            if (_byCategory.TryGetValue(cat, out string[] list) && list.Length > 0)
                return Pick(list);
            return Pick(_byCategory["creature"]);
        }

        // ---- Damage-type fallback ----------------------------------------
        // Environmental or self-inflicted deaths (cold, falling, drowning, ...)
        // get a damage-type line. Unrecognised keys return null.
        internal static string ForDamageType(string damageType)
        {
            // Null, empty or unlisted keys return null, so the caller can detect that no damage
            // line applies. Matching ignores case, so "cold" finds the "Cold" pool.
            if (string.IsNullOrEmpty(damageType)) return null;
            if (!_byDamageType.TryGetValue(damageType, out string[] list) || list.Length == 0)
                return null;
            return Pick(list);
        }

        // Generic line for when we know nothing else.
        internal static string Generic()
        {
            // Draws from the "unknown" pool, the same pool that Category's null or empty case
            // leads to.
            return Pick(_byCategory["unknown"]);
        }

        private static string Pick(string[] pool)
        {
            // An empty pool returns an empty string instead of failing. Random.Next(0) returns 0,
            // and indexing an empty array with 0 would throw.
            if (pool.Length == 0) return "";
            // Next(n) returns 0 to n-1, so each line in a pool is equally likely; for the 12-line
            // zombie pool the index is 0 through 11.
            return pool[Rng.Next(pool.Length)];
        }

        // ---- Per-category pools -----------------------------------------
        // Written to read as comedic one-liners, no punctuation at the end.

        private static readonly Dictionary<string, string[]> _byCategory =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["zombie"] = new[] {
                "was overrun by the dead",
                "got swarmed by walkers",
                "became zombie chow",
                "was dragged down by the horde",
                "joined the shambling ranks",
                "was torn apart by the undead",
                "got cornered by a biter",
                "lost the fight against the dead",
                "was added to the buffet",
                "fed the horde",
                "couldn't outrun the dead",
                "got grabbed and never let go",
            },
            ["feral"] = new[] {
                "was run down by a feral",
                "got mauled by a feral sprinter",
                "couldn't outrun a feral",
                "was caught by something fast and angry",
                "got chased into a corner by a feral",
                "underestimated how fast they run now",
                "was tackled by a feral",
            },
            ["radiated"] = new[] {
                "was torn apart by a radiated",
                "got mauled by a glowing one",
                "lost to a radiated brute",
                "was overpowered by an irradiated walker",
                "got pummeled by a radiated",
                "couldn't put down a glowing one",
            },
            ["infernal"] = new[] {
                "was burned down by an infernal",
                "got cooked by an infernal walker",
                "met an infernal and lost",
                "was scorched by something from the rad zone",
            },
            ["cop"] = new[] {
                "got hosed down by a Cop",
                "ate a cop's puke and a beating",
                "was cornered by a bloated Cop",
                "got too close to a Cop and paid for it",
                "was gunned down by a Cop's bile",
            },
            ["demolisher"] = new[] {
                "got too close to a Demolisher",
                "set off a Demolisher",
                "found the Demolisher's button the hard way",
                "was vaporized by a Demolisher",
                "learned not to shoot a Demolisher in the chest",
            },
            ["screamer"] = new[] {
                "was torn apart after a Screamer's call",
                "answered a Screamer's scream",
                "got swarmed thanks to a Screamer",
                "should have silenced the Screamer",
                "drew a horde with a Screamer's wail",
            },
            ["spider"] = new[] {
                "was dragged down by a spider zombie",
                "got pounced by a crawler",
                "couldn't shake a spider zombie",
                "was leapt on by a crawler",
            },
            ["hounds"] = new[] {
                "was run down by zombie hounds",
                "got torn apart by a pack of dogs",
                "couldn't outrun the hounds",
                "was dog food",
                "got chased down by a zombie dog",
            },
            ["vulture"] = new[] {
                "was picked apart by vultures",
                "got swarmed by a vulture",
                "was harassed to death by vultures",
                "lost a fight with the sky",
            },
            ["zombiebear"] = new[] {
                "was mauled by a zombie bear",
                "got flattened by an undead bear",
                "lost to a zombie bear",
            },
            ["bear"] = new[] {
                "was mauled by a bear",
                "poked the bear one too many times",
                "lost an argument with a bear",
            },
            ["wolf"] = new[] {
                "was run down by a wolf",
                "got torn apart by a wolf",
                "became wolf chow",
            },
            ["direwolf"] = new[] {
                "was run down by a dire wolf",
                "got mauled by a dire wolf",
                "lost to a dire wolf",
            },
            ["lion"] = new[] {
                "was pounced by a mountain lion",
                "got ambushed by a mountain lion",
            },
            ["snake"] = new[] {
                "was bitten by a snake",
                "stepped on the wrong snake",
            },
            ["boar"] = new[] {
                "was gored by a boar",
                "lost to an angry boar",
            },
            ["animal"] = new[] {
                "was killed by wildlife",
                "lost a fight with the local fauna",
                "got mauled out in the wild",
            },
            ["creature"] = new[] {
                "was killed by something out there",
                "met something nasty and lost",
                "didn't survive the encounter",
            },
            ["unknown"] = new[] {
                "met a grim end",
                "didn't make it",
                "was claimed by the wasteland",
                "is no longer with us",
            },
        };

        /// <summary>
        /// Keys are the damage-type names the caller passes in. The OrdinalIgnoreCase comparer
        /// means "falling" and "Falling" find the same pool, and any key not listed here makes
        /// ForDamageType return null.
        /// </summary>
        private static readonly Dictionary<string, string[]> _byDamageType =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Cold"] = new[] {
                "froze to death",
                "turned into a popsicle",
                "lost the fight with the cold",
                "didn't pack a coat",
                "froze solid out there",
            },
            ["Heat"] = new[] {
                "cooked in the heat",
                "succumbed to the heat",
                "overheated and dropped",
                "couldn't take the desert sun",
            },
            ["Weather"] = new[] {
                "was killed by the elements",
                "lost to the weather",
                "got caught in the storm",
            },
            ["Radiation"] = new[] {
                "died of radiation poisoning",
                "glowed a little too bright",
                "soaked up too many rads",
                "should have left the rad zone",
            },
            ["Toxic"] = new[] {
                "was poisoned to death",
                "drank something they shouldn't have",
                "succumbed to toxins",
            },
            ["Disease"] = new[] {
                "died of disease",
                "lost the fight with sickness",
                "should have crafted antibiotics",
                "let the illness win",
            },
            ["Infection"] = new[] {
                "succumbed to infection",
                "turned — the infection won",
                "ignored the infection too long",
                "should have used a first aid kit",
            },
            ["Starvation"] = new[] {
                "starved to death",
                "forgot to eat",
                "ran out of food at the worst time",
                "should have packed a snack",
            },
            ["Dehydration"] = new[] {
                "died of thirst",
                "ran the canteen dry",
                "should have found water",
                "dried out in the wasteland",
            },
            ["Falling"] = new[] {
                "fell to their death",
                "forgot about gravity",
                "took the express route down",
                "misjudged that jump",
                "discovered fall damage",
                "should have built stairs",
            },
            ["Suffocation"] = new[] {
                "drowned",
                "ran out of air",
                "stayed under too long",
                "forgot how to breathe water",
            },
            ["BloodLoss"] = new[] {
                "bled out",
                "didn't bandage in time",
                "ran out of blood",
                "should have stopped the bleeding",
            },
            ["Electrical"] = new[] {
                "was electrocuted",
                "grabbed the wrong wire",
                "got a shocking surprise",
                "found out the fence was on",
            },
            ["BarbedWire"] = new[] {
                "got caught in barbed wire",
                "tangled with the wrong fence",
                "should have looked where they were walking",
            },
            ["Suicide"] = new[] {
                "took the easy way out",
                "rage-quit life",
                "pressed the wrong button",
            },
            ["VehicleInside"] = new[] {
                "died in a vehicle wreck",
                "should have worn a seatbelt",
                "crashed and burned",
            },
        };
    }
}
