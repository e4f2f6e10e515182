using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

//An ally that a player walks into is sent a step aside, and the destination it is given is held on that spot for a
//while, whatever its own AI asks for meanwhile.
namespace NoBlockingAlly
{
    /// <summary>
    /// Watches each player's allies every frame and puts aside any ally a player walks into. Its
    /// Harmony patches then hold that ally on its spot.
    /// </summary>
    [HarmonyPatch]
    internal class AllyPusher : MonoBehaviour
    {
        const float Reach = 4f; //How close an ally has to be, in metres, to be looked at at all.

        /// <summary>
        /// Allies more than this far above or below the player, in metres, are on another floor and
        /// are left alone.
        /// </summary>
        const float MaxHeightDifference = 1.5f;

        const float ApproachMemory = 0.5f; //How long after walking towards an ally it counts.
        const float ApproachSpeed = 0.5f; //How fast, in metres a second horizontally, there has to be for heading at it to mean going that way.
        const float ApproachCosine = 0.5f; //Between the heading and the direction to the ally, per unit.

        const float IntentThreshold = 0.3f; //Input, as AnimMove is, per unit; below this the player is at the stick's neutral rather than pushing it.
        const float TeleportSpeed = 20f; //What is taken to be a teleport, in metres a second, rather than a stride.

        //Whether the pushing is switched off, for the measurement's vanilla runs. Nothing sets it otherwise.
        internal static bool Vanilla;

        //Called where an ally is put aside, with who did the pushing, who was pushed, and where the step aside is.
        internal static Action<Character, Character, Vector3> Pushed;

        const float RepushDelay = 0.5f; //How long after a push further pushes of the same ally are left alone.

        /// <summary>
        /// Starts at zero, so the first Update prunes at once.
        /// </summary>
        float m_nextPrune;

        const float PushedSpeed = 1f; //The least speed a pushed ally walks to its spot with.

        //An ally that has been put aside, where to, and for how long.
        struct Push { public Vector3 Aside; public float Since, Until; }
        /// <summary>
        /// Static because the Harmony patches look pushes up here by the ally's CharacterAI.
        /// </summary>
        static readonly Dictionary<CharacterAI, Push> s_pushes = new Dictionary<CharacterAI, Push>();

        struct Approach { public float Time; public Vector3 Direction; }
        /// <summary>
        /// Keyed by the player's and the ally's instance IDs, so each player's approach to each
        /// ally is remembered apart.
        /// </summary>
        readonly Dictionary<ValueTuple<int, int>, Approach> m_approaches = new Dictionary<ValueTuple<int, int>, Approach>();
        readonly Dictionary<Character, Vector3> m_lastPositions = new Dictionary<Character, Vector3>();
        List<Character> m_near = new List<Character>();

        internal static bool IsPushed(Character c)
        {
            if (c != null && c.CharacterControl is CharacterAI ai && s_pushes.TryGetValue(ai, out var p))
                return Time.time < p.Until;
            return false;
        }

        void Update()
        {
            if (Time.time >= m_nextPrune) Prune();

            var level = NetworkLevelLoader.Instance;
            var manager = CharacterManager.Instance;
            var lobby = Global.Lobby;
            // On a non-master client nothing is pushed. Last positions are dropped here so that
            // after a load or pause the first frame only records a position, rather than taking
            // the whole gap as one frame's movement.
            if (Vanilla || PhotonNetwork.isNonMasterClientInRoom || level == null || manager == null || lobby == null ||
                !level.IsOverallLoadingDone || level.IsGameplayLoading || level.IsGameplayPaused)
            {
                m_lastPositions.Clear();
                return;
            }
            float dt = Time.deltaTime;
            // Guards the division by dt in CheckPlayer.
            if (dt <= 0f) return;

            var players = lobby.PlayersInLobby;
            for (int i = 0; players != null && i < players.Count; i++)
            {
                var player = players[i]?.ControlledCharacter;
                if (player == null || !player.Alive || !player.gameObject.activeInHierarchy) continue;
                try
                {
                    CheckPlayer(player, manager, dt);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"push check failed for {player.Name}: {e}");
                    m_lastPositions.Remove(player);
                }
            }
        }

        void CheckPlayer(Character player, CharacterManager manager, float dt)
        {
            Vector3 position = player.transform.position;
            // A player seen for the first time has no velocity yet; the next frame gives one.
            if (!m_lastPositions.TryGetValue(player, out var last))
            {
                m_lastPositions[player] = position;
                return;
            }
            m_lastPositions[player] = position;

            // Horizontal speed from one frame's move: 0.05 m in 0.02 s is 2.5 m/s. Anything over
            // TeleportSpeed is dropped, so a teleport is never taken for an approach.
            Vector3 velocity = (position - last) / dt;
            velocity.y = 0;
            if (velocity.magnitude > TeleportSpeed) velocity = Vector3.zero;

            manager.FindCharactersInRange(position, Reach, ref m_near);
            for (int i = 0; i < m_near.Count; i++)
            {
                var other = m_near[i];
                if (IsAlly(other, player)) Check(player, other, position, velocity);
            }
        }

        internal static bool IsAlly(Character c, Character player)
        {
            if (c == null || c == player || !c.IsAI || !c.Alive || !c.gameObject.activeInHierarchy) return false;
            // Characters with no faction are never allies.
            if (c.Faction == default || c.Faction != player.Faction) return false;
            if (!(c.CharacterControl is CharacterAI ai) || !ai.enabled) return false;
            return c.GetComponent("CompanionKeeper") == null;
        }

