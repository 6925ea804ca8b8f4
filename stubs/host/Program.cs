// Stand-in for the Reloaded-II loader's start of a mod: it points the mod at the blank stand-in game
// image, starts it from this program's folder, walks it through suspend, resume and unload, and
// prints the mod's log.
using EVROTEC.Accessibility.Core;
using EVROTEC.Host;

string modDirectory = AppContext.BaseDirectory;
// The process's own executable is no PE image, so the mod reads the stand-in's headers instead.
GameImage.InitializeAt(BlankGameImage.Create());

var mod = new EVROTEC.Accessibility.Program();
mod.StartEx(new StandInLoader(modDirectory), new StandInConfig());
mod.Suspend();
mod.Resume();
Console.WriteLine($"[host] CanUnload: {mod.CanUnload()}");
mod.Unload();

Console.WriteLine("[host] mod log:");
Console.Write(File.ReadAllText(Path.Combine(modDirectory, "EVROTEC.Accessibility.log")));
