using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The tests share one engine loop and scene, so they run one at a time in this collection. The
/// constructor clears the engine before each test.
/// </summary>
[Collection("engine")]
public class HypeTrainTests {
	private static readonly int s_trim = Shader.PropertyToID("_TrimColor");

	public HypeTrainTests() {
		EngineLoop.Clear();
		// A fixed seed makes every run draw the same random values.
		Random.InitState(7);
	}

	private static HypeTrain NewTrain() => Object.Instantiate(TrainScene.TrainPrefab());

	private static HypeTrainBoxData[] Names(params string[] names) =>
		names.Select(n => new HypeTrainBoxData { name = n }).ToArray();

	private static string Name(HypeTrainCar car) =>
		car is HypeTrainLocomotive ? "loco" : car.GetComponentInChildren<TextMeshPro>(true).text;

	/// <summary>
	/// This set carries over between Run calls. A car still showing when one Run ends is not
	/// reported again when the next one starts.
	/// </summary>
	private HashSet<(HypeTrainCar, string)> m_active = new HashSet<(HypeTrainCar, string)>();

	/// <summary>Steps frames, recording each car as it shows with its name (and each car object seen).</summary>
	private List<string> Run(float seconds, HashSet<HypeTrainCar> seen = null) {
		List<string> shown = new List<string>();
		// Each frame is 0.02 s and the count is rounded to whole frames: 1.0 s is 50 steps and 0.1
		// s is 5.
		for (int i = Mathf.RoundToInt(seconds / 0.02f); i > 0; i--) {
			EngineLoop.Step(0.02f);
			HypeTrainCar[] now = Object.FindObjectsOfType<HypeTrainCar>();
			// The key pairs the car with its name. A pooled car that comes back under a new name
			// counts as newly shown.
			HashSet<(HypeTrainCar, string)> active = new HashSet<(HypeTrainCar, string)>(now.Select(c => (c, Name(c))));
			shown.AddRange(active.Where(c => !m_active.Contains(c)).Select(c => c.Item2));
			seen?.UnionWith(now);
			m_active = active;
		}
		return shown;
	}

	private static HypeTrainBit[] Bits() => Object.FindObjectsOfType<HypeTrainBit>();

	[Fact]
	public void StartHypeTrain_RunsEachCarInOrderWithItsLookThenFinishes() {
		HypeTrain train = NewTrain();
		int finishes = 0;
		train.OnFinishedEvent.AddListener(() => finishes++);
		HypeTrainBoxData[] data = {
			new HypeTrainBoxData { name = "Ada", name_color = Color.red, box_color = Color.blue },
			new HypeTrainBoxData { name = "Bo", bit_amount = 250, box_color = Color.green, box_color_rate = 0.25f },
		};
		train.StartHypeTrain(Vector3.zero, new Vector3(12, 0, 0), data, null, new HypeTrainOptions { distance_per_second = 10.0f });

		Assert.Equal(new[] { "loco", "Ada", "Bo" }, Run(1.0f));
		// Every entry is shown once, in order. A second is long enough for the locomotive and both
		// boxes to appear.
		HypeTrainBox ada = Object.FindObjectsOfType<HypeTrainBox>().Single(b => Name(b) == "Ada");
		HypeTrainBitBox bo = Object.FindObjectsOfType<HypeTrainBitBox>().Single();
		Assert.Equal(Color.red, ada.GetComponentInChildren<TextMeshPro>().color);
		Assert.Equal(Color.blue, ada.GetComponentInChildren<MeshRenderer>().material.GetColor(s_trim));
		Assert.All(bo.GetComponentsInChildren<TextMeshPro>().Skip(2), t => Assert.Equal("BITS: 250", t.text));
		Assert.Equal(250, bo.GetComponentsInChildren<HypeTrainBit>().Sum(b => b.BitValue));
		// The hue cycles with the distance travelled: a third plus a quarter of 10 units.
		Color.RGBToHSV(bo.GetComponentInChildren<MeshRenderer>().material.GetColor(s_trim), out float hue, out _, out _);
		// Green sits at hue 1/3. At 10 units/s for 1 s, 0.25 × 10 = 2.5 turns, and 0.3333 + 2.5 =
		// 2.8333 wraps to 0.8333.
		Assert.Equal(0.8333f, hue, 2);

		// The train finishes within these 3 s. Unity's == then reports the destroyed train as
		// null, and its bits are gone with it.
		Run(3.0f);
		Assert.Equal(1, finishes);
		Assert.True(train == null);
		Assert.Empty(Bits());
	}

