namespace KSeFApiStub;

public static class CertApi
{
    public static void Map(RouteGroupBuilder v2, Store store)
    {
    }
}
