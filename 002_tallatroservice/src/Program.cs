namespace tallatro_service;

public static class Program
{
    public static void Main(string[] args)
    {
    }
}
