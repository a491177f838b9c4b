using System.Collections;
using DalneRen.SDK;
using UnityEngine;
using UnityEngine.Networking;

namespace App.Capture
{
    internal sealed class PeriodicCapture : MonoBehaviour
    {
        private float _intervalSeconds = 1f;
        private readonly WaitForEndOfFrame _waitForEndOfFrame = new WaitForEndOfFrame();
        private Coroutine _captureLoop;
        private IxdaRex _owner;
        private bool _realignCaptureScheduleOnResume;

        internal void SetOwner(IxdaRex owner)
        {
            _owner = owner;
        }

        internal void StartCapture(float intervalSeconds)
        {
            if (_captureLoop != null)
            {
                return;
            }

            _realignCaptureScheduleOnResume = false;
            SetInterval(intervalSeconds);
            _captureLoop = StartCoroutine(CaptureLoop());
        }

        internal void SetInterval(float intervalSeconds)
        {
            _intervalSeconds = Mathf.Max(0.1f, intervalSeconds);
        }

        internal void StopCapture()
        {
            if (_captureLoop == null)
            {
                return;
            }

            StopCoroutine(_captureLoop);
            _captureLoop = null;
        }

        private void OnApplicationPause(bool paused)
        {
            if (paused && IsMobileRuntimePlatform())
            {
                _realignCaptureScheduleOnResume = true;
            }
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            if (!hasFocus && IsMobileRuntimePlatform())
            {
                _realignCaptureScheduleOnResume = true;
            }
        }

        private IEnumerator CaptureLoop()
        {
            var nextCaptureTime = Time.realtimeSinceStartup;
            while (true)
            {
                if (_realignCaptureScheduleOnResume)
                {
                    nextCaptureTime = Time.realtimeSinceStartup;
                    _realignCaptureScheduleOnResume = false;
                    _owner?.LogDiagnostic("realigning capture schedule after mobile resume");
                }

                if (IsMobileRuntimePlatform())
                {
                    yield return _waitForEndOfFrame;
                }

                _owner?.CaptureFrame();
                nextCaptureTime += _intervalSeconds;
                if (nextCaptureTime < Time.realtimeSinceStartup)
                {
                    nextCaptureTime = Time.realtimeSinceStartup + _intervalSeconds;
                }

                while (Time.realtimeSinceStartup < nextCaptureTime)
                {
                    yield return null;
                }
            }
        }

        private static bool IsMobileRuntimePlatform()
        {
            var platform = Application.platform;
            return platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        }
    }
}
