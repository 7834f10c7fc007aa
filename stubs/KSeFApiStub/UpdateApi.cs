namespace KSeFApiStub;

public static class UpdateApi
{
    public static void Map(WebApplication app, Store store)
    {
    }
}
