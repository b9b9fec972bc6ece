using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.UI.Phone.Map;
using UnityEngine;
using UnityEngine.UI;

namespace LanneVik;

internal partial class MapCalibration
{
    internal Texture Texture;
    internal Rect Uv;
    internal float X0;
    internal float X1;
    internal float Z0;
    internal float Z1;
    internal string Info;

    /// <summary>
    ///     Worked out from the phone's map app at runtime: which slice of the map
    ///     picture belongs under which point of game-world co-ordinates, and how
    ///     many pixels of the picture are one metre. Null if it can't work that out.
    /// </summary>
    internal static MapCalibration TryMake(out string why)
    {
        why = null;

        MapPositionUtility util = Singleton<MapPositionUtility>.Instance;
        if (util == null)
        {
            why = "no map position helper yet";
            return null;
        }

        MapApp app = PlayerSingleton<MapApp>.Instance;
        if (app == null)
        {
            why = "phone map not loaded yet";
            return null;
        }

        Image bg = app.BackgroundImage;
        RectTransform layer = app.PoIContainer;
        if (bg == null || layer == null)
        {
            why = "phone map parts missing";
            return null;
        }

        Sprite sprite = bg.sprite != null ? bg.sprite : app.MainMapSprite;
        if (sprite == null || sprite.texture == null)
        {
            why = "no map picture";
            return null;
        }

        // The anchor the game uses for map points.
        Vector2 anchor = new(0.5f, 0.5f);
        // The first point-anchored marker (min equals max) decides the anchor. Without one, the
        // centre is kept.
        for (int i = 0; i < layer.childCount; i++)
        {
            RectTransform child = layer.GetChild(i).TryCast<RectTransform>();
            if (child != null && child.anchorMin == child.anchorMax)
            {
                anchor = child.anchorMin;
                break;
            }
        }

        RectTransform bgRt = bg.rectTransform;

        Vector2 Norm(Vector3 world) // where a world position sits on the picture, 0..1
        {
            Vector2 offset = util.GetMapPosition(world);
            Rect lr = layer.rect;
            Vector3 local = new(
                Mathf.Lerp(lr.xMin, lr.xMax, anchor.x) + offset.x,
                Mathf.Lerp(lr.yMin, lr.yMax, anchor.y) + offset.y,
                0f);
            Vector3 inPic = Between(layer, bgRt, local);
            Rect r = bgRt.rect;
            return new Vector2((inPic.x - r.xMin) / r.width, (inPic.y - r.yMin) / r.height);
        }

        Vector2 origin = Norm(Vector3.zero);
        // Sampling 100 m and dividing keeps float error small compared to a 1 m step.
        Vector2 xStep = (Norm(new Vector3(100f, 0f, 0f)) - origin) / 100f; // per metre in X
        Vector2 zStep = (Norm(new Vector3(0f, 0f, 100f)) - origin) / 100f; // per metre in Z
        // A near-zero step would make the edge values below divide by almost nothing. NaN or
        // infinity shows up while the layout rects still have no size.
        if (!Ok(origin) || !Ok(xStep) || !Ok(zStep) ||
            Mathf.Abs(xStep.x) < 1e-7f || Mathf.Abs(zStep.y) < 1e-7f)
        {
            why = "phone map layout not ready";
            return null;
        }

        // X0..X1 and Z0..Z1 are the world positions at the picture's edges (0 and 1). Only xStep.x
        // and zStep.y are used, so any turn is ignored. For example, origin.x 0.5 and xStep.x
        // 0.001 give X -500..500.
        MapCalibration c = new()
        {
            Texture = sprite.texture,
            X0 = -origin.x / xStep.x,
            X1 = (1f - origin.x) / xStep.x,
            Z0 = -origin.y / zStep.y,
            Z1 = (1f - origin.y) / zStep.y
        };

        Rect tr = sprite.textureRect;
        float texW = sprite.texture.width;
        float texH = sprite.texture.height;
        // The sprite may be one slice of a larger texture.
        c.Uv = new Rect(tr.x / texW, tr.y / texH, tr.width / texW, tr.height / texH);

        // This is 0 when the world axes run straight along the picture. It grows as cross terms
        // appear.
        float skew = (Mathf.Abs(xStep.y) + Mathf.Abs(zStep.x)) / (Mathf.Abs(xStep.x) + Mathf.Abs(zStep.y));
        // The pixels-per-metre figure is the picture fraction per metre times the sprite's pixel
        // width.
        c.Info = $"picture {(int)texW}x{(int)texH}, world X {c.X0:0}..{c.X1:0} m, Z {c.Z0:0}..{c.Z1:0} m, {Mathf.Abs(xStep.x) * tr.width:0.00} px per m, turn {skew:0.000}, anchor {anchor}";
        if (skew > 0.02f)
            c.Info += " (WARNING: the map picture is turned; markers may be off)";

        return c;
    }

    // The point `local` in the local space of `from`, carried through the world into the local space of `to`.
    private static Vector3 Between(RectTransform from, RectTransform to, Vector3 local)
    {
        return to.InverseTransformPoint(from.TransformPoint(local));
    }

    private static bool Ok(Vector2 v)
    {
        return !float.IsNaN(v.x) && !float.IsNaN(v.y) &&
               !float.IsInfinity(v.x) && !float.IsInfinity(v.y);
    }
}
