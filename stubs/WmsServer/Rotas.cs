namespace WmsServer
{
    /// <summary>Registers the routes of every module. Each handler runs under the state's lock.</summary>
    public static partial class Rotas
    {
        public static void Mapear(WebApplication app, Estado estado)
        {
            Sessao(app, estado);
            Countback(app, estado);
            Suprimento(app, estado);
            Produtos(app, estado);
            PreEntrada(app, estado);
            Inventario(app, estado);
            PreSaida(app, estado);
            Expedicao(app, estado);
            Derrubada(app, estado);
            Romaneio(app, estado);
            Fracionamento(app, estado);
            PreCarga(app, estado);
        }

        static void Get(this WebApplication app, Estado estado, string rota, Func<HttpContext, object> acao)
            => app.MapGet(rota, (HttpContext c) => Responder(estado, c, acao));

        static void Post(this WebApplication app, Estado estado, string rota, Func<HttpContext, object> acao)
            => app.MapPost(rota, (HttpContext c) => Responder(estado, c, acao));

        static IResult Responder(Estado estado, HttpContext c, Func<HttpContext, object> acao)
        {
            object resposta;
            lock (estado)
                resposta = acao(c);
            return resposta is IResult resultado ? resultado : Results.Json(resposta, Http.Json);
        }

        /// <summary>The client's ResponseDTO.</summary>
        static object Resposta(bool sucesso, string mensagem = "", object dados = null)
            => new { Sucesso = sucesso, Mensagem = mensagem ?? "", Dados = dados, OcorreuExcecao = false };
    }
}
