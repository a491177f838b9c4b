using DalneRen.SDK;
using Xunit;

namespace DalneRen.SDK.Tests
{
    public class HeartbeatTests
    {
        [Fact]
        public void HeartbeatsReachTheBackendOnTheInterval()
        {
            using var session = new SdkSession();
            session.Start();

            Assert.True(session.RunUntil(() => session.Ingest.FindSession(session.Sdk.CurrentSessionId).Heartbeats >= 2, 5f));
        }

        [Fact]
        public void AnExpiredSessionRollsOverAndCaptureGoesOnUnderTheNewId()
        {
            using var session = new SdkSession(settings => settings.SessionLifetimeSeconds = 2);
            session.Start();
            var firstId = session.Sdk.CurrentSessionId;

            Assert.True(session.RunUntil(() => session.Ingest.Sessions.Count >= 2));
            var secondId = session.Ingest.Sessions[1].Id;
            Assert.True(session.Ingest.Sessions[1].IsRollover);
            Assert.True(session.RunUntil(() => session.Ingest.Uploads.Any(u => u.JsonSessionId == secondId)));
            Assert.Equal(IxdaRex.SdkResponse.SUCCESS, session.Stop());

            Assert.NotEqual(firstId, secondId);
            Assert.Equal(IxdaRex.SdkState.SDK_STATE_IDLE, session.Sdk.CurrentState);
            var lastId = session.Ingest.Sessions[^1].Id;
            Assert.Equal(lastId, session.Ingest.Uploads[^1].JsonSessionId);
            Assert.True(session.RunUntil(() => session.Ingest.FindSession(lastId).EndSummaryJson != null));
        }

        [Fact]
        public void ARefusedRolloverStopsTheSession()
        {
            using var session = new SdkSession(settings => settings.AcceptRollovers = false);
            session.Start();

            session.Ingest.ExpireSession(session.Sdk.CurrentSessionId);

            Assert.True(session.StoppedWith("HeartbeatInactiveSessionRefreshFailed"));
        }
    }
}
