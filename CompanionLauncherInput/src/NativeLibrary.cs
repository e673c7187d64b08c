using System.Runtime.InteropServices;

namespace Companion.Launcher.Input;

/// <summary>
/// Stands in for System.Runtime.InteropServices.NativeLibrary, which neither netstandard2.1 nor
/// Mono has: the two calls the SDL3 backend makes, through dlopen and dlsym.
/// </summary>
internal static class NativeLibrary
{
    [DllImport("libdl.so.2")]
    private static extern IntPtr dlopen(string file, int mode);

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlsym(IntPtr handle, string name);

    /// <summary>
    /// RTLD_NOW (2) resolves every symbol at load, so a broken library fails here.
    /// </summary>
    public static bool TryLoad(string path, out IntPtr handle) => (handle = dlopen(path, 2)) != IntPtr.Zero;

    public static IntPtr GetExport(IntPtr handle, string name)
    {
        var address = dlsym(handle, name);
        return address != IntPtr.Zero ? address : throw new EntryPointNotFoundException($"{name} is missing from SDL3.");
    }
}
