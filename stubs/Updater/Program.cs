// Stand-in for the separate updater program, which is not in this repository; written from what
// UpdateCheckService hands it: the program's folder, the downloaded release and the id of the
// process to wait for. It waits for that process to end, renames WerWirdMillionaer.exe to
// .exe.old, puts the download in its place and starts it (Program.TryRecoverFromInterruptedUpdate
// restores .exe.old when the new file is missing or truncated).
using System.Diagnostics;

try
{
    using var program = Process.GetProcessById(int.Parse(args[2]));
    program.WaitForExit();
}
catch (ArgumentException)
{
    // the program has already ended
}

var exe = Path.Combine(args[0], "WerWirdMillionaer.exe");
File.Move(exe, exe + ".old", overwrite: true);
File.Copy(args[1], exe);
Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = args[0] });
