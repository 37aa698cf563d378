// Example host of 007's QdcConnectionService: stores a QDC server in PostgreSQL (Marten) and logs in
// to it. Usage: dotnet run -- URL USER PASSWORD CERT_PEM [PG_HOST PG_DATABASE PG_USER PG_PASSWORD]
// e.g. with the stand-in: dotnet run -- https://localhost:8443/qdc qdc qdc-secret /tmp/qdc-server.pem
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Marten;
using Microsoft.Extensions.Logging.Abstractions;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Persistence.Pgsql;
using QdcCatalogService.DataAccess;
using QdcCatalogService.QdcProxy;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // The four positional arguments are required, and fewer print the usage line and exit with
        // code 2; the PostgreSQL arguments at positions 4 to 7 are optional.
        if (args.Length < 4)
        {
            Console.WriteLine("Usage: QdcConnectionExample URL USER PASSWORD CERT_PEM [PG_HOST PG_DATABASE PG_USER PG_PASSWORD]");
            return 2;
        }

        // Returns args[i] when more than i arguments were given, else the fallback; with exactly
        // five arguments, for example, the host is args[4] and the database, user and password
        // take their defaults.
        string Arg(int i, string fallback) => args.Length > i ? args[i] : fallback;
        var postgres = new PostgresConfiguration
        {
            Host = Arg(4, "localhost"),
            Port = 5432,
            Database = Arg(5, "app_distribution"),
            Username = Arg(6, "app_distribution"),
            // 014's connection factory reads the password as Base64 of its UTF-16 text.
            Password = Convert.ToBase64String(Encoding.Unicode.GetBytes(Arg(7, "app_distribution")))
        };

        var factory = new DbConnectionFactory(NullLoggerFactory.Instance);
        using var store = DocumentStore.For(options =>
        {
            // Marten receives only the connection string that the factory builds from the settings
            // above.
            options.Connection(factory.Create(postgres, CancellationToken.None).ConnectionString);
            // Documents go to the qdc_catalog_service schema instead of Marten's default public
            // schema.
            options.DatabaseSchemaName = "qdc_catalog_service";
        });

        IQdcConnectionService service = new QdcConnectionService(new SessionProvider(store));
        string url = args[0], user = args[1], password = args[2], certPath = args[3];

        Console.WriteLine($"TestServer with the password: {await service.TestServer(url, user, password, certPath)}");
        // Appending a suffix gives the second test a password that differs from the first, so the
        // two printed results can be compared.
        Console.WriteLine($"TestServer with a wrong password: {await service.TestServer(url, user, password + "-wrong", certPath)}");

        var token = await service.GeLoginToken(new Uri(url), certPath);
        Console.WriteLine($"GeLoginToken: {string.Join(" | ", token)}");

        await service.SetServer(url, user, password, certPath);
        Print("GetConnectionConfiguration after SetServer", await service.GetConnectionConfiguration());

        service.ResetConnectionConfiguration();
        Console.WriteLine("ResetConnectionConfiguration: session dropped");
        Print("GetConnectionConfiguration after reset (logs in again)", await service.GetConnectionConfiguration());
        // Reached only when no call above threw; an exception from the service ends the program
        // unhandled instead of returning a code.
        return 0;
    }

    private static void Print(string title, QdcConnectionConfiguration config)
    {
        Console.WriteLine($"{title}: server={config.Server} user={config.UserName} cookie={config.Cookie} cert={config.CertPath}");
    }
}