	[Fact]
	public void StartHypeTrain_RecyclesPooledCarsWhenEntriesOutnumberTheTrack() {
		HypeTrain train = NewTrain();
		HashSet<HypeTrainCar> seen = new HashSet<HypeTrainCar>();
		string[] names = { "A", "B", "C", "D", "E", "F", "G", "H" };
		train.StartHypeTrain(Vector3.zero, new Vector3(6, 0, 0), Names(names), null, new HypeTrainOptions { distance_per_second = 10.0f });

		// All eight names show in order, although only a few box objects are ever made.
		Assert.Equal(new[] { "loco" }.Concat(names), Run(6.0f, seen));
		// (6 + 3) / 3 cars span the track.
		Assert.Equal(3, seen.OfType<HypeTrainBox>().Count());
		Assert.True(train == null);
	}

	[Fact]
	public void BitBox_CapsTheBitsItCarries() {
		HypeTrain train = NewTrain();
		HypeTrainBoxData[] data = { new HypeTrainBoxData { name = "Rich", bit_amount = 1000000 } };
		// Even a million-bit entry is held to max_bits_per_car. Inactive bits are counted too.
		train.StartHypeTrain(Vector3.zero, new Vector3(30, 0, 0), data, null, new HypeTrainOptions { max_bits_per_car = 4 });
		Run(0.1f);
		Assert.Equal(4, train.GetComponentsInChildren<HypeTrainBit>(true).Length);
	}

	[Fact]
	public void StartHypeTrain_AppliesOptionsAndSwitchesBetween3DAnd2DColliders() {
		HypeTrain train = NewTrain();
		HypeTrainOptions options = new HypeTrainOptions { train_layer = 9, volume = 0.5f, player_collider_radius = 3.0f };
		train.StartHypeTrain(Vector3.zero, new Vector3(30, 0, 0), Names("A", "B"), null, options);
		Run(0.1f);
		Assert.True(train.GetComponent<Rigidbody>().isKinematic);
		Assert.Null(train.GetComponent<Rigidbody2D>());
		Assert.Empty(train.GetComponentsInChildren<Collider2D>(true));
		HypeTrainBitBoxPlayerCollider trigger = train.GetComponentsInChildren<HypeTrainBitBoxPlayerCollider>(true).Last();
		Assert.True(trigger.GetComponent<SphereCollider>().isTrigger);
		Assert.Equal(3.0f, trigger.GetComponent<SphereCollider>().radius);
		// Every object, including inactive children, takes the layer from the options.
		Assert.All(train.GetComponentsInChildren<Transform>(true), t => Assert.Equal(9, t.gameObject.layer));
		Assert.All(train.GetComponentsInChildren<AudioSource>(true), a => Assert.Equal(0.5f, a.volume));

		// The same options object is reused with only the collision type changed. The restarted
		// train swaps its 3D rigidbody and colliders for 2D ones.
		options.collision_type = CollisionType._2D;
		train.StartHypeTrain(Vector3.zero, new Vector3(30, 0, 0), Names("A", "B"), null, options);
		Run(0.1f);
		Assert.True(train.GetComponent<Rigidbody2D>().isKinematic);
		Assert.Equal(RigidbodyType2D.Kinematic, train.GetComponent<Rigidbody2D>().bodyType);
		Assert.Null(train.GetComponent<Rigidbody>());
		Assert.All(train.GetComponentsInChildren<HypeTrainCar>(true), car => Assert.NotEmpty(car.GetComponentsInChildren<BoxCollider2D>(true)));
		trigger = train.GetComponentsInChildren<HypeTrainBitBoxPlayerCollider>(true).Last();
		Assert.True(trigger.GetComponent<CircleCollider2D>().isTrigger);
		Assert.Equal(3.0f, trigger.GetComponent<CircleCollider2D>().radius);
	}

	[Fact]
	public void StopAndSetters_ControlTheRunningTrain() {
		HypeTrain train = NewTrain();
		train.StartHypeTrain(Vector3.zero, new Vector3(40, 0, 0), Names("A", "B"), null, null);
		// Started again while running, in the same frame.
		train.StartHypeTrain(Vector3.zero, new Vector3(40, 0, 0), Names("A", "B"), null, new HypeTrainOptions { distance_per_second = 10.0f });
		// This overrides the 10 from the options. At 20 units/s for 1 s the train stands at x =
		// 20.
		train.SetDistancePerSecond(20.0f);
		Run(1.0f);
		Assert.Equal(20.0f, train.transform.position.x, 1);
		train.SetVolume(0.25f);
		Assert.All(train.GetComponentsInChildren<AudioSource>(true), a => Assert.Equal(0.25f, a.volume));

		train.StopHypeTrain();
		Run(0.1f);
		Assert.Empty(Object.FindObjectsOfType<HypeTrainCar>());
		Assert.False(train.GetComponentInChildren<HypeTrainCarAudio>().GetComponent<AudioSource>().isPlaying);
		// Stopping hides the cars and silences the wheels but leaves the train where it stood.
		Assert.Equal(20.0f, train.transform.position.x, 1);

		// Kept alive, the finished train can run again.
		int finishes = 0;
		train.OnFinishedEvent.AddListener(() => finishes++);
		train.SetKeepAliveOnFinish(true);
		train.StartHypeTrain(Vector3.zero, new Vector3(5, 0, 0), Names("A"), null, new HypeTrainOptions { distance_per_second = 10.0f });
		Run(3.0f);
		Assert.Equal(1, finishes);
		Assert.True(train != null);
		// keep_alive_on_finish = false in this start's options overrides the earlier setter, so
		// this run ends with the train destroyed.
		train.StartHypeTrain(Vector3.zero, new Vector3(5, 0, 0), Names("B"), null, new HypeTrainOptions { keep_alive_on_finish = false });
		Run(5.0f);
		Assert.True(train == null);
	}

