using UnityEngine;
using System.Collections.Generic;


/// <summary>
/// Moves one shared wheel and clank sound source to the train element nearest the player.
/// </summary>
public class HypeTrainCarAudio : MonoBehaviour
{
    [SerializeField]
    private AudioSource m_carWheelsAudio;

    [SerializeField]
    private AudioSource m_carWheelsClankAudio;

    [SerializeField]
    private AudioClip[] m_carWheelsClankAudioClips = new AudioClip[0];

    [SerializeField]
    private int m_maxSimultaneousClanks = 3;

    [SerializeField]
    private float m_clankMinInterval = 0.1f;

    [SerializeField]
    private float m_clankMaxInterval = 0.5f;

    private float m_nextClankTimer;
    private float[] m_clankTimers;
    private float m_wheelVolume = 1.0f;
    private float m_baseVolume = 1.0f;


    private void Awake()
    {
        // Size is fixed here, so changing m_maxSimultaneousClanks after Awake has no effect on the
        // slots.
        m_clankTimers = new float[m_maxSimultaneousClanks];
    }

    public void StartPersistentSounds()
    {
        m_carWheelsAudio.Play();
    }

    public void StopPersistentSounds()
    {
        m_carWheelsAudio.Stop();
    }

    public void UpdateAudio(float dt, float delta, HypeTrainLocomotive locomotive, 
        List<HypeTrainBox> activeBoxes, Transform playerRoot)
    {
        // By default set the position to the locomotive.
        Vector3 targetPosition = locomotive.transform.position;
        // Element scale stands in for volume; a shrunk element plays quieter.
        float targetVolume = locomotive.transform.lossyScale.x;

        if (null != playerRoot)
        {
            // Find the train element (locomotive or box) closest to the player and place the audio
            // source there.
            float minimumSquareDistance = Vector3.SqrMagnitude(playerRoot.position - targetPosition);
            foreach(var box in activeBoxes)
            {
                float squareDistance = Vector3.SqrMagnitude(playerRoot.position - box.transform.position);
                if (squareDistance < minimumSquareDistance)
                {
                    minimumSquareDistance = squareDistance;
                    targetPosition = box.transform.position;
                    targetVolume = box.transform.lossyScale.x;
                }
            }
        }

        // Add a small offset to the height
        targetPosition.y += 0.75f;

        // Move this game object towards the target position. Use a small enough speed to allow for
        // nice interpolation between the two points.
        transform.position = Vector3.MoveTowards(m_carWheelsAudio.transform.position, targetPosition, delta * 4.0f);

        // Scale the volume using the target element's scale. This is a quick way to make sure the
        // volume scales correctly. Since the volume gets clamped, it can't go any louder than 1.0.
        m_wheelVolume = Mathf.MoveTowards(m_wheelVolume, targetVolume, dt * 2.0f);

        // Wheel and clank sources always share one volume.
        m_carWheelsAudio.volume = m_carWheelsClankAudio.volume = m_baseVolume * m_wheelVolume;

        // Handle the clank audio, since we don't want it to play all the time.
        if (m_nextClankTimer > 0.0f)
        {
            m_nextClankTimer -= dt;
            if (m_nextClankTimer <= 0.0f)
            {
                // Take the first free slot; if all slots are busy the clank is skipped for this
                // interval.
                for (int i = 0; i < m_maxSimultaneousClanks; ++i)
                {
                    if (m_clankTimers[i] <= 0.0f)
                    {
                        // Needs at least one clip in m_carWheelsClankAudioClips, or the lookup
                        // fails.
                        AudioClip clip = m_carWheelsClankAudioClips[Random.Range(0, m_carWheelsClankAudioClips.Length)];
                        m_clankTimers[i] = clip.length;
                        m_carWheelsClankAudio.PlayOneShot(clip);
                        break;
                    }
                }
            }
        }

        for (int i = 0; i < m_maxSimultaneousClanks; ++i)
        {
            m_clankTimers[i] -= dt;
            if (m_clankTimers[i] <= 0.0f)
            {
                // Adds random intervals until positive, so a large overshoot never leaves the
                // timer at or below zero. With a min interval of zero or below, the loop can
                // repeat many times.
                while (m_nextClankTimer <= 0.0f)
                {
                    m_nextClankTimer += Random.Range(m_clankMinInterval, m_clankMaxInterval);
                }
            }
        }
    }

    /// <summary>
    /// Applies at once instead of waiting for the next UpdateAudio.
    /// </summary>
    public void SetBaseVolume(float volume)
    {
        m_baseVolume = volume;
        m_carWheelsAudio.volume = m_carWheelsClankAudio.volume = m_baseVolume * m_wheelVolume;
    }
}
