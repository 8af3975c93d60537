// Stand-in for InstallUtil on this machine: Mono's installutil never sets the installer's Context,
// takes no /key=value parameters and its Installer.Install skips OnBeforeInstall/OnAfterInstall.
// Loads the assembly and runs each Installer marked [RunInstaller(true)] as InstallUtil does.
// Build: mcs -r:System.Configuration.Install.dll InstallUtil.cs
// Usage: mono InstallUtil.exe [/uninstall] [/key=value ...] ASSEMBLY
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

static class InstallUtil
{
    static int Main(string[] args)
    {
        bool uninstall = args.Contains("/uninstall");
        // Mono's InstallContext keeps the leading '/' in a key, InstallUtil's does not
        string[] parameters = args.Where(a => a.StartsWith("/") && a != "/uninstall").Select(a => a.Substring(1)).ToArray();
        string[] steps = uninstall
            ? new[] { "OnBeforeUninstall", "Uninstall", "OnAfterUninstall" }
            : new[] { "OnBeforeInstall", "Install", "OnAfterInstall" };
        try
        {
            Assembly assembly = Assembly.LoadFrom(args.Last());
            foreach (Type type in assembly.GetTypes().Where(t => typeof(Installer).IsAssignableFrom(t)))
            {
                RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (run == null || !run.RunInstaller)
                    continue;
                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = new InstallContext(null, parameters);
                IDictionary savedState = new Hashtable();
                foreach (string step in steps)
                {
                    type.GetMethod(step, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IDictionary) }, null)
                        .Invoke(installer, new object[] { savedState });
                }
            }
        }
        catch (Exception e)
        {
            Exception cause = e is TargetInvocationException ? e.InnerException : e;
            Console.WriteLine("An exception occurred during the " + (uninstall ? "uninstall" : "install") + ": " + cause.Message);
            return 1;
        }
        return 0;
    }
}
