using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace DalneRen.SDK.Tests
{
    public class OfflineAndLimitTests
    {
        [Fact]
        public void BatchesBufferedWhileOfflineAreUploadedInOrderWhenTheNetworkReturns()
        {
            using var session = new SdkSession();
            session.Start();
            Assert.True(session.RunUntil(() => session.Ingest.Uploads.Count > 0));

            Application.internetReachability = NetworkReachability.NotReachable;
            var uploadsBefore = session.Ingest.Uploads.Count;
            Assert.True(session.RunUntil(() => Directory.Exists(session.PendingBatchDirectory) && Directory.GetFiles(session.PendingBatchDirectory).Length >= 3));
            Assert.InRange(session.Ingest.Uploads.Count, uploadsBefore, uploadsBefore + 1);

            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            Assert.True(session.RunUntil(() => Directory.GetFiles(session.PendingBatchDirectory).Length == 0 && session.Ingest.Uploads.Count >= uploadsBefore + 4));

            var sequence = session.Ingest.Uploads.Select(u => u.SequenceNumber).ToList();
            Assert.Equal(sequence.OrderBy(n => n), sequence);
            Assert.Equal(sequence.Count, sequence.Distinct().Count());
        }

        [Fact]
        public void TheBufferedSizeLimitStopsTheSession()
        {
            using var session = new SdkSession(settings => settings.MaxStorageSizeMb = 1);
            Engine.SetScreenSize(640, 360);
            Engine.Paint((x, y) => new Color32((byte)(x * 7919 ^ y * 104729), (byte)(x * y * 31), (byte)(x + y * 13), 255));
            session.Start();

            Application.internetReachability = NetworkReachability.NotReachable;

            Assert.True(session.StoppedWith("BufferedStorageSizeLimit"));
        }

        [Fact]
        public void BufferingPastTheStorageDurationStopsTheSession()
        {
            using var session = new SdkSession(settings => settings.MaxStorageDurationSecs = 1);
            session.Start();

            Application.internetReachability = NetworkReachability.NotReachable;

            Assert.True(session.StoppedWith("BufferedStorageDuration"));
        }

        [Fact]
        public void ThreeSlowTicksStopTheSession()
        {
            using var session = new SdkSession(settings => settings.MinUploadBitsPerSecond = int.MaxValue);
            session.Start();

            Assert.True(session.StoppedWith("SlowNetwork(slow-network)"));
            Assert.True(session.RunUntil(() => session.Ingest.Sessions[0].Ended));
        }

        [Fact]
        public void TheMaxSessionDurationStopsTheSession()
        {
            using var session = new SdkSession(settings => settings.MaxSessionDurationMs = 1500);
            session.Start();

            Assert.True(session.StoppedWith("MaxSessionDuration(1500ms)"));
            Assert.True(session.RunUntil(() => session.Ingest.Sessions[0].Ended));
        }
    }
}
