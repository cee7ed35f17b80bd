// Stand-in for the game's own types: the members the mod reads, as plain fields, and no game logic
// or networking. The host builds the round and sets these fields as the game would.
using TMPro;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public GameNetcodeStuff.PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public Camera spectateCamera;
    public bool overrideSpectateCamera;
    public bool allPlayersDead;
    public GameNetcodeStuff.PlayerControllerB[] allPlayerScripts;
    public int collidersAndRoomMask;
    public Collider shipBounds;

    private void Awake() => Instance = this;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    public Transform SpectateBoxesContainer;
    public TextMeshProUGUI spectatingPlayerText;
    public TextMeshProUGUI spectatorTipText;

    /// <summary>The state last given to SetNearDepthOfFieldEnabled.</summary>
    public bool nearDepthOfFieldEnabled { get; private set; }

    private void Start() => Instance = this;

    public void SetNearDepthOfFieldEnabled(bool enabled) => nearDepthOfFieldEnabled = enabled;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class DeadBodyInfo : MonoBehaviour
{
    public Rigidbody[] bodyParts;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        /// <summary>The object that holds the one audio listener.</summary>
        public static GameObject audioListenerObject;

        public bool isPlayerDead;
        public bool isPlayerControlled;
        public string playerUsername;
        public PlayerControllerB spectatedPlayerScript;
        public DeadBodyInfo deadBody;
        public Transform[] bodyParts;
        public Transform playerEye;
        public Camera gameplayCamera;
        public QuickMenuManager quickMenuManager;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool inSpecialMenu;
        public float isInGameOverAnimation;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;

        public void ChangeAudioListenerToObject(GameObject addToObject) => audioListenerObject = addToObject;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
    }
}
