/*
 * Declares the public response and state codes, the internal session lifecycle, private value
 * structs for upload results and a session snapshot, and a coroutine helper that waits frame by
 * frame until a task that loads a buffered upload finishes.
 */
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using App.Capture;

namespace DalneRen.SDK
{
    public sealed partial class IxdaRex : MonoBehaviour
    {
        /// <summary>
        /// Success is 0 and every error code sits at 1000 or above, so these values cannot overlap
        /// the SdkState values, which start at 100.
        /// </summary>
        public enum SdkResponse
        {
            SUCCESS = 0,
            ERROR_STATE_NOT_IDLE = 1000,
            ERROR_STATE_NOT_CAPTURING = 1001,
            ERROR_NOT_SUPPORTED = 1002,
            ERROR_STATE_NOT_PAUSED = 1003,
            ERROR_SESSION_FAILED = 1004
        }

        /// <summary>
        /// States run from 100 to 103, a range kept apart from the SdkResponse codes.
        /// </summary>
        public enum SdkState
        {
            SDK_STATE_IDLE = 100,
            SDK_STATE_CAPTURING = 101,
            SDK_STATE_STOPPING = 102,
            SDK_STATE_PAUSED = 103
        }

        internal enum SessionState
        {
            Idle,
            Initializing,
            RequestingSession,
            SessionReady,
            Capturing,
            Uploading,
            WaitingForNetwork,
            /// <summary>
            /// An alias sharing WaitingForNetwork's value, so code comparing states cannot tell the
            /// two apart; implicit numbering continues from it, so with Idle at 0,
            /// WaitingForNetwork and WaitingForWifi are both 6 and BufferingOffline is 7.
            /// </summary>
            WaitingForWifi = WaitingForNetwork,
            BufferingOffline,
            SlowNetwork,
            Stopping,
            Stopped,
            Paused,
            Failed,
            Aborted
        }

        private struct BufferedUpload
        {
            public JsonBuildParams args;
            public string filePath;
            public bool loaded;
        }

        private struct SessionUploadResult
        {
            public UploadCredentials uploadCredentials;
            public UploadResponse httpResult;
            public bool inactiveSessionResponse;
        }

        private struct EventUploadResult
        {
            public UploadResponse finalResult;
            public int eventZipBytes;
        }

        private struct SessionSnapshot
        {
            public string inGameId;
            public string developerPayload;
            public string networkType;
            public float screenOccupancyPercent;
            public string deviceId;
            public string deviceName;
            public string deviceModel;
            public string deviceBrand;
            public string deviceManufacturer;
            public string resolvedDeviceModel;
            public string locale;
            public string language;
            public string country;
            public string platform;
            public string osVersion;
            public string cpuType;
            public int cpuCores;
            public int memoryMb;
            public string gpuName;
            public string gpuVendor;
            public int gpuMemoryMb;
            public float dpi;
            public string orientation;
            public float batteryLevel;
            public string batteryStatus;
            public Vector2Int deviceResolution;
            public string packageName;
            public string appName;
            public string appVersion;
            public int appVersionCode;
            public string installReferrer;
            public string advertisingId;
            public Vector2Int gameResolution;
            public bool isAndroidPlayer;
            public bool isIPhonePlayer;
        }

        private static IEnumerator WaitForLoadTask(Task<BufferedUpload> loadTask)
        {
            // The property pattern does not match a null task, so a null task ends the wait at
            // once; faulted and canceled tasks also count as completed, so the caller must check
            // the task's outcome itself.
            while (loadTask is { IsCompleted: false })
            {
                // Yielding null resumes the coroutine on the next frame, polling once per frame
                // without blocking the main thread.
                yield return null;
            }
        }
    }
}
