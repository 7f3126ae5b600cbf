/*
 * Keeps a list of the 2D colliders it adds to its own object, so that ClearCollider destroys only
 * those, and FaceScreen resets rotation to identity.
 */
using System.Collections.Generic;
using UnityEngine;

public class HypeTrain2DCollisionHandler : MonoBehaviour {
	private List<Collider2D> m_colliders = new List<Collider2D>();

	public void FaceScreen() => transform.rotation = Quaternion.identity;
	public void ClearCollider() {
		foreach(Collider2D collider in m_colliders) {
			if(null != collider) {
				Destroy(collider);
			}
		}
		m_colliders.Clear();
	}
	public T AddCollider<T>() where T : Collider2D {
		T result = gameObject.AddComponent<T>();
		m_colliders.Add(result);
		return result;
	}
}
