// Stand-in for the game's items, valuables, grabbable objects, inventory and shop, as plain objects with their RPCs.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

// A reference to a prefab by its resource path.
public class PrefabRef
{
    public string PrefabName;
    public string ResourcePath;

    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath);
}

public class Item : ScriptableObject
{
    public bool disabled;
    public string itemName;
    public SemiFunc.itemType itemType;
    public bool physicalItem = true;
    public PrefabRef prefab;
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<ItemAttributes> spawnedItems = new List<ItemAttributes>();

    void Awake() => instance = this;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string instanceName;
    public int value;

    // A spawned copy names itself by its view and joins the items the manager knows (the level names its own).
    void Start()
    {
        if (instanceName != null) return;
        instanceName = item.itemName + "/" + GetComponent<PhotonView>().ViewID;
        ItemManager.instance.spawnedItems.Add(this);
    }

    [PunRPC]
    public void GetValueRPC(int _value) => value = _value;
}

public class ItemBattery : MonoBehaviour
{
    public bool batteryActive;
    public int batteryBars = 6;
    public float batteryLife = 100f;
    public int batteryLifeInt = 6;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() => batteryLifeInt = Mathf.RoundToInt(batteryLife / 100f * batteryBars);

    [PunRPC]
    public void BatteryToggleRPC(bool _toggle) => batteryActive = _toggle;

    [PunRPC]
    public void BatteryFullPercentChangeRPC(int _batteryLifeInt, bool _charge, float _batteryLife, bool _effect)
    {
        batteryLifeInt = _batteryLifeInt;
        batteryLife = _batteryLife;
    }
}

// An item that can go into a player's inventory slot; the master decides, everyone follows its state RPC.
public class ItemEquippable : MonoBehaviour
{
    public enum ItemState { Idle, Equipping, Equipped, Unequipping }

    public ItemState currentState;
    public float forceGrabTimer;
    public int inventorySpotIndex = -1;
    public int ownerPlayerId = -1;
    public float teleportPositionForcedTimer;

    public bool IsEquipped() => currentState == ItemState.Equipped;

    public PlayerAvatar GetOwnerPlayerAvatar() =>
        GameDirector.instance.PlayerList.Find(p => p != null && p.photonView.ViewID == ownerPlayerId);

