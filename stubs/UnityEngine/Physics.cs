// Stand-in for Unity's physics, written for this project because the Unity engine cannot run
// here. Shapes are oriented boxes and upright capsules; nothing is cached.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

[Flags]
public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; internal set; }
    /// <summary>
    /// Gives the hit collider's own transform. Unity instead gives the transform of the Rigidbody
    /// the collider is attached to when there is one, and the collider's transform otherwise.
    /// </summary>
    public Transform transform => collider != null ? collider.transform : null;
}

public class Collision
{
    public Vector3 relativeVelocity { get; internal set; }
}

internal struct OrientedBox
{
    public Vector3 center, axisX, axisY, axisZ, half;

    public static OrientedBox Of(Transform transform, Vector3 localCenter, Vector3 size)
    {
        Vector3 x = transform.TransformVector(new Vector3(size.x, 0f, 0f)), y = transform.TransformVector(new Vector3(0f, size.y, 0f));
        Vector3 z = transform.TransformVector(new Vector3(0f, 0f, size.z));
        var box = Of(transform.TransformPoint(localCenter), new Vector3(x.magnitude, y.magnitude, z.magnitude) * 0.5f, transform.rotation);
        // Zero sizes keep the rotation's axis.
        if (x.sqrMagnitude > 1e-12f) box.axisX = x.normalized;
        if (y.sqrMagnitude > 1e-12f) box.axisY = y.normalized;
        if (z.sqrMagnitude > 1e-12f) box.axisZ = z.normalized;
        return box;
    }

    public static OrientedBox Of(Vector3 center, Vector3 half, Quaternion rotation) => new OrientedBox
    {
        center = center, axisX = rotation * Vector3.right, axisY = rotation * Vector3.up, axisZ = rotation * Vector3.forward,
        half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z))
    };

    public Vector3 Axis(int index) => index == 0 ? axisX : index == 1 ? axisY : axisZ;
    public float Half(int index) => index == 0 ? half.x : index == 1 ? half.y : half.z;
    public float Top => center.y + Extent(Vector3.up);
    public float Bottom => center.y - Extent(Vector3.up);

    public float Extent(Vector3 direction) => Mathf.Abs(Vector3.Dot(axisX, direction)) * half.x
        + Mathf.Abs(Vector3.Dot(axisY, direction)) * half.y + Mathf.Abs(Vector3.Dot(axisZ, direction)) * half.z;

    public Bounds Bounds => new Bounds(center, 2f * new Vector3(Extent(Vector3.right), Extent(Vector3.up), Extent(Vector3.forward)));

    // A ray starting inside reports nothing, as in Unity.
    public bool Raycast(Vector3 origin, Vector3 direction, float inflate, out float distance, out Vector3 normal)
    {
        float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
        normal = Vector3.zero;
        distance = 0f;
        for (int index = 0; index < 3; index++)
        {
            Vector3 axis = Axis(index);
            float extent = Half(index) + inflate, start = Vector3.Dot(origin - center, axis), speed = Vector3.Dot(direction, axis);
            if (Mathf.Abs(speed) < 1e-9f)
            {
                if (Mathf.Abs(start) > extent) return false;
                continue;
            }
            float first = (-extent - start) / speed, second = (extent - start) / speed;
            float near = Mathf.Min(first, second), far = Mathf.Max(first, second);
            if (near > enter)
            {
                enter = near;
                normal = speed > 0f ? -axis : axis;
            }
            exit = Mathf.Min(exit, far);
        }
        distance = enter;
        return enter >= 0f && enter <= exit;
    }

    // Separating axes; the normal of the smallest push points from other to this.
    public bool Penetration(OrientedBox other, out Vector3 normal, out float depth)
    {
        Vector3 offset = center - other.center;
        normal = Vector3.zero;
        depth = float.PositiveInfinity;
        for (int index = 0; index < 15; index++)
        {
            Vector3 axis = index < 3 ? Axis(index) : index < 6 ? other.Axis(index - 3)
                : Vector3.Cross(Axis((index - 6) / 3), other.Axis(index % 3));
            if (axis.sqrMagnitude < 1e-6f) continue;
            axis = axis.normalized;
            float distance = Vector3.Dot(offset, axis), overlap = Extent(axis) + other.Extent(axis) - Mathf.Abs(distance);
            if (overlap <= 0f) return false;
            // Edge axes win only when clearly smaller, so resting boxes push along face normals.
            if (overlap < (index < 6 ? depth : depth * 0.95f))
            {
                depth = overlap;
                normal = distance >= 0f ? axis : -axis;
            }
        }
        return true;
    }
}

