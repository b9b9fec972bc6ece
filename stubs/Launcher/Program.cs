// Stand-in for MelonLoader and the game: loads the scene, starts the mod found through its MelonInfo, plays
// 20 s of frames while the player walks (pressing M, the map key, at 10, 12 and 14 s), unloads and loads the
// scene once and plays 5 s more. Preferences come from UserData/MelonPreferences.cfg under this folder.
using System;
using System.Reflection;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using Stubs;
using UnityEngine;

MelonInfoAttribute info = Assembly.Load("LanneVik").GetCustomAttribute<MelonInfoAttribute>();
MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
Console.WriteLine($"Loaded {info.Name} {info.Version}");
GameScene.Load();
mod.OnInitializeMelon();
int frame = 0;
GameScene.Run(mod, 20f, () =>
{
    Transform me = Player.Local.transform;
    me.position = me.position + new Vector3(1f, 0f, 1.5f) * Time.unscaledDeltaTime;
    me.eulerAngles = me.eulerAngles + new Vector3(0f, 6f * Time.unscaledDeltaTime, 0f);
    if (++frame is 300 or 360 or 420) Input.Down.Add(KeyCode.M);
});
Console.WriteLine("Scene unloaded");
GameScene.Unload();
mod.OnSceneWasUnloaded(0, "Main");
GameScene.Load();
GameScene.Run(mod, 5f);
