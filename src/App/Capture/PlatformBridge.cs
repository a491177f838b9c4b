/*
 * Reaches optional native helpers and build-time constants by name through reflection, so the
 * managed code runs whether or not those types exist in the player. ResolveType finds a type by
 * trying Type.GetType and then each loaded assembly. The three file operations look up their
 * target method once, cache a typed delegate and a resolved flag for each operation, and return
 * false or null when the type or method is absent or a call throws, after which that operation
 * stays disabled. Platform checks read static bool properties from a build-info type and fall back
 * to Application.platform, and the backend check falls back to a Mono type probe whose answer is
 * cached. CPU and locale queries look up and invoke the bridge methods on every call.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace App.Capture
{
    internal static class PlatformBridge
    {
        /// <summary>
        /// Full type names looked up at run time; if no loaded type matches, the lookup returns
        /// null and the feature falls back or reports failure.
        /// </summary>
        private const string BuildInfoTypeName = "DalneRen.SDK.DalneRenRuntimeBuildInfo";
        private const string IsIl2CppPropertyName = "IsIl2CppBackend";
        private const string IsAndroidPlayerPropertyName = "IsAndroidPlayer";
        private const string IsIPhonePlayerPropertyName = "IsIPhonePlayer";

        private const string IOSBridgeTypeName = "DalneRen.SDK.DalneRenIOSNativeBridge";
        /// <summary>
        /// Each bridge method must be public and static with the expected return type (float for
        /// CPU, string for the locale parts); any other return type counts as absent.
        /// </summary>
        private const string IOSCpuMethodName = "GetAppCpuUsagePercent";
        private const string IOSLocaleMethodName = "GetLocaleIdentifier";
        private const string IOSLanguageMethodName = "GetLanguageCode";
        private const string IOSCountryMethodName = "GetCountryCode";
        /// <summary>
        /// The write, describe and repair operations are all looked up on this one type.
        /// </summary>
        private const string NativeFileWriterTypeName = "DalneRen.SDK.DalneRenNativeFileWriter";
        private const string NativeWriteFileMethodName = "TryWriteFile";
        private const string NativeDescribeFileMethodName = "DescribeFile";
        private const string NativeRepairPermissionsMethodName = "TryRepairFilePermissions";
        /// <summary>
        /// Null until IsIl2CppBackend first runs; after that its answer is fixed for the process.
        /// </summary>
        private static bool? _cachedIsIl2Cpp;
        /// <summary>
        /// Each flag records that its lookup was attempted, so a missing type or method costs one
        /// reflection scan instead of one per call; a set flag with a null delegate means the
        /// operation is disabled.
        /// </summary>
        private static bool _nativeWriteFileResolved,
            _nativeDescribeFileResolved,
            _nativeRepairPermissionsResolved;
        /// <summary>
        /// Arguments are the UTF-8 path bytes, a pointer to the data and its length in bytes.
        /// </summary>
        private static Func<byte[], IntPtr, int, bool> _nativeWriteFile;
        private static Func<byte[], string> _nativeDescribeFile;
        private static Func<byte[], bool> _nativeRepairPermissions;

        // Writes a file through the native file writer. Returns false when the
        // writer is not present in this player, or when the call fails.
        internal static bool TryWriteFileNative(byte[] pathUtf8, IntPtr buffer, int length)
        {
            // Reading the field into a local means the null check and the call use the same
            // delegate.
            var writer = _nativeWriteFile;
            if (writer == null)
            {
                // The lookup already ran and found nothing, or the operation was disabled after a
                // throw.
                if (_nativeWriteFileResolved) return false;
                writer = CreateNativeFileWriterDelegate();
                _nativeWriteFile = writer;
                _nativeWriteFileResolved = true;
                if (writer == null) return false;
            }

            try
            {
                return writer(pathUtf8, buffer, length);
            }
            catch (Exception)
            {
                // Any throw disables native writing for the rest of the process; later calls
                // return false without trying again.
                _nativeWriteFile = null;
                _nativeWriteFileResolved = true;
                return false;
            }
        }

        // Native description of a capture file, used for diagnostics. Returns
        // null when the native writer is not available.
        internal static string DescribeFileNative(byte[] pathUtf8)
        {
            var describer = _nativeDescribeFile;
            if (describer == null)
            {
                if (_nativeDescribeFileResolved) return null;
                describer = CreateNativeDescribeFileDelegate();
                _nativeDescribeFile = describer;
                _nativeDescribeFileResolved = true;
                if (describer == null) return null;
            }

            try
            {
                return describer(pathUtf8);
            }
            catch (Exception)
            {
                // Same rule as writing: one throw disables the describe call for the process.
                _nativeDescribeFile = null;
                _nativeDescribeFileResolved = true;
                return null;
            }
        }

        // Runs the platform recovery that makes an unreadable capture file
        // readable. Returns false when the plugin is not linked or the platform
        // cannot repair it.
        internal static bool TryRepairPermissionsNative(byte[] pathUtf8)
        {
            var repairer = _nativeRepairPermissions;
            if (repairer == null)
            {
                if (_nativeRepairPermissionsResolved) return false;
                repairer = CreateNativeRepairPermissionsDelegate();
                _nativeRepairPermissions = repairer;
                _nativeRepairPermissionsResolved = true;
                if (repairer == null) return false;
            }

            try
            {
                return repairer(pathUtf8);
            }
            catch (Exception)
            {
                // Same rule: one throw disables the repair call for the process.
                _nativeRepairPermissions = null;
                _nativeRepairPermissionsResolved = true;
                return false;
            }
        }

        /// <summary>
        /// Binds a public static bool method to Func&lt;byte[], bool&gt;. CreateDelegate with
        /// throwOnBindFailure false returns null instead of throwing when the parameters do not
        /// match, so a wrong signature also gives null.
        /// </summary>
        private static Func<byte[], bool> CreateNativeRepairPermissionsDelegate()
        {
            try
            {
                var type = ResolveType(NativeFileWriterTypeName);
                if (type == null) return null;

                var method = type.GetMethod(NativeRepairPermissionsMethodName,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (method == null || method.ReturnType != typeof(bool)) return null;

                return (Func<byte[], bool>)Delegate.CreateDelegate(typeof(Func<byte[], bool>), method, false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same lookup pattern as the repair delegate, but the method must return string.
        /// </summary>
        private static Func<byte[], string> CreateNativeDescribeFileDelegate()
        {
            try
            {
                var type = ResolveType(NativeFileWriterTypeName);
                if (type == null) return null;

                var method = type.GetMethod(NativeDescribeFileMethodName,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (method == null || method.ReturnType != typeof(string)) return null;

                return (Func<byte[], string>)Delegate.CreateDelegate(typeof(Func<byte[], string>), method, false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same pattern; binding succeeds only if the parameters match byte[], IntPtr and int.
        /// </summary>
        private static Func<byte[], IntPtr, int, bool> CreateNativeFileWriterDelegate()
        {
            try
            {
                var type = ResolveType(NativeFileWriterTypeName);
                if (type == null) return null;

                var method = type.GetMethod(NativeWriteFileMethodName,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (method == null || method.ReturnType != typeof(bool)) return null;

                return (Func<byte[], IntPtr, int, bool>)Delegate.CreateDelegate(
                    typeof(Func<byte[], IntPtr, int, bool>), method, false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Determines whether the running player executes on the IL2CPP runtime
        // instead of Mono. The build-info constant is preferred; otherwise Mono's
        // corlib is the only configuration that defines the "Mono.Runtime" type,
        // so its absence indicates IL2CPP.
        internal static bool IsIl2CppBackend()
        {
            // Cached after the first call, so the reflection lookup and the type probe run once.
            if (_cachedIsIl2Cpp.HasValue) return _cachedIsIl2Cpp.Value;

            bool resolved;
            if (TryReadRuntimeBuildInfoBool(BuildInfoTypeName, IsIl2CppPropertyName, out var buildConstant))
            {
                resolved = buildConstant;
            }
            else
            {
                resolved = Type.GetType("Mono.Runtime") == null;
            }

            _cachedIsIl2Cpp = resolved;
            return resolved;
        }

        /// <summary>
        /// Not cached, so each call repeats the reflection lookup. A build constant that is present
        /// wins, e.g. IsAndroidPlayer false overrides an Android Application.platform.
        /// </summary>
        internal static bool IsAndroidPlayer()
        {
            return TryReadRuntimeBuildInfoBool(BuildInfoTypeName, IsAndroidPlayerPropertyName, out var value)
                ? value
                : Application.platform == RuntimePlatform.Android;
        }

        /// <summary>
        /// Same rule as IsAndroidPlayer, checked against RuntimePlatform.IPhonePlayer.
        /// </summary>
        internal static bool IsIPhonePlayer()
        {
            return TryReadRuntimeBuildInfoBool(BuildInfoTypeName, IsIPhonePlayerPropertyName, out var value)
                ? value
                : Application.platform == RuntimePlatform.IPhonePlayer;
        }

        internal static bool TryGetAppCpuUsage(out float cpuUsagePercent)
        {
            // -1 marks "no reading" and is the out value whenever false is returned, since the
            // assignment below happens only after a successful invoke and cast.
            cpuUsagePercent = -1f;

            try
            {
                var bridgeType = ResolveType(IOSBridgeTypeName);
                if (bridgeType == null) return false;

                var method = bridgeType.GetMethod(
                    IOSCpuMethodName,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static
                );
                if (method == null || method.ReturnType != typeof(float)) return false;

                // Invoke returns the float boxed and the cast unboxes it; an exception from the
                // native call lands in the catch and reports false.
                cpuUsagePercent = (float)method.Invoke(null, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static bool TryGetLocale(
            out string localeIdentifier,
            out string languageCode,
            out string countryCode)
        {
            // Each out value starts empty so that every early return hands back empty strings.
            localeIdentifier = string.Empty;
            languageCode = string.Empty;
            countryCode = string.Empty;

            try
            {
                var bridgeType = ResolveType(IOSBridgeTypeName);
                if (bridgeType == null) return false;

                // Each part is fetched on its own, so a missing method leaves only that part
                // empty; the return values are ignored because emptiness is checked below.
                TryInvokeStringBridge(bridgeType, IOSLocaleMethodName, out localeIdentifier);
                TryInvokeStringBridge(bridgeType, IOSLanguageMethodName, out languageCode);
                TryInvokeStringBridge(bridgeType, IOSCountryMethodName, out countryCode);

                // True when at least one part is non-empty, e.g. a language code alone still
                // counts as success.
                return !string.IsNullOrEmpty(localeIdentifier) ||
                       !string.IsNullOrEmpty(languageCode) ||
                       !string.IsNullOrEmpty(countryCode);
            }
            catch
            {
                // A throw can happen after some parts were already set, so all three are reset to
                // match the false result.
                localeIdentifier = string.Empty;
                languageCode = string.Empty;
                countryCode = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Does not catch; TryGetLocale wraps the calls. A null string from the method becomes an
        /// empty string.
        /// </summary>
        private static bool TryInvokeStringBridge(Type bridgeType, string methodName, out string result)
        {
            result = string.Empty;

            var method = bridgeType.GetMethod(
                methodName,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static
            );
            if (method == null || method.ReturnType != typeof(string)) return false;

            result = method.Invoke(null, null) as string ?? string.Empty;
            return true;
        }

        /// <summary>
        /// Reads a public static bool property. It returns false, with value false, when the type
        /// or property is missing, the property is not bool, or the getter throws.
        /// </summary>
        private static bool TryReadRuntimeBuildInfoBool(string typeName, string propertyName, out bool value)
        {
            value = false;

            try
            {
                var buildInfoType = ResolveType(typeName);
                if (buildInfoType == null) return false;

                var property = buildInfoType.GetProperty(
                    propertyName,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static
                );
                if (property == null || property.PropertyType != typeof(bool)) return false;

                value = (bool)property.GetValue(null, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Type.GetType with a name that is not assembly-qualified only searches the calling
        /// assembly and corlib, so on a miss every assembly loaded in the current domain is
        /// scanned, and the first match in the array GetAssemblies returns wins.
        /// </summary>
        private static Type ResolveType(string fullName)
        {
            var type = Type.GetType(fullName);
            if (type != null) return type;

            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (var i = 0; i < assemblies.Length; i++)
            {
                type = assemblies[i].GetType(fullName);
                if (type != null) return type;
            }

            // Null means no loaded assembly defines the type; callers treat that as the feature
            // being absent.
            return null;
        }
    }
}
