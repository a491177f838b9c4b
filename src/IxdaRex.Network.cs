using System.Threading;
using System.Threading.Tasks;
using App.Capture;
using UnityEngine;

namespace DalneRen.SDK
{
    public sealed partial class IxdaRex : MonoBehaviour
    {
        private const int NetworkHealthTickLimit = 3;

        private int CurrentMinUploadBitsPerSecond {
            get {
                var configValue = _latestSession?.captureConfig?.minUploadBitsPerSecond ?? 0;
                return configValue > 0 ? configValue : (_minUploadBitsPerSecond > 0 ? _minUploadBitsPerSecond : DefaultMinUploadBitsPerSecond);
            }
        }

        private void UpdateNetworkHealth()
        {
            _cachedInternetReachability = (int)Application.internetReachability;
            _cachedRuntimePlatform = (int)Application.platform;
        }

        private bool IsNetworkAvailable()
        {
            var reachability = _cachedInternetReachability;
            return (reachability < 0 ? Application.internetReachability : (NetworkReachability)reachability) != NetworkReachability.NotReachable;
        }

        private bool IsProbablyNoInternet()
        {
            return !IsNetworkAvailable() || Interlocked.Read(ref _desktopUploadFailureSinceTimestampMs) >= 0L;
        }

        // Without a network the batch is buffered on disk; mobile data where the session does not
        // allow it and a slow network are blocked ticks, and three in a row stop the session.
        private bool CanUploadNow(bool isFinalFlush)
        {
            var blocked = !IsNetworkAvailable();
            if (!blocked && _cachedInternetReachability == (int)NetworkReachability.ReachableViaCarrierDataNetwork &&
                !(_latestSession?.captureConfig?.useMobileDataForUploads ?? true))
            {
                blocked = true;
                RegisterSlowNetworkTick(_lastMeasuredUploadBytesPerSecond, "wifi-unavailable", true);
            }
            else if (!blocked && _slowNetworkMode && !isFinalFlush)
            {
                blocked = true;
                RegisterSlowNetworkTick(_lastMeasuredUploadBytesPerSecond, "slow-network", false);
            }
            if (blocked)
            {
                Interlocked.CompareExchange(ref _noWifiSinceTimestampMs, CurrentTimeMs(), -1L);
                return false;
            }
            Interlocked.Exchange(ref _noWifiSinceTimestampMs, -1L);
            _offlineNetworkConsecutiveBlockedTickCount = 0;
            return true;
        }

        private bool RegisterSlowNetworkTick(double uploadBytesPerSecond, string reason, bool blockedTick)
        {
            var slowTicks = blockedTick ? _slowNetworkConsecutiveSlowTickCount : Interlocked.Increment(ref _slowNetworkConsecutiveSlowTickCount);
            var blockedTicks = blockedTick ? Interlocked.Increment(ref _offlineNetworkConsecutiveBlockedTickCount) : _offlineNetworkConsecutiveBlockedTickCount;
            _slowNetworkMode = slowTicks > 0;
            if (uploadBytesPerSecond > 0d)
            {
                _lastMeasuredUploadBytesPerSecond = uploadBytesPerSecond;
            }
            LogInfo($"network health tick reason={reason} consecutiveSlowTicks={slowTicks}/{NetworkHealthTickLimit} consecutiveOfflineTicks={blockedTicks}/{NetworkHealthTickLimit} " +
                    $"uploadBitsPerSecond={uploadBytesPerSecond * 8d:F0} minUploadBitsPerSecond={CurrentMinUploadBitsPerSecond}");
            if (slowTicks < NetworkHealthTickLimit && blockedTicks < NetworkHealthTickLimit)
            {
                return false;
            }
            RequestSessionStop(blockedTick ? $"NetworkBlocked({reason})" : $"SlowNetwork({reason})");
            return true;
        }

