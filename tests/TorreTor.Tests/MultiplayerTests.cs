/*
 * Tests two players in one process meeting through a relay session over loopback. NewPlayer builds
 * each extra player: it signs up a cloud account, then puts a SandboxController and a
 * RelayMultiplayerService on one runtime object, with the session bound to that world. The first
 * test uses the game's own screen and world as the host. Every networked step finishes over later
 * frames, so each step is awaited with FramesUntil inside Assert.True, and a timeout fails the
 * test. The tests cover chat, invites, live edits and leaving; Join's refusals; and a world too
 * large for one packet.
 */
using System.Linq;
using System.Text.RegularExpressions;
using TorreTor.Social;
using TorreTor.World;
using UnityEngine;
using Xunit;

namespace TorreTor.Tests
{
    /// <summary>PLAY TOGETHER (J30): two players in this one process, reaching each other over loopback.</summary>
    public sealed class MultiplayerTests : GameTest
    {
        /// <summary>A player as the bootstrap makes one, signed in to a cloud account of its own.</summary>
        static (SandboxController world, RelayMultiplayerService session) NewPlayer(string name)
        {
            // RunFrames drives the sign-up task until it completes. A player needs a cloud account
            // before Join is allowed, as the sign-out case in the Join test shows, so the account
            // comes first.
            Assert.True(RunFrames(() => CloudWorldService.SignUpAsync(name, "Crystal#42")).ok);
            // The world and the session share one runtime object, matching the bootstrap's single
            // "TorreTor Runtime" that StartTests inspects.
            var runtime = new GameObject(name + " Runtime");
            var world = runtime.AddComponent<SandboxController>();
            var session = runtime.AddComponent<RelayMultiplayerService>();
            // Each player gets a camera object of its own, so the two worlds render independently.
            world.Initialize(new GameObject(name + " Camera").AddComponent<Camera>());
            session.Initialize(world);
            // Chat lines are prefixed with this name: the first test waits for "Bob: Hi Ada!" on
            // the host's screen.
            session.PlayerName = name;
            return (world, session);
        }

        /// <summary>Ada hosts; Bob finds her game in the public list and joins it.</summary>
        static (SandboxController, RelayMultiplayerService, SandboxController, RelayMultiplayerService) HostAndJoin()
        {
            var (worldA, a) = NewPlayer("Ada");
            // Host reports success at once, but the connection completes over frames, so
            // IsConnected is awaited before the join starts.
            Assert.True(a.Host(out _));
            Assert.True(FramesUntil(() => a.IsConnected));
            var (worldB, b) = NewPlayer("Bob");
            b.RefreshLobbies();
            // Waiting for exactly one lobby also checks that the host's game is the only public
            // one listed.
            Assert.True(FramesUntil(() => b.PublicLobbies.Count == 1));
            Assert.Equal(worldA.CurrentWorldName, b.PublicLobbies[0].WorldName);
            b.JoinLobby(b.PublicLobbies[0]);
            // Both sides must count two players before this returns, so callers can send invites
            // right away.
            Assert.True(FramesUntil(() => b.IsConnected && a.PlayerCount == 2 && b.PlayerCount == 2));
            return (worldA, a, worldB, b);
        }

