/*
 * Builds outline geometry as hidden child objects that reuse an object's own meshes or a box
 * collider's shape, so the outline follows those objects' transforms. The public constructor makes
 * eight copies of each usable mesh, each tagged in a property block with the mesh bounds centre
 * and one of eight in-plane unit directions. It also makes one extra copy per mesh that carries
 * the silhouette mask material. ForBox instead places one copy of a shared unit cube at the
 * collider's centre and size. SetMaterial then puts a single material on every copy and shows or
 * hides the copies and masks together.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Draws an outline from an object's existing meshes, so the highlight
/// cannot drift from them.
/// </summary>
internal sealed class MeshOutline
{
    private const int OutlineDirections = 8;

    private static readonly int CenterId = Shader.PropertyToID("_OutlineCenter");
    private static readonly int OffsetId = Shader.PropertyToID("_OutlineOffset");

    /// <summary>
    /// Created lazily on the first ForBox call and shared by every box outline afterwards.
    /// </summary>
    private static Mesh cube;

    private readonly List<MeshRenderer> renderers = new();
    private readonly List<MeshRenderer> maskRenderers = new();
    /// <summary>
    /// Remembers the last material applied, so repeated SetMaterial calls with the same material
    /// only toggle visibility.
    /// </summary>
    private Material assignedMaterial;

    private MeshOutline()
    {
    }

    public static MeshOutline ForBox(BoxCollider collider)
    {
        if (cube == null)
        {
            cube = new Mesh { name = "Closed box outline" };
            // The eight corners of a unit cube centred on the origin, which the mask's local scale
            // then stretches to the collider size.
            cube.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, -0.5f, -0.5f),
                new Vector3(0.5f, 0.5f, -0.5f), new Vector3(-0.5f, 0.5f, -0.5f),
                new Vector3(-0.5f, -0.5f, 0.5f), new Vector3(0.5f, -0.5f, 0.5f),
                new Vector3(0.5f, 0.5f, 0.5f), new Vector3(-0.5f, 0.5f, 0.5f),
            };
            // Twelve triangles, two for each of the six faces, which together close the cube.
            cube.triangles = new[]
            {
                0, 3, 2, 0, 2, 1, 4, 5, 6, 4, 6, 7, 0, 4, 7, 0, 7, 3,
                1, 2, 6, 1, 6, 5, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2,
            };
        }

        MeshOutline result = new();
        // The cube copy goes into the regular outline list with a zero offset, so SetMaterial
        // gives it the outline material; this outline has no separate mask.
        MeshRenderer closedMask = AddRenderer(collider.transform, cube);
        result.renderers.Add(closedMask);
        Transform mask = closedMask.transform;
        // A box collider's centre and size are in the collider transform's local space, which
        // matches the parent the copy was given.
        mask.localPosition = collider.center;
        mask.localScale = collider.size;
        return result;
    }

    public MeshOutline(IEnumerable<MeshFilter> filters, Material silhouetteMask)
    {
        foreach (MeshFilter filter in filters)
        {
            // Skips null or meshless filters, objects without a renderer, and disabled renderers,
            // so hidden parts get no outline.
            if (filter == null || filter.sharedMesh == null
                || !filter.TryGetComponent(out MeshRenderer visual) || !visual.enabled)
            {
                continue;
            }

            for (int index = 0; index < OutlineDirections; index++)
            {
                // Eight evenly spaced angles 45 degrees apart. Index 1 gives an offset of about
                // (0.707, 0.707) and index 2 gives (0, 1).
                float angle = index * Mathf.PI * 2f / OutlineDirections;
                Vector4 offset = new(Mathf.Cos(angle), Mathf.Sin(angle), 0f, 0f);
                renderers.Add(AddRenderer(filter.transform, filter.sharedMesh, offset));
            }

            MeshRenderer mask = AddRenderer(filter.transform, filter.sharedMesh);
            // One entry per submesh, so every submesh of the mask copy draws with the silhouette
            // material.
            Material[] materials = new Material[filter.sharedMesh.subMeshCount];
            System.Array.Fill(materials, silhouetteMask);
            mask.sharedMaterials = materials;
            maskRenderers.Add(mask);
        }
    }

    private static MeshRenderer AddRenderer(Transform parent, Mesh mesh, Vector4 offset = default)
    {
        GameObject copy = new("Outline") { layer = parent.gameObject.layer };
        // Keeping the local transform at identity makes the copy overlap the source mesh exactly
        // and move with it.
        copy.transform.SetParent(parent, false);
        copy.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = copy.AddComponent<MeshRenderer>();
        // Shadows are disabled so the extra copies don't add to or receive scene shadows.
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        // A per-renderer property block lets all copies share one material while each carries its
        // own centre and offset values.
        MaterialPropertyBlock properties = new();
        properties.SetVector(CenterId, mesh.bounds.center);
        properties.SetVector(OffsetId, offset);
        renderer.SetPropertyBlock(properties);
        return renderer;
    }

    public void SetMaterial(Material material)
    {
        // A null material hides everything but keeps assignedMaterial, so a later call with the
        // same material just re-enables the copies.
        bool replaced = material != null && assignedMaterial != material;
        foreach (MeshRenderer renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }

            if (replaced)
            {
                // Each copy's own mesh sets the array length, giving one material slot per
                // submesh.
                Mesh copied = renderer.GetComponent<MeshFilter>().sharedMesh;
                Material[] materials = new Material[copied.subMeshCount];
                System.Array.Fill(materials, material);
                renderer.sharedMaterials = materials;
            }

            renderer.enabled = material != null;
        }

        if (replaced)
        {
            assignedMaterial = material;
        }

        foreach (MeshRenderer mask in maskRenderers)
        {
            if (mask != null)
            {
                // Masks never get their material changed here; they are only shown or hidden along
                // with the outline.
                mask.enabled = material != null;
            }
        }
    }

}
