// Stand-in licensing server as a program: starts StandInApiServer on 127.0.0.1, prints its base address
// (for VELLEFEN_API_BASE) on the first line and serves until the process is stopped.
using var server = new ApiServer.StandInApiServer();
Console.WriteLine(server.BaseAddress);
Console.WriteLine("Set VELLEFEN_API_BASE to the address above; Ctrl+C stops the server.");
await Task.Delay(Timeout.Infinite);
