// Stand-in for the game's own types (Il2CppScheduleOne.*): plain holders of what the mod reads, filled by the
// scene builder (GameScene). A singleton takes its place when it is made, as the game's do when they wake.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Quests;
using Il2CppSystem.Collections.Generic;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne
{
    public static class GameInput
    {
        public static bool IsTyping;
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public Singleton() { Instance = (T)this; }

        public static T Instance { get; private set; }
    }

    public class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public PlayerSingleton() { Instance = (T)this; }

        public static T Instance { get; private set; }
    }
}

namespace Il2CppScheduleOne.Map
{
    // A linear map from the world's X and Z to the phone map's marker layer.
    public class MapPositionUtility : Singleton<MapPositionUtility>
    {
        public float Scale;

        public Vector2 GetMapPosition(Vector3 world) => new Vector2(world.x * Scale, world.z * Scale);
    }

    public class POI : MonoBehaviour
    {
        public bool UISetup, Rotate;
        public RectTransform UI, IconContainer;
        public string MainText;
    }

    public class NPCPoI : POI
    {
        public NPC NPC;
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour
    {
        public string FirstName;
        public NPCMovement Movement;
        public bool isInBuilding;
    }

    public class NPCMovement : MonoBehaviour
    {
        public Vector3 FootPosition => transform.position;
    }
}

namespace Il2CppScheduleOne.Economy
{
    public class Customer : MonoBehaviour
    {
        public static List<Customer> UnlockedCustomers;
        public NPC NPC;
    }

    public class Dealer : NPC
    {
        public static List<Dealer> AllPlayerDealers;
        public bool IsRecruited;
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static Player Local;
        public POI PoI;
        public bool IsInVehicle;
    }

    public class PlayerCamera : PlayerSingleton<PlayerCamera> { }
}

namespace Il2CppScheduleOne.Quests
{
    public enum EQuestState { Inactive, Active }

    public class Quest
    {
        public static List<Quest> ActiveQuests;
        public List<QuestEntry> Entries;
    }

    public class QuestEntry
    {
        public EQuestState State;
        public POI PoI;
    }
}

namespace Il2CppScheduleOne.UI
{
    public class HUD : Singleton<HUD>
    {
        public Canvas canvas;
        public TextMeshProUGUI selectedItemLabel;
    }
}

namespace Il2CppScheduleOne.UI.Phone.Map
{
    public class MapApp : PlayerSingleton<MapApp>
    {
        public Image BackgroundImage;
        public RectTransform PoIContainer;
        public Sprite MainMapSprite;
    }
}