        void Check(Character player, Character ally, Vector3 position, Vector3 velocity)
        {
            Vector3 toAlly = ally.transform.position - position;
            if (Mathf.Abs(toAlly.y) > MaxHeightDifference) return;
            toAlly.y = 0;
            // Under a centimetre apart the direction to the ally means nothing, so the check is
            // skipped.
            if (toAlly.sqrMagnitude < 0.0001f) return;

            // Fallback radii for a character without a controller: centres 1.2 m apart with 0.4
            // and 0.5 give a gap of 0.3 m.
            float radii = (player.CharacterController != null ? player.CharacterController.radius : 0.4f)
                + (ally.CharacterController != null ? ally.CharacterController.radius : 0.5f);
            float gap = toAlly.magnitude - radii;
            var key = new ValueTuple<int, int>(player.GetInstanceID(), ally.GetInstanceID());
            // Walking at over 0.5 m/s within 60 degrees of the ally, as a cosine of 0.5 allows,
            // records an approach.
            if (velocity.magnitude > ApproachSpeed &&
                Vector3.Dot(velocity.normalized, toAlly.normalized) > ApproachCosine)
            {
                m_approaches[key] = new Approach { Time = Time.time, Direction = velocity.normalized };
            }
            else if (gap < Plugin.PushGap.Value)
            {
                //Pressed up against the ally, the player does not move, so the stick is read instead.
                Vector2 move = player.AnimMove;
                // AnimMove is in the player's own frame, x to the right and y forward; this turns
                // it into a world direction.
                Vector3 intent = player.transform.TransformDirection(new Vector3(move.x, 0f, move.y));
                intent.y = 0f;
                if (intent.magnitude > IntentThreshold && Vector3.Dot(intent.normalized, toAlly.normalized) > ApproachCosine)
                    m_approaches[key] = new Approach { Time = Time.time, Direction = intent.normalized };
            }
            //gap is already the sphere-to-sphere distance, which is what the pushing trigger wants.
            if (gap < Plugin.PushGap.Value
                && m_approaches.TryGetValue(key, out var approach)
                && Time.time - approach.Time < ApproachMemory)
            {
                // Each approach gives one push at most, even when the repush delay below drops it.
                m_approaches.Remove(key);
                var ai = (CharacterAI)ally.CharacterControl;
                if (s_pushes.TryGetValue(ai, out var already) && Time.time - already.Since < RepushDelay) return;
                var aside = ally.transform.position + AsideDirection(toAlly, approach.Direction) * Plugin.StepAsideDistance.Value;
                s_pushes[ai] = new Push { Aside = aside, Since = Time.time, Until = Time.time + Plugin.StepAsideTime.Value };
                // SetDestination runs through KeepAside, which swaps in the stored spot, so the
                // push has to be stored first.
                ai.SetDestination(aside, false);
                if (Plugin.LogPushes.Value)
                {
                    Plugin.Log.LogMessage($"{player.Name} pushes {ally.Name} ({ally.name}, {ai.CurrentAiState?.GetType().Name}) aside, gap {gap:F2} m, to {aside}");
                }
                Pushed?.Invoke(player, ally, aside);
            }
        }

        //Off the line of the walk, on the side the ally already stands, and a little ahead.
        internal static Vector3 AsideDirection(Vector3 toAlly, Vector3 walk)
        {
            walk.y = 0f;
            walk.Normalize();
            // Takes out the part of toAlly along the walk. Walking along +z with the ally at (0.3,
            // 0, 1) leaves (0.3, 0, 0), and the result is (1, 0, 0.5) normalised, about (0.89, 0,
            // 0.45).
            Vector3 aside = toAlly - Vector3.Dot(toAlly, walk) * walk;
            aside.y = 0f;
            // An ally within 0.2 m of the line is sent to the walker's right-hand side.
            if (aside.magnitude < 0.2f) aside = Vector3.Cross(Vector3.up, walk);
            return (aside.normalized + walk * 0.5f).normalized;
        }

        //While a push is in force every destination the ally is given is its spot aside.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterAI), "SetDestination")]
        static void KeepAside(CharacterAI __instance, ref Vector3 _position)
        {
            // Count is checked first so that SetDestination calls cost little while no ally is
            // pushed.
            if (s_pushes.Count == 0 || !s_pushes.TryGetValue(__instance, out var push)) return;
            if (Time.time < push.Until)
            {
                _position = push.Aside;
                return;
            }
            // An expired push is dropped the first time the ally is sent anywhere afterwards, and
            // that destination passes unchanged.
            s_pushes.Remove(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(AISWander), "Update")]
        static void StepBriskly(CharacterAI ___m_characterAI)
        {
            // Only raises SpeedModif, never lowers it, and only while the push lasts.
            if (s_pushes.Count > 0 && ___m_characterAI != null && s_pushes.TryGetValue(___m_characterAI, out var push)
                && Time.time < push.Until && ___m_characterAI.SpeedModif < PushedSpeed)
                ___m_characterAI.SpeedModif = PushedSpeed;
        }

        void Prune()
        {
            m_nextPrune = Time.time + 10f;
            // Expired pushes and keys that compare equal to null, as destroyed Unity objects do,
            // are dropped. KeepAside only removes pushes of allies still being given destinations.
            foreach (var ai in s_pushes.Where(p => p.Key == null || Time.time >= p.Value.Until).Select(p => p.Key).ToList())
                s_pushes.Remove(ai);
            foreach (var key in m_approaches.Where(a => Time.time - a.Value.Time >= ApproachMemory).Select(a => a.Key).ToList())
                m_approaches.Remove(key);
            foreach (var character in m_lastPositions.Keys.Where(c => c == null).ToList())
                m_lastPositions.Remove(character);
        }
    }
}
