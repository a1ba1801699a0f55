// Stand-in for the KIRA server (a Supabase project) on loopback, for running and testing the
// client without it: sign-in (/auth/v1), rows and RPCs (/rest/v1), photo storage (/storage/v1),
// billing and access requests (/functions/v1), the model relay (/functions/v1/relay) and the
// workshop API (/functions/v1/kira: library, consult, knowledge, teachings, traces).
using System.Net;

namespace Jalmera.Stubs.Kira;

public static class Program
{
    /// <summary><c>&lt;port&gt; [provider base URL]</c>: the relay forwards to the provider when access is open.</summary>
    public static void Main(string[] args)
        => Create(int.Parse(args[0]), args.Length > 1 ? new Uri(args[1]) : null).Run();

    /// <summary>
    /// The stand-in on 127.0.0.1:<paramref name="port"/>. Only a test passes
    /// <paramref name="testRoutes"/>: the /test routes create accounts, read e-mailed codes and
    /// open a workshop's access, which nothing else can.
    /// </summary>
    public static WebApplication Create(int port, Uri? provider = null, bool testRoutes = false)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, port));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var store = new Store();
        Auth.Map(app, store);
        Rows.Map(app, store);
        Objects.Map(app, store);
        Billing.Map(app, store);
        Relay.Map(app, store, provider);
        Workshop.Map(app, store);
        if (testRoutes) { Auth.MapTest(app, store); Workshop.MapTest(app, store); }
        return app;
    }
}
