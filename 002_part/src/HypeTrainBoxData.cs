/*
 * Serializable settings for one car: trim colour and hue rate, bit amount, and the name with its
 * colour.
 */
using System;
using UnityEngine;

[Serializable]
public class HypeTrainBoxData {
	public Color box_color = new Color(0.38039216f, 0.79607843f, 0.54509804f);
	public float box_color_rate = 0.0f;
	public int bit_amount = 0;
	public Color name_color = new Color(1.0f, 1.0f, 1.0f);
	public string name = "";
}
