/*
 * Draws a circle on a UI canvas as stacked rings of 64 vertices. Each ring is joined by triangles
 * to the ring added just before it. A filled circle is a center fan plus a soft transparent rim.
 * An outline is a solid band with transparent rings feathered on both edges. The Filled and
 * Thickness setters mark the vertices dirty only when their value changes, which makes the UI
 * system call OnPopulateMesh again.
 */
using UnityEngine;

/// <summary>
/// Tiny anti-aliased screen circle. The owning object sizes its rect and
/// chooses an outline or filled state; no texture or sprite asset is needed.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class InteractionReticle : UnityEngine.UI.MaskableGraphic
{
    private const int Segments = 64;
    private const float MaxFeather = 0.4f;
    /// <summary>
    /// The 64 unit vectors are computed once and shared by every ring of every instance.
    /// </summary>
    private static readonly Vector2[] Directions = CreateDirections();

    [SerializeField] private bool filled;
    [SerializeField, Min(0.01f)] private float thickness = 1f;

    public bool Filled
    {
        get => filled;
        set
        {
            if (filled == value)
            {
                return;
            }

            filled = value;
            SetVerticesDirty();
        }
    }

    public float Thickness
    {
        get => thickness;
        set
        {
            value = Mathf.Max(0.01f, value);
            if (Mathf.Approximately(thickness, value))
            {
                return;
            }

            thickness = value;
            SetVerticesDirty();
        }
    }

    protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper mesh)
    {
        mesh.Clear();

        Rect rect = GetPixelAdjustedRect();
        // Leaves MaxFeather of margin so the outermost transparent ring at outer + feather still
        // fits in the rect. For example, a 20×20 rect gives outer = 9.6.
        float outer = Mathf.Min(rect.width, rect.height) * 0.5f - MaxFeather;
        if (outer <= 0f)
        {
            return;
        }

        // Thin strokes get proportionally softer edges: thickness 0.5 gives 0.2, and thickness 1
        // or more gives the full 0.4.
        float feather = Mathf.Min(outer, Mathf.Min(MaxFeather, thickness * MaxFeather));
        float inner = outer - thickness;
        Vector2 center = rect.center;
        Color32 solid = color;
        Color32 transparent = solid;
        transparent.a = 0;

        // A stroke at least as thick as the radius leaves no hole, so it is drawn filled.
        if (filled || inner <= 0f)
        {
            // The center becomes vertex 0, so the first ring occupies indices 1 to 64.
            mesh.AddVert(center, solid, Vector2.zero);
            AddRing(mesh, center, outer - feather, solid);

            for (int segment = 0; segment < Segments; segment++)
            {
                int next = (segment + 1) % Segments;
                mesh.AddTriangle(0, 1 + next, 1 + segment);
            }
        }
        else
        {
            // Continuing the 20×20 example with thickness 1: rings at 8.2 (clear), 9.0, 9.2 and
            // 10.0 (clear).
            float innerFeather = Mathf.Min(feather, inner);
            AddRing(mesh, center, inner - innerFeather, transparent);
            AddRing(mesh, center, inner + innerFeather, solid);
            AddRing(mesh, center, outer - feather, solid);
        }

        AddRing(mesh, center, outer + feather, transparent);
    }

    private static void AddRing(
        UnityEngine.UI.VertexHelper mesh,
        Vector2 center,
        float radius,
        Color32 tint)
    {
        int first = mesh.currentVertCount;
        for (int segment = 0; segment < Segments; segment++)
        {
            mesh.AddVert(center + Directions[segment] * radius, tint, Vector2.zero);
        }

        // The first ring added to an empty mesh has no earlier ring to join, so it only adds
        // vertices.
        if (first < Segments)
        {
            return;
        }

        for (int segment = 0; segment < Segments; segment++)
        {
            int next = (segment + 1) % Segments;
            // The earlier ring always starts exactly 64 vertices before this one, because every
            // ring adds 64 vertices.
            int previous = first - Segments;
            // VertexHelper.AddTriangle uses Unity UI's clockwise winding order.
            mesh.AddTriangle(previous + segment, previous + next, first + segment);
            mesh.AddTriangle(previous + next, first + next, first + segment);
        }
    }

    private static Vector2[] CreateDirections()
    {
        Vector2[] directions = new Vector2[Segments];
        for (int segment = 0; segment < directions.Length; segment++)
        {
            float angle = segment * Mathf.PI * 2f / Segments;
            directions[segment] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }

        return directions;
    }
}
