// Stand-in for the game: the types and members that the plugin uses, in the global namespace as the
// game has them. Patched methods carry the names and parameter names the patches bind to. Bodies do
// vanilla work only where a job's result depends on it (building a tower, SetStationStorage, the item
// pickers, the control panel inspector, a belt's rear cargo, PickFrom, InputItem); vanilla logistics
// reads only the first six needs and slots. The rest is empty.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public enum ELogisticStorage { None, Supply, Demand }

public enum IODir { None, Input }

public struct StationStore
{
    public int itemId, count, inc, max, keepMode;
    public ELogisticStorage localLogic, remoteLogic;
    public float keepIncRatio;
}

public struct StationPriorityLock
{
    public byte priorityIndex, lockTick;
}

public struct SlotData
{
    public IODir dir;
    public int beltId, counter, storageIdx;
}

public struct EntityData
{
    public int modelIndex, stationId;
}

public struct BeltComponent
{
    public int segPathId;
}

public class StationComponent
{
    public int id, entityId, planetId, warperCount, warperMaxCount;
    public bool isStellar, isCollector, isVeinCollector;
    public StationStore[] storage;
    public StationPriorityLock[] priorityLocks;
    public SlotData[] slots;
    public int[] needs = new int[6];

    public void Init(int _id, int _entityId, PrefabDesc _desc)
    {
        id = _id;
        entityId = _entityId;
        isStellar = _desc.isStellarStation;
        isCollector = _desc.isCollectStation;
        isVeinCollector = _desc.isVeinCollector;
        storage = new StationStore[_desc.stationMaxItemKinds];
        priorityLocks = new StationPriorityLock[_desc.stationMaxItemKinds];
        slots = new SlotData[12];
    }

    /// <summary>
    /// Empty, so needs stays all zero unless something sets it directly. The game fills needs from
    /// the station's storage.
    /// </summary>
    public void UpdateNeeds() { }

    /// <summary>
    /// Empty, so belts never feed the station here. The game moves cargo from input belts into
    /// storage.
    /// </summary>
    public void UpdateInputSlots(CargoTraffic traffic) { }

    public void UpdateKeepMode() { }

    /// <summary>
    /// Stores nothing and always returns 0. The game's AddItem adds to the matching slot and
    /// returns the amount added.
    /// </summary>
    public int AddItem(int itemId, int count, int inc) { return 0; }

    public void InputItem(int itemId, int index, int stack, int inc)
    {
        storage[index].count += stack;
        storage[index].inc += inc;
    }

    /// <summary>
    /// All four lookups return -1 whatever the storage holds. The game searches the storage for a
    /// matching item and logic.
    /// </summary>
    public int HasLocalSupply(int itemId, int countAtLeast) { return -1; }
    public int HasLocalDemand(int itemId, int countAtLeast) { return -1; }
    public int HasRemoteSupply(int itemId, int countAtLeast) { return -1; }
    public int HasRemoteDemand(int itemId, int countAtLeast) { return -1; }
}

public class CargoPath
{
    /// <summary>The cargo at the belt's rear: item 0 is none.</summary>
    public int rearItemId;
    public byte rearStack = 1, rearInc;

    public int TryPickItemAtRear(int[] needs, out int needIdx, out byte stack, out byte inc)
    {
        needIdx = -1;
        stack = inc = 0;
        for (var i = 0; i < 6 && rearItemId > 0; i++)
        {
            if (needs[i] != rearItemId) continue;
            var item = rearItemId;
            needIdx = i;
            stack = rearStack;
            inc = rearInc;
            rearItemId = 0;
            return item;
        }
        return 0;
    }
}

public class CargoTraffic
{
    public BeltComponent[] beltPool = new BeltComponent[8];
    public CargoPath[] pathPool = new CargoPath[8];
    public CargoPath GetCargoPath(int id) { return pathPool[id]; }
}

public class PlanetTransport
{
    public PlanetFactory factory;
    public StationComponent[] stationPool = new StationComponent[64];
    public int stationCursor = 1;

