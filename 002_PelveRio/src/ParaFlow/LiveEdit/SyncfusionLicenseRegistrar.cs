using System;

namespace PelveRio.ParaFlow.LiveEdit;

/// <summary>
/// Safe, lazy Syncfusion registration. Called by your commands before any
/// spreadsheet control is instantiated.
/// </summary>
internal static class SyncfusionLicenseRegistrar
{
    private const string LicenseKey =
        "YOUR_SYNCFUSION_LICENSE_KEY";

    private static bool _registered;
    private static bool _licensed;

    public static void EnsureRegistered()
    {
        // Execution-context binder setup — cheap, idempotent, side-effect only.
        if (!_registered)
        {
            // Set before the call, so a throwing binder setup is never retried on later commands.
            _registered = true;
            try
            {
                PelveRio.Core.Infrastructure.SyncfusionBinder.Ensure();
            }
            catch
            {
                // best-effort
            }
        }

        // VELMETIX#61-11 — HARD FRONT REQUIREMENT. Must run before *every* command,
        // not only the first: by the time the 2nd/3rd Execute fires, something
        // else (RichTextBoxAdv, another Syncfusion control) may have re-appended
        // our binder and shoved Syncfusion.Core.dll behind the per-command edge
        // AssemblyContext. Idempotent & cheap when already at the front; re-pins
        // (and resets the startup-sweep latch) when lost.
        try
        {
            // Not guarded by the flag: another control can push the binder back between commands,
            // so this repeats each time.
            PelveRio.Core.Infrastructure.SyncfusionBinder.EnsureFrontOfChain();
        }
        catch
        {
            // best-effort
        }

        RegisterLicenseOnce();
    }

    /// <summary>For IExternalApplication.OnStartup: hedge across Syncfusion
    /// runtime shapes by registering from a well-known entry type.</summary>
    public static void RegisterEarly()
    {
        RegisterLicenseOnce();
    }

    private static void RegisterLicenseOnce()
    {
        if (_licensed) return;
        // Latched before trying, so a failed registration is attempted only once per process;
        // EnsureRegistered and RegisterEarly share this latch.
        _licensed = true;

        // VELMETIX#63-17: Revit 2027 (.NET 10) appends PelveRio' OWN edge AssemblyContext,
        // Syncfusion.Core.dll shadows the one under the Syncfusion NuGet folder and has no
        // registered license. Best-effort: register via PelveRio' own SyncfusionRuntime copy
        // first (silent no-op on 2024-2026).
        if (RegisterViaOwnFile()) return;

        // Keep the call in a no-inlining method so the JIT does not resolve the
        // Syncfusion type dependency before it is actually needed.
        try { RegisterCore(); }
        catch
        {
            // best-effort
        }
    }

    private static bool RegisterViaOwnFile()
    {
        try
        {
            var velmetixDir = System.IO.Path.GetDirectoryName(
                System.Reflection.Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrWhiteSpace(velmetixDir)) return false;
            // Runtime major 5 or higher selects the "modern" folder, otherwise "net462"; on .NET
            // 10 this is "modern".
            var tfmDir = Environment.Version.Major >= 5 ? "modern" : "net462";
            var path = System.IO.Path.Combine(velmetixDir!, "SyncfusionRuntime", tfmDir,
                "Syncfusion.Licensing.dll");
            if (!System.IO.File.Exists(path)) return false;
            // LoadFrom binds the copy shipped beside this assembly rather than whichever licensing
            // assembly the host resolves first.
            var asm = System.Reflection.Assembly.LoadFrom(path);
            var type = asm.GetType("Syncfusion.Licensing.SyncfusionLicenseProvider", false);
            if (type == null) return false;
            var m = type.GetMethod("RegisterLicense", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new[] { typeof(string) }, null);
            if (m == null) return false;
            // Success means only that the call returned; any exception, a missing file, type or
            // method all yield false so the direct call is tried.
            m.Invoke(null, new object[] { LicenseKey });
            return true;
        }
        catch { return false; }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RegisterCore()
    {
        Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense(LicenseKey);
    }
}
