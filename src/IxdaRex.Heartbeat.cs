using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using App.Capture;
using UnityEngine;

namespace DalneRen.SDK
{
    public sealed partial class IxdaRex : MonoBehaviour
    {
        /// <summary>
        /// Posts a custom game event with the session's metadata.
        /// </summary>
        public void SendGameEvent(string eventName, string eventDataJson)
        {
            Task.Run(new GameEventRequest
            {
                snapshot = CaptureSessionSnapshot(),
                Owner = this,
                sessionId = CurrentSessionId,
                eventName = eventName,
                eventDataJson = eventDataJson
            }.SendGameEventAsync);
        }

        /// <summary>
        /// Sets the player's in-game id for the next session requests and, while capturing, for the running session.
        /// </summary>
        public void SetInGameId(string inGameId)
        {
            _inGameId = string.IsNullOrWhiteSpace(inGameId) ? null : inGameId.Trim();
            _apiClient?.SetInGameId(_inGameId);
            if (!_isCapturing)
            {
                return;
            }
            lock (_inGameIdUpdateLock)
            {
                _pendingInGameIdUpdate = _inGameId;
                _hasPendingInGameIdUpdate = true;
            }
            PublishInGameIdUpdate();
        }

        private void PublishInGameIdUpdate()
        {
            UpdateInGameIdContext context;
            lock (_inGameIdUpdateLock)
            {
                var sessionId = CurrentSessionId;
                if (!_hasPendingInGameIdUpdate || _inGameIdUpdateInProgress || !_isCapturing || string.IsNullOrEmpty(sessionId))
                {
                    return;
                }
                _inGameIdUpdateInProgress = true;
                context = new UpdateInGameIdContext
                {
                    sessionId = sessionId,
                    inGameId = _pendingInGameIdUpdate,
                    Owner = this
                };
            }
            Task.Run(context.UpdateInGameIdAsync);
        }

        private float GetHeartbeatIntervalSeconds()
        {
            return _latestSession?.captureConfig?.heartbeatIntervalSeconds ?? 0;
        }

        private bool TryReserveHeartbeatRequest(long sessionLifecycleToken, out long heartbeatRequestId)
        {
            lock (_heartbeatInFlightLock)
            {
                if (_heartbeatInFlightRequestId != 0L && _heartbeatInFlightSessionLifecycleToken == sessionLifecycleToken)
                {
                    heartbeatRequestId = 0L;
                    return false;
                }
                heartbeatRequestId = ++_nextHeartbeatRequestId;
                _heartbeatInFlightRequestId = heartbeatRequestId;
                _heartbeatInFlightSessionLifecycleToken = sessionLifecycleToken;
                return true;
            }
        }

        private void ReleaseHeartbeatRequest(long sessionLifecycleToken, long heartbeatRequestId)
        {
            lock (_heartbeatInFlightLock)
            {
                if (_heartbeatInFlightRequestId == heartbeatRequestId && _heartbeatInFlightSessionLifecycleToken == sessionLifecycleToken)
                {
                    _heartbeatInFlightRequestId = 0L;
                    _heartbeatInFlightSessionLifecycleToken = -1L;
                }
            }
        }

        private void StopHeartbeatRoutine(bool releaseInFlightRequest)
        {
            if (_heartbeatRoutine != null)
            {
                StopCoroutine(_heartbeatRoutine);
                _heartbeatRoutine = null;
            }
            if (releaseInFlightRequest)
            {
                lock (_heartbeatInFlightLock)
                {
                    _heartbeatInFlightRequestId = 0L;
                    _heartbeatInFlightSessionLifecycleToken = -1L;
                }
            }
        }

        private Task SendHeartbeatAsync(string sessionId, long sessionLifecycleToken)
        {
            var stateMachine = new HeartbeatStateMachine
            {
                State = -1,
                Builder = AsyncTaskMethodBuilder.Create(),
                Owner = this,
                sessionId = sessionId,
                sessionLifecycleToken = sessionLifecycleToken
            };
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        private Task<bool> TryRolloverSessionAsync(string sessionId, long sessionLifecycleToken, string failureReason)
        {
            var stateMachine = new SessionRolloverStateMachine
            {
                State = -1,
                Builder = AsyncTaskMethodBuilder<bool>.Create(),
                Owner = this,
                sessionId = sessionId,
                sessionLifecycleToken = sessionLifecycleToken,
                failureReason = failureReason
            };
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        private void AdoptRefreshedSession(SessionData refreshed, long sessionLifecycleToken)
        {
            RunOnMainThread(new RefreshInvoker
            {
                Owner = this,
                refreshedSession = refreshed,
                sessionLifecycleToken = sessionLifecycleToken
            }.ApplyRefreshedSession);
        }

        // The running lifecycle carries on under the new session: the client already took its
        // id, the heartbeat loop and the next batches read it from here.
        private void CommitUploadLifecycleSession(SessionData session, long sessionLifecycleToken)
        {
            if (session == null || !IsLifecycleCurrent(sessionLifecycleToken))
            {
                return;
            }
            var previousSessionId = _latestSession?.sessionId;
            _latestSession = session;
            LogInfo("session rollover adopted. sessionId=" + session.sessionId + " oldSessionId=" + (previousSessionId ?? "<none>"));
        }

        private void TransitionToInactiveSession(UploadResponse result)
        {
            LogWarning("backend reported an inactive session. sessionId=" + (_latestSession?.sessionId ?? "<none>") + " response=" + ApiHttpClient.Redact(result?.ResponseText));
            HandleErrorResponseBody(result?.ResponseText);
        }

        private void HandleErrorResponseBody(string responseText)
        {
            if (string.IsNullOrWhiteSpace(responseText))
            {
                return;
            }
            try
            {
                var error = JsonUtility.FromJson<ErrorResponse>(responseText);
                if (error != null && !error.success && !string.IsNullOrEmpty(error.data?.code))
                {
                    _lastLifecycleErrorMessage = error.data.code + ": " + error.data.message;
                    LogWarning("backend error code=" + error.data.code + " message=" + error.data.message);
                }
            }
            catch (Exception)
            {
                // Not an error body of the backend; the caller has logged the response.
            }
        }
    }
}
