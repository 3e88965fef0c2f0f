// Stand-in for the backend web API, which can't be had here. See StubBackend.cs.
using TordaRen.Backend.Stub;

var app = StubBackend.Create(args);
app.Run();