public abstract class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Bounds bounds => Solid.Bounds;
    internal abstract OrientedBox Solid { get; }

    internal virtual bool Raycast(Vector3 origin, Vector3 direction, float inflate, out float distance, out Vector3 normal) =>
        Solid.Raycast(origin, direction, inflate, out distance, out normal);

    internal bool Overlaps(OrientedBox box) => Solid.Penetration(box, out _, out _);
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    internal override OrientedBox Solid => OrientedBox.Of(transform, center, size);
}

public class Rigidbody : Component
{
    const float Friction = 0.6f;
    HashSet<Collider> touching = new();
    Vector3 velocity, spin;
    bool sleeping;

    public bool isKinematic { get; set; }
    public Vector3 linearVelocity { get => velocity; set { velocity = value; sleeping = false; } }
    public Vector3 angularVelocity { get => spin; set { spin = value; sleeping = false; } }

    internal override void EnginePhysics(float deltaTime)
    {
        var own = GetComponent<BoxCollider>();
        if (own != null && !own.enabled) own = null;
        if (isKinematic || deltaTime <= 0f || (sleeping && own != null && Supported(own)))
        {
            if (isKinematic) touching.Clear();
            return;
        }
        sleeping = false;
        velocity += Physics.gravity * deltaTime;
        // Sub-steps keep the box from passing through floors.
        Vector3 half = own != null ? own.Solid.half : Vector3.one;
        float reach = Mathf.Max(0.01f, 0.5f * Mathf.Min(half.x, Mathf.Min(half.y, half.z)));
        int steps = Mathf.Clamp(Mathf.CeilToInt(velocity.magnitude * deltaTime / reach), 1, 64);
        var previous = touching;
        touching = new HashSet<Collider>();
        bool supported = false;
        for (int index = 0; index < steps; index++)
        {
            transform.position += velocity * (deltaTime / steps);
            if (spin.sqrMagnitude > 1e-8f)
            {
                float angle = spin.magnitude * deltaTime / steps * Mathf.Rad2Deg;
                transform.rotation = Quaternion.AngleAxis(angle, spin.normalized) * transform.rotation;
            }
            if (own == null) continue;
            foreach (var other in Physics.Solids(own))
            {
                if (!own.Solid.Penetration(other.Solid, out Vector3 normal, out float depth)) continue;
                transform.position += normal * depth;
                float into = Vector3.Dot(velocity, normal);
                if (into < 0f)
                {
                    // Other colliders count as static.
                    if (!previous.Contains(other) && !touching.Contains(other))
                        Engine.SendMessage(gameObject, "OnCollisionEnter", new Collision { relativeVelocity = velocity });
                    velocity -= normal * into;
                }
                supported |= normal.y > 0.7f;
                touching.Add(other);
            }
        }
        if (!supported) return;
        var horizontal = new Vector3(velocity.x, 0f, velocity.z);
        float speed = horizontal.magnitude, loss = Friction * Physics.gravity.magnitude * deltaTime;
        horizontal = speed > loss ? horizontal * (1f - loss / speed) : Vector3.zero;
        velocity = new Vector3(horizontal.x, velocity.y, horizontal.z);
        // Any support zeroes the spin at once. Unity keeps simulating angular velocity through
        // contacts and only damps it gradually.
        spin = Vector3.zero;
        if (velocity.magnitude < 0.05f)
        {
            velocity = Vector3.zero;
            sleeping = true;
        }
    }

    bool Supported(BoxCollider own)
    {
        var box = own.Solid;
        box.center += Vector3.down * 0.02f;
        return Physics.Solids(own).Exists(other => other.Overlaps(box));
    }
}

public class CharacterController : Collider
{
    public float height { get; set; } = 2f;
    public float radius { get; set; } = 0.5f;
    public Vector3 center { get; set; }
    public float stepOffset { get; set; } = 0.3f;
    public bool isGrounded { get; private set; }
    public Vector3 velocity { get; private set; }
    float HalfHeight => Mathf.Max(height * 0.5f, radius);
    // Other shapes see the capsule as its upright bounding box.
    internal override OrientedBox Solid =>
        OrientedBox.Of(transform.TransformPoint(center), new Vector3(radius, HalfHeight, radius), Quaternion.identity);

