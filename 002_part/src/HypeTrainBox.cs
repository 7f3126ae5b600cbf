/*
 * A train car that shows a name and a trim colour. The first SetBoxColor copies the first mesh's
 * material and gives that copy to all meshes. A nonzero colour rate shifts the hue on each update
 * in proportion to the distance moved.
 */
using UnityEngine;
using TMPro;

public class HypeTrainBox : HypeTrainCar {
	[SerializeField] private TextMeshPro[] m_nameTexts;
	static private int s_trimColorMaterialPropertyID = Shader.PropertyToID("_TrimColor");
	private Material m_carMaterial;
	private Color m_carColor;
	private float m_carColorRate = 0.0f;

	public virtual void Engage(HypeTrainBoxData data, float distanceToStart, float distanceToStop, int index) {
		Engage(distanceToStart, distanceToStop, index);
		SetName(data.name, data.name_color);
		SetBoxColor(data.box_color, data.box_color_rate);
	}

	public override void UpdateCar(float dt, float delta) {
		base.UpdateCar(dt, delta);
		if (m_carColorRate != 0.0f) {
			Color.RGBToHSV(m_carColor, out float h, out float s, out float v);
			// Hue moves by rate times distance and wraps into 0..1; for example 0.95 with rate 1
			// over 0.1 gives 1.05, which wraps to 0.05.
			h += m_carColorRate * delta;
			while (h > 1.0f) --h;
			while (h < 0.0f) ++h;
			SetBoxColor(Color.HSVToRGB(h, s, v), m_carColorRate);
		}
	}

	public void SetName(string name, Color nameColor) {
		foreach (TextMeshPro text in m_nameTexts) {
			text.SetText(name);
			text.color = nameColor;
		}
	}

	public void SetBoxColor(Color color, float carColorRate) {
		if (null == m_carMaterial) {
			// A single copy per car, so setting the colour leaves the shared material unchanged.
			m_carMaterial = new Material(Meshes[0].material);
			foreach(MeshRenderer renderer in Meshes) {
				renderer.material = m_carMaterial;
			}
		}
		m_carColor = color;
		if(null != m_carMaterial) {
			m_carMaterial.SetColor(s_trimColorMaterialPropertyID, color);
		}
		m_carColorRate = carColorRate;
	}

	protected override void OnAddColliders(CollisionType collisionType) {
		if(collisionType == CollisionType._2D) {
			BoxCollider2D boxCollider = m_boxColliderContainer.AddCollider<BoxCollider2D>();
			boxCollider.offset = new Vector2(0.15f, 0.74f);
			boxCollider.size = new Vector2(2.6f, 1.65f);
		}
	}
}
