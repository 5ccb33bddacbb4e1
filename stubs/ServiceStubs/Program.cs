// Stand-in web app for the outside services the OR-Tools MCP server calls, for local runs and
// tests on a machine without network access. Start it with --urls http://127.0.0.1:PORT and point
// the server's settings at that address: KEYGEN_API_URL=http://127.0.0.1:PORT and
// GOOGLE_MAPS_BASE_URL=http://127.0.0.1:PORT/maps/api.
var app = WebApplication.CreateBuilder(args).Build();
app.MapKeygenStandIn();
app.MapMapsStandIn();
app.Run();
