/*
 * Tests three building features: the local placement ghost losing its spacing, the freecam that
 * flies the camera near a crafting station, and smoke passing through listed pieces. Private
 * Player members are reached through Harmony's AccessTools. The ghost update is invoked by hand on
 * a remote player, and the reach and hovered-piece fields are read after frames. Each test equips
 * a one-piece hammer made by Hammer and drives keys through Input and ZInput. It advances with
 * PlayerLoop, then checks the ghost, the camera, the messages and the switches in Qol, Placement
 * and SmokePass.
 */
using System.Reflection;
using System.Linq;
using BelveRix;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class BuildingTests : HostTest
{
    /// <summary>
    /// Invoked below with the single argument false to update a non-local player's ghost by hand.
    /// </summary>
    static readonly MethodInfo GhostUpdate = AccessTools.Method(typeof(Player), "UpdatePlacementGhost");
    static readonly AccessTools.FieldRef<Player, float> Reach = AccessTools.FieldRefAccess<Player, float>("m_maxPlaceDistance");
    static readonly AccessTools.FieldRef<Player, Piece> Hovered = AccessTools.FieldRefAccess<Player, Piece>("m_hoveringPiece");
    static Transform Cam => GameCamera.instance.transform;

    // A hammer offering one piece, in the player's hand, and the ground ahead to aim at.
    static ItemDrop.ItemData Hammer(Player p, string piece = "piece_smelter", float space = 2f)
    {
        // The prefab sits far below the scene at y = -100, with the given space requirement and a
        // block radius of 1 that the ghost's values are compared against.
        var prefab = HostWorld.Spawn<Piece>(piece, new Vector3(0, -100, 0), x => { x.m_spaceRequirement = space; x.m_blockRadius = 1f; }, radius: 0f);
        var item = HostWorld.Stack(HostWorld.Item("Hammer", "$item_hammer", 1, ItemDrop.ItemType.Tool), 1);
        // New shared data with its own piece table makes this prefab the table's only piece, at
        // index 0.
        item.m_shared = new ItemDrop.SharedData { m_name = "$item_hammer", m_buildPieces = new PieceTable() };
        item.m_shared.m_buildPieces.m_pieces.Add(prefab.gameObject);
        p.GetInventory().AddItem(item, new Vector2i(0, 0));
        p.EquipItem(item);
        // A terrain sphere of radius 1, 2 m ahead at height 1.6, gives the placement aim something
        // to hit.
        HostWorld.Spawn<SphereCollider>("ground", p.transform.position + new Vector3(0, 1.6f, 2f), c => c.radius = 1f, layer: "terrain", radius: 0f);
        return item;
    }

    /// <summary>
    /// Null when the player has no ghost.
    /// </summary>
    static Piece GhostOf(Player p) => p.GetPlacementGhost()?.GetComponent<Piece>();

    // J17: the local ghost loses its spacing on every update, so it may go next to a machine.
    [Fact]
    public void LocalGhostIsPlacedCloseTogether()
    {
        Hammer(Me);
        HostWorld.Spawn<Piece>("piece_workbench", new Vector3(1, 1.6f, 1));
        PlayerLoop.Frames(3);
        // The prefab was given space 2 and block radius 1. The local ghost has both at 0, so the
        // nearby workbench still leaves the placement valid.
        Assert.Equal((0f, 0f), (GhostOf(Me).m_spaceRequirement, GhostOf(Me).m_blockRadius));
        Assert.Equal(Player.PlacementStatus.Valid, Me.GetPlacementStatus());

        var other = HostWorld.SpawnPlayer("Other", 2, new Vector3(50, 0, 0), local: false);
        Hammer(other);
        // Two updates on the remote player leave its ghost at the prefab's 2, so only the local
        // ghost is changed.
        GhostUpdate.Invoke(other, new object[] { false });
        GhostUpdate.Invoke(other, new object[] { false });
        Assert.Equal(2f, GhostOf(other).m_spaceRequirement);

        // With the server switch off, the ghost of the hammer re-equipped from hotbar slot 1 keeps
        // 2. The nearby workbench then blocks it for lack of space.
        Placement.Server.Value = false;
        Me.HideHandItems();
        PlayerLoop.Frame();
        Me.UseHotbarItem(1);
        PlayerLoop.Frames(3);
        Assert.Equal(2f, GhostOf(Me).m_spaceRequirement);
        Assert.Equal(Player.PlacementStatus.MoreSpace, Me.GetPlacementStatus());
    }

    // J18: the freecam key near a station flies the camera; the player stands still.
    [Fact]
    public void FreecamFliesNearAStation()
    {
        Hammer(Me);
        HostWorld.Spawn<CraftingStation>("piece_workbench", new Vector3(0, 0, -10));
        PlayerLoop.Frame();
        Press(KeyCode.B);
        Assert.True(BuildCam.Active);
        Assert.Equal("Freecam building", LastMessage);
        Vector3 start = Cam.position;
        Input.Press(KeyCode.D);
        PlayerLoop.Run(1f);
        Input.Release(KeyCode.D);
        // Holding D for one second moves the camera 5.5 to 6.5 m sideways, while the player stays
        // at the origin.
        Assert.InRange(Cam.position.x - start.x, 5.5f, 6.5f);
        Assert.Equal(Vector3.zero, Me.transform.position);

        // Toggling off puts the camera back behind the player at (0, 1.6, -4) by the next frame.
        Press(KeyCode.B);
        PlayerLoop.Frame();
        Assert.False(BuildCam.Active);
        Assert.Equal(new Vector3(0, 1.6f, -4f), Cam.position);
    }

    [Fact]
    public void FreecamNeedsStationToolAndSwitches()
    {
        // Without a build tool in hand the key does nothing and shows no message.
        Press(KeyCode.B);
        Assert.False(BuildCam.Active);
        Assert.Empty(Me.m_messages);
        Hammer(Me);
        Press(KeyCode.B);
        Assert.Equal("Freecam needs a crafting station nearby", LastMessage);
        HostWorld.Spawn<CraftingStation>("piece_workbench", new Vector3(0, 0, 5));
        // The station is 5 m away, but with the server switch off the key still does nothing.
        Qol.ServerFreecam.Value = false;
        Press(KeyCode.B);
        Assert.False(BuildCam.Active);

        Qol.ServerFreecam.Value = true;
        Press(KeyCode.B);
        Assert.True(BuildCam.Active);
        // The player's own switch turns an active freecam off on the next frame.
        Qol.Freecam.Value = false;
        PlayerLoop.Frame();
        Assert.False(BuildCam.Active);
        Qol.Freecam.Value = true;
        Press(KeyCode.B);
        Press(KeyCode.R);
        Assert.False(BuildCam.Active || Me.IsItemEquiped(Me.GetInventory().GetItemAt(0, 0)));
    }

    [Fact]
    public void FreecamTurnsWithinLimitsAndStaysInRange()
    {
        Hammer(Me);
        HostWorld.Spawn<CraftingStation>("piece_workbench", new Vector3(0, 0, 5));
        Press(KeyCode.B);
        Vector3 start = Cam.position;
        // The hill's top is 3 m under the camera. Holding LeftControl for 3 s sinks the camera
        // 2.58 m, so it ends 0.42 m above the hill.
        HostWorld.Spawn<SphereCollider>("hill", start + new Vector3(0, -6, 0), c => c.radius = 3f, layer: "terrain", radius: 0f);
        Input.Press(KeyCode.LeftControl);
        PlayerLoop.Run(3f);
        Input.Reset();
        Assert.Equal(start.y - 2.58f, Cam.position.y, 2);

        // A large downward mouse move clamps the pitch at 89 degrees.
        Input.SetAxis("Mouse Y", -500f);
        PlayerLoop.Frame();
        Assert.Equal(89f, Cam.eulerAngles.x, 2);
        Input.SetAxis("Mouse Y", 500f);
        Input.SetAxis("Mouse X", 90f);
        PlayerLoop.Frame();
        Input.Reset();
        Input.Press(KeyCode.W);
        Input.Press(KeyCode.LeftShift);
        PlayerLoop.Run(10f);
        Input.Reset();
        // After turning and flying forward fast for 10 s, the camera ends 30 m from the station at
        // (0, 0, 5), to one decimal.
        Assert.Equal(30f, Vector3.Distance(Cam.position, new Vector3(0, 0, 5)), 1);
    }

    [Fact]
    public void FreecamWidensReachAndKeepsHotbarAndPlacement()
    {
        // wood_beam with no space requirement is the table's piece at index 0.
        var table = Hammer(Me, "wood_beam", 0f).m_shared.m_buildPieces;
        var bench = HostWorld.Spawn<CraftingStation>("piece_workbench", new Vector3(0, 0, 5));
        var sword = HostWorld.Stack(HostWorld.Item("SwordIron", "$item_sword_iron", 1, ItemDrop.ItemType.OneHandedWeapon), 1);
        Me.GetInventory().AddItem(sword, new Vector2i(1, 0));
        Press(KeyCode.B);
        // While flying, a point 26 m from the bench still finds it as the build station in range.
        Assert.Equal(bench, CraftingStation.HaveBuildStationInRange("$piece_workbench", new Vector3(26, 0, 5)));
        Input.Press(KeyCode.S);
        PlayerLoop.Run(1.5f);
        Input.Reset();
        Press(KeyCode.Mouse0);
        var beam = Object.FindObjectsOfType<Piece>().Single(p => p.name == "wood_beam(Clone)");
        // After the beam is placed with Mouse0, the player's reach field reads 5.
        Assert.Equal(5f, Reach(Me));

        // The beam beyond walking reach is hovered and copied while flying, and not once landed.
        int Copied()
        {
            // The selection starts at 1, so a copy shows as a jump to the copied piece's index,
            // and 1 means nothing was copied.
            table.m_selected = 1;
            ZInput.PressJoy("Copy");
            PlayerLoop.Frames(2);
            ZInput.ReleaseJoy("Copy");
            return table.m_selected;
        }
        // wood_pole at index 1 gives the table a second entry for that starting selection.
        table.m_pieces.Add(HostWorld.Spawn<Piece>("wood_pole", new Vector3(0, -100, 0), radius: 0f).gameObject);
        // The beam is more than 5 m from the camera, yet it is hovered and copied while flying.
        Assert.True(Vector3.Distance(Cam.position, beam.transform.position) > 5f);
        Assert.Equal(0, Copied());
        Assert.Equal(beam, Hovered(Me));

        // Picking the sword from hotbar slot 2 ends the freecam. Back on the hammer with the
        // player moved to (0, 0, -10), nothing is hovered or copied.
        Press(KeyCode.Alpha2);
        PlayerLoop.Frame();
        Assert.True(Me.IsItemEquiped(sword));
        Assert.False(BuildCam.Active);
        Press(KeyCode.Alpha1);
        Me.transform.position = new Vector3(0, 0, -10);
        PlayerLoop.Frame();
        Assert.Equal(1, Copied());
        Assert.Null(Hovered(Me));
    }

    // J19: a puff rises through a listed structure and collects under any other.
    [Fact]
    public void SmokePassesThroughListedPieces()
    {
        // The list has an empty entry and a trailing space, yet wood_stair still matches a piece
        // named wood_stair(Clone).
        SmokePass.Pieces.Value = "iron_grate,, wood_stair ";
        var stair = HostWorld.Spawn<Piece>("wood_stair(Clone)", new Vector3(0, 3, 0));
        var floor = HostWorld.Spawn<Piece>("wood_floor(Clone)", new Vector3(5, 3, 0));
        var through = HostWorld.Spawn<Smoke>("smoke", Vector3.zero, layer: "smoke", net: false);
        var under = HostWorld.Spawn<Smoke>("smoke", new Vector3(5, 0, 0), layer: "smoke", net: false);
        // The ignore pair is already set when the puff spawns, before any frame runs.
        Assert.True(Physics.GetIgnoreCollision(through.GetComponent<Collider>(), stair.GetComponent<Collider>()));
        PlayerLoop.Run(4f);
        // The puff under the stair at height 3 rises past 5, while the one under the floor stops
        // between 1.5 and 2.
        Assert.True(through.transform.position.y > 5f);
        Assert.InRange(under.transform.position.y, 1.5f, 2f);

        // With the master switch off, a new puff gets no ignore pair with the stair.
        Qol.Master.Value = false;
        var off = HostWorld.Spawn<Smoke>("smoke", new Vector3(0, 0.5f, 0), layer: "smoke", net: false);
        Assert.False(Physics.GetIgnoreCollision(off.GetComponent<Collider>(), stair.GetComponent<Collider>()));
    }
}
