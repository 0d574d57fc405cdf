// Stand-in for Mono.Android (Java.Lang): called members only.
using System;
using System.Linq;
using Android.Runtime;

namespace Java.Lang
{
    public class Object : IJavaObject, IDisposable
    {
        public Object() { }
        public Object(IntPtr handle, JniHandleOwnership transfer) { }
        public IntPtr Handle => IntPtr.Zero;
        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing) { }
        public static implicit operator Object(string s) => s == null ? null : new String(s);
        public static implicit operator Object(long v) => new Boxed(v);
        public static implicit operator Object(int v) => new Boxed(v);
        public static implicit operator Object(bool v) => new Boxed(v);
        public static implicit operator Object(double v) => new Boxed(v);
        public static explicit operator string(Object o) => o?.ToString();
        public static explicit operator long(Object o) => Convert.ToInt64(((Boxed)o).Value);
        public static explicit operator int(Object o) => Convert.ToInt32(((Boxed)o).Value);
        public static explicit operator bool(Object o) => (bool)((Boxed)o).Value;
        public static explicit operator double(Object o) => Convert.ToDouble(((Boxed)o).Value);
    }

    // A boxed Java primitive (java.lang.Long, Integer, Boolean, Double).
    internal sealed class Boxed : Object
    {
        public readonly object Value;
        public Boxed(object value) { Value = value; }
        public override string ToString() => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
        public override bool Equals(object obj) => obj is Boxed b && Equals(b.Value, Value);
        public override int GetHashCode() => Value.GetHashCode();
    }

    public interface ICharSequence : IJavaObject { }

    public sealed class String : Object, ICharSequence, System.Collections.Generic.IEnumerable<char>
    {
        public System.Collections.Generic.IEnumerator<char> GetEnumerator() => value.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        readonly string value;
        public String(string value) { this.value = value; }
        public override string ToString() => value;
        public override bool Equals(object obj) => obj is String s && s.value == value;
        public override int GetHashCode() => value.GetHashCode();
    }

    public interface IRunnable : IJavaObject { void Run(); }

    public class Runnable : Object, IRunnable
    {
        readonly Action action;
        public Runnable(Action action) { this.action = action; }
        public void Run() => action();
    }

    public class Throwable : System.Exception
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
        public Throwable(string message, System.Exception inner) : base(message, inner) { }
    }

    public class Exception : Throwable
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
        public Exception(string message, System.Exception inner) : base(message, inner) { }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException() { }
        public RuntimeException(string message) : base(message) { }
    }

    public class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string message) : base(message) { }
    }
}

namespace Java.Lang
{
    public class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException(string message) : base(message) { }
    }

    public class ClassCastException : RuntimeException
    {
        public ClassCastException(string message) : base(message) { }
    }

    public static class Math
    {
        static readonly System.Random random = new System.Random();
        public static double Random() { lock (random) return random.NextDouble(); }
    }

    public sealed class Long : Object
    {
        public static Object ValueOf(long l) => l;
    }

    // java.lang.Class over a .NET type: "com.google.android.material.slider.BaseSlider" names the stand-in type.
    public sealed class Class : Object
    {
        internal readonly System.Type Type;
        Class(System.Type type) { Type = type; }
        public static Class FromType(System.Type type) => new Class(type);
        public static Class ForName(string className)
        {
            var name = className.StartsWith("com.google.android.material.") ? className.Substring(4) : className;
            var type = typeof(Object).Assembly.GetTypes().FirstOrDefault(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase));
            return type != null ? new Class(type) : throw new ClassNotFoundException(className);
        }
        public string Name => Type.FullName;
        public Reflect.Method[] GetDeclaredMethods() => Type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly).Select(m => new Reflect.Method(m)).ToArray();
    }

    public class ClassNotFoundException : Exception
    {
        public ClassNotFoundException(string message) : base(message) { }
    }
}

namespace Java.Lang.Reflect
{
    public sealed class Method : Java.Lang.Object
    {
        readonly System.Reflection.MethodInfo method;
        internal Method(System.Reflection.MethodInfo method) { this.method = method; }
        public string Name => char.ToLowerInvariant(method.Name[0]) + method.Name.Substring(1);
        public Java.Lang.Object Invoke(Java.Lang.Object obj, params Java.Lang.Object[] args) => method.Invoke(obj, args) as Java.Lang.Object;
    }
}
