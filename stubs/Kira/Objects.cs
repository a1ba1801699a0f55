// Stand-in for KIRA's file storage (Supabase Storage, /storage/v1): objects kept in memory under
// <bucket>/<workshop>/…, written and read only by members of that workshop; writes are refused
// while the workshop's access is closed.
using System.Text.Json.Nodes;

namespace Jalmera.Stubs.Kira;

public static class Objects
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapPost("/storage/v1/object/{bucket}/{**path}", async (string bucket, string path, HttpRequest request) =>
        {
            if (store.User(request) is not { } user) return Error(401, "Unauthorized", "invalid JWT");
            if (Workshop(user, path) is not { } workshop) return Error(403, "Unauthorized", "new row violates row-level security policy");
            using var content = new MemoryStream();
            await request.Body.CopyToAsync(content);
            lock (store.Gate)
            {
                if (!store.OpenAccess.Contains(workshop)) return Error(403, "Unauthorized", "kira-access-none");
                // Without x-upsert an existing object stays, as Storage does.
                if (store.Objects.ContainsKey(bucket + "/" + path) && request.Headers["x-upsert"] != "true") return Error(409, "Duplicate", "The resource already exists");
                store.Objects[bucket + "/" + path] = (content.ToArray(), request.ContentType ?? "application/octet-stream");
            }
            return Results.Json(new JsonObject { ["Key"] = bucket + "/" + path });
        });
        app.MapGet("/storage/v1/object/authenticated/{bucket}/{**path}", (string bucket, string path, HttpRequest request) =>
        {
            if (store.User(request) is not { } user) return Error(401, "Unauthorized", "invalid JWT");
            lock (store.Gate)
                return Workshop(user, path) is not null && store.Objects.TryGetValue(bucket + "/" + path, out var stored)
                    ? Results.Bytes(stored.Bytes, stored.ContentType)
                    : Error(404, "not_found", "Object not found");
        });
    }

    // The first folder of the path is the workshop that owns the object.
    private static Guid? Workshop(Account user, string path)
        => Guid.TryParse(path.Split('/')[0], out var id) && user.Workshops.Contains(id) ? id : null;

    private static IResult Error(int status, string error, string message)
        => Results.Json(new JsonObject { ["statusCode"] = status.ToString(), ["error"] = error, ["message"] = message }, statusCode: status);
}
