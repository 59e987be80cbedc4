// Runs the refusing licence-server stand-in until Enter is pressed: dotnet run --project
// stubs/LicenceServer [port]
using LicenceServer;

using var server = new RefusingLicenceServer(args.Length > 0 ? int.Parse(args[0]) : 5080);
Console.WriteLine($"Refusing licence server on {server.Url}; press Enter to stop.");
Console.ReadLine();
