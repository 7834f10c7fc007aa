namespace KSeFApiStub;

/// <summary>
/// Stands in for the client's update server (ksef-api.md §8, F1/F2): GET /pliki/ksef2027/{file},
/// the path of AppConstants.UpdateVersionUrl, serves the file of that name from the data folder's
/// update directory (version.json and the executable it names). No auth; only plain file names
/// that exist there, nothing outside it.
/// </summary>
public static class UpdateApi
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapGet("/pliki/ksef2027/{file}", (string file) =>
        {
            string dir = Path.Combine(store.DataDir, "update");
            string path = Path.Combine(dir, file);
            if (file != Path.GetFileName(file) || file.StartsWith('.') || !File.Exists(path))
                return Results.NotFound();
            return Results.File(path, file.EndsWith(".json") ? "application/json" : "application/octet-stream");
        });
    }
}