        private void RecordUploadDuration(int estimatedZipBytes, double elapsedSeconds, UploadResponse result)
        {
            if (result == null || !result.Success || elapsedSeconds <= 0d)
            {
                return;
            }
            var bytesPerSecond = estimatedZipBytes / elapsedSeconds;
            if (bytesPerSecond * 8d < CurrentMinUploadBitsPerSecond)
            {
                RegisterSlowNetworkTick(bytesPerSecond, "slow-upload", false);
                return;
            }
            RecordSlowUpload(estimatedZipBytes, elapsedSeconds);
        }

        // An upload at or above the minimum rate ends slow-network mode.
        private void RecordSlowUpload(int estimatedZipBytes, double elapsedSeconds)
        {
            if (elapsedSeconds <= 0d || estimatedZipBytes / elapsedSeconds * 8d < CurrentMinUploadBitsPerSecond)
            {
                return;
            }
            _lastMeasuredUploadBytesPerSecond = estimatedZipBytes / elapsedSeconds;
            Interlocked.Exchange(ref _slowNetworkConsecutiveSlowTickCount, 0);
            _slowNetworkMode = false;
        }

        private void RecordUploadFailure()
        {
            Interlocked.CompareExchange(ref _desktopUploadFailureSinceTimestampMs, CurrentTimeMs(), -1L);
        }

        private void RecordUploadSuccess()
        {
            Interlocked.Exchange(ref _desktopUploadFailureSinceTimestampMs, -1L);
            Interlocked.Exchange(ref _noWifiSinceTimestampMs, -1L);
        }

        // The live batch that failed to upload goes to disk with the next main-thread frame.
        private void ScheduleOfflineSynthesis()
        {
            var sessionLifecycleToken = CurrentSessionLifecycleToken;
            _unityContext?.Post(_ =>
            {
                if (_isCapturing && IsLifecycleCurrent(sessionLifecycleToken) && TryTakeCurrentBatch(out var batch))
                {
                    BufferBatchOffline(batch, sessionLifecycleToken);
                }
            }, null);
        }

        private bool StopIfBufferedStorageDurationExpired()
        {
            var blockedSince = Interlocked.Read(ref _noWifiSinceTimestampMs);
            if (blockedSince < 0L || CurrentTimeMs() - blockedSince < CurrentMaxStorageDurationSecs * 1000L)
            {
                return false;
            }
            LogInfo($"Uploads blocked for {CurrentMaxStorageDurationSecs}s. Requesting session stop. bufferedBytes={GetBufferedBytes()}");
            RequestStopOnBufferedDuration();
            return true;
        }

        private bool StopIfDesktopUploadFailureDurationExpired()
        {
            var platform = (RuntimePlatform)_cachedRuntimePlatform;
            var failingSince = Interlocked.Read(ref _desktopUploadFailureSinceTimestampMs);
            if (platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer || failingSince < 0L ||
                CurrentTimeMs() - failingSince < CurrentMaxStorageDurationSecs * 1000L)
            {
                return false;
            }
            LogInfo($"Uploads failing for {CurrentMaxStorageDurationSecs}s. Requesting session stop. bufferedBytes={GetBufferedBytes()}");
            RequestStopOnBufferedDuration();
            return true;
        }

        private SessionState ComputeRecordingPhase(SessionState state)
        {
            return _capturePaused ? SessionState.Paused : state;
        }

        private void BufferBatchOffline(BatchData batch, long sessionLifecycleToken)
        {
            Task.Run(new PersistBatchInvoker
            {
                Owner = this,
                sessionLifecycleToken = sessionLifecycleToken,
                detachedData = batch
            }.PersistDetachedBatch);
        }

        private bool PersistPendingBatch(JsonBuildParams args)
        {
            return _offlineStore.TrySaveEventBatch(args, HasStorageLimit(), CurrentMaxStorageSizeBytes, RequestStopOnStorageLimit);
        }

        private long GetBufferedBytes()
        {
            return _offlineStore?.GetTotalBytes() ?? 0L;
        }


        private bool HasStorageLimit()
        {
            return CurrentMaxStorageSizeBytes > 0L;
        }

        private void EnforceConfiguredStorageLimitOnStart()
        {
            if (GetBufferedBytes() >= CurrentMaxStorageSizeBytes)
            {
                RequestStopOnStorageLimit();
            }
        }
    }
}
