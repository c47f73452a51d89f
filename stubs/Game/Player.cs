// Stand-in for the game's characters: Character (input gate, health), Humanoid, and Player (the local
// player: feet at its position, movement from the held keys, placement ghost and TryPlacePiece, hover and
// interaction through the camera ray, piece removal).
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private float m_health = 100f;

    public bool IsDead() => m_health <= 0f;
    public void SetHealth(float health) => m_health = health;

    /// <summary>Whether the character reads the player's input this frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool TakeInput() => !IsDead();
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_runSpeed = 4f;
    public float m_maxInteractDistance = 5f;
    private GameObject m_placementGhost;
    private GameObject m_hovering;
    private Vector3 m_moveDir;
    private Vector3 m_heldKeys;

    private void Awake() => m_localPlayer = this;
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    /// <summary>The movement keys held by the host, as a direction on the ground.</summary>
    public void SetMovementKeys(Vector3 direction) => m_heldKeys = direction;

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge) => m_moveDir = movedir;

    private void Update()
    {
        SetControls(TakeInput() ? m_heldKeys : Vector3.zero, false, false, false, false, false, false, false, false, false,
            false, false);
        transform.position += m_moveDir * (m_runSpeed * Time.deltaTime);
        UpdateHover();
    }

    private void UpdateHover()
    {
        m_hovering = null;
        GameCamera cam = GameCamera.instance;
        if (cam == null) return;
        var hit = Physics.RaycastAll(cam.transform.position, cam.transform.forward, 50f, ~0, QueryTriggerInteraction.Ignore)
            .Where(h => !h.collider.transform.IsChildOf(transform)).OrderBy(h => h.distance).FirstOrDefault();
        if (hit.collider != null && Vector3.Distance(hit.point, transform.position + Vector3.up) <= m_maxInteractDistance)
            m_hovering = hit.collider.gameObject;
    }

    public GameObject GetHoverObject() => m_hovering;

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go != null ? go.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    /// <summary>The hammer's ghost of the selected piece, where the aim puts it.</summary>
    public void SetPlacementGhost(Piece piece, Vector3 position)
    {
        if (m_placementGhost == null) m_placementGhost = new GameObject(piece.name + "_ghost");
        m_placementGhost.transform.position = position;
    }

    public Vector3 GetPlacementGhostPosition() => m_placementGhost != null ? m_placementGhost.transform.position : Vector3.zero;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null) return false;
        Transform ghost = m_placementGhost.transform;
        Instantiate(piece.gameObject, ghost.position, ghost.rotation);
        return true;
    }

    /// <summary>The hammer's removal of the hovered piece.</summary>
    public bool RemovePiece()
    {
        Piece piece = m_hovering != null ? m_hovering.GetComponentInParent<Piece>() : null;
        if (piece == null || !piece.m_canBeRemoved) return false;
        WearNTear wnt = piece.GetComponent<WearNTear>();
        if (wnt != null) wnt.Remove();
        else ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }
}
