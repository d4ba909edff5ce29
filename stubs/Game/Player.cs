// Stand-in for the game's own classes, written from the plug-in's calls: the player
// (GameNetcodeStuff.PlayerControllerB: its rig, state, damage and movement through its
// CharacterController), the local player's network manager (GameNetworkManager), the player's
// settings (IngamePlayerSettings) and the causes of death.
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath
{
    Unknown,
    Blast,
}

/// <summary>
/// Knows which player is this machine's own.
/// </summary>
public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }
}

/// <summary>
/// The player's settings.
/// </summary>
public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;

    /// <summary>
    /// Inverts the turning of the look input.
    /// </summary>
    public bool flipCamera;

    private void Awake()
    {
        Instance = this;
    }
}

namespace GameNetcodeStuff
{
    /// <summary>
    /// A player. A host drives one by setting moveInput and lookInput; Update walks and turns
    /// it through its CharacterController, with gravity building a fall speed that landing
    /// resets.
    /// </summary>
    public class PlayerControllerB : NetworkBehaviour
    {
        private const float Gravity = 9.81f;
        private const float MaxFallSpeed = 50f;
        // Kept pressing down while grounded, so the controller stays in touch with the floor.
        private const float GroundedFallSpeed = 1f;
        // How far below the feet a floor still counts as near.
        private const float NearGroundDistance = 0.5f;

        public string playerUsername = "Player";
        public int health = 100;

        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public bool isClimbingLadder;
        /// <summary>
        /// In the air with no floor near below, as Update last found.
        /// </summary>
        public bool isFalling;

        /// <summary>
        /// Who a dead player watches.
        /// </summary>
        public PlayerControllerB spectatedPlayerScript;

        // The rig.
        public CharacterController thisController;
        public Animator playerBodyAnimator;
        public SkinnedMeshRenderer thisPlayerModel;
        public Transform meshContainer;
        public Camera gameplayCamera;

        /// <summary>
        /// Walking input: x strafes right, y walks forward, each -1 to 1.
        /// </summary>
        public Vector2 moveInput;
        /// <summary>
        /// Turning input in degrees per second, clockwise seen from above.
        /// </summary>
        public float lookInput;
        public float movementSpeed = 4.5f;
        /// <summary>
        /// Vertical speed in metres per second; negative is down.
        /// </summary>
        public float fallValue;

        /// <summary>
        /// Turns, walks, and falls or stays on the floor.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (!isPlayerControlled || isPlayerDead || thisController == null)
                return;

            float turn = lookInput * Time.deltaTime;
            if (IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.flipCamera)
                turn = -turn;
            transform.rotation = Quaternion.AngleAxis(turn, new Vector3(0f, 1f, 0f)) * transform.rotation;

            if (thisController.isGrounded)
                fallValue = -GroundedFallSpeed;
            else if (!isClimbingLadder)
                fallValue = Mathf.Max(fallValue - Gravity * Time.deltaTime, -MaxFallSpeed);
            isFalling = !thisController.isGrounded && !IsPlayerNearGround();

            Vector3 walk = (transform.forward * moveInput.y + transform.right * moveInput.x) * movementSpeed;
            thisController.Move(new Vector3(walk.x, isClimbingLadder ? 0f : fallValue, walk.z) * Time.deltaTime);
        }

        /// <summary>
        /// A floor of the building within NearGroundDistance below the feet.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsPlayerNearGround()
        {
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            return Physics.Raycast(transform.position + new Vector3(0f, 0.1f, 0f), new Vector3(0f, -1f, 0f),
                NearGroundDistance + 0.1f, mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Takes damageNumber off health; at zero the player dies and, watching the first other
        /// living player, spectates.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true,
            CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false,
            Vector3 force = default)
        {
            if (!isPlayerControlled || isPlayerDead)
                return;
            health = Mathf.Max(0, health - damageNumber);
            if (health > 0)
                return;
            isPlayerDead = true;
            StartOfRound round = StartOfRound.Instance;
            if (round != null)
                spectatedPlayerScript = round.allPlayerScripts.FirstOrDefault(p =>
                    p != null && p != this && p.isPlayerControlled && !p.isPlayerDead);
        }
    }
}
