/*
 * Decides whether a product id can be traced to a built-in product by walking its parent chain
 * through Recolor's saved links and pending entries. The walk succeeds at a built-in id and fails
 * at any id containing a colon. At the end of a chain, the id is accepted only if Recolor lists it
 * as created or saved.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeekendMarketMod
{
    // ════════════════════════════════════════════════════════════════════════════
    //  RECOLOR GUARD
    //
    //  Tells whether a product id is known: a vanilla product, or a recolor
    //  whose chain of parents, through saved and pending recolor links, ends
    //  in one, or in a recolor that was created or saved.
    // ════════════════════════════════════════════════════════════════════════════
    public static class RecolorGuard
    {
        // The game's own product ids, matched case-insensitively.
        static readonly HashSet<string> Vanilla = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ogkush", "sourdiesel", "greencrack", "granddaddypurple", "meth", "cocaine", "shroom"
        };

        // Follows the id's parents up to 40 steps; a chain that does not end
        // by then is not known.
        public static bool Known(string id)
        {
            try
            {
                if (string.IsNullOrEmpty(id)) return false;
                string cur = id;
                for (int guard = 0; guard < 40; guard++)
                {
                    if (Vanilla.Contains(cur)) return true;
                    if (cur.IndexOf(':') >= 0) return false; // a foreign id in the chain
                    string parent = null;
                    // Saved links win over pending ones. A chain ends when no parent is found or
                    // when the parent names the id itself.
                    if (Recolor.Links.TryGetValue(cur, out Recolor.Link on) && on != null) parent = on.Parent;
                    else if (Recolor.Pending.TryGetValue(cur, out var pen)) parent = pen.Item1;
                    if (string.IsNullOrEmpty(parent) || string.Equals(parent, cur, StringComparison.OrdinalIgnoreCase))
                        return Recolor.Created.Contains(cur) || Recolor.Saved.Contains(cur);
                    cur = parent;
                }
                // Reached after 40 steps, e.g. when two ids name each other as parents.
                return false;
            }
            catch { return false; }
        }
    }
}
