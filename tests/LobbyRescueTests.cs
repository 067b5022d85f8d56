/*
 * Tests the host-only lobby button, which also needs a confirming second click. The first
 * confirmed click asks the run to change to the lobby and turns the button into FORCE, which then
 * loads the lobby outright as often as confirmed. The button stays in FORCE until
 * SemiFunc.lobbyMenu shows the lobby has been reached. ReturnInFlight tracks a started return and
 * ends when the room is gone or on Reset.
 */
using Photon.Pun;
using Xunit;

namespace LoadingWidget.Tests
{
    public class LobbyRescueTests
    {
        [Fact]
        public void Host_SendsEveryoneToTheLobby_ThenForcesIt_UntilTheLobbyIsReached()
        {
            World.Start();
            World.Step();
            Assert.Equal("LOBBY", World.Label("Btn_Lobby"));

            World.Click("Btn_Lobby");
            Assert.Equal("LOBBY?", World.Label("Btn_Lobby"));
            World.Click("Btn_Lobby");
            Assert.Equal(1, RunManager.instance.lobbyChanges);
            Assert.Equal("FORCE", World.Label("Btn_Lobby"));

            World.Click("Btn_Lobby");
            Assert.Equal("FORCE?", World.Label("Btn_Lobby"));
            World.Click("Btn_Lobby");
            Assert.Equal(1, RunManager.instance.forcedLobbyLoads);
            // After a forced load the button stays on FORCE, ready for another try.
            Assert.Equal("FORCE", World.Label("Btn_Lobby"));

            SemiFunc.lobbyMenu = true;
            World.Step();
            Assert.Equal("LOBBY", World.Label("Btn_Lobby"));
        }

        [Fact]
        public void Button_IsHostOnly_AndItsArm_RunsOutAfter3s_OrDropsWhenTheModeSwitches()
        {
            World.Start(3, 2);
            World.Step();
            Assert.Null(World.Find("Btn_Lobby"));

            World.Start();
            World.Step();
            World.Click("Btn_Lobby");
            World.Step(1, 3f);
            Assert.Equal("LOBBY", World.Label("Btn_Lobby"));
            World.Click("Btn_Lobby");
            // The arm had run out, so this click only re-armed and nothing was sent.
            Assert.Equal(0, RunManager.instance.lobbyChanges);

            // Starting the return directly switches the button to FORCE and drops the pending arm,
            // so the next click only arms FORCE.
            LobbyRescue.ReturnToLobby();
            World.Step();
            Assert.Equal("FORCE", World.Label("Btn_Lobby"));
            World.Click("Btn_Lobby");
            Assert.Equal(0, RunManager.instance.forcedLobbyLoads);
        }

        [Fact]
        public void ReturnInFlight_Ends_WhenTheRoomIsGone_OrOnReset()
        {
            World.Start();
            LobbyRescue.ReturnToLobby();
            // With no room left, the next Tick ends the return.
            PhotonNetwork.CurrentRoom = null;
            LobbyRescue.Tick();
            Assert.False(LobbyRescue.ReturnInFlight);

            LobbyRescue.ReturnToLobby();
            Assert.True(LobbyRescue.ReturnInFlight);
            LobbyRescue.Reset();
            Assert.False(LobbyRescue.ReturnInFlight);
        }
    }
}
