/*
 * Checks the machine management window that Shift + E opens on a smelter. Ticks choose the
 * smelter's item lists, a button cycles the chest range, and an advanced view links single chests
 * by their ZDO id. The window blocks game input while open and closes on Close, Escape, walking
 * away or death. With a controller the hint and the opening combination follow the pad, and each
 * view registers as a pad window.
 */
using System.Linq;
using BelveRix;
using Jotunn.Managers;
using RuneheimCore;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MachineWindowTests : HostTest
{
    /// <summary>
    /// Finds the one button whose label matches; Single throws if there is none or more than one.
    /// </summary>
    static Button Btn(string label) =>
        Object.FindObjectsOfType<Button>().Single(b => b.GetComponentInChildren<Text>().text == label);
    static Toggle[] Ticks => Object.FindObjectsOfType<Toggle>();
    static bool HasText(string t) => Object.FindObjectsOfType<Text>().Any(x => x.text == t);

    // The player looks at a smelter two metres ahead and presses Shift + E.
    static Smelter OpenOnSmelter()
    {
        // A smelter at eye height 2 m ahead, then Shift + E.
        var s = NewSmelter(new Vector3(0, 1.6f, 2));
        Press(KeyCode.E, KeyCode.LeftShift);
        return s;
    }

    // J13: Shift + E opens the window; ticks, the range button, the advanced view and Close work.
    [Fact]
    public void AltInteractOpensAWorkingWindow()
    {
        var s = OpenOnSmelter();
        var chest = HostWorld.Chest(new Vector3(12, 0, 2));
        Assert.True(MachineWindow.IsOpen && GUIManager.InputBlocked);
        Assert.True(HasText("Smelter"));
        // Three ticks: the first adds CopperOre to the true list, the third adds Copper to the
        // false list.
        Assert.Equal(3, Ticks.Length);
        Ticks[0].isOn = true;
        Ticks[2].isOn = true;
        Assert.Equal(new[] { "CopperOre" }, Machines.Get(s, true));
        Assert.Equal(new[] { "Copper" }, Machines.Get(s, false));
        Ticks[0].isOn = false;
        Assert.Empty(Machines.Get(s, true));

        // The button shows the current range and steps it: 10, 15, 20, 30, then it wraps to 5.
        Btn("<  10 m  >").Press();
        Assert.Equal(15f, Machines.GetRange(s));
        Btn("<  15 m  >").Press();
        Btn("<  20 m  >").Press();
        Btn("<  30 m  >").Press();
        Assert.Equal(5f, Machines.GetRange(s));
        Assert.True(HasText("<  5 m  >"));

        Btn("Advanced management").Press();
        PlayerLoop.Frame();
        // The chest 12 m away is listed with its distance and stack count.
        Assert.True(HasText("Chest  -  12 m  (0 stacks)"));
        Ticks[0].isOn = true;
        Ticks[1].isOn = true;
        var id = chest.GetComponent<ZNetView>().GetZDO().m_uid;
        // Ticking both of its boxes links the chest by ZDO id in both lists.
        Assert.Contains(id, Machines.Links(s, true));
        Assert.Contains(id, Machines.Links(s, false));
        Btn("Back").Press();
        PlayerLoop.Frame();
        Assert.True(HasText("Advanced management"));
        Btn("Close").Press();
        Assert.False(MachineWindow.IsOpen || GUIManager.InputBlocked);
    }

    [Fact]
    public void EscapeWalkingOffAndDyingClose()
    {
        OpenOnSmelter();
        // Escape closes the window without opening the menu; only a later Escape opens it.
        Press(KeyCode.Escape);
        Assert.False(MachineWindow.IsOpen);
        Assert.False(Menu.IsVisible());
        PlayerLoop.Frame();
        Press(KeyCode.Escape);
        Assert.True(Menu.IsVisible());
        Menu.instance.Hide();

        OpenOnSmelter();
        // Stepping 5 m behind closes the window on the next frame.
        Me.transform.position = new Vector3(0, 0, -5);
        PlayerLoop.Frame();
        Assert.False(MachineWindow.IsOpen);

        // A second player made local, so its death can be tested without killing Me.
        var victim = HostWorld.SpawnPlayer("Victim", 3, local: false);
        Player.m_localPlayer = victim;
        try
        {
            OpenOnSmelter();
            Assert.True(MachineWindow.IsOpen);
            victim.Damage(new HitData { m_damage = 1000f });
            PlayerLoop.Frame();
            Assert.False(MachineWindow.IsOpen);
        }
        finally { Player.m_localPlayer = Me; }
    }

    [Fact]
    public void AutomationOffLeavesAltInteractToTheGame()
    {
        // Server automation off: Shift + E is left to the game and no window opens.
        Qol.ServerAutomation.Value = false;
        OpenOnSmelter();
        Assert.False(MachineWindow.IsOpen);
    }

    // J13's hover hint and J25: the hint follows the pad, LB + use opens, the pad keeps the window.
    [Fact]
    public void HoverHintAndControllerFollowThePad()
    {
        NewSmelter(new Vector3(0, 1.6f, 2));
        PlayerLoop.Frames(2);
        Assert.Equal("Smelter\n[<color=yellow><b>Shift + E</b></color>] Management window", Hud.instance.m_hoverName.text);

        RhPad.Using = true;
        try
        {
            PlayerLoop.Frame();
            // With the pad in use the hint names LB + A.
            Assert.EndsWith("[<color=yellow><b>LB + A</b></color>] Management window", Hud.instance.m_hoverName.text);
            // Holding LB and pressing use opens the window.
            RhPad.SetHeld(RhPad.Button.LB, true);
            Press(KeyCode.E);
            Assert.True(MachineWindow.IsOpen);
            var first = RhPad.Windows.Last();
            Assert.True(first.IsOpen());
            Btn("Advanced management").Press();
            // Advanced management closes the first pad window and opens a second; Back on that one
            // closes the window entirely.
            Assert.False(first.IsOpen());
            var second = RhPad.Windows.Last();
            second.Back();
            Assert.False(second.IsOpen() || MachineWindow.IsOpen);
        }
        finally { RhPad.Using = false; RhPad.SetHeld(RhPad.Button.LB, false); }
    }
}