    public void SetStationStorage(int stationId, int storageIdx, int itemId, int itemCountMax,
        ELogisticStorage localLogic, ELogisticStorage remoteLogic, Player player)
    {
        ref var store = ref stationPool[stationId].storage[storageIdx];
        // The player argument is ignored. In the game, a slot whose item changes gives its stored
        // items to that player; here they are simply discarded.
        if (itemId != store.itemId) store = default(StationStore);
        if (itemId == 0) return;
        store.itemId = itemId;
        store.max = itemCountMax;
        store.localLogic = localLogic;
        store.remoteLogic = remoteLogic;
    }

    /// <summary>The item pickers' vanilla work: any other slot holding the item is cleared first.</summary>
    internal void PickItem(StationComponent station, int index, ItemProto itemProto)
    {
        if (itemProto == null) return;
        for (var i = 0; i < station.storage.Length; i++)
            if (i != index && station.storage[i].itemId == itemProto.ID)
                SetStationStorage(station.id, i, 0, 0, ELogisticStorage.None, ELogisticStorage.None, GameMain.mainPlayer);
        SetStationStorage(station.id, index, itemProto.ID, 5000, ELogisticStorage.Supply,
            station.isStellar ? ELogisticStorage.Supply : ELogisticStorage.None, GameMain.mainPlayer);
    }
}

public class PlanetFactory
{
    public int planetId;
    public EntityData[] entityPool = new EntityData[64];
    public int entityCursor = 1;
    public PlanetTransport transport = new PlanetTransport();
    public CargoTraffic cargoTraffic = new CargoTraffic();

    public PlanetFactory(int planetId)
    {
        this.planetId = planetId;
        transport.factory = this;
    }

    /// <summary>Builds an entity of a model; a station model gets its station, whose Init sizes the storage.</summary>
    public int BuildEntity(int modelIndex)
    {
        // The entity and station pools are fixed at 64 and never grow, so a 64th build overruns
        // them. The game enlarges its pools.
        var id = entityCursor++;
        entityPool[id].modelIndex = modelIndex;
        var desc = LDB.models.Select(modelIndex).prefabDesc;
        if (!desc.isStation) return id;
        var station = new StationComponent { planetId = planetId };
        var sid = transport.stationCursor++;
        transport.stationPool[sid] = station;
        entityPool[id].stationId = sid;
        station.Init(sid, id, desc);
        return id;
    }

    /// <summary>A sorter's pick from a tower: the first of needs[0..5] that a slot holds, one at a time.</summary>
    public int PickFrom(int entityId, int offset, int filter, int[] needs, out byte stack, out byte inc)
    {
        stack = inc = 0;
        var station = transport.stationPool[entityPool[entityId].stationId];
        for (var i = 0; i < 6 && station != null; i++)
        {
            if (needs[i] <= 0 || (filter != 0 && filter != needs[i])) continue;
            for (var j = 0; j < station.storage.Length; j++)
            {
                if (station.storage[j].itemId != needs[i] || station.storage[j].count <= 0) continue;
                station.storage[j].count--;
                stack = 1;
                return needs[i];
            }
        }
        return 0;
    }

    public int PickFrom(uint ioTargetTypedId, int offset, int filter, int[] needs, out byte stack, out byte inc)
    {
        return PickFrom((int)ioTargetTypedId, offset, filter, needs, out stack, out inc);
    }
}

public class Player { }

public class PlanetData
{
    public int id;
    public PlanetFactory factory;
}

public class GalaxyData
{
    public PlanetData[] planets;
    public PlanetData PlanetById(int id) { return Array.Find(planets, p => p.id == id); }
}

public class GameData
{
    public GalaxyData galaxy;
    public PlanetData localPlanet;
    public PlanetFactory[] factories;
    public int factoryCount;
}

public static class GameMain
{
    public static GameData data;
    public static Player mainPlayer;

    /// <summary>A new game with planets 1..count, each with a factory; the player is on the first.</summary>
    public static void NewGame(int count)
    {
        var planets = new PlanetData[count];
        var factories = new PlanetFactory[count];
        for (var i = 0; i < count; i++)
            planets[i] = new PlanetData { id = i + 1, factory = factories[i] = new PlanetFactory(i + 1) };
        data = new GameData { galaxy = new GalaxyData { planets = planets }, localPlanet = planets[0], factories = factories, factoryCount = count };
        mainPlayer = new Player();
    }
}

