// Stand-in for Mono.Android's runtime layer (Android.Runtime, Java.Lang, Java.IO, Java.Util.Concurrent, Java.Interop):
// Java.Lang.Object is a plain disposable base class; the JNI handle constructors only exist so that subclasses compile.
namespace Java.Lang
{
    public class Object : IDisposable
    {
        public Object() { }
        protected Object(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) { }
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
    }

    public class Exception : System.Exception
    {
        public Exception() { }
        public Exception(string? message, System.Exception? inner = null) : base(message, inner) { }
    }

    // A Java class object: here it wraps the .NET type (services and components are found by type).
    public sealed class Class : Object
    {
        internal Type Type { get; }
        Class(Type type) => Type = type;
        public static Class FromType(Type type) => new(type);
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException(string? message, System.Exception? inner = null) : base(message, inner) { }
    }

    public class FileNotFoundException : IOException
    {
        public FileNotFoundException(string? message) : base(message) { }
    }

    public class File : Java.Lang.Object
    {
        public File(string path) => AbsolutePath = System.IO.Path.GetFullPath(path);
        public string AbsolutePath { get; }
        public override string ToString() => AbsolutePath;
    }
}

namespace Java.Util.Concurrent
{
    public interface IExecutor { void Execute(Action action); }
    public interface IExecutorService : IExecutor { }

    public static class Executors
    {
        public static IExecutorService NewSingleThreadExecutor() => new SingleThreadExecutor();

        sealed class SingleThreadExecutor : Java.Lang.Object, IExecutorService
        {
            readonly Android.OS.Looper _looper = new("executor");
            public void Execute(Action action) => _looper.Post(action);
        }
    }
}

namespace Java.Interop
{
    // Only imported by the app's files; nothing of it is called.
    static class NamespaceAnchor { }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name) => Name = name;
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
    }

    public class RaiseThrowableEventArgs : EventArgs
    {
        public RaiseThrowableEventArgs(System.Exception exception) => Exception = exception;
        public System.Exception Exception { get; }
    }

    public static class AndroidEnvironment
    {
        // Raised by the host (Android.StandIn.AndroidHost.RaiseUnhandledException) for an exception it caught in a callback.
        public static event EventHandler<RaiseThrowableEventArgs>? UnhandledExceptionRaiser;
        internal static void Raise(System.Exception e) => UnhandledExceptionRaiser?.Invoke(null, new RaiseThrowableEventArgs(e));
    }

    public class JavaList<T> : List<T> { }

    public static class ResourceIdManager
    {
        // Resource ids are plain constants here: nothing to update.
        public static void UpdateIdValues() { }
    }
}
