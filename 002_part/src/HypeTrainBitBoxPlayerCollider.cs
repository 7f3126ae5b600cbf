/*
 * A trigger zone around a bit box that releases the box's bits when the player enters it. Init
 * sets the owner, the player root and the radius. SetCollisionType keeps only a sphere collider
 * for 3D or a circle collider for 2D, adding one if missing. Any collision or trigger enter whose
 * transform is exactly the player root, not a child of it, calls RelinquishCreatedBits on the
 * owner.
 */
using UnityEngine;

public class HypeTrainBitBoxPlayerCollider : MonoBehaviour {
	[SerializeField, Min(0.001f)] private float m_defaultRadius = 8.0f;

	[SerializeField] private SphereCollider m_collider;
	[SerializeField] private CircleCollider2D m_collider2D;
	private HypeTrainBitBox m_owner;
	private Transform m_playerRoot;
	private float m_setRadius;
	private CollisionType m_collisionType;

	private void Awake() => m_setRadius = m_defaultRadius;

	public void Init(HypeTrainBitBox owner, Transform playerRoot, float? playerColliderRadius = null) {
		m_owner = owner;
		m_playerRoot = playerRoot;
		// A null radius falls back to the default set in the Inspector.
		m_setRadius = playerColliderRadius ?? m_defaultRadius;
		if(null != m_collider) {
			m_collider.radius = m_setRadius;
		} else if(null != m_collider2D) {
			m_collider2D.radius = m_setRadius;
		}
	}

	public void UpdateCollisionLogic() {
		if(m_collisionType == CollisionType._2D) {
			// In 2D the rotation is reset to identity on each car update, independent of the
			// train's rotation.
			transform.rotation = Quaternion.identity;
		}
	}

	#region 3D
	private void OnCollisionEnter(Collision other) {
		// Before Init there is no owner, so contacts are ignored.
		if(null != m_owner && other.transform == m_playerRoot) {
			m_owner.RelinquishCreatedBits();
		}
	}
	private void OnTriggerEnter(Collider other) {
		if (null != m_owner && other.transform == m_playerRoot) {
			m_owner.RelinquishCreatedBits();
		}
	}
	#endregion

	#region 2D
	private void OnCollisionEnter2D(Collision2D collision) {
		if (null != m_owner && collision.transform == m_playerRoot) {
			m_owner.RelinquishCreatedBits();
		}
	}
	private void OnTriggerEnter2D(Collider2D collider) {
		if (null != m_owner && collider.transform == m_playerRoot) {
			m_owner.RelinquishCreatedBits();
		}
	}
	#endregion

	public void SetCollisionType(CollisionType collisionType) {
		// A radius of zero is replaced by the default; Min only limits the serialized default.
		if (0 == m_setRadius) {
			m_setRadius = m_defaultRadius;
		}
		m_collisionType = collisionType;
		switch (collisionType) {
			case CollisionType._3D:
					if (null != m_collider2D) {
						Destroy(m_collider2D);
						m_collider2D = null;
					}
					SphereCollider sphereCollider = m_collider == null ? m_collider = gameObject.AddComponent<SphereCollider>() : m_collider;
					sphereCollider.isTrigger = true;
					sphereCollider.radius = m_setRadius;
					break;
			case CollisionType._2D:
					if(null != m_collider) {
						Destroy(m_collider);
						m_collider = null;
					}
					CircleCollider2D circleCollider = m_collider2D == null ? m_collider2D = gameObject.AddComponent<CircleCollider2D>() : m_collider2D;
					circleCollider.isTrigger = true;
					circleCollider.radius = m_setRadius;
					break;
		}
	}
}
