/*
 * Tests the host's per-row kick and ban buttons and how rows show heads and names, driven through
 * World, which starts a room, steps frames and clicks labelled buttons by row. Every action takes
 * two clicks: the first arms the button and adds "?" to its label, and the second carries it out.
 * A player with an avatar is kicked through NetworkManager, while a player without one is dropped
 * from the Photon player list.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LoadingWidget.Tests
{
    public class BackendTests
    {
        [Fact]
        public void Host_KicksAndBans_ThroughTheGame_AndAGhostThroughPhoton()
        {
            // Only Bob and Cleo get avatars; the fourth player has none, so the ban on row 3 has
            // to remove them through Photon.
            World.Start(4);
            var bob = World.Avatar(World.Players[1]);
            var cleo = World.Avatar(World.Players[2]);
            World.Step();

            World.Click("Btn_KICK", 1);
            Assert.Equal("KICK?", World.Label("Btn_KICK", 1));
            World.Click("Btn_KICK", 1);
            Assert.Equal(new[] { bob }, NetworkManager.instance.kicked);

            World.Click("Btn_BAN", 2);
            World.Click("Btn_BAN", 2);
            Assert.Equal(cleo, NetworkManager.instance.kicked.Last());
            // The ban also kicks, and its ban-list entry is "user3" for Players[2].
            Assert.Equal(new[] { "user3" }, NetworkManager.instance.banList);

            World.Click("Btn_BAN", 3);
            World.Click("Btn_BAN", 3);
            Assert.DoesNotContain(World.Players[3], PhotonNetwork.PlayerList);
            Assert.Equal("user4", NetworkManager.instance.banList.Last());
        }

        [Fact]
        public void Buttons_AreForTheHostOnOthersRows_WithOneArmThatMoves_AndRunsOutAfter3s()
        {
            // This start does not make the local player the host, so no row gets a kick button.
            World.Start(3, 2);
            World.Step();
            Assert.Null(World.Find("Btn_KICK"));

            World.Start();
            World.Step();
            // Row 0 is the local player's own row, which never gets a button.
            Assert.Null(World.Find("Btn_KICK", 0));
            World.Click("Btn_KICK", 1);
            // Only one button is armed at a time: arming BAN on row 2 drops the arm on row 1's
            // KICK.
            World.Click("Btn_BAN", 2);
            Assert.Equal("KICK", World.Label("Btn_KICK", 1));
            Assert.Equal("BAN?", World.Label("Btn_BAN", 2));

            // One 3-second frame lets the arm run out, so the next click only arms again and all
            // three players stay.
            World.Step(1, 3f);
            Assert.Equal("BAN", World.Label("Btn_BAN", 2));
            World.Click("Btn_BAN", 2);
            Assert.Equal(3, PhotonNetwork.CurrentRoom.PlayerCount);
        }

        [Fact]
        public void Heads_ShowInThePlayersColour_InPlaceOfTheRoleIcon()
        {
            World.Start();
            // Set before the step so the head is built with this colour.
            World.Avatar(World.Players[1]).playerColor = new Color(0.2f, 0.4f, 0.6f);
            World.Step();

            Assert.Equal(new Color(0.2f, 0.4f, 0.6f), World.Find("Head", 1).GetComponent<Image>().color);
            Assert.Null(World.Find("RoleIcon", 1));
            Assert.Null(World.Find("Head", 2));
            Assert.NotNull(World.Find("RoleIcon", 2));

            // The config change takes effect on the next step, with no restart.
            Plugin.ShowPlayerHeads.Value = false;
            World.Step();
            Assert.Null(World.Find("Head", 1));
        }

        [Fact]
        public void Names_LoseTheirTags_MarkTheLocalRow_AndFallBackWhenBlank()
        {
            World.Start();
            // Rich-text tags and outer spaces are stripped; a name left blank falls back to
            // Player_3 for Players[2].
            World.Players[1].NickName = " <color=red><b>Bob</b></color> ";
            World.Players[2].NickName = "<size=0></size>  ";
            World.Step();

            Assert.Equal("P1 <color=#9aa4ad>(you)</color>", World.Label("Name", 0));
            Assert.Equal("Bob", World.Label("Name", 1));
            Assert.Equal("Player_3", World.Label("Name", 2));
        }
    }
}
