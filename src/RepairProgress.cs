using UnityEngine;

/// <summary>
/// HUD ring for a lamp repair stage: an arc that fills clockwise from the top
/// and fades away when the stage ends. Like InteractionReticle, it needs no
/// texture or sprite asset.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class RepairProgress : UnityEngine.UI.MaskableGraphic
{
    private const int Segments = 64;
    private const float MaxFeather = 0.4f;

    [SerializeField, Min(0.01f)] private float thickness = 3f;
    [SerializeField, Min(0.01f)]
    [Tooltip("Seconds the ring takes to fade out after a stage ends.")]
    private float fadeSeconds = 0.3f;

    // Inner fade, inner edge, outer edge and outer fade; reused so a rebuild allocates nothing.
    private readonly float[] radii = new float[4];
    private float progress;
    // Zero at start, so the ring stays hidden until the first repair.
    private float alpha;
    private bool fading;

    public void ShowProgress(float value)
    {
        value = Mathf.Clamp01(value);
        fading = false;
        if (alpha == 1f && progress == value)
        {
            return;
        }

        progress = value;
        alpha = 1f;
        SetVerticesDirty();
    }

    public void Fade(bool completed)
    {
        // A finished stage fades out as a full ring, so the player sees it complete.
        if (completed)
        {
            progress = 1f;
        }

        fading = alpha > 0f;
        SetVerticesDirty();
    }

    public void Clear()
    {
        fading = false;
        alpha = 0f;
        SetVerticesDirty();
    }

    private void Update()
    {
        if (!fading)
        {
            return;
        }

        // Unscaled time lets the fade finish even when the game pauses right after a stage.
        alpha = Mathf.Max(0f, alpha - Time.unscaledDeltaTime / fadeSeconds);
        fading = alpha > 0f;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper mesh)
    {
        mesh.Clear();

        Rect rect = GetPixelAdjustedRect();
        // MaxFeather is reserved so the outer soft edge still fits inside the rect.
        float outer = Mathf.Min(rect.width, rect.height) * 0.5f - MaxFeather;
        if (alpha <= 0f || progress <= 0f || outer <= 0f)
        {
            return;
        }

        // A ring thicker than its radius becomes a pie.
        float inner = Mathf.Max(0f, outer - thickness);
        float feather = Mathf.Min(MaxFeather, (outer - inner) * 0.5f);
        radii[0] = Mathf.Max(0f, inner - feather);
        radii[1] = inner + feather;
        radii[2] = outer - feather;
        radii[3] = outer + feather;
        Color tint = color;
        tint.a *= alpha;
        Color32 solid = tint;
        Color32 transparent = solid;
        transparent.a = 0;
        Vector2 center = rect.center;

        for (int step = 0; ; step++)
        {
            // A quarter turn is the top; subtracting the filled fraction runs clockwise. The last
            // step stops exactly at the progress, so the arc ends mid-segment.
            float turn = Mathf.Min((float)step / Segments, progress);
            float angle = (0.25f - turn) * 2f * Mathf.PI;
            Vector2 direction = new(Mathf.Cos(angle), Mathf.Sin(angle));
            for (int edge = 0; edge < radii.Length; edge++)
            {
                // Only the two middle radii are opaque; the outer two fade the edges out.
                bool opaque = edge == 1 || edge == 2;
                mesh.AddVert(center + direction * radii[edge], opaque ? solid : transparent, Vector2.zero);
            }

            if (step > 0)
            {
                int previous = (step - 1) * radii.Length;
                int current = step * radii.Length;
                for (int band = 0; band < radii.Length - 1; band++)
                {
                    // Clockwise winding, as VertexHelper.AddTriangle expects.
                    mesh.AddTriangle(previous + band, previous + band + 1, current + band + 1);
                    mesh.AddTriangle(previous + band, current + band + 1, current + band);
                }
            }

            if (turn >= progress)
            {
                break;
            }
        }
    }
}