        /// <summary>Ada plays through the PLAY TOGETHER tab; Bob, another player in this process, joins with the code it shows.</summary>
        [Fact]
        public void TwoPlayersChatVisitEditTheSameWorldSeeEachOtherAndLeave()
        {
            // Here the host is the game's own world, driven through the UI, rather than one built
            // by NewPlayer.
            SandboxController worldA = Sandbox;
            SignIn();
            Assert.True(RunFrames(() => CloudWorldService.SignUpAsync("Ada", "Crystal#42")).ok);
            Click("Social —");
            Click("PLAY TOGETHER");
            Click("Host —");
            Assert.True(FramesUntil(() => Shows("— join code")));
            // Group 1 holds the six uppercase letters or digits that follow "join code" in the
            // shown text.
            string code = Regex.Match(Shown("— join code").Text, "join code ([A-Z0-9]{6})").Groups[1].Value;
            var (worldB, b) = NewPlayer("Bob");
            // The code is lowercased, so the join only succeeds if codes are matched without
            // regard to case.
            Assert.True(b.Join(code.ToLowerInvariant(), out _));
            Assert.True(FramesUntil(() => b.PlayerCount == 2 && Shows("Players visible in session: 2")));

            b.SendChat("Hi Ada!");
            Assert.True(FramesUntil(() => Shows("Bob: Hi Ada!")));
            TypeInto("SESSION CHAT", "Hi Bob!");
            Click("posts your message to everyone");
            // The host's message reaches the joiner under the signed-in builder's display name,
            // not under the cloud sign-up name.
            Assert.True(FramesUntil(() => b.SessionMessages.Any(m => m.sender == "Crystal Builder" && m.text == "Hi Bob!")));

            worldA.Add(BuildShape.Cube);
            Click("INVITE SESSION TO WORLD");
            // An invite loads a copy of the host's world on the joiner under the same name plus "
            // (Visit)". The copy holds the one cube added just before.
            Assert.True(FramesUntil(() => worldB.CurrentWorldName == worldA.CurrentWorldName + " (Visit)" && worldB.Pieces.Count == 1));
            // A live edit: the cube Ada adds next appears on Bob's side.
            worldA.Add(BuildShape.Cube, new Vector3(4f, 0f, 0f));
            Assert.True(FramesUntil(() => worldB.Pieces.Count == 2));
            // The joiner appears in the host's scene as "Remote Player: " plus its name, placed at
            // the joiner's local position. The pattern match keeps waiting until that object
            // exists.
            Assert.True(FramesUntil(() => GameObject.Find("Remote Player: Bob") is GameObject bob && bob.transform.position == worldB.LocalPlayerPosition));

            Click("LEAVE");
            // When the host leaves, the session ends for the joiner, whose Status says so, and the
            // host's player count drops to 0.
            Assert.True(FramesUntil(() => b.Status == "The host ended the session." && Shows("Players visible in session: 0")));
            Assert.False(b.IsConnected);
            // SendInvite returns false once the session is disconnected.
            Assert.False(b.SendInvite(worldB.CurrentWorldName));
            Assert.Empty(Errors());
        }

        [Fact]
        public void JoinRefusesABlankCodeOrASignedOutPlayerAndReportsAnUnknownCode()
        {
            var (_, b) = NewPlayer("Bob");
            // A whitespace-only code is refused at once, with a message and no network work.
            Assert.False(b.Join("   ", out string message));
            Assert.Equal("Enter the host's join code first.", message);

            // An unknown code is still accepted here (true), because the lookup happens later. The
            // failure then shows up in Status.
            Assert.True(b.Join("NOSUCH", out _));
            Assert.True(FramesUntil(() => b.Status.StartsWith("Could not join")));
            Assert.False(b.IsConnected);

            CloudWorldService.SignOut();
            // After sign-out even a nonblank code is refused at once, before any lookup.
            Assert.False(b.Join("NOSUCH", out message));
            Assert.StartsWith("Sign in to your cloud account", message);
        }

        [Fact]
        public void AWorldLargerThanOnePacketArrivesWhole()
        {
            var (worldA, a, worldB, _) = HostAndJoin();
            // Multi-byte letters make the pieces' edges fall inside characters.
            worldA.NewWorld("Castillo " + string.Concat(Enumerable.Repeat("城堡🏰", 500)));
            for (int i = 0; i < 12; i++) worldA.Add(BuildShape.Cube, new Vector3(i, 0f, 0f));
            worldA.AddLogicNode(GameLogicKind.Timer, new Vector2(80f, 80f));
            Assert.True(a.SendInvite(worldA.CurrentWorldName));
            Assert.True(FramesUntil(() => worldB.CurrentWorldName == worldA.CurrentWorldName + " (Visit)"));
            // Positions are compared in sequence, so the pieces must arrive in the same order as
            // well as whole.
            Assert.Equal(worldA.Pieces.Select(p => p.transform.position), worldB.Pieces.Select(p => p.transform.position));
            Assert.Equal(worldA.LogicNodes.Select(n => n.id), worldB.LogicNodes.Select(n => n.id));
        }
    }
}
