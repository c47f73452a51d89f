// Stand-in for the game's item classes (ItemDrop with ItemData, SharedData, ItemType) and ObjectDB with a
// few items of different types, whose icons share one atlas texture as the game's do.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            /// <summary>
            /// Only some of the game's item types, numbered differently, so an int cast does not
            /// give the game's values.
            /// </summary>
            Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9,
            Legs, Hands, Trophy, Torch, Misc, Tool,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = string.Empty;
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();

    private static readonly (string name, ItemDrop.ItemData.ItemType type, Color color)[] Items =
    {
        ("Wood", ItemDrop.ItemData.ItemType.Material, new Color(0.6f, 0.4f, 0.2f)),
        ("FineWood", ItemDrop.ItemData.ItemType.Material, new Color(0.8f, 0.6f, 0.3f)),
        ("QueensJam", ItemDrop.ItemData.ItemType.Consumable, new Color(0.6f, 0.1f, 0.3f)),
        ("SwordBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, new Color(0.7f, 0.5f, 0.2f)),
        ("Hammer", ItemDrop.ItemData.ItemType.Tool, new Color(0.5f, 0.5f, 0.5f)),
        ("HelmetLeather", ItemDrop.ItemData.ItemType.Helmet, new Color(0.4f, 0.3f, 0.2f)),
        ("TrophyDeer", ItemDrop.ItemData.ItemType.Trophy, new Color(0.9f, 0.8f, 0.7f)),
    };

    private void Awake()
    {
        instance = this;
        const int cell = 32;
        var atlas = new Texture2D(cell * Items.Length, cell, TextureFormat.RGBA32, false) { name = "item_icons" };
        var container = new GameObject("_items");
        container.SetActive(false);
        for (int i = 0; i < Items.Length; i++)
        {
            for (int y = 0; y < cell; y++)
                for (int x = 0; x < cell; x++) atlas.SetPixel(i * cell + x, y, Items[i].color);
            var go = new GameObject(Items[i].name);
            go.transform.SetParent(container.transform, false);
            var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + Items[i].name.ToLowerInvariant();
            shared.m_itemType = Items[i].type;
            shared.m_icons = new[] { Sprite.Create(atlas, new Rect(i * cell, 0, cell, cell), new Vector2(0.5f, 0.5f)) };
            m_items.Add(go);
        }
        atlas.Apply();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);
}
