using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

/// <summary>
/// Runs a HypeTrainTester with the names given on the command line for a span of simulated time,
/// printing cars as they show and hide, bits released and each train's finish.
/// </summary>
public static class Program {
	public static void Main(string[] args) {
		string[] names = args.Length > 0 ? args : new[] { "Ada", "Brook", "Cy", "Dee", "Eli" };
		Transform player = TrainScene.Player(new Vector3(15.0f, 2.0f, 0.0f));
		TrainScene.Tester(names, new Vector3(0.0f, 0.0f, 0.0f), new Vector3(30.0f, 0.0f, 0.0f), player);

		HashSet<HypeTrain> trains = new HashSet<HypeTrain>();
		Dictionary<HypeTrainCar, string> shown = new Dictionary<HypeTrainCar, string>();
		HashSet<HypeTrainBit> released = new HashSet<HypeTrainBit>();
		for (int frame = 0; frame < 1500; frame++) {
			EngineLoop.Step(0.02f);
			string at = $"[{Time.time,6:F2}s]";
			foreach (HypeTrain train in Object.FindObjectsOfType<HypeTrain>().Where(trains.Add)) {
				int number = trains.Count;
				train.OnFinishedEvent.AddListener(() => System.Console.WriteLine($"[{Time.time,6:F2}s] train {number} finished"));
			}
			foreach (HypeTrainCar car in Object.FindObjectsOfType<HypeTrainCar>().Where(c => !shown.ContainsKey(c))) {
				shown[car] = Describe(car);
				System.Console.WriteLine($"{at} show {shown[car]}");
			}
			foreach (HypeTrainCar car in shown.Keys.Where(c => !c || !c.gameObject.activeSelf).ToList()) {
				System.Console.WriteLine($"{at} hide {shown[car]}");
				shown.Remove(car);
			}
			List<HypeTrainBit> free = Object.FindObjectsOfType<HypeTrainBit>().Where(b => null == b.transform.parent && released.Add(b)).ToList();
			if (free.Count > 0) {
				System.Console.WriteLine($"{at} {free.Count} bits released, worth {free.Sum(b => b.BitValue)}");
			}
		}
		System.Console.WriteLine($"bits still in the world: {Object.FindObjectsOfType<HypeTrainBit>().Count(b => null == b.transform.parent)}");
	}

	private static string Describe(HypeTrainCar car) {
		if (car is HypeTrainLocomotive) {
			return "locomotive";
		}
		string[] texts = car.GetComponentsInChildren<TextMeshPro>(true).Select(t => t.text).Distinct().ToArray();
		return string.Join(" | ", texts);
	}
}
