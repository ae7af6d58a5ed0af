using UnityEngine;

/// <summary>
/// Lightning-bolt icon over a broken lamp the player can work on. The bolt
/// fills its rect; LampInteraction sizes, places, pulses and tints it.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class BrokenLampMarker : UnityEngine.UI.MaskableGraphic
{
    // The bolt in fractions of the rect, x right and y up, clockwise from the top-left corner:
    // 2 and 5 are the inner notches of the zig-zag, 3 and 6 its side tips and 4 the bottom point.
    private static readonly Vector2[] Outline =
    {
        new(0.42f, 1f), new(0.86f, 1f), new(0.60f, 0.62f), new(0.90f, 0.62f),
        new(0.30f, 0f), new(0.46f, 0.46f), new(0.12f, 0.46f),
    };

    // The cut from notch 2 to notch 5 splits the bolt into two convex halves, fanned into five
    // clockwise triangles. None overlap, so a translucent tint stays even across the icon.
    private static readonly int[] Triangles = { 0, 1, 2, 0, 2, 5, 0, 5, 6, 2, 3, 4, 2, 4, 5 };

    protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper mesh)
    {
        mesh.Clear();

        Rect rect = GetPixelAdjustedRect();
        if (rect.width <= 0f || rect.height <= 0f)
        {
            return;
        }

        Color32 tint = color;
        foreach (Vector2 point in Outline)
        {
            Vector2 position = new(rect.x + point.x * rect.width, rect.y + point.y * rect.height);
            mesh.AddVert(position, tint, Vector2.zero);
        }

        for (int index = 0; index < Triangles.Length; index += 3)
        {
            mesh.AddTriangle(Triangles[index], Triangles[index + 1], Triangles[index + 2]);
        }
    }
}
