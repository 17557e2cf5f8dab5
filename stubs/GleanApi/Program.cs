// Stand-in for the app's backend (API, website sign-in pages, translate endpoint); see GleanApiHost.
// Start: dotnet run --project stubs/GleanApi -- --urls http://127.0.0.1:5080
await GleanApi.GleanApiHost.RunAsync(args);
