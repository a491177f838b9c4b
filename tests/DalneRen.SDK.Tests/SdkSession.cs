using System.Text.Json;
using DalneRen.SDK;
using IngestServer;
using SkiaSharp;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalneRen.SDK.Tests
{
    // One IxdaRex on a fresh Unity stand-in, talking to an in-process ingest stand-in with short intervals.
    internal sealed class SdkSession : IDisposable
    {
        public readonly IngestHost Server;
        public readonly IxdaRex Sdk;
        public readonly string DataPath;
        public readonly List<string> StateChanges = new List<string>();

        public SdkSession(Action<IngestSettings> configure = null, Action beforeAwake = null, bool overrideHost = true)
        {
            DataPath = Path.Combine(Path.GetTempPath(), "dalneren-tests", Guid.NewGuid().ToString("N"));
            var settings = new IngestSettings
            {
                UploadIntervalMs = 300,
                CaptureIntervalSeconds = 0.1f,
                HeartbeatIntervalSeconds = 1,
                MinUploadBitsPerSecond = 1,
                StorageFolder = Path.Combine(DataPath, "storage"),
                Quiet = true
            };
            configure?.Invoke(settings);
            Server = Task.Run(() => IngestHost.StartAsync(settings)).GetAwaiter().GetResult();
            Engine.EchoLogs = false;
            Engine.Reset(Path.Combine(DataPath, "device"));
            Engine.SetScreenSize(64, 36);
            Engine.Paint((x, y) => new Color32(10, 20, 30, 255));
            beforeAwake?.Invoke();
            Sdk = new GameObject("sdk").AddComponent<IxdaRex>();
            if (overrideHost)
            {
                JsonUtility.FromJsonOverwrite("{\"_baseHostUrl\":\"" + Server.BaseUrl + "\"}", Sdk);
            }
            Sdk.StateChanged += (previous, next, reason) => StateChanges.Add(next + ":" + reason);
        }

        public IngestState Ingest => Server.State;

        public string PendingBatchDirectory => Path.Combine(DataPath, "device", "IxdaRex", "PendingEventBatches");

        public (IxdaRex.SdkResponse? response, string error) Start(string inGameId = "player-1")
        {
            IxdaRex.SdkResponse? response = null;
            string error = null;
            Sdk.Start(inGameId, "{\"build\":\"test\"}", (r, e) => (response, error) = (r, e));
            RunUntil(() => response != null, 15f);
            return (response, error);
        }

        public IxdaRex.SdkResponse? Stop()
        {
            IxdaRex.SdkResponse? response = null;
            Sdk.Stop((r, e) => response = r);
            RunUntil(() => response != null && Sdk.CurrentState == IxdaRex.SdkState.SDK_STATE_IDLE, 20f);
            return response;
        }

        public bool RunUntil(Func<bool> condition, float timeoutSeconds = 15f) => Engine.RunUntil(condition, timeoutSeconds);

        public void Run(float seconds) => Engine.RunFor(seconds);

        public bool StoppedWith(string reason) => RunUntil(() => StateChanges.Contains("SDK_STATE_IDLE:" + reason), 20f);

        public static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

        public static SKColor Decode(byte[] jpeg, int x, int y, out int width, out int height)
        {
            using var bitmap = SKBitmap.Decode(jpeg);
            width = bitmap.Width;
            height = bitmap.Height;
            return bitmap.GetPixel(x, y);
        }

        public void Dispose()
        {
            if (Sdk.CurrentState != IxdaRex.SdkState.SDK_STATE_IDLE)
            {
                Stop();
            }
            Task.Run(Server.StopAsync).GetAwaiter().GetResult();
            try
            {
                Directory.Delete(DataPath, true);
            }
            catch (IOException)
            {
                // A late background write; the temp folder is cleaned by the system.
            }
        }
    }
}
