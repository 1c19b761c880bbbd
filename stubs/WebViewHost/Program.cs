// Stand-in for MAUI's BlazorWebView (MauiProgram/MainPage), which can't run on Linux: a small
// ASP.NET Core host that registers the services as MauiProgram does, initialises the local
// database before the first page, and renders the Desktop project's Routes as an interactive server root.
// Start: dotnet run --project stubs/WebViewHost --urls http://127.0.0.1:5000
(await WebViewHost.WebViewHostServer.CreateAsync(args)).Run();