public static class GameSave
{
    /// <summary>What the last save wrote of each station: its storage as the save saw it.</summary>
    public static readonly List<StationStore[]> savedStorage = new List<StationStore[]>();

    /// <summary>
    /// No file is written; only each station's storage is copied into savedStorage. The game
    /// serializes the whole game to a save file.
    /// </summary>
    public static bool SaveCurrentGame(string saveName) { Write(); return true; }

    public static bool AutoSave() { Write(); return true; }

    private static void Write()
    {
        savedStorage.Clear();
        foreach (var factory in GameMain.data.factories)
            for (var id = 1; id < factory.transport.stationCursor; id++)
                savedStorage.Add((StationStore[])factory.transport.stationPool[id].storage.Clone());
    }
}

public class Proto
{
    public int ID;
}

public class ItemProto : Proto
{
    public int ModelIndex, ModelCount;
}

public class PrefabDesc
{
    public bool isStation, isStellarStation, isCollectStation, isVeinCollector;
    public int stationMaxItemKinds;
}

public class ModelProto : Proto
{
    public PrefabDesc prefabDesc;
}

public class ProtoSet<T> where T : Proto
{
    private readonly T[] dataArray;
    public ProtoSet(params T[] data) { dataArray = data; }
    public T Select(int id) { return Array.Find(dataArray, p => p.ID == id); }
}

/// <summary>Items 2103 (planetary tower) and 2104 (interstellar tower); models 1 and 2 are theirs,
/// 3 an orbital collector, 4 an advanced miner.</summary>
public static class LDB
{
    public static readonly ProtoSet<ItemProto> items = new ProtoSet<ItemProto>(
        new ItemProto { ID = 2103, ModelIndex = 1, ModelCount = 1 },
        new ItemProto { ID = 2104, ModelIndex = 2, ModelCount = 1 });

    public static readonly ProtoSet<ModelProto> models = new ProtoSet<ModelProto>(
        new ModelProto { ID = 1, prefabDesc = new PrefabDesc { isStation = true, stationMaxItemKinds = 4 } },
        new ModelProto { ID = 2, prefabDesc = new PrefabDesc { isStation = true, isStellarStation = true, stationMaxItemKinds = 5 } },
        new ModelProto { ID = 3, prefabDesc = new PrefabDesc { isStation = true, isStellarStation = true, isCollectStation = true, stationMaxItemKinds = 2 } },
        new ModelProto { ID = 4, prefabDesc = new PrefabDesc { isStation = true, isVeinCollector = true, stationMaxItemKinds = 1 } });
}

public static class Localization
{
    /// <summary>The game's language is Chinese.</summary>
    public static bool isZHCN;
}

public static class VFPreload
{
    public static bool done;
    public static void InvokeOnLoadWorkEnded() { }
}

public static class DSPGame
{
    public static bool IsMenuDemo;
}

public class UIRoot : MonoBehaviour
{
    public void _OnOpen() { }
}

public class UIButton : MonoBehaviour { }

public class UIIconCountInc : MonoBehaviour
{
    public bool visible;
}

public class UIEntityBriefInfo : MonoBehaviour
{
    public UIIconCountInc[] icons;

    private void Awake()
    {
        var row = new GameObject("icons", typeof(RectTransform));
        row.transform.SetParent(transform, false);
        icons = new UIIconCountInc[6];
        for (var i = 0; i < icons.Length; i++)
        {
            var icon = new GameObject("icon", typeof(RectTransform), typeof(UIIconCountInc));
            icon.transform.SetParent(row.transform, false);
            icons[i] = icon.GetComponent<UIIconCountInc>();
        }
        _OnCreate();
    }

    private void Update() { _OnUpdate(); }

    public void _OnCreate() { }

    public void _OnUpdate() { }
}

public class UIStationWindow : MonoBehaviour
{
    public PlanetFactory factory;
    public PlanetTransport transport;
    public int stationId;
    public RectTransform windowTrans;
    public UIButton stationSettingTabBtn;
    public Text titleText;

