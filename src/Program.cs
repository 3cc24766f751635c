namespace SynergyClone;

internal static class Program
{
    private static int Main(string[] args)
    {
        Config cfg;
        try { cfg = Config.Parse(args); }
        catch (ConfigException ex)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine(Config.Usage);
            return 2;
        }
        if (cfg.SelfTest)
        {
            var (pass, fail) = CoreSelfTest.Run();
            Console.WriteLine($"{pass} passed, {fail} failed");
            return fail == 0 ? 0 : 1;
        }
        Console.Error.WriteLine("The client start is not wired yet; use --selftest.");
        return 2;
    }
}
