// Stand-in for the game client (main.exe): shows what the launcher's START handed it, then waits for Enter.
using Microsoft.Win32;

using var key = Registry.CurrentUser.OpenSubKey(@"Software\webzen\Mu");
Console.WriteLine($"Started in: {Environment.CurrentDirectory}");
foreach (var name in new[] { "ResolutionX", "ResolutionY", "WindowMode" })
    Console.WriteLine($"{name}: {key?.GetValue(name) ?? "-"}");
Console.WriteLine("Press Enter to close.");
Console.ReadLine();
