// Stand-in for Keygen's licence API: it serves the endpoints KeygenClient calls and refuses every
// one of them. No key is ever valid here, no machine is ever activated and no ping succeeds.
public static class KeygenStandIn
{
    private const string Prefix = "/v1/accounts/{account}/";

    public static void MapKeygenStandIn(this WebApplication app)
    {
        // Keygen answers validate-key with 200 and valid=false for a key it does not know.
        app.MapPost(Prefix + "licenses/actions/validate-key", () => Results.Json(new
        {
            meta = new { valid = false, code = "NOT_FOUND", detail = "does not match any license (licence server stand-in)" },
            data = (object?)null
        }));

        app.MapPost(Prefix + "machines", () => Refuse(StatusCodes.Status403Forbidden, "LICENSE_INVALID", "machine activation refused"));
        app.MapGet(Prefix + "licenses/{id}/machines", () => Refuse(StatusCodes.Status404NotFound, "NOT_FOUND", "license not found"));
        app.MapDelete(Prefix + "machines/{id}", () => Refuse(StatusCodes.Status404NotFound, "NOT_FOUND", "machine not found"));
        app.MapPost(Prefix + "machines/{id}/actions/ping", () => Refuse(StatusCodes.Status404NotFound, "NOT_FOUND", "machine not found"));
        app.MapPost(Prefix + "licenses/actions/validate", () => Refuse(StatusCodes.Status401Unauthorized, "LICENSE_INVALID", "license key is not valid"));
        app.MapPost(Prefix + "users", () => Refuse(StatusCodes.Status401Unauthorized, "TOKEN_INVALID", "admin token is not valid"));
        app.MapPost(Prefix + "licenses", () => Refuse(StatusCodes.Status401Unauthorized, "TOKEN_INVALID", "admin token is not valid"));
    }

    private static IResult Refuse(int status, string code, string detail) =>
        Results.Json(new { errors = new[] { new { title = "Refused", detail = $"{detail} (licence server stand-in)", code } } }, statusCode: status);
}
