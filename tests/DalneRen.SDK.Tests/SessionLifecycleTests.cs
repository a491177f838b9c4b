using System.Net;
using System.Net.Sockets;
using System.Text;
using DalneRen.SDK;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static DalneRen.SDK.IxdaRex;

namespace DalneRen.SDK.Tests
{
    public class SessionLifecycleTests
    {
        [Fact]
        public void StartOpensASessionWithTheDeviceAndAppMetadata()
        {
            using var session = new SdkSession(beforeAwake: () => Screen.currentResolution = new Resolution { width = 128, height = 72 });

            var (response, _) = session.Start("  player-1 ");

            Assert.Equal(SdkResponse.SUCCESS, response);
            Assert.Equal(SdkState.SDK_STATE_CAPTURING, session.Sdk.CurrentState);
            var record = Assert.Single(session.Ingest.Sessions);
            Assert.Equal(record.Id, session.Sdk.CurrentSessionId);
            var request = SdkSession.Json(record.RequestJson);
            Assert.False(request.GetProperty("isRollover").GetBoolean());
            Assert.Equal("player-1", request.GetProperty("inGameId").GetString());
            Assert.Equal("{\"build\":\"test\"}", request.GetProperty("developerPayload").GetString());
            Assert.Equal("wifi", request.GetProperty("networkType").GetString());
            Assert.Equal(25f, request.GetProperty("extraPayload").GetProperty("screenOccupancyPercent").GetSingle());
            Assert.Equal("LinuxPlayer", request.GetProperty("device").GetProperty("platform").GetString());
            Assert.Equal(128, request.GetProperty("device").GetProperty("resolution").GetProperty("width").GetInt32());
            Assert.Equal(100, request.GetProperty("app").GetProperty("versionCode").GetInt32());
            Assert.Equal(64, request.GetProperty("app").GetProperty("resolution").GetProperty("width").GetInt32());
            Assert.Equal(IxdaRex.SdkVersion, request.GetProperty("sdk").GetProperty("version").GetString());
        }

        [Fact]
        public void AndroidSessionRequestReadsTheDeviceFromJavaClasses()
        {
            var locale = new JavaObject();
            locale.Methods["getLanguage"] = _ => "de";
            locale.Methods["getCountry"] = _ => "AT";
            locale.Methods["getScript"] = _ => "";
            var localeList = new JavaObject();
            localeList.Methods["get"] = _ => locale;
            var localeListClass = new JavaObject();
            localeListClass.Methods["getDefault"] = _ => localeList;
            var build = new JavaObject();
            build.Fields["BRAND"] = "Pixel";
            build.Fields["MANUFACTURER"] = "Google";
            build.Fields["MODEL"] = "Pixel 8";
            var version = new JavaObject();
            version.Fields["SDK_INT"] = 34;
            var player = new JavaObject();
            player.Fields["currentActivity"] = new JavaObject();
            var details = new JavaObject();
            details.Methods["getInstallReferrer"] = _ => "utm_source=store";
            var referrerClient = new JavaObject();
            referrerClient.Methods["startConnection"] = args => ((AndroidJavaProxy)args[0]).Invoke("onInstallReferrerSetupFinished", 0);
            referrerClient.Methods["getInstallReferrer"] = _ => details;
            referrerClient.Methods["endConnection"] = _ => null;
            var referrerBuilder = new JavaObject();
            referrerBuilder.Methods["build"] = _ => referrerClient;
            var referrerClientClass = new JavaObject();
            referrerClientClass.Methods["newBuilder"] = _ => referrerBuilder;
            var adInfo = new JavaObject();
            adInfo.Methods["getId"] = _ => "38400000-8cf0-11bd-b23e-10b96e40000d";
            var adClientClass = new JavaObject();
            adClientClass.Methods["getAdvertisingIdInfo"] = _ => adInfo;
            using var session = new SdkSession(beforeAwake: () =>
            {
                Application.platform = RuntimePlatform.Android;
                Engine.RegisterJavaClass("android.os.Build", build);
                Engine.RegisterJavaClass("android.os.Build$VERSION", version);
                Engine.RegisterJavaClass("android.os.LocaleList", localeListClass);
                Engine.RegisterJavaClass("com.unity3d.player.UnityPlayer", player);
                Engine.RegisterJavaClass("com.android.installreferrer.api.InstallReferrerClient", referrerClientClass);
                Engine.RegisterJavaClass("com.google.android.gms.ads.identifier.AdvertisingIdClient", adClientClass);
            });

            Assert.Equal(SdkResponse.SUCCESS, session.Start().response);

            var device = SdkSession.Json(session.Ingest.Sessions[0].RequestJson).GetProperty("device");
            Assert.Equal("Pixel", device.GetProperty("brand").GetString());
            Assert.Equal("Google", device.GetProperty("manufacturer").GetString());
            Assert.Equal("Pixel 8", device.GetProperty("model").GetString());
            Assert.Equal("de-AT", device.GetProperty("locale").GetString());
            Assert.Equal("AT", device.GetProperty("country").GetString());
            Assert.Equal("Android", device.GetProperty("platform").GetString());
            var app = SdkSession.Json(session.Ingest.Sessions[0].RequestJson).GetProperty("app");
            Assert.Equal("utm_source=store", app.GetProperty("installReferrer").GetString());
            Assert.Equal("38400000-8cf0-11bd-b23e-10b96e40000d", app.GetProperty("advertisingId").GetString());
            var cache = SdkSession.Json(File.ReadAllText(Path.Combine(Application.persistentDataPath, "IxdaRex", "AttributionCache.json")));
            Assert.Equal("utm_source=store", cache.GetProperty("installReferrer").GetString());
            Assert.Equal("38400000-8cf0-11bd-b23e-10b96e40000d", cache.GetProperty("advertisingId").GetString());
        }

