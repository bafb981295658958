// Stand-in for the game's enemies: the enemy director, an enemy's parts and the two enemy kinds the plug-in patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public List<string> debugNoVision = new List<string>();

    void Awake() => instance = this;

    /// <summary>
    /// The body is empty in this stub, so nothing investigates; in the game, this sends enemies
    /// near the position to investigate it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInvestigate(Vector3 position, float radius)
    {
    }
}

// The enemy's root object: the enemy itself is a child that is shown while spawned.
public class EnemyParent : MonoBehaviour
{
    public Enemy Enemy;
    public bool SetupDone;
    public bool Spawned;
    public bool firstSpawnPointUsed;

    [PunRPC]
    public void SpawnRPC()
    {
        Spawned = true;
        Enemy.gameObject.SetActive(true);
    }

    [PunRPC]
    public void DespawnRPC()
    {
        Spawned = false;
        Enemy.gameObject.SetActive(false);
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public bool HasNavMeshAgent;
    public EnemyNavMeshAgent NavMeshAgent;
    public float FreezeTimer;

    public void EnemyTeleported(Vector3 teleportPosition) => transform.position = teleportPosition;
}

public class EnemyHealth : MonoBehaviour
{
    int healthCurrent = 100;

    /// <summary>
    /// In this stub Hurt only lowers the number, so an enemy never dies at zero; in the game,
    /// hurting an enemy down to zero kills it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection) => healthCurrent -= _damage;
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public float disableTimer;

    public void Disable(float time) => disableTimer = time;
}

// Enemies keep one entry per player and learn of players as they arrive.
public class EnemyOnScreen : MonoBehaviour
{
    public List<int> players = new List<int>();

    public void PlayerAdded(int photonID) => players.Add(photonID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnEnable()
    {
    }
}

public class EnemyVision : MonoBehaviour
{
    public List<int> players = new List<int>();

    public void PlayerAdded(int photonID) => players.Add(photonID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnEnable()
    {
    }
}

public class EnemyDuck : MonoBehaviour
{
    public enum State { Idle, Investigate, Despawn }

    public Enemy enemy;
    public State currentState;
    float stateTimer;

    void Awake() => enemy = GetComponent<Enemy>();

    // A frozen duck doesn't think; otherwise it gives up investigating after a while.
    void Update()
    {
        if (enemy.FreezeTimer > 0f) enemy.FreezeTimer -= Time.deltaTime;
        else if (currentState == State.Investigate && (stateTimer -= Time.deltaTime) <= 0f) UpdateState(State.Idle);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state)
    {
        currentState = _state;
        stateTimer = 5f;
    }
}

public class BirthdayBoyBalloon : MonoBehaviour
{
    public Transform moveTransform;
    public bool popped;
    public float randomSpeed;
}

public class EnemyBirthdayBoy : MonoBehaviour
{
    public Dictionary<Vector3, BirthdayBoyBalloon> balloons = new Dictionary<Vector3, BirthdayBoyBalloon>();

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnBalloonRPC(Vector3 _keyPos, Vector3 _position, Vector3 _direction, float _speed, PhotonMessageInfo _info)
    {
        var balloon = new GameObject("Balloon").AddComponent<BirthdayBoyBalloon>();
        balloon.transform.SetParent(transform);
        balloon.transform.position = _position;
        balloon.moveTransform = balloon.transform;
        balloon.randomSpeed = _speed;
        balloons[_keyPos] = balloon;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveBalloonRPC(Vector3 _position)
    {
        if (balloons.TryGetValue(_position, out var balloon))
        {
            balloons.Remove(_position);
            Destroy(balloon.gameObject);
        }
    }
}
