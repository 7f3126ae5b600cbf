/*
 * A collectible bit with a value: StartDeathCountdown waits LifeTime seconds and then plays the
 * death animation, and the animation event that calls Kill destroys the object.
 */
using UnityEngine;

public class HypeTrainBit : MonoBehaviour {
	[SerializeField] private float m_lifeTime = 20.0f;
	[SerializeField] private Animator m_animator;
	[SerializeField] private int m_bitValue;
	[SerializeField] private Rigidbody m_rigidbody;
	[SerializeField] private Collider m_collider;

	static private readonly int s_deathTrigger = Animator.StringToHash("Death");

	public int BitValue => m_bitValue;
	public Rigidbody Rigidbody => m_rigidbody;
	public Collider Collider => m_collider;

	public float LifeTime {
		get { return m_lifeTime; }
		set { m_lifeTime = value; }
	}

	private void Awake() => m_animator.StopPlayback();

	public void StartDeathCountdown() {
		// Restarting stops any countdown already running, so only the latest lifetime counts.
		if(null != m_deathCoroutine) {
			StopCoroutine(m_deathCoroutine);
			m_deathCoroutine = null;
		}
		m_deathCoroutine = Death();
		StartCoroutine(m_deathCoroutine);
	}

	private System.Collections.IEnumerator m_deathCoroutine;
	private System.Collections.IEnumerator Death() {
		yield return new WaitForSeconds(m_lifeTime);
		// Plays the hashed "Death" state on layer 0 from its start.
		m_animator.Play(s_deathTrigger, 0, 0.0f);
	}

	// Called at the end of the death animation from animation event
	private void Kill() => Destroy(gameObject);
}
