using Xunit;

namespace DalneRen.SDK.Tests
{
    public class EventTests
    {
        [Fact]
        public void AGameEventReachesTheBackendWithTheSession()
        {
            using var session = new SdkSession();
            session.Start();

            session.Sdk.SendGameEvent("level_complete", "{\"level\":2}");

            Assert.True(session.RunUntil(() => session.Ingest.Events.Count > 0));
            var gameEvent = session.Ingest.Events[0];
            Assert.Equal("level_complete", gameEvent.EventName);
            Assert.Equal("{\"level\":2}", gameEvent.EventDataJson);
            Assert.Equal(session.Sdk.CurrentSessionId, gameEvent.SessionId);
            Assert.Equal("player-1", gameEvent.InGameId);
        }

        [Fact]
        public void AnInGameIdSetMidSessionUpdatesTheSessionAndTheNextBatches()
        {
            using var session = new SdkSession();
            session.Start();

            session.Sdk.SetInGameId("  hero-2 ");

            Assert.True(session.RunUntil(() => session.Ingest.InGameIdUpdates.Count > 0));
            Assert.Equal(session.Sdk.CurrentSessionId, session.Ingest.InGameIdUpdates[0].SessionId);
            Assert.Equal("hero-2", session.Ingest.InGameIdUpdates[0].InGameId);
            Assert.True(session.RunUntil(() => session.Ingest.Uploads.Any(u => u.InGameId == "hero-2")));

            session.Sdk.SetInGameId("   ");

            Assert.True(session.RunUntil(() => session.Ingest.InGameIdUpdates.Count > 1));
            Assert.Equal("", session.Ingest.InGameIdUpdates[1].InGameId);
            Assert.True(session.RunUntil(() => session.Ingest.Uploads[^1].InGameId == ""));
        }
    }
}
