namespace KSeFApiStub;

public static class BatchApi
{
    public static void Map(RouteGroupBuilder v2, Store store)
    {
    }
}
