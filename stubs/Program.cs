// Entry point for running the stand-in servers by hand:
//   dotnet run --project stubs -- --urls http://127.0.0.1:5080
BelvoRo.Stubs.StubServer.Build(args).Run();
