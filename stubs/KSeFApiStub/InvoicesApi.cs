namespace KSeFApiStub;

public static class InvoicesApi
{
    public static void Map(RouteGroupBuilder v2, Store store)
    {
    }
}