    private void Awake()
    {
        windowTrans = (RectTransform)new GameObject("panel-bg", typeof(RectTransform)).transform;
        windowTrans.SetParent(transform, false);
        var tab = new GameObject("setting-tab", typeof(RectTransform), typeof(Image), typeof(UIButton));
        tab.transform.SetParent(windowTrans, false);
        stationSettingTabBtn = tab.GetComponent<UIButton>();
        new GameObject("text", typeof(RectTransform), typeof(Text)).transform.SetParent(tab.transform, false);
        var title = new GameObject("title", typeof(RectTransform), typeof(Text));
        title.transform.SetParent(windowTrans, false);
        titleText = title.GetComponent<Text>();
    }

    private void Update() { _OnUpdate(); }

    /// <summary>
    /// Empty, so the window shows nothing of the station. The game fills the window's rows and
    /// settings for the new id.
    /// </summary>
    public void OnStationIdChange() { }

    public void _OnUpdate() { }
}

public class UIStationStorage : MonoBehaviour
{
    public UIStationWindow stationWindow;
    public StationComponent station;
    public int index;

    public void OnItemPickerReturn(ItemProto itemProto)
    {
        stationWindow.transport.PickItem(station, index, itemProto);
    }
}

public enum EUIControlPanelStationPanel { Storage, Setting }

public class UIControlPanelStationStorage : MonoBehaviour
{
    public UIControlPanelStationInspector masterInspector;
    public PlanetFactory factory;
    public StationComponent station;
    public int index;

    public bool isStationDataValid { get { return station != null; } }

    public void SetData(PlanetFactory _factory, StationComponent _station, int _index)
    {
        factory = _factory;
        station = _station;
        index = _index;
    }

    public void OnItemPickerReturn(ItemProto itemProto)
    {
        masterInspector.transport.PickItem(station, index, itemProto);
    }
}

/// <summary>The inspector is 400 by 800 at the screen's origin; row i sits 144 + 46 i below its top, 40 high.</summary>
public class UIControlPanelStationInspector : MonoBehaviour
{
    public PlanetTransport transport;
    public int stationId;
    public PlanetFactory factory;
    public StationComponent station;
    public UIControlPanelStationStorage[] storageUIs = new UIControlPanelStationStorage[0];
    public UIControlPanelStationStorage storageUIPrefab;
    public RectTransform deliveryGroupRectTransform;
    public EUIControlPanelStationPanel currentTabPanel;

    private void Awake()
    {
        var rt = (RectTransform)transform;
        rt.sizeDelta = new Vector2(400f, 800f);
        var row = new GameObject("storage-row", typeof(RectTransform), typeof(UIControlPanelStationStorage));
        row.transform.SetParent(transform, false);
        row.SetActive(false);
        var rowRt = (RectTransform)row.transform;
        rowRt.anchorMin = rowRt.anchorMax = rowRt.pivot = new Vector2(0f, 1f);
        rowRt.sizeDelta = new Vector2(400f, 40f);
        storageUIPrefab = row.GetComponent<UIControlPanelStationStorage>();
        deliveryGroupRectTransform = (RectTransform)new GameObject("delivery-group", typeof(RectTransform)).transform;
        deliveryGroupRectTransform.SetParent(transform, false);
    }

    private void Update() { _OnUpdate(); }

    public void OnStationIdChange()
    {
        station = transport.stationPool[stationId];
        factory = transport.factory;
        var count = station.storage.Length;
        if (storageUIs.Length < count)
        {
            var old = storageUIs.Length;
            Array.Resize(ref storageUIs, count);
            for (var i = old; i < count; i++)
            {
                storageUIs[i] = UnityEngine.Object.Instantiate(storageUIPrefab, storageUIPrefab.transform.parent);
                storageUIs[i].masterInspector = this;
                ((RectTransform)storageUIs[i].transform).anchoredPosition = new Vector2(0f, -144f - i * 46f);
            }
        }
        for (var i = 0; i < storageUIs.Length; i++)
        {
            storageUIs[i].gameObject.SetActive(i < count);
            if (i < count) storageUIs[i].SetData(factory, station, i);
        }
    }

    public void _OnUpdate() { }
}
