using DalneRen.SDK;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.StandIn;
using Xunit;
using static DalneRen.SDK.IxdaRex;

namespace DalneRen.SDK.Tests
{
    public class CaptureUploadTests
    {
        // The top half red, the bottom half blue: an upright JPEG keeps red on top.
        private static void PaintHalves() => Engine.Paint((x, y) => y < 18 ? new Color32(255, 0, 0, 255) : new Color32(0, 0, 255, 255));

        private static void AssertUprightFrames(SdkSession session)
        {
            session.Start();
            PaintHalves();
            Assert.True(session.RunUntil(() => session.Ingest.Uploads.Any(u => u.FrameEntries.Count > 0)));

            var upload = session.Ingest.Uploads.First(u => u.FrameEntries.Count > 0);
            var json = SdkSession.Json(upload.EventJson);
            Assert.Equal(session.Sdk.CurrentSessionId, json.GetProperty("sessionId").GetString());
            var frames = json.GetProperty("media").GetProperty("frames");
            Assert.Equal(upload.FrameEntries.Count, frames.GetArrayLength());
            Assert.Equal("frame_0", frames[0].GetProperty("attachmentId").GetString());
            Assert.Equal(64, frames[0].GetProperty("width").GetInt32());
            var last = upload.FrameEntries["frame_" + (frames.GetArrayLength() - 1) + ".jpg"];
            var top = SdkSession.Decode(last, 32, 4, out var width, out var height);
            var bottom = SdkSession.Decode(last, 32, 31, out _, out _);
            Assert.Equal((64, 36), (width, height));
            Assert.True(top.Red > 200 && top.Blue < 60, "top " + top);
            Assert.True(bottom.Blue > 200 && bottom.Red < 60, "bottom " + bottom);
        }

        [Fact]
        public void FramesArriveUprightThroughAsyncReadbackWithTheCpuFlip()
        {
            using var session = new SdkSession();
            AssertUprightFrames(session);
        }

        [Fact]
        public void FramesArriveUprightThroughSyncReadbackWithTheGpuFlip()
        {
            using var session = new SdkSession(beforeAwake: () =>
            {
                SystemInfo.supportsAsyncGPUReadback = false;
                Application.platform = RuntimePlatform.Android;
                SystemInfo.graphicsDeviceType = GraphicsDeviceType.OpenGLES3;
            });
            AssertUprightFrames(session);
        }

        [Fact]
        public void AMobileResumeRealignsTheCaptureSchedule()
        {
            var lines = new List<string>();
            Application.LogCallback collect = (condition, stack, type) => { lock (lines) lines.Add(condition); };
            Application.logMessageReceived += collect;
            try
            {
                using var session = new SdkSession(beforeAwake: () =>
                {
                    Application.platform = RuntimePlatform.Android;
                    PlayerPrefs.SetInt(IxdaRex.EnableDebugLogsPrefsKey, 1);
                });
                session.Start();

                Engine.SendApplicationPause(true);
                Engine.SendApplicationPause(false);

                Assert.True(session.RunUntil(() => { lock (lines) return lines.Any(l => l.Contains("realigning capture schedule after mobile resume")); }));
            }
            finally
            {
                Application.logMessageReceived -= collect;
            }
        }

        [Fact]
        public void CaptureConfigResolutionScalesTheFrames()
        {
            using var session = new SdkSession(settings => (settings.CaptureWidth, settings.CaptureHeight) = (32, 18));
            session.Start();
            Assert.True(session.RunUntil(() => session.Ingest.Uploads.Any(u => u.FrameEntries.Count > 0)));

            SdkSession.Decode(session.Ingest.Uploads.First(u => u.FrameEntries.Count > 0).FrameEntries["frame_0.jpg"], 0, 0, out var width, out var height);
            Assert.Equal((32, 18), (width, height));
        }

