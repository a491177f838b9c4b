// Stand-in for the Unity engine: the Android Java bridge (AndroidJavaObject/Class/Proxy) over a device stand-in.
// The host registers Java classes by name (Engine.RegisterJavaClass) as JavaObjects with fields and methods; an
// unregistered class throws AndroidJavaException, as Unity does off Android.
using System;
using System.Collections.Generic;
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
        private readonly JavaObject _java;

        internal AndroidJavaObject(JavaObject java)
        {
            _java = java;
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
            return Convert<FieldType>(_java.Fields[fieldName]);
        }

        // Nothing to release: the device stand-in holds no references for the player.
        public void Dispose()
        {
        }

        private object Invoke(string methodName, object[] args)
        {
            return _java.Methods[methodName](args);
        }

        // A returned JavaObject comes back wrapped; anything else as the value itself.
        private T Convert<T>(object value)
        {
            return value is JavaObject java ? (T)(object)new AndroidJavaObject(java) : (T)value;
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className)
            : base(Find(className))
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

    // A C# object behind a Java interface: the device stand-in calls its methods by name, as Java does in Unity.
    public class AndroidJavaProxy
    {
        // The Java interface's name: the device stand-in calls whatever of its methods the class declares.
        public AndroidJavaProxy(string javaInterface)
        {
        }

        public virtual object Invoke(string methodName, params object[] args)
        {
            return GetType().GetMethod(methodName).Invoke(this, args);
        }
    }
}

namespace UnityEngine.Android
{
    // The namespace of Unity's Android player API, which the SDK imports; it calls none of its classes.
    internal static class AndroidPlayer
    {
    }
}

namespace UnityEngine.StandIn
{
    // A Java class's statics or a Java object on the device stand-in: fields to read and methods to call.
    public sealed class JavaObject
    {
        public Dictionary<string, object> Fields { get; } = new Dictionary<string, object>();

        public Dictionary<string, Func<object[], object>> Methods { get; } = new Dictionary<string, Func<object[], object>>();
    }
}
