/*
 * Checks that a game event turns a deferred payload into JSON data once, and that a later payload
 * does not overwrite data already there.
 */
using FFSPeak.Network;
using Newtonsoft.Json;
using Xunit;

namespace FFSPeak.Tests
{
    public class NetworkMessageTests
    {
        [Fact]
        public void GameEventMaterializesDeferredPayloadOnceAndKeepsExistingData()
        {
            var evt = new GameEventDTO { EventType = "checkpoint_reached" };
            evt.SetDeferredPayload(new CampfireReachedDTO { CheckpointIndex = 2 });
            evt.MaterializeJsonPayload(JsonSerializer.CreateDefault());
            Assert.Equal(2, (int)evt.Data["CheckpointIndex"]);

            // The second payload carries index 5, but Data still reads 2 after materializing
            // again.
            evt.SetDeferredPayload(new CampfireReachedDTO { CheckpointIndex = 5 });
            evt.MaterializeJsonPayload(JsonSerializer.CreateDefault());
            Assert.Equal(2, (int)evt.Data["CheckpointIndex"]);
        }
    }
}