        [Fact]
        public void FramesStayInMemoryWhenTheyCannotBeWrittenToDisk()
        {
            using var session = new SdkSession();
            session.Start();
            Assert.True(session.RunUntil(() => session.Ingest.Uploads.Any(u => u.FrameEntries.Count > 0)));
            var directory = Path.Combine(session.DataPath, "device", "IxdaRex", "BufferedScreenshots");
            Directory.Delete(directory, true);
            File.WriteAllText(directory, "not a directory");
            var uploadsBefore = session.Ingest.Uploads.Count;

            Assert.True(session.RunUntil(() => session.Ingest.Uploads.Skip(uploadsBefore + 1).Any(u => u.FrameEntries.Count > 0)));
            Assert.Equal(SdkState.SDK_STATE_CAPTURING, session.Sdk.CurrentState);
        }

        [Fact]
        public void AnExpiredUploadTokenIsRefreshedAndTheRetryLands()
        {
            using var session = new SdkSession();
            session.Start();
            Assert.True(session.RunUntil(() => session.Ingest.Uploads.Count > 0));
            var sessionId = session.Sdk.CurrentSessionId;
            var oldToken = session.Ingest.FindSession(sessionId).Token;

            session.Ingest.ExpireToken(sessionId);
            var uploadsBefore = session.Ingest.Uploads.Count;

            Assert.True(session.RunUntil(() => session.Ingest.Uploads.Count > uploadsBefore + 1));
            Assert.NotEqual(oldToken, session.Ingest.FindSession(sessionId).Token);
            Assert.Equal(SdkState.SDK_STATE_CAPTURING, session.Sdk.CurrentState);
        }

        [Fact]
        public void AnUploadUrlRefreshForAnInactiveSessionRollsTheUploadOverToANewSession()
        {
            using var session = new SdkSession(settings => settings.HeartbeatIntervalSeconds = 60);
            session.Start();
            Assert.True(session.RunUntil(() => session.Ingest.Uploads.Count > 0));
            var firstId = session.Sdk.CurrentSessionId;

            session.Ingest.ExpireSession(firstId);
            session.Ingest.ExpireToken(firstId);

            Assert.True(session.RunUntil(() => session.Ingest.Uploads.Any(u => u.JsonSessionId != firstId)));
            var secondId = session.Ingest.Sessions[1].Id;
            Assert.True(session.Ingest.Sessions[1].IsRollover);
            Assert.Equal(secondId, session.Ingest.Uploads[^1].SessionId);
            Assert.Equal(secondId, session.Sdk.CurrentSessionId);
            Assert.Equal(SdkState.SDK_STATE_CAPTURING, session.Sdk.CurrentState);
        }

        [Fact]
        public void AClientErrorFromStorageStopsTheSession()
        {
            using var session = new SdkSession();
            session.Start();
            Assert.True(session.RunUntil(() => session.Ingest.Uploads.Count > 0));

            session.Ingest.FailNextUploads(400, 1);

            Assert.True(session.StoppedWith("EventZipClientError(400)"));
            Assert.True(session.RunUntil(() => session.Ingest.Sessions[0].Ended));
        }

        [Fact]
        public void AServerErrorKeepsTheBatchForALaterTick()
        {
            using var session = new SdkSession(settings => (settings.CaptureIntervalSeconds, settings.UploadIntervalMs) = (0.2f, 1000));
            session.Start();
            Assert.True(session.RunUntil(() => session.Ingest.Uploads.Count > 0));

            session.Ingest.FailNextUploads(500, 1);
            var uploadsBefore = session.Ingest.Uploads.Count;
            Assert.True(session.RunUntil(() => session.Ingest.Uploads.Count > uploadsBefore + 2));
            session.Stop();

            var timestamps = session.Ingest.Uploads
                .SelectMany(u => SdkSession.Json(u.EventJson).GetProperty("media").GetProperty("frames").EnumerateArray())
                .Select(f => f.GetProperty("timestamp").GetInt64()).OrderBy(t => t).ToList();
            Assert.Equal(timestamps.Count, timestamps.Distinct().Count());
            Assert.All(timestamps.Zip(timestamps.Skip(1)), pair => Assert.True(pair.Second - pair.First < 700, $"gap {pair.Second - pair.First}ms"));
        }
    }
}
