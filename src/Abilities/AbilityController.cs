/*
 * Lets the dead local player's spectator ghost use abilities on the enemy, turret, landmine or
 * living player in front of its camera, and lists them in the cursor tip. Update ticks the network
 * and glow helpers, then on an interact or secondary key press raycasts for a target and uses the
 * first ability bound to that key, after checking its block reason and power cost. LateUpdate
 * rescans at most every 0.07s into a separate reused Target, rebuilds the tip text only when its
 * signature changes, and re-appends it to the cursor tip. Both paths share GhostReady's per-frame
 * result and static component caches keyed by collider.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Poltergeist;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace PoltergeistPlus
{
    // Runs after the default execution order so Poltergeist's own per-frame work on the
    // cursor tip has already happened.
    [DefaultExecutionOrder(1000)]
    public class AbilityController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; AbilityEffects starts its timed restore coroutines on this instance.
        /// </summary>
        public static AbilityController Instance;

        /// <summary>
        /// Maximum distance, in world units, for both raycasts in FindTarget.
        /// </summary>
        private const float Range = 5f;
        private const int PoltergeistMask = 525120;
        private const float ScanInterval = 0.07f;

        private float _nextScan;
        private float _lastRaycast;
        // The target is only rescanned when the camera moved more than 2cm, turned, or the
        // last raycast is older than 0.35s.
        private Vector3 _scanPos;
        private Vector3 _scanForward;
        private Target _cachedTarget;
        /// <summary>
        /// Key presses and tip scans fill separate Target objects, so a press in Update never
        /// overwrites the target that _cachedTarget points at for the tip.
        /// </summary>
        private readonly Target _scanTarget = new Target();
        private readonly Target _pressTarget = new Target();

        // Our tip text, appended to whatever the cursor tip already shows; the combined
        // string is cached so it is only rebuilt when either part changes.
        private string _ours;
        private string _lastExisting;
        private string _lastOurs;
        private string _lastCombined;

        /// <summary>
        /// Overwrites every field of a reused Target so scans don't allocate; Turret and Mine
        /// default to null so a reused instance never keeps a block source from an earlier target
        /// kind.
        /// </summary>
        private static Target Fill(Target t, Ability[] abilities, ulong netId, Component anchor,
            Turret turret = null, Landmine mine = null)
        {
            t.Abilities = abilities;
            t.NetId = netId;
            t.Anchor = anchor;
            t.Turret = turret;
            t.Mine = mine;
            return t;
        }

        // Signature of the last built tip: the ability set plus per-ability block reason,
        // cost and affordability. The tip text is rebuilt only when any of these change.
        private Ability[] _sigAbilities;
        /// <summary>
        /// Sized 2 because no ability set has more than two entries; RebuildTip indexes these by
        /// ability position.
        /// </summary>
        private readonly string[] _sigReason = new string[2];
        private readonly int[] _sigCost = new int[2];
        private readonly bool[] _sigAfford = new bool[2];
        private readonly string[] _tmpReason = new string[2];
        private readonly int[] _tmpCost = new int[2];
        private readonly bool[] _tmpAfford = new bool[2];
        private readonly List<string> _lines = new List<string>(4);

        private class Ability
        {
            public AbilityType Type;
            public string Label;
            public bool UsesInteractKey; // which key the vanilla interact uses, for the tip

            public Ability(AbilityType type, string label, bool usesInteractKey)
            {
                Type = type;
                Label = label;
                UsesInteractKey = usesInteractKey;
            }

            /// <summary>
            /// Read on every call, so a rebound key shows up the next time the tip is rebuilt.
            /// </summary>
            public string KeyLabel => UsesInteractKey ? PoltergeistBridge.InteractLabel() : PlusInputs.Label(PlusInputs.Instance.SecondaryInteraction);
        }

        private class Target
        {
            public Ability[] Abilities;
            public ulong NetId;
            public Component Anchor;
            // Set only for the kinds whose state can block an ability.
            public Turret Turret;
            public Landmine Mine;
        }

        /// <summary>
        /// One shared array per target kind; RebuildTip compares these by reference to tell whether
        /// the ability set changed.
        /// </summary>
        private static readonly Ability[] EnemyAbilities = { new Ability(AbilityType.Stun, "Stun enemy", false) };
        private static readonly Ability[] TurretAbilities =
        {
            new Ability(AbilityType.TurretOff, "Pester Turret", true),
            new Ability(AbilityType.TurretBerserk, "Anger Turret", false),
        };
        private static readonly Ability[] MineAbilities =
        {
            new Ability(AbilityType.MineOff, "Pester Landmine", true),
            new Ability(AbilityType.MineDetonate, "Detonate landmine", false),
        };
        private static readonly Ability[] PlayerAbilities =
        {
            new Ability(AbilityType.PlayerHeal, "Heal Player", true),
            new Ability(AbilityType.PlayerStamina, "Energize Player", false),
        };

        private void Awake()
        {
            Instance = this;
        }

        // Shared by Update and LateUpdate; the result is cached per frame since the cam and
        // local player don't change within a frame.
        private static int _readyFrame = -1;
        private static bool _readyResult;
        private static SpectatorCamController _readyCam;
        private static PlayerControllerB _readyPlayer;

        /// <summary>
        /// True only when the spectator camera exists and is enabled, the local player is dead,
        /// Poltergeist isn't in vanilla mode, and the player is neither typing in chat nor in the
        /// quick menu. The check runs once per frame; later calls in the same frame return the
        /// cached camera, player and result.
        /// </summary>
        private static bool GhostReady(out SpectatorCamController ghostCam, out PlayerControllerB player)
        {
            if (_readyFrame != Time.frameCount)
            {
                _readyFrame = Time.frameCount;
                _readyCam = SpectatorCamController.instance;
                _readyPlayer = GameNetworkManager.Instance?.localPlayerController;
                _readyResult = _readyCam != null && _readyPlayer != null && _readyPlayer.isPlayerDead
                    && _readyCam.enabled && !PoltergeistBridge.InVanillaMode()
                    && !_readyPlayer.isTypingChat && !_readyPlayer.quickMenuManager.isMenuOpen;
            }
            ghostCam = _readyCam;
            player = _readyPlayer;
            return _readyResult;
        }

        private static T Find<T>(Collider col) where T : Component
        {
            // The hit collider may sit above or beside the component, so fall back to
            // searching under the collider's NetworkObject.
            T comp = col.GetComponentInParent<T>();
            return comp != null ? comp : col.GetComponentInParent<NetworkObject>()?.GetComponentInChildren<T>();
        }

        private enum Kind { None, Turret, Mine, Player }
        private struct Info { public Kind Kind; public Component Comp; }

        // Component lookups happen once per scanned collider, not once per kind per scan.
        private static readonly Dictionary<Collider, Info> ClassCache = new Dictionary<Collider, Info>(128);
        private static readonly Dictionary<Collider, EnemyAI> EnemyCache = new Dictionary<Collider, EnemyAI>(64);

        /// <summary>
        /// Tries turret, then mine, then player, so a collider under both a turret and a mine
        /// counts as a turret. Misses are cached as Kind.None too, so non-targets are looked up
        /// only once. Past 512 entries the whole cache is cleared rather than trimmed.
        /// </summary>
        private static Info Classify(Collider col)
        {
            if (ClassCache.TryGetValue(col, out Info info)) return info;
            if (ClassCache.Count > 512) ClassCache.Clear();
            info = new Info();
            Turret turret = Find<Turret>(col);
            if (turret != null) { info.Kind = Kind.Turret; info.Comp = turret; }
            else
            {
                Landmine mine = Find<Landmine>(col);
                if (mine != null) { info.Kind = Kind.Mine; info.Comp = mine; }
                else
                {
                    // Players are found through parents only, without the NetworkObject fallback
                    // that Find uses.
                    PlayerControllerB target = col.GetComponentInParent<PlayerControllerB>();
                    if (target != null) { info.Kind = Kind.Player; info.Comp = target; }
                }
            }

            ClassCache[col] = info;
            return info;
        }

        private static readonly RaycastHit[] Buffer = new RaycastHit[24];
        /// <summary>
        /// RaycastNonAlloc doesn't return hits in distance order, so they are sorted before the
        /// nearest-first walk.
        /// </summary>
        private static readonly Comparer<RaycastHit> ByDistance = Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));

        /// <summary>
        /// Returns the filled result, or null when nothing usable is in range. An enemy hit through
        /// the Poltergeist mask wins over anything the general raycast finds.
        /// </summary>
        private static Target FindTarget(SpectatorCamController ghostCam, PlayerControllerB self, Target result)
        {
            Transform cam = ghostCam.transform;

            // Enemies first, through Poltergeist's mask; hits on layer 8 are ignored.
            if (Physics.Raycast(cam.position, cam.forward, out RaycastHit phantomHit, Range, PoltergeistMask)
                && phantomHit.collider.gameObject.layer != 8)
            {
                Collider col = phantomHit.collider;
                if (!EnemyCache.TryGetValue(col, out EnemyAI cached))
                {
                    // Null lookups are stored as well, so colliders without an EnemyAI aren't
                    // searched again.
                    if (EnemyCache.Count > 256) EnemyCache.Clear();
                    cached = col.GetComponentInParent<EnemyAI>();
                    EnemyCache[col] = cached;
                }
                // A dead enemy falls through to the general scan instead of ending the search.
                if (cached != null && !cached.isEnemyDead)
                    return Fill(result, EnemyAbilities, cached.NetworkObjectId, cached);
            }

            // All layers, triggers included, nearest first; the first solid collider that
            // isn't a known target ends the search.
            int count = Physics.RaycastNonAlloc(cam.position, cam.forward, Buffer, Range, ~0,
                QueryTriggerInteraction.Collide);
            // Only the first count entries are valid; the rest of Buffer still holds hits from
            // earlier scans, and hits beyond 24 are dropped.
            if (count > 1) System.Array.Sort(Buffer, 0, count, ByDistance);
            for (int i = 0; i < count; i++)
            {
                Collider col = Buffer[i].collider;
                Info info = Classify(col);
                if (info.Kind != Kind.None && info.Comp != null)
                {
                    switch (info.Kind)
                    {
                        case Kind.Turret:
                        {
                            Turret comp = (Turret)info.Comp;
                            return Fill(result, TurretAbilities, comp.NetworkObjectId, comp, comp);
                        }
                        case Kind.Mine:
                        {
                            Landmine comp = (Landmine)info.Comp;
                            return Fill(result, MineAbilities, comp.NetworkObjectId, comp, null, comp);
                        }
                        case Kind.Player:
                        {
                            PlayerControllerB comp = (PlayerControllerB)info.Comp;
                            // The ghost's own body, uncontrolled slots and dead players are
                            // skipped; break leaves the switch, and the solid-collider check below
                            // still runs.
                            if (comp != self && comp.isPlayerControlled && !comp.isPlayerDead)
                                return Fill(result, PlayerAbilities, comp.NetworkObjectId, comp);
                            break;
                        }
                    }
                }
                if (!col.isTrigger) break; // solid geometry shadows anything behind it
            }
            return null;
        }

        // Reasons an ability can't apply to the target in its current state.
        private static string BlockReason(Target target, Ability ability)
        {
            // Enemies and players are never blocked. For a turret, berserk is checked before off,
            // so a berserk turret reports berserk. An exploded mine blocks both mine abilities,
            // while an inactive mine blocks only MineOff, so Detonate still works on a disabled
            // mine.
            if (target.Turret != null)
            {
                if (AbilityEffects.IsTurretBerserk(target.Turret)) return "Turret is berserk";
                if (!AbilityEffects.IsTurretActive(target.Turret)) return "Turret is off";
            }
            if (target.Mine != null)
            {
                if (AbilityEffects.IsMineExploded(target.Mine)) return "Landmine already exploded";
                if (ability.Type == AbilityType.MineOff && !AbilityEffects.IsMineActive(target.Mine)) return "Landmine is already off";
            }
            return null;
        }

        private static bool Pressed(Ability a, bool interactPressed, bool secondaryPressed)
            => a.UsesInteractKey ? interactPressed : secondaryPressed;

        private void Update()
        {
            // PerfMonitor.Frame is called only here, so it counts each frame once even though
            // LateUpdate is timed too.
            long t = PerfMonitor.Begin();
            UpdateInner();
            PerfMonitor.End(t);
            PerfMonitor.Frame();
        }

        private void UpdateInner()
        {
            // These ticks run before the readiness check, so they continue every frame even when
            // the player isn't a ghost.
            NetSync.Tick();
            GhostGlow.Tick();

            if (!GhostReady(out SpectatorCamController ghostCam, out PlayerControllerB player)) return;

            bool interactPressed = PoltergeistBridge.InteractPressed();
            bool secondaryPressed = PlusInputs.Instance.SecondaryInteraction.WasPressedThisFrame();
            // No raycast happens unless one of the two keys was pressed this frame.
            if (!interactPressed && !secondaryPressed) return;

            // A fresh raycast is used instead of the cached tip target, so the press acts on the
            // current aim even between scans.
            Target target = FindTarget(ghostCam, player, _pressTarget);
            if (target == null) return;

            // Array order decides ties: aiming at a turret with both keys pressed in one frame,
            // Pester Turret (interact) is found first and Anger Turret is skipped.
            foreach (Ability ability in target.Abilities)
            {
                if (!Pressed(ability, interactPressed, secondaryPressed)) continue;
                string blocked = BlockReason(target, ability);
                // A blocked ability only shows a tip and spends no power.
                if (blocked != null) HUDManager.Instance.DisplayTip("Can't Do That", blocked, true, false, "LC_Tip1");
                else TryUse(ability, ghostCam, target.NetId);
                break; // one key press triggers one ability, not one per shared key
            }
        }

        private void LateUpdate()
        {
            long t = PerfMonitor.Begin();
            LateUpdateInner();
            PerfMonitor.End(t);
        }

        private void LateUpdateInner()
        {
            // Leaving the ghost state drops the target and tip, so stale text never reappears when
            // the player becomes a ghost again.
            if (!GhostReady(out SpectatorCamController ghostCam, out PlayerControllerB player))
            {
                _cachedTarget = null;
                _ours = null;
                _sigAbilities = null;
                return;
            }

            // Unscaled time keeps the scan rate fixed even when the game's time scale changes.
            float time = Time.unscaledTime;
            if (time >= _nextScan)
            {
                _nextScan = time + ScanInterval;
                Transform cam = ghostCam.transform;
                Vector3 pos = cam.position;
                Vector3 forward = cam.forward;
                // Squared distance avoids a square root. A dot product below 0.99999 means a turn
                // of roughly a quarter degree. Since _scanForward starts as zero (dot 0), the
                // first scan always raycasts, and the 0.35s limit catches targets that move into
                // the view while the camera stays still.
                if ((pos - _scanPos).sqrMagnitude > 0.02f * 0.02f
                    || Vector3.Dot(forward, _scanForward) < 0.99999f
                    || time - _lastRaycast > 0.35f)
                {
                    _scanPos = pos;
                    _scanForward = forward;
                    _lastRaycast = time;
                    _cachedTarget = FindTarget(ghostCam, player, _scanTarget);
                }
                // Rebuilt on every scan tick even without a new raycast, because power and block
                // states change while the aim stays put.
                RebuildTip(ghostCam, _cachedTarget);
            }
            else if (_cachedTarget != null && _cachedTarget.Anchor == null)
            {
                _cachedTarget = null;
                _ours = null;
                _sigAbilities = null;
            }

            // Reapplied every frame rather than only after a rebuild, because the cursor tip text
            // can be set again in between; ApplyTip returns early when our text is already at the
            // end.
            if (_ours == null) return;
            ApplyTip(player);
        }

        private void RebuildTip(SpectatorCamController ghostCam, Target target)
        {
            if (target == null) { _ours = null; _sigAbilities = null; return; }
            Ability[] abilities = target.Abilities;
            // Starts as unchanged only when the same ability array is shown and text already
            // exists; any differing reason, cost or affordability then clears it.
            bool unchanged = (abilities == _sigAbilities) && _ours != null;
            for (int i = 0; i < abilities.Length; i++)
            {
                string blocked = BlockReason(target, abilities[i]);
                int cost = NetSync.CostOf(abilities[i].Type);
                bool afford = ghostCam.Power >= cost;
                _tmpReason[i] = blocked;
                _tmpCost[i] = cost;
                _tmpAfford[i] = afford;
                if (blocked != _sigReason[i] || cost != _sigCost[i] || afford != _sigAfford[i]) unchanged = false;
            }
            if (unchanged) return;
            _sigAbilities = abilities;
            _lines.Clear();
            for (int i = 0; i < abilities.Length; i++)
            {
                _sigReason[i] = _tmpReason[i];
                _sigCost[i] = _tmpCost[i];
                _sigAfford[i] = _tmpAfford[i];
                // A block reason wins, then lack of power, then the usable line. For example, with
                // key E and cost 10, the line reads "Pester Turret : [E] (10)".
                string line = _tmpReason[i]
                    ?? (!_tmpAfford[i] ? $"Not Enough Power ({_tmpCost[i]})"
                        : $"{abilities[i].Label} : [{abilities[i].KeyLabel}] ({_tmpCost[i]})");
                // An exploded mine gives "Landmine already exploded" for both abilities, and that
                // line appears only once.
                if (!_lines.Contains(line)) _lines.Add(line); // identical lines are shown once
            }
            _ours = string.Join("\n", _lines);
        }

        private void ApplyTip(PlayerControllerB player)
        {
            // Text already ending with ours needs no change; otherwise ours is appended to
            // whatever the tip currently shows.
            string existing = player.cursorTip.text;
            // Ordinal comparison matches the text exactly, whatever the culture settings.
            if (existing.EndsWith(_ours, System.StringComparison.Ordinal)) return;

            // With an empty tip, our text goes in alone, without a leading newline.
            if (existing.Length == 0)
            {
                player.cursorTip.text = _ours;
            }
            else
            {
                // The combined string is rebuilt only when either part changes, so a steady tip
                // doesn't allocate every frame.
                if (existing != _lastExisting || _ours != _lastOurs)
                {
                    _lastExisting = existing;
                    _lastOurs = _ours;
                    _lastCombined = existing + "\n" + _ours;
                }
                player.cursorTip.text = _lastCombined;
            }
        }

        /// <summary>
        /// Power is checked against the local camera value, then deducted locally right after the
        /// request is sent, without waiting for any reply.
        /// </summary>
        private void TryUse(Ability ability, SpectatorCamController ghostCam, ulong netId)
        {
            int cost = NetSync.CostOf(ability.Type);
            if (ghostCam.Power < cost)
            {
                HUDManager.Instance.DisplayTip("Not Enough Power", $"{ability.Label} costs {cost}", true, false, "LC_Tip1");
                return;
            }
            NetSync.RequestAbility(ability.Type, netId);
            PoltergeistBridge.Spend(ghostCam, cost);
        }
    }
}
