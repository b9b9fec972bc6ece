/*
 * Creates the mod's nine preference entries once, in OnInitializeMelon, and keeps them in static
 * fields so other code can read them without a Mod instance. Each entry starts at its default, or
 * at the value the cfg gives it. After that, every OnUpdate ticks the one MiniMap.
 * OnSceneWasUnloaded only destroys that map's objects, so the MiniMap itself lives across scenes.
 */
using System;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(LanneVik.Mod), "LanneVik", "1.0.0", "LanneVik")]

namespace LanneVik
{
    // Where MelonLoader starts the mod: the logger and the preferences, then the minimap, ticked
    // every frame and taken down when its scene goes.
    public class Mod : MelonMod
    {
        internal static MelonLogger.Instance Log;
        internal static MelonPreferences_Entry<KeyCode> Key;
        internal static MelonPreferences_Entry<bool> HideInMenus, Rotate, SelfTest;
        internal static MelonPreferences_Entry<string> Corner;
        internal static MelonPreferences_Entry<float> Size, BigSize, Meters, CarMeters;

        /// <summary>
        /// The single MiniMap for the mod's lifetime. It is made in OnInitializeMelon, so OnUpdate
        /// and OnSceneWasUnloaded must not run before that call.
        /// </summary>
        private MiniMap _map;

        public override void OnInitializeMelon()
        {
            Log = new MelonLogger.Instance("LanneVik");
            MelonPreferences_Category c = MelonPreferences.CreateCategory("LanneVik");
            Key = c.CreateEntry("Key", KeyCode.M, "Key", "Cycles the minimap: normal, big, hidden.");
            HideInMenus = c.CreateEntry("HideInMenus", true, "Hide in menus", "Shows the map only while the cursor is locked.");
            Rotate = c.CreateEntry("Rotate", true, "Rotate", "Turns the map with the camera, so the view is always up.");
            SelfTest = c.CreateEntry("SelfTest", false, "Self-test", "8 s after the map lines up, saves a screenshot and a list of every pin.");
            Corner = c.CreateEntry("Corner", "bottomleft", "Corner", "topleft, topright, bottomright or bottomleft.");
            Size = c.CreateEntry("Size", 240f, "Size", "Side of the map in px.");
            BigSize = c.CreateEntry("BigSize", 480f, "Big size", "Side of the big map in px.");
            Meters = c.CreateEntry("Meters", 120f, "Range", "Metres across the map on foot (at least 20).");
            CarMeters = c.CreateEntry("CarMeters", 300f, "Range in a vehicle", "Metres across the map in a vehicle (at least 20).");
            _map = new MiniMap();
        }

        public override void OnUpdate()
        {
            // A throwing tick is passed to Fail instead of escaping into MelonLoader on every
            // frame. The tests show that only the first three failures are logged and that enough
            // of them switch the map off for good.
            try { _map.Tick(); } catch (Exception e) { _map.Fail(e); }
        }

        // The map's objects belong to the scene; the next Tick builds them again.
        public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
            _map.Destroy();
        }
    }
}
