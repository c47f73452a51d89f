// Stand-in for the game's world classes: ZNetScene (the scene's prefabs, with the vanilla wood_floor),
// GameCamera (follows the local player, looks where the host aims), Localization, Hoverable, Interactable.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        var container = new GameObject("_prefabs");
        container.SetActive(false);
        m_prefabs.Add(CreateWoodFloor(container.transform));
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private static GameObject CreateWoodFloor(Transform container)
    {
        var go = new GameObject("wood_floor") { layer = LayerMask.NameToLayer("piece") };
        go.transform.SetParent(container, false);
        go.AddComponent<ZNetView>();
        var piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_woodfloor";
        piece.m_notOnWood = true;
        piece.m_spaceRequirement = 0.5f;
        piece.m_blockRadius = 1f;
        var vfx = new GameObject("vfx_destroyed");
        vfx.transform.SetParent(container, false);
        var wnt = go.AddComponent<WearNTear>();
        wnt.m_destroyedEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = vfx } };
        go.AddComponent<LODGroup>();
        var model = new GameObject("new");
        model.transform.SetParent(go.transform, false);
        model.AddComponent<MeshFilter>();
        model.AddComponent<MeshRenderer>();
        var box = model.AddComponent<BoxCollider>();
        box.size = new Vector3(2f, 0.1f, 2f);
        return go;
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);

    /// <summary>
    /// Only destroys the object, while the game's ZNetScene.Destroy also removes its ZDO from the
    /// network.
    /// </summary>
    public void Destroy(GameObject go) => Object.Destroy(go);
}

public class Localization
{
    private static Localization _instance;
    public static Localization instance => _instance ?? (_instance = new Localization());
    private string _language = "English";

    public string GetSelectedLanguage() => _language;
    /// <summary>
    /// Only stores the name, while the game also loads that language's translations.
    /// </summary>
    public void SetLanguage(string language) => _language = language;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }
    private Vector3? _lookTarget;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Aims the camera at a world point (the mouse look of the host).</summary>
    public void SetLookTarget(Vector3 point) => _lookTarget = point;

    private void Update() => UpdateMouseCapture();
    private void LateUpdate() => UpdateCamera(Time.unscaledDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        // The cursor is locked every frame, while the game frees it when a menu or the inventory
        // is open.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    /// <summary>First-person view from the local player's eyes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        transform.position = player.transform.position + Vector3.up * 1.6f;
        if (_lookTarget.HasValue && (_lookTarget.Value - transform.position).sqrMagnitude > 1e-6f)
            transform.LookAt(_lookTarget.Value);
    }
}
