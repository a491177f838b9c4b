// The host's part of a game that embeds the DalneRen capture SDK, on the Unity stand-in:
// a scene object with IxdaRex, a moving picture on the screen, a little input, and the SDK's calls.
using System;
using System.IO;
using System.Threading;
using DalneRen.SDK;
using UnityEngine;
using UnityEngine.StandIn;

internal static class Program
{
    private static int _frame;

    private static int Main(string[] args)
    {
        var baseHostUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
        Engine.Reset(Path.Combine(Path.GetTempPath(), "dalneren-example"));
        Engine.SetScreenSize(320, 180);

        var sdk = new GameObject("DalneRen").AddComponent<IxdaRex>();
        JsonUtility.FromJsonOverwrite("{\"_baseHostUrl\":\"" + baseHostUrl + "\",\"_enableDebugLogs\":false}", sdk);
        sdk.StateChanged += (previous, next, reason) => Console.WriteLine($"[example] state {previous} -> {next} reason={reason}");

        IxdaRex.SdkResponse? stopResult = null;
        sdk.Start("player-1", "{\"build\":\"example\"}", (response, error) => Console.WriteLine($"[example] start callback {response} {error}"));
        Play(() => sdk.CurrentState == IxdaRex.SdkState.SDK_STATE_CAPTURING && sdk.CurrentSessionId != null, 15f);
        Console.WriteLine($"[example] capturing sessionId={sdk.CurrentSessionId}");
        Play(null, 3f);

        sdk.SendGameEvent("level_complete", "{\"level\":1,\"score\":420}");
        sdk.SetInGameId("player-1-renamed");
        Play(null, 2f);

        Console.WriteLine($"[example] pause {sdk.Pause()}");
        Play(null, 1f);
        sdk.Resume((response, error) => Console.WriteLine($"[example] resume callback {response} {error}"));
        Play(null, 3f);

        Console.WriteLine("[example] network lost");
        Application.internetReachability = NetworkReachability.NotReachable;
        Play(null, 3f);
        Console.WriteLine("[example] network back");
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        Play(null, 3f);

        sdk.Stop((response, error) =>
        {
            stopResult = response;
            Console.WriteLine($"[example] stop callback {response} {error}");
        });
        Play(() => stopResult != null && sdk.CurrentState == IxdaRex.SdkState.SDK_STATE_IDLE, 20f);
        Play(null, 1f);
        return stopResult == IxdaRex.SdkResponse.SUCCESS ? 0 : 1;
    }

    // Steps frames for a while, painting a bar that moves across the screen and feeding some input.
    private static void Play(Func<bool> until, float seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline && (until == null || !until()))
        {
            var bar = _frame * 4 % 320;
            Engine.Paint((x, y) => x >= bar && x < bar + 40 ? new Color32(240, 200, 40, 255) : new Color32(20, 40, (byte)(y * 255 / 180), 255));
            switch (_frame % 60)
            {
                case 5: Engine.Touch(0, TouchPhase.Began, 100f, 90f); break;
                case 7: Engine.Touch(0, TouchPhase.Ended, 102f, 91f); break;
                case 20: Engine.KeyDown(KeyCode.Space, " "); break;
                case 22: Engine.KeyUp(KeyCode.Space); break;
                case 30: Engine.Scroll(0f, -1f); break;
                case 40: Engine.MouseDown(0, 160f, 90f); break;
                case 42: Engine.MouseUp(0, 160f, 90f); break;
            }
            Engine.RunFrame();
            Thread.Sleep(Engine.FrameMilliseconds);
            _frame++;
        }
    }
}
