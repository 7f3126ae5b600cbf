// Stand-in for the game's level objects: the extraction point's haul goal, a valuable's impact
// detector that breaks it, and the enemies (director's list, parent timer, robe state).
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class ExtractionPoint : MonoBehaviour
{
    public int haulGoal;

    public void HaulGoalSetRPC(int value) => haulGoal = value;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    /// <summary>A heavy break destroys the valuable for the room.</summary>
    public void BreakHeavy(Vector3 contactPoint) => PhotonNetwork.Destroy(gameObject);
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    private void Awake() => instance = this;
}

public class EnemyParent : MonoBehaviour
{
    /// <summary>Time since the enemy (re)spawned.</summary>
    public float spawnedTimer;

    public void SpawnedTimerReset() => spawnedTimer = 0f;

    private void Update() => spawnedTimer += Time.deltaTime;
}

public class EnemyRobe : MonoBehaviour
{
    public enum State { Spawn, Idle, Stun }

    public State currentState;

    [PunRPC]
    private void UpdateStateRPC(State state) => currentState = state;
}
