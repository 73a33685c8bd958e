/*
 * Checks that a world published by one cloud account turns up in a different account's public
 * browse, and checks the sign-up and sign-in refusals along the way. RunFrames pumps engine frames
 * until each async service call finishes.
 */
using System.Collections.Generic;
using TorreTor.Social;
using TorreTor.World;
using Xunit;

namespace TorreTor.Tests
{
    public class CloudWorldTests : DataFolderTest
    {
        [Fact]
        public void WorldPublishedByOneAccountIsFoundByAnothersBrowse()
        {
            // The first sign-up is refused for its password, and a second try with the same name
            // and "Crystal#42" succeeds.
            Assert.False(RunFrames(() => CloudWorldService.SignUpAsync("nova", "password")).ok);
            Assert.True(RunFrames(() => CloudWorldService.SignUpAsync("nova", "Crystal#42")).ok);
            string owner = CloudWorldService.CloudPlayerId;
            var world = new WorldData { id = "w1", worldName = "Sky Castle", category = "Adventure", pieces = { new BuildPieceData(), new BuildPieceData() } };
            Assert.True(RunFrames(() => CloudWorldService.PublishWorldAsync(world, "Nova")).ok);
            CloudWorldService.SignOut();

            // The name is matched regardless of case, so "NOVA" is already taken; a wrong password
            // also fails to sign in.
            Assert.False(RunFrames(() => CloudWorldService.SignUpAsync("NOVA", "Crystal#42")).ok);
            Assert.False(RunFrames(() => CloudWorldService.SignInAsync("nova", "Crystal#43")).ok);
            Assert.True(RunFrames(() => CloudWorldService.SignUpAsync("rex", "Tower$99")).ok);
            List<CloudWorldSummary> found = RunFrames(CloudWorldService.BrowsePublicWorldsAsync);
            CloudWorldService.SignOut();

            CloudWorldSummary summary = Assert.Single(found);
            Assert.Equal((owner, "Sky Castle", "Nova", "Adventure", 2), (summary.playerId, summary.worldName, summary.creator, summary.category, summary.pieceCount));
            // The stored world JSON names its owner as "unity:" followed by the publisher's cloud
            // player id.
            Assert.Equal("unity:" + owner, UnityEngine.JsonUtility.FromJson<WorldData>(summary.worldJson).ownerIdentityId);
        }
    }
}
