/*
 * A car that carries bits. On Engage it shows the amount and fills its spawn zone with kinematic
 * bit copies whose values add up to bit_amount, limited by an optional count. When its player
 * collider meets the player, RelinquishCreatedBits makes the held bits dynamic, unparents them and
 * starts their death countdown. Bits still held when the car hides are destroyed with it.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;

public class HypeTrainBitBox : HypeTrainBox {
	[SerializeField] private int m_maxBitBreaks = 100;
	[SerializeField] private BoxCollider m_bitSpawnZone;
	[SerializeField] private HypeTrainBitBoxPlayerCollider m_playerCollider;
	[SerializeField] private TextMeshPro[] m_bitsTexts = new TextMeshPro[0];
	private HypeTrainBit[] m_bitPrototypes;
	private readonly List<HypeTrainBit> m_createdBits = new List<HypeTrainBit>();
	private int? m_maxBitsToSpawn;
	private float? m_bitLifetimeInSeconds;

	public void Init(HypeTrainBit[] bitPrototypes, Transform playerRoot, float? playerColliderRadius = null, int? maxBitsToSpawn = null, float? bitLifetimeInSeconds = null) {
		m_bitPrototypes = bitPrototypes;
		m_maxBitsToSpawn = maxBitsToSpawn;
		m_bitLifetimeInSeconds = bitLifetimeInSeconds;
		m_playerCollider.Init(this, playerRoot, playerColliderRadius);
	}

	public override void Engage(HypeTrainBoxData data, float distanceToStart, float distanceToStop, int index) {
		base.Engage(data, distanceToStart, distanceToStop, index);
		foreach (TextMeshPro text in m_bitsTexts) {
			text.SetText($"BITS: {data.bit_amount}");
		}
		SpawnBits(data.bit_amount);
	}

	public override void UpdateCar(float dt, float delta) {
		base.UpdateCar(dt, delta);
		m_playerCollider.UpdateCollisionLogic();
	}

	public void SpawnBits(int amount) {
		// Any bits still held from an earlier spawn are released into the world first.
		RelinquishCreatedBits();
		if (m_bitPrototypes != null) {
			// With no maximum the cap equals the amount, so it limits nothing until bits run out.
			int cap = m_maxBitsToSpawn ?? amount;
			int breaks = m_maxBitBreaks;
			// Splits the amount into waves, each a random chunk from 1 to the remainder; after
			// m_maxBitBreaks waves the whole remainder goes into one wave.
			while (amount > 0 && cap > 0) {
				// Choose how much is going towards the next wave of bits
				int amountToSpawn = amount;
				if (0 < breaks) {
					amountToSpawn = Random.Range(1, amount + 1);
				}
				amount -= amountToSpawn;
				// Spawn bits up until we have spawned the entire amount assigned
				while (0 < amountToSpawn && cap > 0) {
					// Optimized assuming it will usually go to the first bit unless very small amount
					foreach (HypeTrainBit bitPrototype in m_bitPrototypes) {
						int bitValue = bitPrototype.BitValue;
						if (bitValue <= amountToSpawn && cap > 0) {
							amountToSpawn -= bitValue;
							--cap;

							// Random point across the spawn zone's x and z size, at height 0 in
							// the zone's local space.
							Vector3 offset = new Vector3(Random.Range(-m_bitSpawnZone.size.x * 0.5f, m_bitSpawnZone.size.x * 0.5f), 0.0f, Random.Range(-m_bitSpawnZone.size.z * 0.5f, m_bitSpawnZone.size.z * 0.5f));
							HypeTrainBit newBit = Instantiate(bitPrototype, m_bitSpawnZone.transform, false);
							newBit.transform.localPosition = offset;
							newBit.Rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
							newBit.Rigidbody.isKinematic = true;
							newBit.Collider.enabled = true;
							m_createdBits.Add(newBit);
						}
					}
				}
				--breaks;
			}
		}
	}

	protected override void OnShowFinished() {
		base.OnShowFinished();
		// The fallback always spawns 100 worth, whatever the entry's bit_amount.
		if (m_createdBits.Count == 0) {
			// Fallback if train speed runs away
			SpawnBits(100);
		}
	}

	protected override void OnHideFinished() {
		base.OnHideFinished();
		foreach (HypeTrainBit bit in m_createdBits) {
			Destroy(bit.gameObject);
		}
		m_createdBits.Clear();
	}

	public void RelinquishCreatedBits() {
		foreach (HypeTrainBit bit in m_createdBits) {
			bit.Rigidbody.isKinematic = false;
			bit.Rigidbody.collisionDetectionMode = CollisionDetectionMode.Continuous;
			bit.Collider.enabled = true;
			// Detaches the bit but keeps its world position, so it stays where it was when the car
			// moves on.
			bit.transform.SetParent(null, true);
			if(m_bitLifetimeInSeconds != null) {
				bit.LifeTime = (float)m_bitLifetimeInSeconds;
			}
			bit.StartDeathCountdown();
		}
		m_createdBits.Clear();
	}

	protected override void OnAddColliders(CollisionType collisionType) {
		base.OnAddColliders(collisionType);
		if(collisionType == CollisionType._2D) {
			// The base call adds its own 2D box collider first, so a 2D bit box ends up with two.
			BoxCollider2D boxCollider = m_boxColliderContainer.AddCollider<BoxCollider2D>();
			boxCollider.offset = new Vector2(0.05f, 0.74f);
			boxCollider.size = new Vector2(2.6f, 1.65f);
		}
		m_playerCollider.SetCollisionType(collisionType);
	}
}
