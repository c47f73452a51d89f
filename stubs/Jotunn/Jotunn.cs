// Stand-in for the Jotunn library: Main.ModGuid, PieceConfig/RequirementConfig, CustomPiece (an inert clone
// of a vanilla prefab), PrefabManager's vanilla-prefabs event and PieceManager.AddPiece.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount = 1;
        public bool Recover;
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public string[] Usage;
        public bool Enabled = true;
        public Sprite Icon;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        /// <summary>Clones the vanilla prefab <paramref name="baseName"/> into an inert prefab named <paramref name="name"/>.</summary>
        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            GameObject vanilla = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(baseName) : null;
            PieceTable = config.PieceTable;
            Category = config.Category;
            if (vanilla == null) return;
            PiecePrefab = UnityEngine.Object.Instantiate(vanilla, Managers.PrefabManager.Container);
            PiecePrefab.name = name;
            Piece = PiecePrefab.GetComponent<Piece>();
            if (Piece == null) return;
            Piece.m_name = config.Name;
            Piece.m_description = config.Description;
            Piece.m_icon = config.Icon;
            Piece.m_enabled = config.Enabled;
            // Requirement items are looked up at once in ObjectDB.instance, giving a null
            // m_resItem when either is missing, while Jotunn resolves them by name once the game's
            // item database has loaded.
            Piece.m_resources = config.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = ObjectDB.instance?.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
                m_recover = r.Recover,
            }).ToArray();
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        public string Category { get; }
    }
}

namespace Jotunn.Managers
{
    public static class PrefabManager
    {
        private static GameObject _container;

        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>An inactive holder, so cloned prefabs stay inert.</summary>
        internal static Transform Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("_JotunnPrefabs");
                    _container.SetActive(false);
                }
                return _container.transform;
            }
        }

        /// <summary>Raised by the host once the game's vanilla prefabs are loaded.</summary>
        public static void InvokeVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public class PieceManager
    {
        private readonly Dictionary<string, CustomPiece> _pieces = new Dictionary<string, CustomPiece>();

        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>Registers the piece's prefab with the scene; a second piece of the same name is refused.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null || _pieces.ContainsKey(customPiece.PiecePrefab.name)) return false;
            _pieces[customPiece.PiecePrefab.name] = customPiece;
            // The prefab goes into the scene at once and into no piece table, while Jotunn adds
            // custom pieces to the scene and their PieceTable when ObjectDB loads.
            ZNetScene.instance?.m_prefabs.Add(customPiece.PiecePrefab);
            return true;
        }

        public CustomPiece GetPiece(string pieceName) => _pieces.TryGetValue(pieceName, out var piece) ? piece : null;
    }
}