    internal override bool Raycast(Vector3 origin, Vector3 direction, float inflate, out float distance, out Vector3 normal)
    {
        Vector3 bottom = transform.TransformPoint(center) + Vector3.down * (HalfHeight - radius);
        Vector3 top = bottom + Vector3.up * 2f * (HalfHeight - radius);
        float reach = radius + inflate;
        distance = float.PositiveInfinity;
        normal = Vector3.zero;
        if ((origin - new Vector3(bottom.x, Mathf.Clamp(origin.y, bottom.y, top.y), bottom.z)).sqrMagnitude <= reach * reach)
            return false;
        // An upright cylinder between two spheres; the first entry wins.
        float offsetX = origin.x - bottom.x, offsetZ = origin.z - bottom.z, a = direction.x * direction.x + direction.z * direction.z;
        float b = offsetX * direction.x + offsetZ * direction.z, c = offsetX * offsetX + offsetZ * offsetZ - reach * reach;
        if (a > 1e-12f && b * b - a * c >= 0f)
        {
            float entry = (-b - Mathf.Sqrt(b * b - a * c)) / a, y = origin.y + direction.y * entry;
            if (entry >= 0f && y >= bottom.y && y <= top.y)
            {
                distance = entry;
                normal = new Vector3(offsetX + direction.x * entry, 0f, offsetZ + direction.z * entry).normalized;
            }
        }
        foreach (var sphere in new[] { bottom, top })
        {
            float along = Vector3.Dot(origin - sphere, direction);
            float rest = along * along - (origin - sphere).sqrMagnitude + reach * reach;
            float entry = -along - Mathf.Sqrt(Mathf.Max(rest, 0f));
            if (rest < 0f || entry < 0f || entry >= distance) continue;
            distance = entry;
            normal = (origin + direction * entry - sphere).normalized;
        }
        return distance < float.PositiveInfinity;
    }

    // Tilted boxes block as their world bounds.
    static OrientedBox Prism(Collider collider)
    {
        var box = collider.Solid;
        return Mathf.Abs(box.axisY.y) < 0.99f ? OrientedBox.Of(box.center, box.Bounds.extents, Quaternion.identity) : box;
    }

    // The sideways move out of the prism; false when apart.
    bool SidePush(OrientedBox prism, Vector3 point, out Vector3 push)
    {
        Vector3 axisX = new Vector3(prism.axisX.x, 0f, prism.axisX.z).normalized;
        Vector3 axisZ = new Vector3(prism.axisZ.x, 0f, prism.axisZ.z).normalized;
        float localX = Vector3.Dot(point - prism.center, axisX), localZ = Vector3.Dot(point - prism.center, axisZ);
        float gapX = localX - Mathf.Clamp(localX, -prism.half.x, prism.half.x);
        float gapZ = localZ - Mathf.Clamp(localZ, -prism.half.z, prism.half.z);
        float distance = Mathf.Sqrt(gapX * gapX + gapZ * gapZ);
        push = (axisX * gapX + axisZ * gapZ) * ((radius - distance) / Mathf.Max(distance, 1e-6f));
        if (distance >= radius - 1e-4f) return false;
        if (distance > 1e-6f) return true;
        // The centre is inside: leave by the nearest side.
        float right = prism.half.x - localX + radius, left = localX + prism.half.x + radius;
        float front = prism.half.z - localZ + radius, back = localZ + prism.half.z + radius;
        float least = Mathf.Min(Mathf.Min(right, left), Mathf.Min(front, back));
        push = least == right ? axisX * right : least == left ? -axisX * left : least == front ? axisZ * front : -axisZ * back;
        return true;
    }

    bool Touches(OrientedBox prism, Vector3 middle) =>
        middle.y - HalfHeight < prism.Top - 1e-4f && middle.y + HalfHeight > prism.Bottom + 1e-4f && SidePush(prism, middle, out _);

    public CollisionFlags Move(Vector3 motion)
    {
        // A disabled or inactive controller quietly returns None here. Unity also logs an error
        // when Move is called on an inactive controller.
        if (!enabled || !gameObject.activeInHierarchy) return CollisionFlags.None;
        Vector3 start = transform.position, offset = transform.TransformPoint(center) - start, middle = start + offset;
        var prisms = Physics.Solids(this).ConvertAll(Prism);
        var flags = CollisionFlags.None;
        // Small steps keep fast moves from passing through thin walls and floors.
        int steps = Mathf.Clamp(Mathf.CeilToInt(motion.magnitude / Mathf.Max(0.05f, radius * 0.5f)), 1, 200);
        for (int index = 0; index < steps; index++)
        {
            Vector3 step = motion / steps;
            middle += new Vector3(step.x, 0f, step.z);
            for (int iteration = 0; iteration < 4; iteration++)
            {
                bool moved = false;
                foreach (var prism in prisms)
                {
                    if (!Touches(prism, middle)) continue;
                    SidePush(prism, middle, out Vector3 push);
                    // Low blockers are stepped onto when there is headroom.
                    float rise = prism.Top - (middle.y - HalfHeight);
                    if (rise > 0f && rise <= stepOffset + 1e-4f && prisms.TrueForAll(other => !Touches(other, middle + Vector3.up * rise)))
                    {
                        middle.y += rise;
                    }
                    else
                    {
                        middle += push;
                        flags |= CollisionFlags.Sides;
                    }
                    moved = true;
                }
                if (!moved) break;
            }
            float oldBottom = middle.y - HalfHeight, oldTop = middle.y + HalfHeight;
            middle.y += step.y;
            foreach (var prism in prisms)
            {
                if (!Touches(prism, middle)) continue;
                if (step.y < 0f && prism.Top <= oldBottom + 1e-3f)
                {
                    middle.y = Mathf.Max(middle.y, prism.Top + HalfHeight);
                    flags |= CollisionFlags.Below;
                }
                else if (step.y > 0f && prism.Bottom >= oldTop - 1e-3f)
                {
                    middle.y = Mathf.Min(middle.y, prism.Bottom - HalfHeight);
                    flags |= CollisionFlags.Above;
                }
            }
        }
        transform.position = middle - offset;
        isGrounded = (flags & CollisionFlags.Below) != 0;
        velocity = Time.deltaTime > 0f ? (middle - offset - start) / Time.deltaTime : Vector3.zero;
        return flags;
    }
}