        [Fact]
        public void PauseStopsFramesAndResumeContinues()
        {
            using var session = new SdkSession();
            session.Start();
            Assert.True(session.RunUntil(() => session.Ingest.Uploads.Any(u => u.FrameIds.Count > 0)));

            Assert.Equal(SdkResponse.SUCCESS, session.Sdk.Pause());
            Assert.Equal(SdkState.SDK_STATE_PAUSED, session.Sdk.CurrentState);
            session.Run(1f);
            var framesAtPause = session.Ingest.Uploads.Sum(u => u.FrameIds.Count);
            session.Run(1f);
            Assert.Equal(framesAtPause, session.Ingest.Uploads.Sum(u => u.FrameIds.Count));
            Assert.Equal(SdkState.SDK_STATE_PAUSED, session.Sdk.CurrentState);

            SdkResponse? resumed = null;
            session.Sdk.Resume((r, e) => resumed = r);
            Assert.True(session.RunUntil(() => session.Ingest.Uploads.Sum(u => u.FrameIds.Count) > framesAtPause));
            Assert.Equal(SdkResponse.SUCCESS, resumed);
            Assert.Equal(SdkState.SDK_STATE_CAPTURING, session.Sdk.CurrentState);
        }

        [Fact]
        public void StopFlushesEndsTheSessionWithItsSummaryAndGoesIdle()
        {
            using var session = new SdkSession();
            session.Start();
            session.Run(1f);
            // No upload in flight at the stop, so none is cancelled and its frames sent (and counted) twice.
            Assert.True(session.RunUntil(() => session.Ingest.Uploads.Count > 0 && (int)Private(session.Sdk, "_eventUploadInFlight") == 0));

            Assert.Equal(SdkResponse.SUCCESS, session.Stop());

            Assert.Equal(SdkState.SDK_STATE_IDLE, session.Sdk.CurrentState);
            Assert.True(session.RunUntil(() => session.Ingest.Sessions[0].Ended));
            var summary = SdkSession.Json(session.Ingest.Sessions[0].EndSummaryJson);
            Assert.Equal("UserStopped", summary.GetProperty("reason").GetString());
            Assert.Equal(session.Ingest.Uploads.Count, summary.GetProperty("totalEventsRecorded").GetInt32());
            Assert.Equal(session.Ingest.Uploads.Sum(u => u.FrameIds.Count), summary.GetProperty("totalFramesCaptured").GetInt32());
            Assert.Equal(new[] { "SDK_STATE_CAPTURING:Start", "SDK_STATE_STOPPING:ManualOrExternal", "SDK_STATE_IDLE:ManualOrExternal" }, session.StateChanges);
        }

        [Fact]
        public void AStopWhileAnUploadTickLoadsItsBatchEndsAtOnceAndTheNextSessionUploads()
        {
            using var session = new SdkSession();
            session.Start();
            Assert.True(session.RunUntil(() => session.Ingest.Uploads.Count > 0 && (int)Private(session.Sdk, "_eventUploadInFlight") == 0 &&
                ((System.Collections.ICollection)Private(session.Sdk, "_readyScreenshotRecords")).Count > 0));
            var store = Private(session.Sdk, "_offlineStore");
            var storeLock = Private(store, "_stateLock");
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            SdkResponse? stopped = null;

            // A frame waits for the next tick; while the test holds the offline store's lock, that tick's
            // pending-batch load cannot finish.
            Monitor.Enter(storeLock);
            try
            {
                Assert.True(session.RunUntil(() => (int)Private(session.Sdk, "_eventUploadInFlight") == 1));
                session.Sdk.Stop((r, e) => stopped = r);
            }
            finally
            {
                Monitor.Exit(storeLock);
            }
            Assert.True(session.RunUntil(() => stopped != null && session.Sdk.CurrentState == SdkState.SDK_STATE_IDLE, 8f));
            Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(8));

