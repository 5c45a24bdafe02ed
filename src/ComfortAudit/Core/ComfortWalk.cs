using System.Collections.Generic;
using System.Linq;
using ComfortAudit.Rules;

namespace ComfortAudit.Core
{
    /// <summary>
    /// The comfort a set of pieces and trophies gives, by the rules RulesConfig describes.
    /// </summary>
    public static class ComfortWalk
    {
        public sealed class Item
        {
            public Piece.ComfortGroup Group;
            public int Comfort;
            public string NameToken;
            // Index into the caller's own lists.
            public int Source;
        }

        /// <summary>
        /// 1 to start. Only under a roof: +1 for the shelter, then each different piece once, the best
        /// ComfortRules.PiecesPerKind of each kind (ungrouped pieces all count). With PiecesPerKind 1
        /// that is the base game's rule.
        /// </summary>
        public static int Run(List<Item> items, bool inShelter, List<Item> counted)
        {
            if (counted != null) counted.Clear();
            int comfort = 1;
            if (!inShelter) return comfort;
            comfort++;

            int perKind = ComfortRules.PiecesPerKind;
            var names = new HashSet<string>();
            var perGroup = new Dictionary<Piece.ComfortGroup, int>();
            // Highest comfort first; equal ones keep the caller's order.
            foreach (Item item in items.Where(i => i.Comfort > 0).OrderByDescending(i => i.Comfort))
            {
                // Copies of a piece never count twice.
                if (!names.Add(item.NameToken ?? "")) continue;
                if (item.Group != Piece.ComfortGroup.None)
                {
                    int n;
                    perGroup.TryGetValue(item.Group, out n);
                    if (n >= perKind) continue;
                    perGroup[item.Group] = n + 1;
                }
                comfort += item.Comfort;
                if (counted != null) counted.Add(item);
            }
            return comfort;
        }
    }
}
