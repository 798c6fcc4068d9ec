// Заглушка вместо сервера лицензий FrameKit: настоящий сервер получить нельзя.
// Она слушает адрес на loopback, заданный в командной строке, и отказывает в любом запросе:
// HTTP 403 и короткая причина по-русски. Запуск: dotnet run -- http://127.0.0.1:47811/
using System.Net;
using System.Text;

namespace PhotoAtelier.LicenseServer;

public static class StandInServer
{
    public const string Reason = "Сервер лицензий недоступен: работает заглушка, она отказывает во всех запросах.";

    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Использование: LicenseServer http://127.0.0.1:47811/");
            return 2;
        }

        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Set();
        };
        using (Start(args[0]))
        {
            Console.WriteLine($"Заглушка сервера лицензий слушает {args[0]} и отказывает во всех запросах. Ctrl+C — выход.");
            stop.Wait();
        }
        return 0;
    }

    public static IDisposable Start(string url)
    {
        string prefix = url.EndsWith('/') ? url : url + "/";
        if (!Uri.TryCreate(prefix, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)
        {
            throw new ArgumentException("Нужен адрес http на loopback, например http://127.0.0.1:47811/", nameof(url));
        }

        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(() => ServeAsync(listener));
        return listener;
    }

    private static async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            try
            {
                byte[] body = Encoding.UTF8.GetBytes(Reason);
                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException)
            {
                Console.Error.WriteLine($"Не удалось ответить на {context.Request.Url}: {ex.Message}");
            }
        }
    }
}
