// The game's scene, made small, for the launcher and the tests: the HUD, the phone's map app with its picture and
// marker layer, the map position helper, the local player with its own marker and camera, customers, dealers, map
// markers and one active quest. Run plays frames at 30 a second, as the game's loop would.
using System;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Map;
using Il2CppSystem.Collections.Generic;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Stubs
{
    public static class GameScene
    {
        private static RectTransform _layer;
        private static Sprite _icon;

        // Unloads what is there, then makes the scene: the picture is 1000 px at 0.5 px a metre, so the world
        // runs from -1000 to 1000 m on both axes.
        public static void Load()
        {
            Unload();
            Cursor.lockState = CursorLockMode.Locked;
            GameInput.IsTyping = false;
            ScreenCapture.Requests.Clear();

            HUD hud = new GameObject("HUD").AddComponent<HUD>();
            hud.canvas = hud.gameObject.AddComponent<Canvas>();
            hud.canvas.sortingOrder = 10;
            CanvasScaler scaler = hud.gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;
            hud.selectedItemLabel = Ui("ItemLabel", hud.transform, 200f).gameObject.AddComponent<TextMeshProUGUI>();
            hud.selectedItemLabel.font = new TMP_FontAsset { name = "HudFont" };

            MapApp app = new GameObject("MapApp").AddComponent<MapApp>();
            app.MainMapSprite = Sprite.Create(new Texture2D(128, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            _icon = Sprite.Create(new Texture2D(16, 16), new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
            app.BackgroundImage = Ui("Background", app.transform, 1000f).gameObject.AddComponent<Image>();
            app.BackgroundImage.sprite = app.MainMapSprite;
            app.PoIContainer = _layer = Ui("PoIContainer", app.BackgroundImage.transform, 0f);
            _layer.anchorMin = Vector2.zero;
            _layer.anchorMax = Vector2.one;
            new GameObject("MapPositionUtility").AddComponent<MapPositionUtility>().Scale = 0.5f;

            Player.Local = Place("Player", 0f, 0f).AddComponent<Player>();
            Player.Local.PoI = Marker<POI>(Player.Local.gameObject);
            new GameObject("Camera").AddComponent<PlayerCamera>().transform.SetParent(Player.Local.transform, false);

            Customer.UnlockedCustomers = new List<Customer>();
            Unlock(Person<NPC>("Ana", 10f, 5f));
            Unlock(Person<NPC>("Bo", -20f, 10f)).isInBuilding = true;
            NPC cy = Unlock(Person<NPC>("Cy", 15f, -25f));
            Marker<NPCPoI>(cy.gameObject).NPC = cy;
            Dealer.AllPlayerDealers = new List<Dealer> { Person<Dealer>("Dan", -5f, -15f), Person<Dealer>("Eve", 30f, 30f) };
            Dealer.AllPlayerDealers[0].IsRecruited = true;

            POI shop = Marker<POI>(Place("Shop", 20f, 20f));
            shop.Rotate = true;
            shop.transform.eulerAngles = new Vector3(0f, 45f, 0f);
            Marker<POI>(Place("Motel", 400f, 0f));
            Marker<POI>(Place("Old", 5f, 5f)).enabled = false;
            QuestEntry entry = new QuestEntry { State = EQuestState.Active, PoI = Marker<POI>(Place("Drop", 0f, 300f)) };
            Quest.ActiveQuests = new List<Quest> { new Quest { Entries = new List<QuestEntry> { entry } } };
        }

        // Everything in the scene is destroyed, the mod's own objects too.
        public static void Unload()
        {
            foreach (GameObject go in GameObject.All.ToArray()) Object.Destroy(go);
        }

        // Frames at 30 a second for this long; `each` runs before each frame, the keys pressed are let go after it.
        public static void Run(MelonMod mod, float seconds, Action each = null)
        {
            for (int i = 0; i < (int)Math.Round(seconds * 30f); i++)
            {
                each?.Invoke();
                Time.unscaledDeltaTime = 1f / 30f;
                Time.unscaledTime += Time.unscaledDeltaTime;
                mod.OnUpdate();
                Input.Down.Clear();
            }
        }

        private static RectTransform Ui(string name, Transform parent, float size)
        {
            RectTransform rt = new GameObject(name).AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(size, size);
            return rt;
        }

        private static GameObject Place(string name, float x, float z)
        {
            GameObject go = new GameObject(name);
            go.transform.position = new Vector3(x, 0f, z);
            return go;
        }

        private static T Person<T>(string name, float x, float z) where T : NPC, new()
        {
            T npc = Place(name, x, z).AddComponent<T>();
            npc.FirstName = name;
            npc.Movement = npc.gameObject.AddComponent<NPCMovement>();
            return npc;
        }

        private static NPC Unlock(NPC npc)
        {
            Customer customer = npc.gameObject.AddComponent<Customer>();
            customer.NPC = npc;
            Customer.UnlockedCustomers.Add(customer);
            return npc;
        }

        // A marker whose picture sits in the phone map's marker layer, anchored at the middle as the game's are.
        private static T Marker<T>(GameObject go) where T : POI, new()
        {
            T poi = go.AddComponent<T>();
            poi.MainText = go.name;
            poi.UI = Ui(go.name, _layer, 30f);
            poi.IconContainer = Ui("IconContainer", poi.UI, 30f);
            Ui("Image", poi.IconContainer, 30f).gameObject.AddComponent<Image>().sprite = _icon;
            poi.UISetup = true;
            return poi;
        }
    }
}
