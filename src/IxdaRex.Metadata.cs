using System;
using System.Globalization;
using System.Text;
using System.Threading;
using App.Capture;
using UnityEngine;

namespace DalneRen.SDK
{
    public sealed partial class IxdaRex : MonoBehaviour
    {
        private Vector2Int GetCurrentResolution()
        {
            var resolution = Screen.currentResolution;
            return new Vector2Int(resolution.width, resolution.height);
        }

        private Vector2Int GetScreenResolution()
        {
            return new Vector2Int(Screen.width, Screen.height);
        }

        private float ComputeAreaRatioPercent(Vector2Int gameResolution, Vector2Int deviceResolution)
        {
            var deviceArea = (float)deviceResolution.x * deviceResolution.y;
            if (deviceArea <= 0f)
            {
                return 0f;
            }
            return Mathf.Min(100f, (float)gameResolution.x * gameResolution.y / deviceArea * 100f);
        }

        private string GetNetworkType()
        {
            switch (Application.internetReachability)
            {
                case NetworkReachability.ReachableViaLocalAreaNetwork:
                    return "wifi";
                case NetworkReachability.ReachableViaCarrierDataNetwork:
                    return "cellular";
                default:
                    return "none";
            }
        }

        private string GetOrientationName()
        {
            return Screen.orientation.ToString();
        }

        private string GetAppIdentifier()
        {
            return Application.identifier;
        }

        private int ExtractDigitsAsInt(string value)
        {
            var digits = new StringBuilder();
            foreach (var c in value ?? string.Empty)
            {
                if (c >= '0' && c <= '9')
                {
                    digits.Append(c);
                }
            }
            return int.TryParse(digits.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : 0;
        }

        private static LocaleInfo GetLocaleInfo()
        {
            var culture = CultureInfo.CurrentCulture;
            if (string.IsNullOrEmpty(culture.Name))
            {
                return default(LocaleInfo);
            }
            var country = string.Empty;
            try
            {
                country = new RegionInfo(culture.Name).TwoLetterISORegionName;
            }
            catch (ArgumentException)
            {
                // A neutral culture has no region.
            }
            return new LocaleInfo
            {
                locale = culture.Name,
                language = culture.TwoLetterISOLanguageName,
                country = country
            };
        }

        private static string JoinWithDashes(string language, string script, string country)
        {
            var builder = new StringBuilder();
            foreach (var part in new[] { language, script, country })
            {
                if (string.IsNullOrEmpty(part))
                {
                    continue;
                }
                if (builder.Length > 0)
                {
                    builder.Append('-');
                }
                builder.Append(part);
            }
            return builder.ToString();
        }

        private static string GetAndroidBuildProperty(string fieldName)
        {
            try
            {
                using (var buildClass = new AndroidJavaClass("android.os.Build"))
                {
                    return buildClass.GetStatic<string>(fieldName) ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string GetAndroidSystemProperty(string key)
        {
            try
            {
                using (var propertiesClass = new AndroidJavaClass("android.os.SystemProperties"))
                {
                    return propertiesClass.CallStatic<string>("get", key) ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string GetInstallReferrer(bool fetchWhenMissing)
        {
#if UNITY_ANDROID && !UNITY_EDITOR
            if (fetchWhenMissing && string.IsNullOrEmpty(AttributionCache.GetInstallReferrer()))
            {
                AttributionCache.SetInstallReferrer(FetchInstallReferrer());
            }
#endif
            return AttributionCache.GetInstallReferrer();
        }

        private static string GetAdvertisingId(bool fetchWhenMissing)
        {
#if UNITY_ANDROID && !UNITY_EDITOR
            if (fetchWhenMissing && string.IsNullOrEmpty(AttributionCache.GetAdvertisingId()))
            {
                try
                {
                    using (var player = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
                    using (var activity = player.GetStatic<AndroidJavaObject>("currentActivity"))
                    using (var client = new AndroidJavaClass("com.google.android.gms.ads.identifier.AdvertisingIdClient"))
                    using (var info = client.CallStatic<AndroidJavaObject>("getAdvertisingIdInfo", activity))
                    {
                        AttributionCache.SetAdvertisingId(info?.Call<string>("getId"));
                    }
                }
                catch
                {
                    // Play services missing or ad tracking limited: no advertising id.
                }
            }
#endif
            return AttributionCache.GetAdvertisingId();
        }

#if UNITY_ANDROID && !UNITY_EDITOR
        private static string FetchInstallReferrer()
        {
            try
            {
                using (var player = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
                using (var activity = player.GetStatic<AndroidJavaObject>("currentActivity"))
                using (var clientClass = new AndroidJavaClass("com.android.installreferrer.api.InstallReferrerClient"))
                using (var builder = clientClass.CallStatic<AndroidJavaObject>("newBuilder", activity))
                using (var client = builder.Call<AndroidJavaObject>("build"))
                {
                    var fetcher = new InstallReferrerFetcher
                    {
                        client = client,
                        referrer = string.Empty,
                        connectionReady = new ManualResetEventSlim(false)
                    };
                    client.Call("startConnection", new InstallReferrerListener(fetcher.HandleSetupFinished, fetcher.SignalConnectionReady));
                    fetcher.connectionReady.Wait(TimeSpan.FromSeconds(5));
                    client.Call("endConnection");
                    return fetcher.referrer;
                }
            }
            catch
            {
                return string.Empty;
            }
        }
#endif
    }
}
