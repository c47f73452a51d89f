// Stand-in for the game's piece classes: ZNetView/ZDO (a piece's saved key/value store), Piece,
// WearNTear (health, damage, removal) and EffectList.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The saved per-object key/value store.</summary>
public class ZDO
{
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

    public void Set(string name, string value) => _values[name] = value;
    public void Set(string name, float value) => _values[name] = value;
    public void Set(string name, int value) => _values[name] = value;
    public string GetString(string name, string defaultValue = "") => _values.TryGetValue(name, out var v) && v is string s ? s : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => _values.TryGetValue(name, out var v) && v is float f ? f : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => _values.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    [NonSerialized] private ZDO m_zdo;

    /// <summary>
    /// Each view gets a fresh ZDO in Awake, while in the game GetZDO gives null for a view not
    /// registered with the network, such as a prefab.
    /// </summary>
    private void Awake() => m_zdo = new ZDO();
    public ZDO GetZDO() => m_zdo;
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = string.Empty;
    public string m_description = string.Empty;
    public Sprite m_icon;
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_groundOnly, m_groundPiece, m_cultivatedGroundOnly, m_allowAltGroundPlacement;
    public bool m_clipGround, m_clipEverything, m_noClipping, m_noInWater, m_notOnWood;
    public bool m_notOnTiltingSurface, m_notOnFloor, m_waterPiece, m_canRotate = true, m_canBeRemoved = true;
    public float m_spaceRequirement, m_blockRadius;
    public int m_comfort;
    public Piece m_mustConnectTo;
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
    {
        var created = new List<GameObject>();
        foreach (var effect in m_effectPrefabs)
            if (effect.m_enabled && effect.m_prefab != null) created.Add(UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot));
        return created.ToArray();
    }
}

public class WearNTear : MonoBehaviour
{
    public bool m_noSupportWear = true;
    public bool m_noRoofWear = true;
    public float m_health = 100f;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    private ZDO Zdo => GetComponent<ZNetView>()?.GetZDO();
    private float Health => Zdo != null ? Zdo.GetFloat("health", m_health) : m_health;

    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(Health / m_health) : 1f;

    /// <summary>Takes damage; at no health left the piece breaks.</summary>
    public void ApplyDamage(float damage)
    {
        m_hitEffect.Create(transform.position, transform.rotation);
        float health = Health - damage;
        Zdo?.Set("health", health);
        if (health <= 0f) Remove();
    }

    /// <summary>Destroys the piece, as the hammer's removal or a break does.</summary>
    public void Remove()
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}
