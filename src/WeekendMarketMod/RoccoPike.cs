/*
 * Defines the vendor NPC for the S1API entity system: the prefab gets his id from Rocco.Id, a
 * spawn point at the first candidate place's anchor, his appearance and one schedule entry. When
 * the vendor is created, the instance registers itself in the static Instance, builds his
 * appearance and disables his schedule; on destruction it clears Instance. Rocco reads Instance to
 * pin and place him, so nothing here moves him after spawn.
 */
using UnityEngine;
using S1API.Entities;
using S1API.Entities.Schedule;

namespace WeekendMarketMod
{
    // ════════════════════════════════════════════════════════════════════════════
    //  ROCCO PIKE — the vendor himself.
    //  The prefab holds his identity, his spawn point, his looks and a single
    //  standing schedule entry at the spawn. Once created he rebuilds his
    //  appearance and switches his schedule off; Rocco keeps him in place.
    // ════════════════════════════════════════════════════════════════════════════
    public sealed class RoccoPike : S1API.Entities.NPC
    {
        /// <summary>
        /// Set in OnCreated and cleared in OnDestroyed. While it is null, Rocco.Update and
        /// Rocco.LateUpdate return early.
        /// </summary>
        public static RoccoPike _instance;
        public static RoccoPike Instance { get => _instance;set => _instance = value; }

        public override bool IsPhysical => true;

        public override void ConfigurePrefab(NPCPrefabBuilder builder)
        {
            // Spot.SpawnGuess is the anchor of the first entry in Spot.Places, not the spot that
            // Spot.Find picks; Rocco.Place moves him to the real post later.
            Vector3 spawn = Spot.SpawnGuess;
            builder
                .WithIdentity(id: Rocco.Id, firstName: "Rocco", lastName: "Pike")
                .WithSpawnPosition(spawn)
                .WithAppearanceDefaults(av =>
                {
                    av.Gender = 0f;             // male
                    av.Height = 1.01f;
                    av.Weight = 0.62f;          // lean

                    av.SkinColor = new Color32(198, 152, 118, 255);
                    av.LeftEyeLidColor = av.SkinColor; av.RightEyeLidColor = av.SkinColor;
                    av.EyeBallTint = Color.white; av.PupilDilation = 0.75f;

                    // Short dark hair, cut close.
                    av.HairPath = "Avatar/Hair/closebuzzcut/CloseBuzzCut";
                    av.HairColor = new Color(0.10f, 0.07f, 0.05f);

                    av.WithFaceLayer("Avatar/Layers/Face/Face_SmugPout", Color.black);           // his normal face
                    av.WithFaceLayer("Avatar/Layers/Face/FacialHair_Stubble",
                                     new Color(0.12f, 0.09f, 0.07f));                             // a day or two
                    av.WithBodyLayer("Avatar/Layers/Top/T-Shirt", new Color(0.13f, 0.13f, 0.15f)); // charcoal tee
                    av.WithBodyLayer("Avatar/Layers/Bottom/CargoPants", new Color(0.20f, 0.21f, 0.16f)); // olive cargos

                    av.WithAccessoryLayer("Avatar/Accessories/Head/Beanie/Beanie",
                                          new Color(0.45f, 0.08f, 0.10f));                        // maroon beanie
                    av.WithAccessoryLayer("Avatar/Accessories/Chest/CollarJacket/CollarJacket",
                                          new Color(0.30f, 0.24f, 0.14f));                        // collar jacket
                    av.WithAccessoryLayer("Avatar/Accessories/Neck/GoldChain/GoldChain",
                                          new Color(0.90f, 0.75f, 0.35f));                        // gold chain

                    // White sneakers.
                    av.WithAccessoryLayer("Avatar/Accessories/Feet/Sneakers/Sneakers",
                                          new Color(0.92f, 0.92f, 0.90f));
                })
                // A single standing entry at the spawn point.
                .WithSchedule(plan =>
                {
                    plan.WalkTo(spawn, 700, true, 1.0f, false);
                });
        }

        public override void OnCreated()
        {
            base.OnCreated();
            Instance = this;
            try
            {
                // A failure to build the appearance is swallowed, so the steps after it still run,
                // including disabling the schedule.
                Appearance.Build();
            }
            catch
            {
            }
            // Rocco places him every frame; the schedule must not move him too.
            try { Schedule.Disable(); } catch { }
        }

        public override void OnDestroyed()
        {
            // Clears the shared reference only if it still points at this vendor, so a destroyed
            // older instance can't null out a newer one.
            if (Instance == this)
                Instance = null;
            base.OnDestroyed();
        }
    }
}