	[Fact]
	public void Player_ReleasesBitsWhichDieAfterTheirLifetime_RidingBitsGoWithTheCar() {
		// The player is 1 unit above the track, inside the 2-unit trigger as the bit box passes x
		// = 10.
		Transform player = TrainScene.Player(new Vector3(10, 1, 0));
		HypeTrain train = NewTrain();
		HypeTrainBoxData[] data = { new HypeTrainBoxData { name = "Near", bit_amount = 30 } };
		HypeTrainOptions options = new HypeTrainOptions { distance_per_second = 10.0f, player_collider_radius = 2.0f, bit_lifetime_in_seconds = 1.0f };
		train.StartHypeTrain(Vector3.zero, new Vector3(30, 0, 0), data, player, options);
		Run(1.0f);
		Assert.NotEmpty(Bits());
		Assert.All(Bits(), b => Assert.NotNull(b.transform.parent));
		// By 1.4 s all 30 bits have been released and no longer have a parent.
		Run(0.4f);
		HypeTrainBit[] released = Bits();
		Assert.Equal(30, released.Sum(b => b.BitValue));
		Assert.All(released, b => Assert.Null(b.transform.parent));
		// The wait covers the lifetime, then the death animation, plus a few frames of margin.
		Run(1.0f + TrainScene.DeathLength + 0.1f);
		Assert.Empty(Bits());

		// Far from the player, the bits ride until the car hides and go with it.
		player.position = new Vector3(10, 50, 0);
		train = NewTrain();
		train.StartHypeTrain(Vector3.zero, new Vector3(10, 0, 0), data, player, options);
		Run(1.0f);
		Assert.NotEmpty(Bits());
		Run(3.0f);
		Assert.Empty(Bits());
	}

	[Fact]
	public void WheelAudio_FollowsTheCarNearestThePlayerAndClanks() {
		// The player stands behind the start, so the last car, C, is the one nearest to them.
		Transform player = TrainScene.Player(new Vector3(-5, 0, 0));
		HypeTrain train = NewTrain();
		train.StartHypeTrain(Vector3.zero, new Vector3(40, 0, 0), Names("A", "B", "C"), player, new HypeTrainOptions { distance_per_second = 5.0f });
		Run(1.5f);
		Transform audio = train.GetComponentInChildren<HypeTrainCarAudio>().transform;
		HypeTrainBox last = train.GetComponentsInChildren<HypeTrainBox>(true).Single(b => Name(b) == "C");
		HypeTrainLocomotive loco = Object.FindObjectOfType<HypeTrainLocomotive>();
		Assert.True(Vector3.Distance(audio.position, last.transform.position) < Vector3.Distance(audio.position, loco.transform.position));
		AudioSource[] sources = audio.GetComponents<AudioSource>();
		Assert.True(sources[0].isPlaying);
		// The second source plays the clank one-shots, and the first plays the running wheel
		// sound.
		Assert.NotEmpty(sources[1].oneShots);
		Assert.All(sources[1].oneShots, c => Assert.StartsWith("Clank", c.name));
	}

	[Fact]
	public void Tester_RunsATrainOfItsNamesAndStartsANewOneAfterEachFinish() {
		TrainScene.Tester(new[] { "A", "B", "C" }, Vector3.zero, new Vector3(10, 0, 0), TrainScene.Player(new Vector3(5, 20, 0)));
		HashSet<HypeTrain> trains = new HashSet<HypeTrain>();
		List<string> shown = new List<string>();
		for (int i = 0; i < 8; i++) {
			shown.AddRange(Run(0.5f));
			trains.UnionWith(Object.FindObjectsOfType<HypeTrain>());
		}
		// Only the first six are checked: one full train, then the start of the next.
		Assert.Equal(new[] { "loco", "A", "B", "C", "loco", "A" }, shown.Take(6));
		Assert.True(trains.Count >= 2);
		// Finished trains do not linger; exactly one is alive at the end.
		Assert.Single(Object.FindObjectsOfType<HypeTrain>());
		Assert.Contains(Object.FindObjectsOfType<HypeTrainBitBox>(), b => Name(b) == "A");
	}
}
