using System;
using System.Collections.Generic;
using UnityEngine;

namespace App.Capture
{
    /// <summary>
    /// Reads Unity's input once a frame and turns it into the SDK's input events: a touch becomes
    /// a tap, a long press or a swipe by its movement and duration.
    /// </summary>
    internal sealed class InputTracker
    {
        private const float SwipeMinDistancePixels = 50f;
        private const int LongPressMinDurationMs = 500;
        private const int MouseButtonCount = 7;
        private static readonly KeyCode[] TrackedKeys = BuildTrackedKeys();

        private readonly Dictionary<int, TouchStart> _touches = new Dictionary<int, TouchStart>();
        private readonly List<TapEvent> _taps = new List<TapEvent>();
        private readonly List<SwipeEvent> _swipes = new List<SwipeEvent>();
        private readonly List<LongPressEvent> _longPresses = new List<LongPressEvent>();
        private readonly List<KeyPressEvent> _keyEvents = new List<KeyPressEvent>();
        private readonly List<MouseButtonEvent> _mouseButtons = new List<MouseButtonEvent>();
        private readonly List<ScrollEvent> _scrolls = new List<ScrollEvent>();

        private struct TouchStart
        {
            public Vector2 position;
            public float pressure;
            public long timestamp;
        }

        public void Poll()
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            for (int i = 0; i < Input.touchCount; i++)
            {
                var touch = Input.GetTouch(i);
                if (touch.phase == TouchPhase.Began)
                {
                    _touches[touch.fingerId] = new TouchStart { position = touch.position, pressure = touch.pressure, timestamp = now };
                }
                else if ((touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled) && _touches.TryGetValue(touch.fingerId, out var start))
                {
                    _touches.Remove(touch.fingerId);
                    if (touch.phase == TouchPhase.Ended)
                    {
                        RecordGesture(start, touch.position, now);
                    }
                }
            }
            var mousePosition = Input.mousePosition;
            for (int button = 0; button < MouseButtonCount; button++)
            {
                if (Input.GetMouseButtonDown(button))
                {
                    _mouseButtons.Add(new MouseButtonEvent { button = button, action = "down", x = mousePosition.x, y = mousePosition.y, timestamp = now });
                }
                if (Input.GetMouseButtonUp(button))
                {
                    _mouseButtons.Add(new MouseButtonEvent { button = button, action = "up", x = mousePosition.x, y = mousePosition.y, timestamp = now });
                }
            }
            var scroll = Input.mouseScrollDelta;
            if (scroll.x != 0f || scroll.y != 0f)
            {
                _scrolls.Add(new ScrollEvent { deltaX = scroll.x, deltaY = scroll.y, x = mousePosition.x, y = mousePosition.y, timestamp = now });
            }
            var typed = Input.inputString ?? string.Empty;
            foreach (var key in TrackedKeys)
            {
                if (Input.GetKeyDown(key))
                {
                    _keyEvents.Add(new KeyPressEvent { keyCode = (int)key, key = key.ToString(), character = typed, action = "down", timestamp = now });
                    typed = string.Empty;
                }
                if (Input.GetKeyUp(key))
                {
                    _keyEvents.Add(new KeyPressEvent { keyCode = (int)key, key = key.ToString(), character = string.Empty, action = "up", timestamp = now });
                }
            }
        }

        public void DrainInto(List<TapEvent> taps, List<SwipeEvent> swipes, List<LongPressEvent> longPresses,
            List<KeyPressEvent> keyEvents, List<MouseButtonEvent> mouseButtons, List<ScrollEvent> scrolls)
        {
            Move(_taps, taps);
            Move(_swipes, swipes);
            Move(_longPresses, longPresses);
            Move(_keyEvents, keyEvents);
            Move(_mouseButtons, mouseButtons);
            Move(_scrolls, scrolls);
        }

        private void RecordGesture(TouchStart start, Vector2 end, long now)
        {
            var durationMs = (int)(now - start.timestamp);
            if (Vector2.Distance(start.position, end) >= SwipeMinDistancePixels)
            {
                _swipes.Add(new SwipeEvent { startX = start.position.x, startY = start.position.y, endX = end.x, endY = end.y, durationMs = durationMs, timestamp = start.timestamp });
            }
            else if (durationMs >= LongPressMinDurationMs)
            {
                _longPresses.Add(new LongPressEvent { x = start.position.x, y = start.position.y, durationMs = durationMs, timestamp = start.timestamp });
            }
            else
            {
                _taps.Add(new TapEvent { x = start.position.x, y = start.position.y, pressure = start.pressure, timestamp = start.timestamp });
            }
        }

        private static void Move<T>(List<T> source, List<T> target)
        {
            target.AddRange(source);
            source.Clear();
        }

        // Mouse buttons are recorded as mouse button events, not as keys.
        private static KeyCode[] BuildTrackedKeys()
        {
            var keys = new List<KeyCode>();
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                if (key != KeyCode.None && (key < KeyCode.Mouse0 || key > KeyCode.Mouse6) && !keys.Contains(key))
                {
                    keys.Add(key);
                }
            }
            return keys.ToArray();
        }
    }
}
