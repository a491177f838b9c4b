// Stand-in for the Unity engine: the Android Java bridge (AndroidJavaObject/Class/Proxy) over a device stand-in.
// The host registers Java classes by name (Engine.RegisterJavaClass) as JavaObjects with fields and methods; with
// nothing registered every call throws AndroidJavaException, as Unity does off Android.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class AndroidJavaException : Exception
    {
        public AndroidJavaException(string message)
            : base(message)
        {
        }
    }

    public class AndroidJavaObject : IDisposable
    {
        private JavaObject _java;
        private readonly string _className;

        internal AndroidJavaObject(JavaObject java, string className)
        {
            _java = java;
            _className = className;
        }

        public ReturnType Call<ReturnType>(string methodName, params object[] args)
        {
            return Convert<ReturnType>(Invoke(methodName, args));
        }

        public void Call(string methodName, params object[] args)
        {
            Invoke(methodName, args);
        }

        public ReturnType CallStatic<ReturnType>(string methodName, params object[] args)
        {
            return Convert<ReturnType>(Invoke(methodName, args));
        }

        public FieldType GetStatic<FieldType>(string fieldName)
        {
            return Convert<FieldType>(Read(fieldName));
        }

        public FieldType Get<FieldType>(string fieldName)
        {
            return Convert<FieldType>(Read(fieldName));
        }

        public void Dispose()
        {
            _java = null;
        }

        private JavaObject Target
        {
            get
            {
                if (_java == null)
                {
                    throw new ObjectDisposedException(_className ?? "AndroidJavaObject");
                }
                return _java;
            }
        }

        private object Invoke(string methodName, object[] args)
        {
            if (methodName == null || !Target.Methods.TryGetValue(methodName, out var method) || method == null)
            {
                throw new AndroidJavaException("java.lang.NoSuchMethodError: no method with name='" + methodName +
                                               "' in class " + _className);
            }
            var passed = args == null ? Array.Empty<object>() : (object[])args.Clone();
            for (var i = 0; i < passed.Length; i++)
            {
                if (passed[i] is AndroidJavaObject wrapper)
                {
                    passed[i] = wrapper._java;
                }
            }
            return method(passed);
        }

        private object Read(string fieldName)
        {
            if (fieldName == null || !Target.Fields.TryGetValue(fieldName, out var value))
            {
                throw new AndroidJavaException("java.lang.NoSuchFieldError: no field with name='" + fieldName +
                                               "' in class " + _className);
            }
            return value;
        }

        private T Convert<T>(object value)
        {
            if (value == null)
            {
                return default;
            }
            if (value is JavaObject java && typeof(AndroidJavaObject).IsAssignableFrom(typeof(T)))
            {
                object wrapper = typeof(T) == typeof(AndroidJavaClass)
                    ? new AndroidJavaClass(java, _className)
                    : new AndroidJavaObject(java, _className);
                return (T)wrapper;
            }
            if (value is T typed)
            {
                return typed;
            }
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className)
            : base(Find(className), className)
        {
        }

        internal AndroidJavaClass(JavaObject java, string className)
            : base(java, className)
        {
        }

        private static JavaObject Find(string className)
        {
            if (!Engine.TryGetJavaClass(className, out var statics))
            {
                throw new AndroidJavaException("java.lang.ClassNotFoundException: " + className);
            }
            return statics;
        }
    }

    public class AndroidJavaProxy
    {
        public string javaInterface;

        public AndroidJavaProxy(string javaInterface)
        {
            this.javaInterface = javaInterface;
        }
    }
}

namespace UnityEngine.Android
{
    // Present so that `using UnityEngine.Android;` compiles; the SDK uses no member of this namespace.
    public enum AndroidHardwareType
    {
        Generic = 0,
        ChromeOS = 1
    }
}

namespace UnityEngine.StandIn
{
    // A Java class's statics or a Java object on the device stand-in: fields to read and methods to call.
    public sealed class JavaObject
    {
        public Dictionary<string, object> Fields { get; set; } = new Dictionary<string, object>(StringComparer.Ordinal);

        public Dictionary<string, Func<object[], object>> Methods { get; set; } =
            new Dictionary<string, Func<object[], object>>(StringComparer.Ordinal);
    }
}
