using UnityEngine;


/// <summary>
/// The engine car; adds its own looping sound and a fixed 2D collider shape.
/// </summary>
public class HypeTrainLocomotive : HypeTrainCar
{

    [SerializeField]
    private AudioSource m_audioSource;

    private float m_baseVolume = 1.0f;


    public override void Show()
    {
        base.Show();
        m_audioSource.Play();
    }

    protected override void OnHideFinished()
    {
        base.OnHideFinished();
        // Sound stops only after the hide animation has finished, not when Hide starts.
        m_audioSource.Stop();
    }

    public override void UpdateCar(float dt, float delta)
    {
        base.UpdateCar(dt, delta);

        // Always set the audio's volume. It should never change much, so it's fine to do it 
        // every frame.
        m_audioSource.volume = m_baseVolume * Mathf.Clamp01(transform.lossyScale.x);
    }

    public void SetBaseVolume(float volume)
    {
        m_baseVolume = volume;
        m_audioSource.volume = m_baseVolume * Mathf.Clamp01(transform.lossyScale.x);
    }

    protected override void OnAddColliders(CollisionType collisionType)
    {
        // 3D collisions add nothing; only the 2D case creates a collider.
        if(CollisionType._3D != collisionType)
        {
            if(CollisionType._2D == collisionType)
            {
                // Create the 2D collider with the right shape for the locomotive.
                BoxCollider2D collider = m_boxColliderContainer.AddCollider<BoxCollider2D>();
                // The offset lifts the box so its bottom sits near the car's origin: 0.83 is about
                // half of the 1.65 height.
                collider.offset = new Vector2(0.0f, 0.83f);
                collider.size = new Vector2(2.60f, 1.65f);
            }
        }
    }
}
