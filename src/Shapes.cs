using System;
using UnityEngine;

namespace LanneVik
{
    // The minimap's own little pictures, drawn in code into small textures so the mod ships no
    // image files. They are tinted white where they are used, so each keeps its colour here.
    internal static class Shapes
    {
        internal static readonly Color Blue = new Color(0.25f, 0.62f, 1f);     // the frame's edge
        internal static readonly Color BlueHi = new Color(0.55f, 0.82f, 1f);   // its brighter corners

        private static readonly Color32 Clear = new Color32(0, 0, 0, 0), White = new Color32(255, 255, 255, 255);

        // Points up; the map turns it by mapTurn - yaw.
        internal static readonly Sprite PlayerArrow = Draw((x, y) => Arrow(x, y) ? White : Clear);
        // Points right, toward +x; the map turns it by the angle of the way it shows.
        internal static readonly Sprite EdgeArrow = Draw((x, y) => Arrow(y, x) ? White : Clear);
        // A white ring round a dark middle, for the N.
        internal static readonly Sprite Ring = Draw((x, y) => !Disc(x, y, 0.95f) ? Clear : Disc(x, y, 0.72f) ? new Color32(0, 0, 0, 150) : White);
        internal static readonly Sprite Customer = Draw((x, y) => Disc(x, y, 0.9f) ? new Color32(80, 210, 120, 255) : Clear);
        internal static readonly Sprite Dealer = Draw((x, y) => Disc(x, y, 0.9f) ? new Color32(245, 170, 50, 255) : Clear);

        // A triangle along `along`: its tip at +1, its base at -0.9.
        private static bool Arrow(float across, float along)
        {
            return along >= -0.9f && Mathf.Abs(across) <= (1f - along) * 0.45f;
        }

        private static bool Disc(float x, float y, float r)
        {
            return x * x + y * y <= r * r;
        }

        // A 32 px square; x and y run from -1 to 1 across it, y upward as the texture's rows go.
        private static Sprite Draw(Func<float, float, Color32> paint)
        {
            const int n = 32;
            Color32[] px = new Color32[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                    px[j * n + i] = paint((i + 0.5f) / n * 2f - 1f, (j + 0.5f) / n * 2f - 1f);
            Texture2D tex = new Texture2D(n, n);
            tex.SetPixels32(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f));
        }
    }
}
