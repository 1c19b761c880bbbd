// Stand-in for the branch server ("desktop-api") that the HTTP clients in
// ResturantOperatingSystem.Desktop.Infrastructure/Remote call, and for its web sign-in page; neither is part
// of this code. A small ASP.NET Core minimal API on loopback with an in-memory store seeded from
// seed.json. Start: dotnet run --project stubs/DesktopApi --urls http://127.0.0.1:5080
DesktopApi.DesktopApiServer.Create(args).Run();
