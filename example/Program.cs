// The host's part: builds the app's objects in code, as the engine's scenes would, and runs them.
public static class Program
{
    public static void Main(string[] args)
    {
    }
}