    public void ForceUnequip(Vector3 dropPosition, int physGrabberPhotonViewID) =>
        GetComponent<PhotonView>().RPC("RPC_CompleteUnequip", RpcTarget.All, physGrabberPhotonViewID, true, dropPosition);

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestEquip(int spotIndex, int physGrabberPhotonViewID)
    {
        PhysGrabber grabber = PhotonView.Find(physGrabberPhotonViewID)?.GetComponent<PhysGrabber>();
        if (!SemiFunc.IsMasterClientOrSingleplayer() || grabber == null) return;
        GetComponent<PhotonView>().RPC("RPC_UpdateItemState", RpcTarget.All, (int)ItemState.Equipped, spotIndex, grabber.playerAvatar.photonView.ViewID);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_UpdateItemState(int state, int spotIndex, int ownerId)
    {
        currentState = (ItemState)state;
        inventorySpotIndex = spotIndex;
        ownerPlayerId = ownerId;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_CompleteUnequip(int physGrabberPhotonViewID, bool isForceUnequip, Vector3 teleportPos)
    {
        currentState = ItemState.Idle;
        inventorySpotIndex = -1;
        ownerPlayerId = -1;
        transform.position = teleportPos;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceGrab() => forceGrabTimer = 0.2f;
}

public class ItemMelee : MonoBehaviour
{
    public bool broken;

    [PunRPC]
    public void MeleeBreakRPC() => broken = true;
}

public class ItemMine : MonoBehaviour
{
    public enum States { Idle, Arming, Armed, Triggering, Triggered, Inactive }

    public States state;

    [PunRPC]
    public void StateSetRPC(int _state) => state = (States)_state;
}

public class ItemVehicle : MonoBehaviour
{
    public int currentDestructionStateIndex;

    [PunRPC]
    public void ChangeDestructionStateRPC(int _index) => currentDestructionStateIndex = _index;
}

public class InventorySpot : MonoBehaviour
{
    public int inventorySpotIndex;
}

// The local player's inventory slots.
public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    readonly List<InventorySpot> spots = new List<InventorySpot>();

    void Awake() => instance = this;

    public List<InventorySpot> GetAllSpots() => spots;

    public InventorySpot GetSpotByIndex(int index) => spots.Find(s => s.inventorySpotIndex == index);

    public void InventorySpotAddAtIndex(InventorySpot spot, int index)
    {
        spot.inventorySpotIndex = index;
        if (!spots.Contains(spot)) spots.Add(spot);
    }

    public bool IsItemEquipped(ItemEquippable item) =>
        item.IsEquipped() && item.ownerPlayerId == PlayerAvatar.instance?.photonView.ViewID;

    // Keys 1 to 3 put the nearest item within reach into that slot; the master decides.
    void Update()
    {
        PlayerAvatar me = PlayerAvatar.instance;
        if (me == null || !me.spawned || !PhotonNetwork.InRoom) return;
        for (int slot = 0; slot < 3; slot++)
        {
            if (!Input.GetKeyDown(KeyCode.Alpha1 + slot)) continue;
            ItemEquippable nearest = null;
            float reach = me.physGrabber.grabRange;
            foreach (ItemEquippable item in FindObjectsOfType<ItemEquippable>())
            {
                float distance = Vector3.Distance(item.transform.position, me.transform.position);
                if (!item.IsEquipped() && distance <= reach)
                {
                    nearest = item;
                    reach = distance;
                }
            }
            if (nearest != null) nearest.GetComponent<PhotonView>().RPC("RPC_RequestEquip", RpcTarget.MasterClient, slot, me.physGrabber.photonView.ViewID);
        }
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool isActive = true;
    public bool isMelee;
    public float timerAlterDeactivate;

    public bool grabbed => playerGrabbing.Count > 0;

    public void OverrideDeactivateReset() => timerAlterDeactivate = 0f;

    public void Teleport(Vector3 position, Quaternion rotation) => transform.SetPositionAndRotation(position, rotation);

    public void DestroyPhysGrabObject() => GetComponent<PhotonView>().RPC("DestroyPhysGrabObjectRPC", RpcTarget.All);

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyPhysGrabObjectRPC() => Destroy(gameObject);
}

public class StaticGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyPhysGrabObjectRPC() => Destroy(gameObject);
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool isEnemy;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break() => GetComponent<PhysGrabObject>()?.DestroyPhysGrabObject();
}

public class PhysGrabHinge : MonoBehaviour
{
    public bool broken;
    public bool dead;

    [PunRPC]
    public void HingeBreakRPC() => broken = true;

    [PunRPC]
    public void DestroyHingeRPC() => dead = true;
}

public class ValuableObject : MonoBehaviour
{
    public bool discovered;
    public float dollarValueCurrent;
    public bool dollarValueSet;

    // The master rolls the value from the object's name so every run of a level gets the same one.
    public void DollarValueSetLogic()
    {
        if (dollarValueSet || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        // In this stub the value comes from the name's hash, unlike the game, which picks a random
        // value within the valuable's value range.
        float value = 1000f + Mathf.Abs(name.GetHashCode() % 9) * 500f;
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("DollarValueSetRPC", RpcTarget.All, value);
        else DollarValueSetRPC(value);
    }

    [PunRPC]
    public void DollarValueSetRPC(float _value)
    {
        dollarValueCurrent = _value;
        dollarValueSet = true;
    }

    [PunRPC]
    public void DiscoverRPC() => discovered = true;

    [PunRPC]
    public void AddToDollarHaulListRPC()
    {
        if (!RoundDirector.instance.dollarHaulList.Contains(gameObject)) RoundDirector.instance.dollarHaulList.Add(gameObject);
    }
}

public class ValuablePropSwitch : MonoBehaviour
{
    public GameObject PropParent;
    public GameObject ValuableParent;
}

public class GumballValuable : MonoBehaviour
{
    public GameObject hypnosisLine;
    public Transform HypnosisLinesParenTransform;
    public List<GameObject> hypnosisLines = new List<GameObject>();
    public List<bool> playerInSight = new List<bool>();
    public List<bool> previouslySeenList = new List<bool>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateHypnosisLinesList()
    {
        for (int i = 0; i < GameDirector.instance.PlayerList.Count; i++)
        {
            playerInSight[i] = false;
            previouslySeenList[i] = false;
        }
    }
}

public class ValuableDirector : MonoBehaviour
{
    public class CosmeticWorldObjectSetup
    {
        public PrefabRef prefab;
        public SemiFunc.Rarity rarity;
    }

    public static ValuableDirector instance;
    public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = new List<CosmeticWorldObjectSetup>();
    public List<Player> cosmeticWorldObjectSpawnPlayerReadyList = new List<Player>();
    public List<Player> switchSetupPlayerReadyList = new List<Player>();
    public List<Player> valuableSpawnPlayerReadyList = new List<Player>();
    public int cosmeticWorldObjectTargetAmount;
    public int valuableTargetAmount;
    public bool setupComplete;

    void Awake() => instance = this;

    [PunRPC]
    public void ValuablesTargetSetRPC(int _amount) => valuableTargetAmount = _amount;

    [PunRPC]
    public void CosmeticWorldObjectTargetSetRPC(int _amount) => cosmeticWorldObjectTargetAmount = _amount;

    [PunRPC]
    public void VolumesAndSwitchSetupRPC() => setupComplete = true;
}

public class CosmeticWorldObject : MonoBehaviour
{
    public float healthAmountTarget = 100f;

    [PunRPC]
    public void HealthUpdateRPC(float _health) => healthAmountTarget = _health;
}

public class ChargingStation : MonoBehaviour
{
    public bool isCharging;
    public int lastSentSegment;

    [PunRPC]
    public void StartChargeRPC() => isCharging = true;

    [PunRPC]
    public void ChargingStationSegmentChangedRPC(byte _segment) => lastSentSegment = _segment;
}

public class FlatScreenTV : MonoBehaviour
{
    public bool broken;

    [PunRPC]
    public void BrokenOrNotRPC(bool _broken) => broken = _broken;
}

public class UpgradeStand : MonoBehaviour
{
    public bool isBroken;

    [PunRPC]
    public void SetBrokenRPC() => isBroken = true;
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public int totalCost;

    void Awake() => instance = this;
}

public class ShopKeeper : MonoBehaviour
{
    public enum State { Idle, Talk, Angry }

    public State currentState;
    public bool ruckusTarget;
    public PlayerAvatar playerTarget;
    public PlayerAvatar prevPlayerTarget;
    public PlayerAvatar itemReactPlayer;
    public Dictionary<PlayerAvatar, float> ruckusRecords = new Dictionary<PlayerAvatar, float>();
    public Dictionary<PlayerAvatar, float> carryThrustRecords = new Dictionary<PlayerAvatar, float>();
    public Dictionary<PlayerAvatar, int> ruckusScores = new Dictionary<PlayerAvatar, int>();
    public Dictionary<int, int> ruckusPunishFromScoreCache = new Dictionary<int, int>();
    public List<PlayerAvatar> ruckusRecordKeyCache = new List<PlayerAvatar>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() => WakeUpOrSleepLogic();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void WakeUpOrSleepLogic()
    {
        if (playerTarget == null && currentState != State.Idle) UpdateState(State.Idle);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnTriggerEnterLogic(Collider other)
    {
        PlayerAvatar avatar = other.GetComponentInParent<PlayerAvatar>();
        if (avatar != null) playerTarget = avatar;
    }

    void UpdateState(State _state) => currentState = _state;

    void EndItemReactionSilent() => itemReactPlayer = null;

    void ForceClearGrabBeamOverride(bool _reset) => prevPlayerTarget = null;
}

public class ShopKeycardDoor : MonoBehaviour
{
    public enum State { Locked, Unlocking, Unlocked }

    public State currentState;

    [PunRPC]
    public void StateSetRPC(int _state) => currentState = (State)_state;
}

public class Trap : MonoBehaviour
{
    public bool trapActive;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrapStart() => trapActive = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrapActivateSync() => trapActive = true;
}

public class HurtCollider : MonoBehaviour
{
    public bool deathPit;
}
