/*
 * Xunit tests that drive the mod through whole frames of a scene built by GameScene. They judge it
 * only by what it leaves behind: lines in the captured console output, the objects under its
 * LanneVik canvas, the self-test file and the screenshot requests. Each test instance loads a
 * fresh scene and runs OnInitializeMelon, which makes new preference entries, so a value changed
 * in one test does not reach the next. Console, Mod's fields and the stubs' static lists are
 * shared by every test, which is why the assembly turns parallel runs off.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Map;
using Il2CppTMPro;
using LanneVik;
using MelonLoader;
using MelonLoader.Utils;
using Stubs;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test loads a fresh scene and drives the mod as MelonLoader does; the map is 240 px across 120 m, so 2 px a metre.
public class MiniMapTests
{
    private readonly StringWriter _log = new StringWriter();
    private readonly Mod _mod = new Mod();
    private GameObject _root;

    public MiniMapTests()
    {
        // The stub logger writes to Console, so every Msg, Warning and Error line of this test
        // lands in _log.
        Console.SetOut(_log);
        GameScene.Load();
        _mod.OnInitializeMelon();
    }

    private string Log => _log.ToString();
    private int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;
    private void Run(float seconds) => GameScene.Run(_mod, seconds);

    private void Build()
    {
        Run(0.1f);
        // The mod's root object is the canvas named LanneVik. Single makes the test throw if the
        // build made none or more than one.
        _root = Find<Canvas>("LanneVik").gameObject;
    }

    private void Press()
    {
        // The configured key is read from the entry, so a test that changes Mod.Key still presses
        // the right one.
        Input.Down.Add(Mod.Key.Value);
        Run(1f / 30f);
    }

    private static T Find<T>(string name) where T : Component =>
        Object.FindObjectsOfType(Il2CppType.Of<T>()).Cast<T>().Single(c => c.gameObject.name == name);

    /// <summary>
    /// includeInactive is true so that parts can still be found while the root or a pin is hidden.
    /// </summary>
    private RectTransform Part(string name) => _root.GetComponentsInChildren<RectTransform>(true).First(r => r.gameObject.name == name);

    private RectTransform[] Pins()
    {
        Transform pins = Part("Pins");
        return Enumerable.Range(0, pins.childCount).Select(i => (RectTransform)pins.GetChild(i)).ToArray();
    }

    /// <summary>
    /// Pins are matched by anchored position within 0.1 px, and Single throws if no pin or two pins
    /// sit there.
    /// </summary>
    private RectTransform PinAt(float x, float y) => Pins().Single(p => (p.anchoredPosition - new Vector2(x, y)).magnitude < 0.1f);

    [Fact]
    public void Start_MelonInfoModBuildsAndLinesUpOnItsFirstUpdates()
    {
        MelonInfoAttribute info = typeof(Mod).Assembly.GetCustomAttribute<MelonInfoAttribute>();
        // The mod is created through the type named by MelonInfo, as a loader would do, rather
        // than by using _mod.
        MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        mod.OnInitializeMelon();
        GameScene.Run(mod, 0.1f);
        Assert.Contains("Minimap built (bottomleft, 240 px).", Log);
        Assert.Contains("Map ready: picture 128x64, world X -1000..1000 m, Z -1000..1000 m", Log);
    }

    [Theory]
    [InlineData(true, 1f)]
    [InlineData(false, 0.5f)]
    public void Build_OwnCanvasCopiesTheHudsOrTakesTheDefault(bool hudScaler, float match)
    {
        // With the HUD's scaler present, its match of 1 is expected on the copy. Without it, the
        // build falls back to 0.5.
        if (!hudScaler) Object.Destroy(Singleton<HUD>.Instance.canvas.GetComponent<CanvasScaler>());
        Build();
        CanvasScaler scaler = _root.GetComponent<CanvasScaler>();
        Assert.Equal(10, _root.GetComponent<Canvas>().sortingOrder);
        Assert.Equal(match, scaler.matchWidthOrHeight);
        Assert.Equal(new Vector2(1920f, 1080f), scaler.referenceResolution);
        Assert.Equal(new Vector2(240f, 240f), Part("Frame").sizeDelta);
    }

    [Theory]
    [InlineData("topleft", 0f, 1f, 24f, -40f)]
    [InlineData(" TopRight", 1f, 1f, -24f, -40f)]
    [InlineData("bottomright", 1f, 0f, -24f, 40f)]
    [InlineData("middle", 0f, 0f, 24f, 40f)]
    public void Build_PlacesTheFrameInItsCorner(string corner, float ax, float ay, float x, float y)
    {
        // " TopRight" shows that the value is trimmed and read without regard to case. "middle",
        // which names no corner, ends with bottom-left anchors. The 24 px and 40 px insets always
        // take the sign that points inward.
        Mod.Corner.Value = corner;
        Build();
        Assert.Equal(new Vector2(ax, ay), Part("Frame").anchorMin);
        Assert.Equal(new Vector2(x, y), Part("Frame").anchoredPosition);
    }

    [Fact]
    public void LineUp_GoesThroughAnOffsetScaledMarkerLayer()
    {
        RectTransform layer = PlayerSingleton<MapApp>.Instance.PoIContainer;
        layer.localScale = new Vector3(2f, 2f, 1f);
        layer.localPosition = new Vector3(50f, -30f, 0f);
        Singleton<MapPositionUtility>.Instance.Scale = 0.25f;
        Build();
        // The layer's offset is divided by 2 × 0.25 px a metre. So +50 px is 100 m and moves X
        // from -1000..1000 to -1100..900, and -30 px is 60 m and moves Z to -940..1060.
        Assert.Contains("Map ready: picture 128x64, world X -1100..900 m, Z -940..1060 m", Log);
        RawImage picture = Part("Picture").GetComponent<RawImage>();
        Assert.Equal(new Rect(0f, 0f, 0.5f, 1f), picture.uvRect);
        Assert.Equal(1f, picture.color.a);
    }

    [Theory]
    [InlineData("no map position helper yet")]
    [InlineData("phone map not loaded yet")]
    [InlineData("phone map parts missing")]
    [InlineData("no map picture")]
    [InlineData("phone map layout not ready")]
    public void LineUp_WaitsAndSaysWhyOnce(string why)
    {
        // Each case removes one thing the line-up needs; the default case gives the map picture a
        // zero size.
        MapApp app = PlayerSingleton<MapApp>.Instance;
        switch (why)
        {
            case "no map position helper yet": Object.Destroy(Singleton<MapPositionUtility>.Instance.gameObject); break;
            case "phone map not loaded yet": Object.Destroy(app.gameObject); break;
            case "phone map parts missing": app.PoIContainer = null; break;
            case "no map picture": app.BackgroundImage.sprite = app.MainMapSprite = null; break;
            default: app.BackgroundImage.rectTransform.sizeDelta = Vector2.zero; break;
        }
        Build();
        Run(3f);
        // Three seconds are many frames of waiting, so a count of exactly one shows the reason is
        // logged once, not on every frame. The picture stays fully transparent meanwhile.
        Assert.Equal(1, Count("Waiting for the map: " + why));
        Assert.Equal(0f, Part("Picture").GetComponent<RawImage>().color.a);
    }

    [Fact]
    public void Key_CyclesNormalBigHiddenButNotWhileTyping()
    {
        Build();
        GameInput.IsTyping = true;
        // This press happens while typing, so it must be ignored. The three presses that follow
        // cycle the map from 240 px to 480 px, then hidden, then back to 240 px.
        Press();
        Assert.Equal(240f, Part("Frame").sizeDelta.x);
        GameInput.IsTyping = false;
        Press();
        Assert.Equal(480f, Part("Frame").sizeDelta.x);
        Press();
        Assert.False(_root.activeSelf);
        Press();
        Assert.True(_root.activeSelf);
        Assert.Equal(240f, Part("Frame").sizeDelta.x);
    }

    [Fact]
    public void Shown_OnlyWithTheHudAndALockedCursor()
    {
        Build();
        Canvas hud = Singleton<HUD>.Instance.canvas;
        hud.enabled = false;
        Run(0.1f);
        Assert.False(_root.activeSelf);
        hud.enabled = true;
        Cursor.lockState = CursorLockMode.None;
        Run(0.1f);
        Assert.False(_root.activeSelf);
        Mod.HideInMenus.Value = false;
        Run(0.1f);
        Assert.True(_root.activeSelf);
    }

    [Fact]
    public void Draw_CentresThePlayerTurnsWithTheCameraAndEasesTheRange()
    {
        Transform me = Player.Local.transform;
        me.position = new Vector3(100f, 0f, 50f);
        me.eulerAngles = new Vector3(0f, 60f, 0f);
        PlayerSingleton<PlayerCamera>.Instance.transform.localEulerAngles = new Vector3(0f, 30f, 0f);
        Build();
        // At 2 px a metre, the player at X 100 m and Z 50 m puts the picture at -200 and -100. The
        // layer's 90° is the player's 60° plus the camera's 30°.
        Assert.Equal(-200f, Part("Picture").localPosition.x, 2);
        Assert.Equal(-100f, Part("Picture").localPosition.y, 2);
        Assert.Equal(90f, Part("MapLayer").localEulerAngles.z);
        Assert.Equal(30f, Part("You").localEulerAngles.z);
        Assert.Equal(-108f, Part("North").anchoredPosition.x, 2);
        Assert.Equal(0f, Part("North").anchoredPosition.y, 2);

        Player.Local.IsInVehicle = true;
        Run(1f / 30f);
        // The vehicle range of 300 m over 240 px is 0.8 px a metre, so the 2000 m wide world
        // shrinks to 1600 px from 4000 px on foot. After one frame the size lies strictly between
        // the two, and after 5 s it has reached 1600 px.
        Assert.InRange(Part("Picture").sizeDelta.x, 1601f, 3999f);
        Run(5f);
        Assert.Equal(1600f, Part("Picture").sizeDelta.x, 0);
    }

    [Fact]
    public void Draw_NeverShowsLessThan20m()
    {
        Mod.Meters.Value = 5f;
        Build();
        // 5 m is raised to 20 m, which gives 240 / 20 = 12 px a metre, and 2000 m × 12 = 24000 px.
        Assert.Equal(24000f, Part("Picture").sizeDelta.x, 0);
    }

    [Fact]
    public void People_CustomersBehindDealersSeeThroughInsideAndNotTwice()
    {
        Build();
        // Sibling order puts the customers first, before the dealer and the map markers. The
        // dealer's pin is labelled "D", and the customer at (-40, 20) is drawn at 0.45 alpha while
        // the one at (20, 10) is opaque.
        Assert.Equal("Customer,Customer,Customer,Dealer,Marker,Marker,Marker", string.Join(",", Pins().Select(p => p.gameObject.name)));
        Assert.Equal("D", Pins()[3].GetComponentsInChildren<TextMeshProUGUI>(true)[0].text);
        Assert.Equal(0.45f, PinAt(-40f, 20f).GetComponentsInChildren<Image>(true)[0].color.a);
        Assert.Equal(1f, PinAt(20f, 10f).GetComponentsInChildren<Image>(true)[0].color.a);
    }

    [Fact]
    public void Markers_CopiedTurnedKeptInSyncAndGoneWithTheirPoi()
    {
        Build();
        POI shop = Find<POI>("Shop");
        Image source = shop.IconContainer.GetComponentsInChildren<Image>(true)[0];
        RectTransform pin = PinAt(40f, 40f);
        Image copy = pin.GetComponentsInChildren<Image>(true)[0];
        Assert.Same(source.sprite, copy.sprite);
        Assert.NotSame(source, copy);
        // The copied icon shares the source's sprite but is a separate Image, and its holder is
        // turned to -45°.
        Assert.Equal(-45f, pin.GetChild(0).localEulerAngles.z);

        source.color = new Color(1f, 0f, 0f);
        Run(1f);
        Assert.Equal(source.color, copy.color);
        Object.Destroy(shop.gameObject);
        Run(1f);
        // The test compares with == rather than by reference, because a destroyed pin compares
        // equal to null through Unity's operator.
        Assert.True(pin == null);
    }

    [Fact]
    public void Markers_CopiedAgainWhenTheirPictureCountChanges()
    {
        Build();
        RectTransform badge = new GameObject("Badge").AddComponent<RectTransform>();
        badge.SetParent(Find<POI>("Shop").IconContainer, false);
        badge.gameObject.AddComponent<Image>();
        Run(1f);
        // Adding a second Image under the Shop's icon container must, one second later, give the
        // pin's first child two Images.
        Assert.Equal(2, PinAt(40f, 40f).GetChild(0).GetComponentsInChildren<Image>(true).Length);
    }

    [Fact]
    public void Missions_StayAtTheEdgeWithDistanceOtherFarPinsHide()
    {
        Build();
        RectTransform drop = PinAt(0f, 97f);
        Assert.True(drop.GetChild(1).gameObject.activeSelf);
        Assert.Equal(90f, drop.GetChild(1).localEulerAngles.z, 2);
        // The mission pin sits at (0, 97) px with its second child shown at 90° and a "300 m"
        // label. Exactly one pin in the whole list is hidden.
        Assert.Equal("300 m", drop.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text);
        Assert.Single(Pins(), p => !p.gameObject.activeSelf);
    }

    [Fact]
    public void Counts_LoggedWhenTheyChangeAtMostOnceAMinute()
    {
        Build();
        Assert.Contains("Showing 3 customers, 1 dealers, 3 map markers (1 missions/deals).", Log);
        Find<Dealer>("Eve").IsRecruited = true;
        Run(30f);
        // Eve's recruitment changes the dealer count, but 30 s later there is still only one
        // "Showing" line. The new line with 2 dealers appears only after 61 s in total.
        Assert.Equal(1, Count("Showing"));
        Run(31f);
        Assert.Contains("Showing 3 customers, 2 dealers, 3 map markers (1 missions/deals).", Log);
    }

    [Fact]
    public void SelfTest_OneShotAndAListOfEveryPin8sAfterTheLineUp()
    {
        string file = Path.Combine(MelonEnvironment.UserDataDirectory, "LanneVik", "selftest.txt");
        if (File.Exists(file)) File.Delete(file);
        Mod.SelfTest.Value = true;
        Build();
        Run(7.5f);
        // Build ran 0.1 s, so 7.6 s have passed here and no file exists yet. The next 10 s bring
        // the total to 17.6 s, past 8 s, and exactly one screenshot request must exist then.
        Assert.False(File.Exists(file));
        Run(10f);
        string text = File.ReadAllText(file);
        Assert.Single(ScreenCapture.Requests);
        Assert.Contains("calibration: picture 128x64", text);
        Assert.Contains("customer Bo at (-40.00, 20.00)", text);
        Assert.Contains("dealer Dan", text);
        Assert.Contains("marker Motel 'Motel' at (0.00, 0.00) (off the map)", text);
        Assert.Contains("marker Drop 'Drop' [mission] at (0.00, 97.00)", text);
    }

    [Fact]
    public void Problems_FirstThreeLoggedAndAfter300TheMapStaysOff()
    {
        Build();
        Mod.Meters = null;
        Run(10f);
        // Setting the entry to null makes every read of Mod.Meters.Value throw, and the test
        // relies on that to keep the ticks failing. Only three "Minimap problem" lines may appear,
        // the root must be destroyed, and another second must not build the map again.
        Assert.Equal(3, Count("Minimap problem"));
        Assert.Contains("Minimap turned itself off", Log);
        Assert.True(_root == null);
        Run(1f);
        Assert.Equal(1, Count("Minimap built"));
    }

    [Fact]
    public void SceneChange_RebuildsAndLinesUpTheNewPicture()
    {
        Build();
        GameScene.Unload();
        // The calls run in the order MelonLoader sees them: the scene goes, the mod is told, then
        // the new scene loads. The rebuilt picture must then show the new scene's map texture at
        // full alpha.
        _mod.OnSceneWasUnloaded(0, "Main");
        GameScene.Load();
        Build();
        Run(2f);
        Assert.Equal(2, Count("Map ready"));
        RawImage picture = Part("Picture").GetComponent<RawImage>();
        Assert.Same(PlayerSingleton<MapApp>.Instance.MainMapSprite.texture, picture.texture);
        Assert.Equal(1f, picture.color.a);
    }
}
