#if UNITY_ANDROID && !UNITY_EDITOR
using System;
using UnityEngine;

namespace App.Capture
{
    internal sealed class InstallReferrerListener : AndroidJavaProxy
    {
        private readonly Action<int> _onSetupFinished;
        private readonly Action _onServiceDisconnected;

        public InstallReferrerListener(Action<int> onSetupFinished, Action onServiceDisconnected)
            : base("com.android.installreferrer.api.InstallReferrerStateListener")
        {
            _onSetupFinished = onSetupFinished;
            _onServiceDisconnected = onServiceDisconnected;
        }

        public void onInstallReferrerSetupFinished(int responseCode)
        {
            _onSetupFinished?.Invoke(responseCode);
        }

        public void onInstallReferrerServiceDisconnected()
        {
            _onServiceDisconnected?.Invoke();
        }
    }
}
#endif
