namespace KSeFApiStub;

public static class ExportApi
{
    public static void Map(RouteGroupBuilder v2, Store store)
    {
    }
}