            Assert.Equal(SdkResponse.SUCCESS, session.Start().response);
            var second = session.Sdk.CurrentSessionId;
            Assert.True(session.RunUntil(() => session.Ingest.Uploads.Any(u => u.SessionId == second)));
        }

        private static object Private(object owner, string field) =>
            owner.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(owner);

        [Fact]
        public void CallsInTheWrongStateAreRefusedWithTheirErrorJson()
        {
            using var session = new SdkSession();
            string stopError = null;
            session.Sdk.Stop((r, e) => stopError = r + " " + e);
            Assert.Equal(SdkResponse.ERROR_STATE_NOT_CAPTURING, session.Sdk.Pause());
            session.Start();

            var (response, error) = session.Start();
            string resumeError = null;
            session.Sdk.Resume((r, e) => resumeError = e);

            Assert.Equal(SdkResponse.ERROR_STATE_NOT_IDLE, response);
            var json = SdkSession.Json(error);
            Assert.Equal("ERROR_STATE_NOT_IDLE", json.GetProperty("error").GetString());
            Assert.Equal(1000, json.GetProperty("code").GetInt32());
            Assert.Equal("SDK_STATE_CAPTURING", json.GetProperty("state").GetString());
            Assert.Equal(1003, SdkSession.Json(resumeError).GetProperty("code").GetInt32());
            Assert.StartsWith("ERROR_STATE_NOT_CAPTURING {", stopError);
            Assert.Single(session.Ingest.Sessions);
        }

        [Fact]
        public void StartInTheEditorIsNotSupported()
        {
            using var session = new SdkSession(beforeAwake: () => Application.isEditor = true);

            Assert.Equal(SdkResponse.ERROR_NOT_SUPPORTED, session.Start().response);
            Assert.Empty(session.Ingest.Sessions);
        }

        [Fact]
        public void AFailedSessionRequestReportsSessionFailedAndReturnsToIdle()
        {
            using var session = new SdkSession(overrideHost: false);
            JsonUtility.FromJsonOverwrite("{\"_baseHostUrl\":\"http://127.0.0.1:9/\"}", session.Sdk);

            var (response, error) = session.Start();

            Assert.Equal(SdkResponse.ERROR_SESSION_FAILED, response);
            Assert.Equal(1004, SdkSession.Json(error).GetProperty("code").GetInt32());
            Assert.Equal(SdkState.SDK_STATE_IDLE, session.Sdk.CurrentState);

            // A 200 whose body reports failure fails the start too.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var backend = new HttpListener();
            backend.Prefixes.Add($"http://127.0.0.1:{port}/");
            backend.Start();
            _ = Task.Run(async () =>
            {
                var context = await backend.GetContextAsync();
                var body = Encoding.UTF8.GetBytes("{\"success\":false}");
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            });
            JsonUtility.FromJsonOverwrite("{\"_baseHostUrl\":\"http://127.0.0.1:" + port + "\"}", session.Sdk);

            Assert.Equal(SdkResponse.ERROR_SESSION_FAILED, session.Start().response);
            Assert.Equal(SdkState.SDK_STATE_IDLE, session.Sdk.CurrentState);
        }

        [Fact]
        public void PlayerPrefsTurnOnDebugLogsAndTheHostOverrideWinsOverStaging()
        {
            var lines = new List<string>();
            Application.LogCallback collect = (condition, stack, type) => { lock (lines) lines.Add(condition); };
            Application.logMessageReceived += collect;
            try
            {
                using var session = new SdkSession(beforeAwake: () =>
                {
                    PlayerPrefs.SetInt(IxdaRex.UseStagingServerPrefsKey, 1);
                    PlayerPrefs.SetInt(IxdaRex.EnableDebugLogsPrefsKey, 1);
                });

                Assert.Equal(SdkResponse.SUCCESS, session.Start().response);
                lock (lines)
                {
                    Assert.Contains(lines, l => l.Contains("POST " + session.Server.BaseUrl + "/api/v4/session"));
                }
            }
            finally
            {
                Application.logMessageReceived -= collect;
            }
        }
    }
}
