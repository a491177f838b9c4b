using App.Capture;
using DalneRen.SDK;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace DalneRen.SDK.Tests
{
    public class InputTests
    {
        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Engine.RunFrame();
            }
        }

        [Fact]
        public void EveryKindOfInputReachesTheUploadedEventJson()
        {
            using var session = new SdkSession();
            session.Start();
            Engine.Touch(0, TouchPhase.Began, 10f, 10f);
            Frames(2);
            Engine.Touch(0, TouchPhase.Ended, 11f, 10f);
            Engine.KeyDown(KeyCode.A, "a");
            Engine.MouseDown(1, 20f, 5f);
            Engine.Scroll(0f, 2f);
            Frames(1);
            Engine.KeyUp(KeyCode.A);
            Engine.MouseUp(1, 20f, 5f);
            Frames(1);

            Assert.True(session.RunUntil(() => session.Ingest.Uploads.Any(u => u.Taps > 0)));
            var input = SdkSession.Json(session.Ingest.Uploads.First(u => u.Taps > 0).EventJson).GetProperty("inputEvents");
            var tap = input.GetProperty("taps")[0];
            Assert.Equal(10f, tap.GetProperty("x").GetSingle());
            var keys = input.GetProperty("keyEvents");
            Assert.Equal((int)KeyCode.A, keys[0].GetProperty("keyCode").GetInt32());
            Assert.Equal("A", keys[0].GetProperty("key").GetString());
            Assert.Equal("a", keys[0].GetProperty("character").GetString());
            Assert.Equal(new[] { "down", "up" }, keys.EnumerateArray().Select(k => k.GetProperty("action").GetString()));
            Assert.Equal(new[] { "down", "up" }, input.GetProperty("mouseButtons").EnumerateArray().Select(k => k.GetProperty("action").GetString()));
            Assert.Equal(1, input.GetProperty("mouseButtons")[0].GetProperty("button").GetInt32());
            Assert.Equal(2f, input.GetProperty("scrolls")[0].GetProperty("deltaY").GetSingle());
        }

        [Fact]
        public void TouchesBecomeTapsLongPressesOrSwipesByMovementAndDuration()
        {
            Engine.Reset(Path.Combine(Path.GetTempPath(), "dalneren-tests", Guid.NewGuid().ToString("N")));
            var tracker = new InputTracker();
            void Gesture(float endX, int holdMs)
            {
                Engine.Touch(0, TouchPhase.Began, 100f, 100f);
                Engine.RunFrame();
                tracker.Poll();
                Thread.Sleep(holdMs);
                Engine.Touch(0, TouchPhase.Ended, endX, 100f);
                Engine.RunFrame();
                tracker.Poll();
            }

            Gesture(130f, 0);
            Gesture(105f, 600);
            Gesture(160f, 600);
            Gesture(150f, 0);

            var taps = new List<TapEvent>();
            var swipes = new List<SwipeEvent>();
            var longPresses = new List<LongPressEvent>();
            tracker.DrainInto(taps, swipes, longPresses, new List<KeyPressEvent>(), new List<MouseButtonEvent>(), new List<ScrollEvent>());
            Assert.Single(taps);
            Assert.Single(longPresses);
            Assert.True(longPresses[0].durationMs >= 600);
            Assert.Equal(2, swipes.Count);
            Assert.Equal(160f, swipes[0].endX);
        }
    }
}
