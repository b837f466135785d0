// Stand-in for the game's characters (Character, Humanoid, Player, CharacterDrop, HitData),
// the player's controls (PlayerController) and the camera (GameCamera). One local player; its
// Update reads the engine's Input through ZInput: hover, interact, hotbar, hide and building.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

public class HitData
{
    public float m_damage = 10f;
    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public bool m_boss;
    public bool m_tamed;
    public float m_health = 100f;
    public float m_walkSpeed = 5f;
    public float m_runSpeed = 7f;
    public Transform m_eye;
    // Dungeons and houses set this as the character walks in.
    public bool m_inInterior;
    private HitData m_lastHit;
    private bool m_dead;

    protected virtual void Awake()
    {
        var eye = new GameObject("Eye");
        eye.transform.SetParent(transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        m_eye = eye.transform;
    }

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_dead;
    public bool InInterior() => m_inInterior;
    public Vector3 GetHeadPoint() => transform.position + Vector3.up * 1.8f;

    /// <summary>
    /// Damage here subtracts m_damage straight from m_health, with no resistances, modifiers or
    /// network call as the game applies.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (m_dead) return;
        m_lastHit = hit;
        m_health -= hit.m_damage;
        if (m_health <= 0f) OnDeath();
    }

    private void OnDeath()
    {
        m_dead = true;
        GetComponent<CharacterDrop>()?.OnDeath();
        if (!IsPlayer()) Object.Destroy(gameObject);
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<(GameObject prefab, int amount)> m_drops = new List<(GameObject, int)>();
    private bool m_dropsEnabled = true;

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    internal void OnDeath()
    {
        if (!m_dropsEnabled) return;
        foreach (var (prefab, amount) in m_drops)
            ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData, amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
    }
}

public class Humanoid : Character
{
    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_leftItem;
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem);
    // There is no combat here, so no attack is ever under way.
    public bool InAttack() => false;

