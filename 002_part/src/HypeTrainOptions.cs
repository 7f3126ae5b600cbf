/// <summary>
/// Holds train settings, each nullable so an unset field differs from zero; the collision type
/// picks which collider cars add.
/// </summary>
public enum CollisionType
{
    _3D,
    /// <summary>
    /// Only this value makes the locomotive add its BoxCollider2D.
    /// </summary>
    _2D
}

[System.Serializable]
public class HypeTrainOptions
{
    public int? train_layer;
    public float? distance_per_second;
    public float? player_collider_radius;
    public int? max_bits_per_car;
    public float? bit_lifetime_in_seconds;
    public CollisionType? collision_type;
    public float? volume;
    public bool? keep_alive_on_finish;
}
