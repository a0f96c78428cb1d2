using System.Text.Json;
using System.Text.RegularExpressions;

namespace WmsServer
{
    /// <summary>
    /// The WMS web service stand-in. Options: --dados FILE (seed data, default dados.json beside
    /// the program), --smtp PORT (starts the SMTP receiver), and ASP.NET Core's own, e.g.
    /// --urls http://127.0.0.1:5080.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var app = Build(args, out int smtp);
            if (smtp > 0)
                SmtpReceiver.Start(smtp, Console.Out);
            app.Run();
        }

        public static WebApplication Build(string[] args, out int smtp)
        {
            string dados = Path.Combine(AppContext.BaseDirectory, "dados.json");
            smtp = 0;
            var rest = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--dados" && i + 1 < args.Length)
                    dados = args[++i];
                else if (args[i] == "--smtp" && i + 1 < args.Length)
                    smtp = int.Parse(args[++i]);
                else
                    rest.Add(args[i]);
            }

            var builder = WebApplication.CreateSlimBuilder(rest.ToArray());
            builder.Logging.ClearProviders();
            var app = builder.Build();
            var estado = Estado.Carregar(dados);
            app.Use(async (context, next) =>
            {
                // The client asks for "//Empresa/Detalhe": collapse repeated slashes.
                context.Request.Path = new PathString(Regex.Replace(context.Request.Path.Value ?? "/", "/{2,}", "/"));
                Console.WriteLine(context.Request.Method + " " + context.Request.Path + context.Request.QueryString);
                await next();
            });
            app.UseRouting();
            Rotas.Mapear(app, estado);
            return app;
        }
    }

    /// <summary>Reading the client's requests and writing the JSON its Newtonsoft reads.</summary>
    public static class Http
    {
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = null,
            PropertyNameCaseInsensitive = true,
            IncludeFields = true,
        };

        /// <summary>
        /// A query value. The client escapes values twice (Util.TratarCaracteresEspeciais, then
        /// Uri.EscapeUriString), so it is decoded once more here.
        /// </summary>
        public static string Q(this HttpContext c, string nome)
        {
            var valor = c.Request.Query[nome].ToString();
            try { return Uri.UnescapeDataString(valor); }
            catch (UriFormatException) { return valor; }
        }

        public static int I(this HttpContext c, string nome) => int.TryParse(c.Q(nome), out var n) ? n : 0;

        public static long L(this HttpContext c, string nome) => long.TryParse(c.Q(nome), out var n) ? n : 0;

        /// <summary>A decimal number as the client's culture (pt-BR) or invariant writes it.</summary>
        public static decimal D(this HttpContext c, string nome) => Numero(c.Q(nome));

        public static decimal Numero(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return 0;
            texto = texto.Trim();
            if (texto.Contains(',') && texto.Contains('.'))
                texto = texto.Replace(".", "");
            return decimal.TryParse(texto.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;
        }

        public static bool B(this HttpContext c, string nome) => bool.TryParse(c.Q(nome), out var b) && b;

        /// <summary>The JSON body of a POST, read into T.</summary>
        public static T Corpo<T>(this HttpContext c)
        {
            using var leitor = new StreamReader(c.Request.Body);
            var texto = leitor.ReadToEndAsync().GetAwaiter().GetResult();
            Console.WriteLine("  body: " + (texto.Length > 400 ? texto.Substring(0, 400) + "..." : texto));
            return JsonSerializer.Deserialize<T>(texto, Json);
        }
    }
}
