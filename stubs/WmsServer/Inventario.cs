namespace WmsServer
{
    public static partial class Rotas
    {
        static void Inventario(WebApplication app, Estado e)
        {
            app.Get(e, "InventarioGalrivan/VerificaInventarioAbertoCliente", c =>
                e.Inventarios.Any(i => i.Aberto && i.IdCliente == c.I("idCliente")
                    && (c.I("idEndereco") == 0 || i.Posicoes.Any(p => p.CodEndereco == c.I("idEndereco")))));
        }
    }
}