    public void EquipItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemType.Shield) { UnequipItem(m_leftItem); m_leftItem = item; }
        else { UnequipItem(m_rightItem); m_rightItem = item; }
        item.m_equipped = true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        item.m_equipped = false;
    }

    public void HideHandItems()
    {
        UnequipItem(m_rightItem);
        UnequipItem(m_leftItem);
    }

    // Hotbar slots 1-8 are the top row of the bag; using one equips or puts away its item.
    public void UseHotbarItem(int index)
    {
        var item = m_inventory.GetItemAt(index - 1, 0);
        if (item == null) return;
        if (IsItemEquiped(item)) UnequipItem(item); else EquipItem(item);
    }

    protected ItemDrop.ItemData RightItem => m_rightItem;
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public enum PlacementStatus { Valid, Invalid, MoreSpace, NoRayHits }

    public static Player m_localPlayer;
    public long m_playerID = 1;
    public string m_playerName = "Player";
    public readonly List<(MessageHud.MessageType type, string text)> m_messages = new List<(MessageHud.MessageType, string)>();
    public float m_maxInteractDistance = 5f;
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private float m_maxPlaceDistance = 5f;
    private GameObject m_hovering;
    private Piece m_hoveringPiece;
    private CraftingStation m_currentStation;

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public GameObject GetHoverObject() => m_hovering;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public bool InPlaceMode() => RightItem?.m_shared.m_buildPieces != null;
    public PlacementStatus GetPlacementStatus() => m_placementStatus;
    public GameObject GetPlacementGhost() => m_placementGhost;

    /// <summary>
    /// Only the type and text are stored in m_messages, and amount and icon are ignored; the game
    /// shows the message on its message HUD instead.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => m_messages.Add((type, msg));

    // The game calls this once the player has spawned in the world; nothing more happens here.
    public void OnSpawned() { }

    // Input reaches the player only while no text box, console, menu or mod window holds it.
    internal static bool GuiFree() =>
        !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !GUIManager.InputBlocked &&
        !(Chat.instance != null && Chat.instance.HasFocus());

    private bool TakeInput() => GuiFree() && !InventoryGui.IsVisible();

    private void Update()
    {
        if (this != m_localPlayer || IsDead()) return;
        bool takeInput = TakeInput();
        UpdateHover();
        if (takeInput)
        {
            for (int n = 0; n < 8; n++)
                if (Input.GetKeyDown(KeyCode.Alpha1 + n)) UseHotbarItem(n + 1);
            if (ZInput.GetButtonDown("Hide")) HideHandItems();
            if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"))
                Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
        }
        UpdatePlacement(takeInput, Time.deltaTime);
    }

    // What the player looks at, within reach.
    private void UpdateHover()
    {
        m_hovering = Physics.Raycast(m_eye.position, m_eye.forward, out RaycastHit hit, m_maxInteractDistance) ? hit.collider.gameObject : null;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        var target = go != null ? go.GetComponentInParent<Interactable>() : null;
        return target != null && target.Interact(this, hold, alt);
    }

    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        bool any = false;
        foreach (var r in piece.m_resources)
        {
            if (!r.m_resItem) continue;
            if (m_currentStation != null ? m_currentStation.m_upgrader != r.m_upgraderResource : r.m_upgraderResource) continue;
            string name = r.m_resItem.m_itemData.m_shared.m_name;
            bool ok = discover ? m_knownRecipes.Contains(name) || m_inventory.CountItems(name) > 0
                               : m_inventory.CountItems(name) >= r.GetAmount(qualityLevel) * amount;
            if (piece.m_requireOnlyOneIngredient) { if (ok) { any = true; break; } }
            else if (!ok) return false;
        }
        return !piece.m_requireOnlyOneIngredient || any;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null &&
            !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return false;
        if (piece.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(piece.m_dlc)) return false;
        foreach (var r in piece.m_resources)
        {
            if (!r.m_resItem || r.m_amount <= 0) continue;
            string name = r.m_resItem.m_itemData.m_shared.m_name;
            int have = m_inventory.CountItems(name);
            bool ok = mode == RequirementMode.IsKnown ? m_knownRecipes.Contains(name) || have > 0
                    : mode == RequirementMode.CanAlmostBuild ? have > 0 : have >= r.m_amount;
            if (!ok) return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var r in requirements)
        {
            if (!r.m_resItem) continue;
            if (m_currentStation != null ? m_currentStation.m_upgrader != r.m_upgraderResource : r.m_upgraderResource) continue;
            int amount = r.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    // ---- building ----

    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode())
        {
            if (m_placementGhost) { Object.Destroy(m_placementGhost); m_placementGhost = null; }
            return;
        }
        UpdatePlacementGhost(false);
        UpdateWearNTearHover();
        if (!takeInput) return;
        if (ZInput.GetButtonDown("Attack")) PlacePiece();
        else if (ZInput.GetButtonDown("Remove")) RemovePiece();
        else if (ZInput.GetButtonDown("Copy")) CopyPiece();
    }

    private Piece Selected() => RightItem?.m_shared.m_buildPieces?.GetSelectedPiece();

    // Keeps a ghost of the chosen piece where the player aims, and says whether it may be placed
    // there: another piece within the ghost's space requirement means it needs more space.
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = Selected();
        if (selected == null)
        {
            if (m_placementGhost) Object.Destroy(m_placementGhost);
            m_placementGhost = null;
            return;
        }
        if (!m_placementGhost || m_placementGhost.name != selected.name)
        {
            if (m_placementGhost) Object.Destroy(m_placementGhost);
            m_placementGhost = new GameObject(selected.name);
            m_placementGhost.layer = LayerMask.NameToLayer("ghost");
            var ghost = m_placementGhost.AddComponent<Piece>();
            ghost.m_name = selected.m_name;
            ghost.m_spaceRequirement = selected.m_spaceRequirement;
            ghost.m_blockRadius = selected.m_blockRadius;
            ghost.m_resources = selected.m_resources;
            ghost.m_craftingStation = selected.m_craftingStation;
        }
        if (!PieceRayTest(out Vector3 point, out Piece _)) { m_placementStatus = PlacementStatus.NoRayHits; return; }
        m_placementGhost.transform.position = point;
        float space = m_placementGhost.GetComponent<Piece>().m_spaceRequirement;
        bool crowded = space > 0f && Physics.OverlapSphere(point, space)
            .Any(c => c.GetComponentInParent<Piece>() != null);
        m_placementStatus = crowded ? PlacementStatus.MoreSpace : PlacementStatus.Valid;
    }

    // The aim from the camera, as far as the player can place.
    private bool PieceRayTest(out Vector3 point, out Piece piece)
    {
        Transform from = GameCamera.instance != null ? GameCamera.instance.transform : m_eye;
        int mask = LayerMask.GetMask("Default", "piece", "terrain", "static_solid");
        bool hit = Physics.Raycast(from.position, from.forward, out RaycastHit h, m_maxPlaceDistance, mask);
        point = hit ? h.point : Vector3.zero;
        piece = hit ? h.collider.GetComponentInParent<Piece>() : null;
        return hit;
    }

    private bool PlacePiece()
    {
        Piece selected = Selected();
        if (selected == null || m_placementStatus != PlacementStatus.Valid || !HaveRequirements(selected, RequirementMode.CanBuild)) return false;
        ConsumeResources(selected.m_resources, 0);
        // The placed piece is a bare object carrying a net view, a sphere collider and a Piece
        // with name, space requirement and creator; the game instead instantiates the selected
        // piece's prefab.
        var go = new GameObject(selected.name + "(Clone)");
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("piece");
        go.transform.position = m_placementGhost.transform.position;
        go.AddComponent<ZNetView>();
        go.AddComponent<SphereCollider>();
        var placed = go.AddComponent<Piece>();
        placed.m_name = selected.m_name;
        placed.m_spaceRequirement = selected.m_spaceRequirement;
        placed.SetCreator(m_playerID);
        go.SetActive(true);
        return true;
    }

    // The built piece under the crosshair, as far as the player can place.
    private void UpdateWearNTearHover()
    {
        PieceRayTest(out Vector3 _, out m_hoveringPiece);
    }

    // Chooses the hovered piece in the build tool, when its piece table offers it.
    private bool CopyPiece()
    {
        PieceTable table = RightItem?.m_shared.m_buildPieces;
        if (m_hoveringPiece == null || table == null) return false;
        string name = Utils.GetPrefabName(m_hoveringPiece.gameObject);
        int index = table.m_pieces.FindIndex(p => p != null && p.name == name);
        if (index < 0) return false;
        table.m_selected = index;
        return true;
    }

    /// <summary>
    /// Removing here gives back no materials and checks no permission or removability, which the
    /// game's removal does before destroying a piece.
    /// </summary>
    private bool RemovePiece()
    {
        if (!PieceRayTest(out Vector3 _, out Piece piece) || piece == null) return false;
        var nv = piece.GetComponent<ZNetView>();
        if (nv != null) nv.Destroy(); else Object.Destroy(piece.gameObject);
        return true;
    }
}