public static class Physics
{
    // Every layer but Ignore Raycast (2).
    public const int DefaultRaycastLayers = ~(1 << 2);
    const float Far = float.PositiveInfinity;
    const QueryTriggerInteraction Global = QueryTriggerInteraction.UseGlobal;
    static readonly HashSet<(int, int)> ignoredPairs = new();

    /// <summary>
    /// Fixed at Unity's default value with no setter, while Unity lets scripts assign a new
    /// gravity.
    /// </summary>
    public static Vector3 gravity { get; } = new Vector3(0f, -9.81f, 0f);

    internal static void ResetState() => ignoredPairs.Clear();

    // Nothing is cached, so there is nothing to sync.
    public static void SyncTransforms()
    {
    }

    /// <summary>
    /// Has no ignore argument, so a pair can be ignored but never restored. Unity's overload takes
    /// ignore, which defaults to true, and passing false makes the pair collide again.
    /// </summary>
    public static void IgnoreCollision(Collider collider1, Collider collider2)
    {
        if (collider1 == null || collider2 == null) return;
        ignoredPairs.Add((collider1.GetInstanceID(), collider2.GetInstanceID()));
        ignoredPairs.Add((collider2.GetInstanceID(), collider1.GetInstanceID()));
    }

    internal static List<Collider> Solids(Collider self) => Engine.Live<Collider>().Where(other => other.enabled && !other.isTrigger
        && !ignoredPairs.Contains((self.GetInstanceID(), other.GetInstanceID())) && !other.transform.IsChildOf(self.transform)).ToList();

    static IEnumerable<Collider> Queried(int layerMask, QueryTriggerInteraction query) => Engine.Live<Collider>().Where(collider =>
        collider.enabled && !(collider.isTrigger && query == QueryTriggerInteraction.Ignore)
        && (layerMask & (1 << collider.gameObject.layer)) != 0);

    static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask,
        QueryTriggerInteraction query)
    {
        var hits = new List<RaycastHit>();
        if (direction.sqrMagnitude < 1e-12f) return hits;
        direction = direction.normalized;
        foreach (var collider in Queried(layerMask, query))
            if (collider.Raycast(origin, direction, radius, out float distance, out Vector3 normal) && distance <= maxDistance)
            {
                Vector3 point = origin + direction * distance - normal * radius;
                hits.Add(new RaycastHit { point = point, normal = normal, distance = distance, collider = collider });
            }
        return hits;
    }

    static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
    {
        hitInfo = default;
        foreach (var hit in hits)
            if (hitInfo.collider == null || hit.distance < hitInfo.distance) hitInfo = hit;
        return hitInfo.collider != null;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
        float maxDistance = Far, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) =>
        SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction,
        float maxDistance = Far, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) =>
        Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

    public static RaycastHit[] RaycastAll(Ray ray,
        float maxDistance = Far, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) =>
        RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

    // Like Unity's: unsorted, capped at the array's length.
    public static int RaycastNonAlloc(Ray ray, RaycastHit[] results,
        float maxDistance = Far, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
    {
        var hits = Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
        int count = Math.Min(hits.Count, results.Length);
        hits.CopyTo(0, results, 0, count);
        return count;
    }

    // A ray against shapes grown by the radius (box corners stay square).
    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
        float maxDistance = Far, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) =>
        Nearest(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

    public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
    {
        var box = OrientedBox.Of(center, halfExtents, orientation);
        return Queried(layerMask, queryTriggerInteraction).Any(collider => collider.Overlaps(box));
    }
}
