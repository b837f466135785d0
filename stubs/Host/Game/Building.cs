// Stand-in for the game's building and crafting classes (Piece, PieceTable, Recipe,
// CraftingStation, PrivateArea, DLCMan): plain data with the checks their names say.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public float m_spaceRequirement;
    public float m_blockRadius;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public string m_dlc = "";
    private long m_creator;

    public long GetCreator() => m_creator;
    public void SetCreator(long uid) => m_creator = uid;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        // The first level costs the base amount; each upgrade the per-level amount times its step.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

// The pieces a build tool offers, and which one is chosen.
public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public int m_selected;

    public Piece GetSelectedPiece() =>
        m_selected >= 0 && m_selected < m_pieces.Count && m_pieces[m_selected] != null ? m_pieces[m_selected].GetComponent<Piece>() : null;
}

public class Recipe : Object
{
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_requireOnlyOneIngredient;
}

public class CraftingStation : MonoBehaviour
{
    private static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "$piece_workbench";
    public float m_rangeBuild = 20f;
    public bool m_upgrader;

    private void Awake() { m_allStations.Add(this); }
    private void OnDestroy() { m_allStations.Remove(this); }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.FirstOrDefault(s => s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

// A ward: inside its radius only its creator and the players it permits have access.
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();
    private Piece m_piece;

    private void Awake() { m_piece = GetComponent<Piece>(); m_allAreas.Add(this); }
    private void OnDestroy() { m_allAreas.Remove(this); }

    private bool HaveAccess(long uid) => (m_piece != null && m_piece.GetCreator() == uid) || m_permitted.Contains(uid);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !m_allAreas.Any(a => a != null && a.m_enabled && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius && !a.HaveAccess(me));
    }
}

public class DLCMan : MonoBehaviour
{
    public static DLCMan instance;
    public List<string> m_installed = new List<string>();

    private void Awake() { instance = this; }

    public bool IsDLCInstalled(string name) => m_installed.Contains(name);
}
