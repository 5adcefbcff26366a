// STAND-IN for Steam, which these machines lack. `mono steam.exe STEAM-FOLDER VALHEIM-BUILD
// [--signed-out]` does for the launcher what Steam does: registers its folder and its running,
// signed-in process in the registry (Mono keeps it under ~/.mono/registry), lists its library
// with Valheim installed at that build, and puts the Valheim stand-in (valheim.exe, built from
// ../valheim.c beside this program) there. It stays up until stopped, then says Steam has quit.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Mono.Unix;
using Mono.Unix.Native;

static class SteamStandIn {
    static int Main(string[] args) {
        if (args.Length < 2 || args.Length > 3 || (args.Length == 3 && args[2] != "--signed-out")) {
            Console.Error.WriteLine("usage: mono steam.exe STEAM-FOLDER VALHEIM-BUILD [--signed-out]");
            return 2;
        }
        var steam = Path.GetFullPath(args[0]);
        var steamapps = Path.Combine(steam, "steamapps");
        var game = Path.Combine(steamapps, "common", "Valheim");
        Directory.CreateDirectory(game);
        File.WriteAllText(Path.Combine(steamapps, "libraryfolders.vdf"),
            "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + steam.Replace("\\", "\\\\") + "\"\n\t\t\"apps\"\n\t\t{\n\t\t\t\"892970\"\t\t\"1\"\n\t\t}\n\t}\n}\n");
        File.WriteAllText(Path.Combine(steamapps, "appmanifest_892970.acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\t\"892970\"\n\t\"name\"\t\t\"Valheim\"\n\t\"StateFlags\"\t\t\"4\"\n\t\"installdir\"\t\t\"Valheim\"\n" +
            "\t\"buildid\"\t\t\"" + args[1] + "\"\n\t\"TargetBuildID\"\t\t\"0\"\n\t\"UserConfig\"\n\t{\n\t}\n}\n");
        // Left alone when unchanged, since a game still running from an earlier start holds it.
        var valheim = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "valheim.exe");
        var installed = Path.Combine(game, "valheim.exe");
        if (!File.Exists(installed) || !File.ReadAllBytes(installed).SequenceEqual(File.ReadAllBytes(valheim))) File.Copy(valheim, installed, true);
        using (var key = Registry.CurrentUser.CreateSubKey("Software\\Valve\\Steam")) key.SetValue("SteamPath", steam);
        Active(Process.GetCurrentProcess().Id, args.Length == 3 ? 0 : 1);
        Console.WriteLine("Steam stand-in running: " + steam + ", Valheim build " + args[1] + (args.Length == 3 ? ", signed out" : ""));
        UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
        Active(0, 0);
        return 0;
    }

    static void Active(int pid, int user) {
        using (var key = Registry.CurrentUser.CreateSubKey("Software\\Valve\\Steam\\ActiveProcess")) {
            key.SetValue("pid", pid);
            key.SetValue("ActiveUser", user);
        }
    }
}
