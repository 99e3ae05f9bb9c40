using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

/// Starts the window. Its <see cref="LauncherForm"/> (and through it the WinForms and WebView2 assemblies)
/// is only loaded here, in a method that's JIT-compiled on its own.
static class Gui {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Run(string bin, string ui, bool devUi) {
        // Must come before any WebView2 environment is created, so the loader DLL is taken from
        // bin.
        CoreWebView2Environment.SetLoaderDllFolderPath(bin);
        // Must run before any form is created, or WinForms throws; CatchException sends UI-thread
        // exceptions to the ThreadException handler below.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (s, e) => {
            Launcher.Log("Error: " + e.Exception);
            if (LauncherForm.Current != null) LauncherForm.Current.ReportError(null, null, e.Exception);
        };
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Launcher.Log("Fatal error: " + e.ExceptionObject);

        LauncherForm form = new LauncherForm(ui, devUi);
        Application.Run(form);
        return form.RestartAfterClose;
    }
}
