/*
 * Checks chest naming: Shift + E on a chest ahead opens a text prompt, and the trimmed name, cut
 * to 32 characters, shows in the hover text and the open chest's title. A blank name clears it.
 * Chests the player may not open, tombstones and a switched-off master switch leave Shift + E to
 * the game, which then either refuses or simply opens the chest.
 */
using BelveRix;
using UnityEngine;
using Xunit;

public class ChestNameTests : HostTest
{
    // A chest two metres ahead of the player's eye.
    static Container Ahead(System.Action<Container> setup = null) => HostWorld.Chest(new Vector3(0, 1.6f, 2), 1, setup);
    /// <summary>
    /// Presses E with Left Shift held, the alternate use on whatever is in front.
    /// </summary>
    static void AltUse() => Press(KeyCode.E, KeyCode.LeftShift);

    // J16: Shift + E asks for a name; it shows in the hover text and the open chest's title.
    [Fact]
    public void AltInteractNamesTheChest()
    {
        var chest = Ahead();
        // Two frames let the hover target and the HUD text update.
        PlayerLoop.Frames(2);
        Assert.Equal("Chest (empty)\n[E] Open\n[<color=yellow><b>Shift + E</b></color>] Rename", Hud.instance.m_hoverName.text);
        AltUse();
        Assert.True(TextInput.IsVisible());
        Assert.Equal(("Name this chest", 32), (TextInput.instance.m_topic, TextInput.instance.m_charLimit));
        // The surrounding spaces are trimmed, giving Ore.
        TextInput.instance.Enter("  Ore  ");
        PlayerLoop.Frame();
        Assert.Equal("Ore (empty)\n[E] Open\n[<color=yellow><b>Shift + E</b></color>] Rename", Hud.instance.m_hoverName.text);

        Press(KeyCode.E);
        PlayerLoop.Frame();
        Assert.Equal("Ore", InventoryGui.instance.m_containerName.text);
        InventoryGui.instance.Hide();

        AltUse();
        // 40 characters are cut to the 32 allowed.
        TextInput.instance.Enter(new string('x', 40));
        Assert.Equal(new string('x', 32), ChestNames.Get(chest));
        AltUse();
        // A blank name clears it, and the display falls back to the plain Chest label.
        TextInput.instance.Enter("   ");
        Assert.Equal("Chest", ChestNames.Display(chest));
    }

    [Fact]
    public void OthersPrivateChestsAndWardsRefuse()
    {
        // Private chest whose creator id, 42, isn't the local player's.
        Ahead(c => { c.m_privacy = Container.PrivacySetting.Private; c.GetComponent<Piece>().SetCreator(42); });
        AltUse();
        Assert.False(TextInput.IsVisible());
        Assert.Equal("$msg_cantopen", LastMessage);

        // Destroyed at once so the next FindObjectOfType sees only the new chest.
        Object.DestroyImmediate(Object.FindObjectOfType<Container>().gameObject);
        Ahead(c => c.m_privacy = Container.PrivacySetting.Private);
        // With this ward nearby, the rename of a chest the player could otherwise use is refused
        // too.
        HostWorld.Spawn<PrivateArea>("guard_stone", new Vector3(0, 0, 8), radius: 0f);
        // Cleared so LastMessage can only come from the attempt below.
        Me.m_messages.Clear();
        AltUse();
        Assert.False(TextInput.IsVisible());
        Assert.Equal("$msg_cantopen", LastMessage);
    }

    [Fact]
    public void TombstonesAndAutomationOffAreLeftToTheGame()
    {
        // Tombstone: Shift + E just opens it as the game would.
        Ahead(c => c.gameObject.AddComponent<TombStone>());
        AltUse();
        Assert.False(TextInput.IsVisible());
        Assert.True(InventoryGui.instance.IsContainerOpen());
        InventoryGui.instance.Hide();

        Object.DestroyImmediate(Object.FindObjectOfType<Container>().gameObject);
        Ahead();
        // With the master switch off the prompt never shows and the chest opens normally.
        Qol.Master.Value = false;
        AltUse();
        Assert.False(TextInput.IsVisible());
        Assert.True(InventoryGui.instance.IsContainerOpen());
    }
}
