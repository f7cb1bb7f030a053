/*
 * Holds the vendor at his post on the host. Update revives him if he is down while a post is set
 * and pins him once. It refreshes his visibility and umbrella use every two seconds, or whenever
 * the post appears or vanishes, and then places him. LateUpdate turns the navigation agent off
 * again and places him a second time. Reset clears the shared static state, and Post decides
 * whether he stands at it or is hidden below the spawn point.
 */
using UnityEngine;
using ElleFen;
using NPC = Il2CppScheduleOne.NPCs.NPC;

namespace WeekendMarketMod
{
    // ════════════════════════════════════════════════════════════════════════════
    //  ROCCO PIKE — HIS ROUTINE: STAND STILL.
    //
    //  On the host he is revived if he goes down while he has a post, his
    //  schedule and navigation agent are switched off, and he is placed at
    //  Post every frame. Without a post he is hidden below his spawn point.
    // ════════════════════════════════════════════════════════════════════════════
    public static class Rocco
    {
        public const string Id = "wm_rocco";

        /// <summary>
        /// _pinned is true once Pin has run, and a revive clears it so he is pinned again. _shown
        /// records the visibility last applied, and _nextCheck holds the unscaled time of the next
        /// two-second check.
        /// </summary>
        public static bool _pinned;
        public static float _nextCheck;
        public static bool _shown = true;

        // Where he stands; null while he has no post.
        public static Transform Post;

        /// <summary>
        /// Clears the post and forces a fresh pin on the next Update. Setting _nextCheck to 0 also
        /// makes that Update run the visibility check at once.
        /// </summary>
        public static void Reset()
        {
            _pinned = false;
            _shown = true;
            Post = null;
            _nextCheck = 0f;
        }

        /// <summary>
        /// The game's NPC component on his GameObject. It is null if the component is absent or the
        /// lookup throws.
        /// </summary>
        public static NPC Native
        {
            get
            {
                var r = RoccoPike.Instance;
                try { return r != null && r.gameObject != null ? r.gameObject.GetComponent<NPC>() : null; }
                catch { return null; }
            }
        }

        // ── Per-frame pin ────────────────────────────────────────────────
        public static void Update()
        {
            var r = RoccoPike.Instance;
            if (r == null) return;
            var nat = Native;
            bool atPost = Post != null;
            try
            {
                // Only the host pins and places him; on other machines Update does nothing past
                // this point.
                if (!FortifyApi.IsHost) return;
                if (atPost && !r.IsConscious)
                {
                    try { r.Revive(); } catch { }
                    // Clearing _pinned makes the next line run Pin again after the revive.
                    _pinned = false;
                }
                if (!_pinned) Pin(r, nat);

                // Every two seconds, or when the post comes or goes: show him
                // only while he has a post, and keep him from using an umbrella.
                if (Time.unscaledTime >= _nextCheck || _shown != atPost)
                {
                    _nextCheck = Time.unscaledTime + 2f;

                    if (nat != null)
                    {
                        if (atPost) { if (!nat.isVisible) nat.SetVisible(true, true); FortifyApi.KeepDrawn(nat); }
                        else if (nat.isVisible) nat.SetVisible(false, true);
                        try {
                            var acts = nat.Actions;
                            if (acts != null) { acts.SetCanUseUmbrella(false); if (nat.HasUmbrella) acts.UpdateUmbrellaUse(); }
                        } catch { }
                    }
                    _shown = atPost;
                }
                Place(r);
            }
            catch { }
        }

        public static void LateUpdate()
        {
            if (!_pinned || !FortifyApi.IsHost) return;
            var r = RoccoPike.Instance;
            if (r == null) return;
            try
            {
                var nat = Native;
                // Turns the agent off again in case anything re-enabled it since Pin, then places
                // him a second time in the frame.
                var ag = nat != null ? nat.Movement._agent : null;
                if (ag != null && ag.enabled) ag.enabled = false;
                Place(r);
            }
            catch { }
        }

        // ── Pin: schedule off, movement stopped, agent off ───────────────
        public static void Pin(RoccoPike r, NPC nat)
        {
            try { r.Schedule.Disable(); } catch { }
            if (nat != null)
            {
                try { nat.Movement.Stop(); } catch { }
                try { nat.Movement.SetAgentEnabled(false); } catch { }
                FortifyApi.Pin(nat.gameObject, true);
            }
            _pinned = true;
        }

        // Stands him on the post, facing along it on the level. Without a
        // post he is kept out of sight under the spawn point.
        public static void Place(RoccoPike r)
        {
            try
            {
                var tr = r.gameObject.transform;
                if (Post == null)
                {
                    // Six metres below the first place's anchor keeps him out of sight until a
                    // post exists.
                    tr.position = Spot.SpawnGuess + Vector3.down * 6f;   // hidden, never placed
                    return;
                }
                // Flattening the post's forward keeps him upright. If it points nearly straight up
                // or down, e.g. (0, 1, 0), the flattened vector's squared length falls under 0.001
                // and world forward is used instead.
                var fwd = Post.forward; fwd.y = 0f;
                tr.SetPositionAndRotation(Post.position,
                    Quaternion.LookRotation(fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward, Vector3.up));
            }
            catch { }
        }

        // ── His lines ────────────────────────────────────────────────────
        public static void Say(string line, float seconds = 4f)
        {
            try { RoccoPike.Instance?.Dialogue.ShowWorldText(line, seconds); } catch { }
        }

        public static void Text(string message)
        {
            try { RoccoPike.Instance?.SendTextMessage(message); }
            catch (System.Exception e) { Wm.Log?.Warning("Rocco couldn't text you (" + e.Message + ")."); }
        }
    }
}
