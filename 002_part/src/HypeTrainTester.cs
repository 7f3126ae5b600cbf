/*
 * A test driver. Half a second after Start it creates a train, builds one box entry per name with
 * random colours, and starts a 2D run at speed 10. When the train reports it has finished,
 * ResetTest destroys the train and starts the cycle again.
 */
using UnityEngine;

public class HypeTrainTester : MonoBehaviour {
	[SerializeField] private string[] m_names = new string[0];
	[SerializeField] private HypeTrain m_hypeTrainPrototype;
	[SerializeField] private Transform m_startTransform;
	[SerializeField] private Transform m_endTransform;
	[SerializeField] private Transform m_playerTransform;

	private HypeTrain m_createdHypeTrain;

	private void Start() => StartCoroutine(StartTest());

	private System.Collections.IEnumerator StartTest() {
		yield return new WaitForSeconds(0.5f);
		m_createdHypeTrain = Instantiate(m_hypeTrainPrototype);
		m_createdHypeTrain.OnFinishedEvent.AddListener(ResetTest);

		HypeTrainBoxData[] boxData = new HypeTrainBoxData[m_names.Length];
		for(int i = 0; i < m_names.Length; i++) {
			// Odd indices get an animated colour, indices 0, 4, 8 and so on carry bits, and the
			// integer Random.Range gives 1 to 999999.
			bool animatedColor = 0 != (i & 1);
			bool carriesBits = i % 4 == 0;
			boxData[i] = new HypeTrainBoxData() {
				name = m_names[i],
				box_color = Color.HSVToRGB(Random.value, 1.0f, 1.0f),
				box_color_rate =  animatedColor ? Random.Range(0, 2) == 0 ? -0.2f : 1.0f : 0.0f,
				bit_amount = carriesBits ? Random.Range(1, 1000000) : 0,
				name_color = Color.HSVToRGB(Random.value, 1.0f, 1.0f)
			};
		}
		HypeTrainOptions options = new HypeTrainOptions() {
			distance_per_second = 10.0f,
			collision_type = CollisionType._2D
		};
		m_createdHypeTrain.StartHypeTrain(m_startTransform.position, m_endTransform.position, boxData, m_playerTransform, options);
	}

	private void ResetTest() {
		if(null != m_createdHypeTrain) {
			Destroy(m_createdHypeTrain.gameObject);
			m_createdHypeTrain = null;
		}
		// Each finish schedules a new run, so the test repeats for as long as this object lives.
		StartCoroutine(StartTest());
	}
}