// Walks the local player from the movement buttons, relative to where the eye faces.
public class PlayerController : MonoBehaviour
{
    public static float m_mouseSens = 1f;
    public static bool m_invertMouse;
    private Player m_character;

    private void Awake() { m_character = GetComponent<Player>(); }

    private bool TakeInput() => m_character == Player.m_localPlayer && Player.GuiFree();

    private void Update()
    {
        if (!TakeInput() || m_character.IsDead()) return;
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move += Vector3.forward;
        if (ZInput.GetButton("Backward")) move -= Vector3.forward;
        if (ZInput.GetButton("Left")) move -= Vector3.right;
        if (ZInput.GetButton("Right")) move += Vector3.right;
        move = Quaternion.Euler(0f, m_character.m_eye.eulerAngles.y, 0f) * move.normalized;
        float speed = ZInput.GetButton("Run") ? m_character.m_runSpeed : m_character.m_walkSpeed;
        m_character.transform.position += move * speed * Time.deltaTime;
    }
}

// Follows the local player's eye from a little behind.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;

    private void Awake() { instance = this; }
    private void LateUpdate() { UpdateCamera(Time.unscaledDeltaTime); }

    private void UpdateCamera(float dt)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        transform.rotation = p.m_eye.rotation;
        transform.position = p.m_eye.position - p.m_eye.forward * m_distance;
    }
}
