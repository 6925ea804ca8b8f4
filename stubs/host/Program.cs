// Stand-in for the Reloaded-II loader's start of a mod: it points the mod at the blank stand-in game
// image, starts it from this program's folder, walks it through suspend, resume and unload, and
// prints the mod's log.
using EVROTEC.Accessibility.Core;
using EVROTEC.Host;

string modDirectory = AppContext.BaseDirectory;
// The process's own executable is no PE image, so the mod reads the stand-in's headers instead.
GameImage.InitializeAt(BlankGameImage.Create());
// Windows finds XINPUT1_4.dll among its system libraries when the mod loads it by bare name; here
// the stand-in sits in this folder, so it is loaded from there first and the bare name finds it.
System.Runtime.InteropServices.NativeLibrary.Load(Path.Combine(modDirectory, "XINPUT1_4.dll"));

var mod = new EVROTEC.Accessibility.Program();
mod.StartEx(new StandInLoader(modDirectory), new StandInConfig());
mod.Suspend();
mod.Resume();
Console.WriteLine($"[host] CanUnload: {mod.CanUnload()}");
mod.Unload();

Console.WriteLine("[host] mod log:");
Console.Write(File.ReadAllText(Path.Combine(modDirectory, "EVROTEC.Accessibility.log")));
