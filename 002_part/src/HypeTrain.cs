/*
 * Moves a train of cars from a start point to a stop point and tears it down when the run ends.
 * StartHypeTrain resets state, adds a kinematic 3D or 2D rigidbody, fills pools with copies of the
 * box and bit-box prototypes, engages the locomotive and spawns as many boxes as the pools allow.
 * FixedUpdate moves the body along m_direction and advances the locomotive, each active box and
 * the wheel audio. When a car reports it is hidden, a box returns to its pool and
 * FlushAvailableBoxes spawns the next m_boxData entry behind the last car. Once no car is active
 * it fires OnFinishedEvent, stops, and destroys itself unless kept alive.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class HypeTrain : MonoBehaviour {
	[SerializeField] private float m_distancePerSecond = 4.0f;
	
	private Rigidbody m_rigidBody;
	private Rigidbody2D m_2DRigidBody;
	[SerializeField] private HypeTrainCarAudio m_carWheelsAudio;
	[SerializeField] private HypeTrainLocomotive m_locomotive;
	[SerializeField] private HypeTrainBox m_boxPrototype;
	[SerializeField] private HypeTrainBitBox m_bitboxPrototype;
	[SerializeField] private HypeTrainBit[] m_bitPrototypes = new HypeTrainBit[0];
	[SerializeField] private bool m_keepAliveOnFinish;
	[SerializeField] private Shader m_builtinShader;
	[SerializeField] private Shader m_urpShader;
	[SerializeField] private Shader m_hdrpShader;
	private readonly UnityEvent m_onFinishedEvent = new UnityEvent();
	private readonly List<HypeTrainBox> m_activeBoxes = new List<HypeTrainBox>();
	private readonly Queue<HypeTrainBox> m_availableBoxes = new Queue<HypeTrainBox>();
	private readonly Queue<HypeTrainBitBox> m_availableBitBoxes = new Queue<HypeTrainBitBox>();
	private Vector3 m_startPosition = Vector3.zero;
	private Vector3 m_stopPosition = Vector3.zero;
	private Vector3 m_direction = Vector3.zero;
	private float m_trackDistance = 0.0f;
	private Transform m_playerRoot;
	private int m_nextBoxIndexToSpawn = 0;
	private float m_nextBoxOffset = 0.0f;
	private HypeTrainBoxData[] m_boxData;
	private bool m_shadersDistributed;

	public UnityEvent OnFinishedEvent => m_onFinishedEvent;

	private void Awake() {
		// Sorted by value, highest first, so the greedy breakdown in HypeTrainBitBox.SpawnBits
		// tries the largest bit first; for example values 1, 100 and 10 become 100, 10, 1.
		m_bitPrototypes = m_bitPrototypes.OrderByDescending((HypeTrainBit bit) => bit.BitValue).ToArray();
		// Shifts the locomotive so that its FrontLoc sits exactly at the train's origin.
		m_locomotive.transform.localPosition = -m_locomotive.FrontLoc.localPosition;
		m_locomotive.OnVisibilityChangedEvent.AddListener(OnLocomotiveFinished);
		// Clears the pools and hides the locomotive, so nothing shows or moves until
		// StartHypeTrain.
		StopHypeTrain();
		m_boxPrototype.gameObject.SetActive(false);
		m_bitboxPrototype.gameObject.SetActive(false);
	}

	private void FixedUpdate() {
		// Distance for this step; for example a 0.02 s step at 4 units per second gives 0.08. The
		// same value also drives car animation and audio.
		float mag = Time.deltaTime * m_distancePerSecond;
		// At most one body exists at a time, and none before a start, so the cars can update
		// without the train moving.
		if (null != m_rigidBody) {
			m_rigidBody.MovePosition(m_rigidBody.position + m_direction * mag);
		} else if (null != m_2DRigidBody) {
			m_2DRigidBody.MovePosition(m_2DRigidBody.position + (Vector2)m_direction * mag);
		}

		m_locomotive.UpdateCar(Time.deltaTime, mag);
		foreach (HypeTrainBox box in m_activeBoxes) {
			box.UpdateCar(Time.deltaTime, mag);
		}

		m_carWheelsAudio.UpdateAudio(Time.deltaTime, mag, m_locomotive, m_activeBoxes, m_playerRoot);
	}

	public void StartHypeTrain(Vector3 startWorldPosition, Vector3 stopWorldPosition, HypeTrainBoxData[] boxData, Transform playerRoot = null, HypeTrainOptions options = null) {
		// Start fresh
		StopHypeTrain();

		// space calculations
		m_startPosition = startWorldPosition;
		m_stopPosition = stopWorldPosition;
		Vector3 startToStopVector = m_stopPosition - m_startPosition;
		m_trackDistance = startToStopVector.magnitude;
		m_direction = startToStopVector.normalized;

		// Only _3D selects the 3D body; any other value, including the default when options are
		// missing, selects the 2D body.
		CollisionType collisionType = options?.collision_type ?? default;
		if(collisionType == CollisionType._3D) {
			m_rigidBody = gameObject.AddComponent<Rigidbody>();
			m_rigidBody.isKinematic = true;
			m_rigidBody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
		} else {
			m_2DRigidBody = gameObject.AddComponent<Rigidbody2D>();
			m_2DRigidBody.bodyType = RigidbodyType2D.Kinematic;
			m_2DRigidBody.isKinematic = true;
			m_2DRigidBody.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
		}
		m_locomotive.AddColliders(collisionType);
		m_boxPrototype.AddColliders(collisionType);
		m_bitboxPrototype.AddColliders(collisionType);
		m_boxData = boxData;
		m_playerRoot = playerRoot;

		// Reset internal progress points
		m_nextBoxIndexToSpawn = 0;
		// The first box starts one locomotive length behind the origin, so its front meets the
		// locomotive's rear.
		m_nextBoxOffset = -m_locomotive.CalculateCarLength();

		// Activate anything needed
		m_distancePerSecond = options?.distance_per_second ?? m_distancePerSecond;
		m_keepAliveOnFinish = options?.keep_alive_on_finish ?? m_keepAliveOnFinish;
		if (options != null && options.train_layer != null) {
			SetLayerRecursive(gameObject, (int)options.train_layer);
			SetLayerRecursive(m_boxPrototype.gameObject, (int)options.train_layer);
			SetLayerRecursive(m_bitboxPrototype.gameObject, (int)options.train_layer);
			foreach (HypeTrainBit bit in m_bitPrototypes) {
				SetLayerRecursive(bit.gameObject, (int)options.train_layer);
			}
		}
		if(options != null && options.volume != null) {
			SetVolume((float)options.volume);
		}
		// Turn to start direction
		transform.position = startWorldPosition;
		transform.rotation = Quaternion.LookRotation(m_direction);
		if (null != m_rigidBody) {
			m_rigidBody.position = transform.position;
			m_rigidBody.rotation = transform.rotation;
		} else if (null != m_2DRigidBody) {
			m_2DRigidBody.position = transform.position;
			// A 2D body keeps only the z angle of the rotation.
			m_2DRigidBody.rotation = transform.rotation.eulerAngles.z;
		}

		// Prepend Boxes
		int availableBoxes = Mathf.Min(Mathf.CeilToInt((m_trackDistance + m_boxPrototype.CalculateCarLength()) / m_boxPrototype.CalculateCarLength()), boxData.Length);
		for(int i = 0; i < availableBoxes; i++) {
			HypeTrainBox newBox = Instantiate(m_boxPrototype, m_boxPrototype.transform.parent, false);
			newBox.OnVisibilityChangedEvent.AddListener(OnBoxFinished);
			m_availableBoxes.Enqueue(newBox);
		}
		availableBoxes = Mathf.Min(Mathf.CeilToInt((m_trackDistance + m_bitboxPrototype.CalculateCarLength()) / m_bitboxPrototype.CalculateCarLength()), boxData.Length);
		for (int i = 0; i < availableBoxes; i++) {
			HypeTrainBitBox newBitBox = Instantiate(m_bitboxPrototype, m_bitboxPrototype.transform.parent, false);
			// Without options all three values are null and the bit box uses its own defaults.
			newBitBox.Init(m_bitPrototypes, playerRoot, options?.player_collider_radius, options?.max_bits_per_car, options?.bit_lifetime_in_seconds);
			newBitBox.OnVisibilityChangedEvent.AddListener(OnBoxFinished);
			m_availableBitBoxes.Enqueue(newBitBox);
		}
		// Start locomotive
		m_carWheelsAudio.StartPersistentSounds();
		m_locomotive.gameObject.SetActive(true);
		// The locomotive starts at once (distance 0) and stops after the track plus its own
		// length; boxes get index 1 and up.
		m_locomotive.Engage(0.0f, m_trackDistance + m_locomotive.CalculateCarLength(), 0);
		// Spawns the first boxes. The finish check inside does not fire here because the
		// locomotive has just been activated.
		FlushAvailableBoxes();
	}

	public void StopHypeTrain() {
		// Kill audio
		m_carWheelsAudio.StopPersistentSounds();
		// Recall boxes
		foreach (HypeTrainBox box in m_availableBoxes) {
			Destroy(box.gameObject);
		}
		m_availableBoxes.Clear();
		foreach (HypeTrainBitBox bitbox in m_availableBitBoxes) {
			Destroy(bitbox.gameObject);
		}
		m_availableBitBoxes.Clear();

		// Respawn boxes
		foreach (HypeTrainBox box in m_activeBoxes) {
			Destroy(box.gameObject);
		}
		m_activeBoxes.Clear();
		// Kill Locomotive
		m_locomotive.gameObject.SetActive(false);
		// Stop movement (at once, so a restart can add its body again)
		if(null != m_rigidBody) {
			DestroyImmediate(m_rigidBody);
			m_rigidBody = null;
		}
		if(null != m_2DRigidBody) {
			DestroyImmediate(m_2DRigidBody);
			m_2DRigidBody = null;
		}
	}

	public void SetDistancePerSecond(float distancePerSecond) => m_distancePerSecond = distancePerSecond;

	public void SetKeepAliveOnFinish(bool keepAlive) => m_keepAliveOnFinish = keepAlive;

	public void SetVolume(float volume) {
		m_locomotive.SetBaseVolume(volume);
		m_carWheelsAudio.SetBaseVolume(volume);
	}

	/// <summary>
	/// The locomotive has no pool; hiding only triggers a flush so that the finish check can run.
	/// </summary>
	private void OnLocomotiveFinished(HypeTrainCar car, HypeTrainCar.Visibility visibility) {
		if (visibility == HypeTrainCar.Visibility.Hidden) {
			FlushAvailableBoxes();
		}
	}

	private void OnBoxFinished(HypeTrainCar car, HypeTrainCar.Visibility visibility) {
		if (visibility == HypeTrainCar.Visibility.Hidden) {
			// Bit boxes derive from HypeTrainBox, so both kinds live in m_activeBoxes, and the
			// exact type picks which pool gets the car back.
			m_activeBoxes.Remove((HypeTrainBox)car);
			if (car.GetType() == typeof(HypeTrainBitBox)) {
				m_availableBitBoxes.Enqueue((HypeTrainBitBox)car);
			} else {
				m_availableBoxes.Enqueue((HypeTrainBox)car);
			}
			FlushAvailableBoxes();
		}
	}

	private void FlushAvailableBoxes() {
		// Spawns in entry order while entries remain and the pool that matches the next entry (bit
		// box when bit_amount > 0) is not empty. It stops at the first entry whose pool is empty,
		// even if the other pool has cars.
		while (m_nextBoxIndexToSpawn < m_boxData.Length
			&& (m_boxData[m_nextBoxIndexToSpawn].bit_amount > 0 ? m_availableBitBoxes.Count : m_availableBoxes.Count) > 0) {
			HypeTrainBoxData data = m_boxData[m_nextBoxIndexToSpawn];
			HypeTrainBox box = null;
			if(data.bit_amount > 0) {
				box = m_availableBitBoxes.Dequeue();
			} else {
				box = m_availableBoxes.Dequeue();
			}
			
			// Places the box at the running offset behind the previous car, aligned by its
			// FrontLoc.
			box.transform.localPosition = (Vector3.forward * m_nextBoxOffset) - box.FrontLoc.localPosition;
			float boxLength = box.CalculateCarLength();
			// How much farther the train must move before this box reaches the start point: the
			// offset's size minus the distance already travelled; for example offset -8 after
			// moving 5 gives 3.
			float travelDistanceToStart = Mathf.Abs(m_nextBoxOffset) - (transform.position - m_startPosition).magnitude;
			box.Engage(data, travelDistanceToStart, travelDistanceToStart + m_trackDistance + boxLength, m_nextBoxIndexToSpawn + 1);
			m_activeBoxes.Add(box);
			++m_nextBoxIndexToSpawn;
			// The next box goes one box length farther back.
			m_nextBoxOffset -= boxLength;
		}
		// Finishing happens only when all cars are inactive.
		bool anyCarActive = false;
		// The run counts as finished only after the locomotive and every active box are inactive.
		anyCarActive |= m_locomotive.gameObject.activeSelf;
		foreach (HypeTrainBox activeBox in m_activeBoxes) {
			anyCarActive |= activeBox.gameObject.activeSelf;
		}
		if (!anyCarActive) {
			// Listeners run before StopHypeTrain, while the boxes still exist.
			OnFinishedEvent.Invoke();
			StopHypeTrain();
			if(!m_keepAliveOnFinish)
				Destroy(gameObject);
		}
	}

	/// <summary>
	/// Walks the hierarchy depth first and sets the layer on the object and on each descendant.
	/// </summary>
	private void SetLayerRecursive(GameObject go, int layer) {
		if(go.layer != layer)
			go.layer = layer;
		for (int i = 0; i < go.transform.childCount; ++i) {
			SetLayerRecursive(go.transform.GetChild(i).gameObject, layer);
		}
	}
}
