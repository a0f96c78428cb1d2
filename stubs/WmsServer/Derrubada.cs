namespace WmsServer
{
    public static partial class Rotas
    {
        static void Derrubada(WebApplication app, Estado e)
        {
            Derrubada Der(HttpContext c) => e.Derrubadas.FirstOrDefault(d => d.Id == c.I("idDerrubada"));
            ItemDerrubada Item(HttpContext c) => e.Derrubadas.SelectMany(d => d.Itens).FirstOrDefault(i => i.IdItemPreSaida == c.I("idPreSaidaItem"));

            app.Get(e, "Derrubada/ListaDerrubadaPendente", c => e.Derrubadas.Where(d => !d.Finalizada).Select(d => new
            {
                d.Id,
                d.IdCliente,
                NomeCliente = e.Cliente(d.IdCliente).Nome,
                TipoCliente = e.Cliente(d.IdCliente).TipoCliente,
            }).ToList());

            app.Get(e, "Derrubada/ListaDerrubadaResumo", c =>
                (Der(c)?.Itens ?? new List<ItemDerrubada>()).GroupBy(i => i.CodEndereco).Select(g =>
                {
                    var end = e.Endereco(g.Key) ?? new Endereco();
                    return new
                    {
                        end.Galpao, end.Rua, end.Fileira, end.Bloco, end.Nivel,
                        Qtd_Sku = g.Select(i => i.IdProduto).Distinct().Count(),
                        Qtd_Produto = g.Sum(i => i.Qtd),
                        Qtd_CaixasProduto = (double)g.Select(i => i.Caixa).Distinct().Count(),
                        Status = g.Any(i => i.Status == 0) ? "PENDENTE" : "CONCLUIDO",
                    };
                }).ToList());

            bool NoEndereco(ItemDerrubada i, HttpContext c)
            {
                var end = e.Endereco(i.CodEndereco) ?? new Endereco();
                return end.Galpao == c.Q("galpao") && end.Rua == c.Q("rua") && end.Fileira == c.Q("fileira") && end.Bloco == c.Q("bloco") && end.Nivel == c.Q("nivel");
            }

            app.Get(e, "Derrubada/ListaDerrubadaProduto", c =>
                (Der(c)?.Itens ?? new List<ItemDerrubada>()).Where(i => NoEndereco(i, c)).Select(i =>
                {
                    var produto = e.Produto(i.IdProduto) ?? new Produto();
                    return new
                    {
                        i.IdPreSaida,
                        IdItemPreSaida = i.IdItemPreSaida,
                        produto.CodProduto,
                        DescricaoProduto = produto.Descricao,
                        LoteProduto = i.Lote,
                        ValidadeProduto = Data(i.Validade),
                        QtdProduto = i.Qtd,
                        i.NotaFiscalSaida,
                        CaixaDerrubada = i.Caixa,
                        i.IdProduto,
                    };
                }).ToList());

            app.Get(e, "Derrubada/AtualizarImpressaoDerrubada", c =>
            {
                var d = Der(c);
                if (d == null)
                    return false;
                d.Impresso = c.I("impresso") == 1;
                return true;
            });

            // (item, 0, status) ticks or unticks an item. (0, derrubada, 0), sent each time a
            // derrubada is opened, is read as "opened": the ticks already made are kept.
            app.Get(e, "Derrubada/AtualizarStatusDerrubadaPreSaidaItem", c =>
            {
                var item = Item(c);
                if (item == null)
                    return Der(c) != null;
                item.Status = c.I("status");
                e.Log($"derrubada: item {item.IdItemPreSaida} status {item.Status}");
                return true;
            });

            app.Get(e, "Derrubada/SelecionaStatusDerrubadaPreSaidaItem", c => Item(c)?.Status == 1);

            app.Get(e, "Derrubada/SelecionaStatusEnderecamentoDerrubada", c =>
                (Der(c)?.Itens ?? new List<ItemDerrubada>()).Any(i => i.Status == 0 && (c.Q("galpao") == "" || NoEndereco(i, c))));

            app.Get(e, "Derrubada/SelecionaStatusEnderecamentoDerrubadaFull", c =>
                (Der(c)?.Itens ?? new List<ItemDerrubada>()).Where(i => i.Status == 0).Select(i => i.CodEndereco).Distinct()
                    .Select(codigo => e.Endereco(codigo) ?? new Endereco()).ToList());

            app.Get(e, "Derrubada/ProcuraCodDerrubadaPelaChaveAcesso", c =>
                (ulong)(e.Derrubadas.FirstOrDefault(d => d.ChavesAcesso.Contains(c.Q("chaveAcesso").Trim()))?.Id ?? 0));

            app.Get(e, "Derrubada/ExigirBiparEnderecoDerrubadaSeparacao", c => e.ExigirBiparEnderecoDerrubada);
            app.Get(e, "Derrubada/ExigirBiparEanDerrubadaSeparacao", c => e.ExigirBiparEanDerrubada);

            app.Get(e, "Derrubada/IniciarSeparacaoDerrubadaApp", c =>
            {
                var d = Der(c);
                if (d == null)
                    return false;
                d.Iniciada = true;
                return true;
            });

            app.Get(e, "Derrubada/FinalizarSeparacaoDerrubadaApp", c =>
            {
                var d = Der(c);
                if (d == null || d.Finalizada || d.Itens.Any(i => i.Status == 0))
                    return false;
                d.Finalizada = true;
                d.IdUsuarioFinalizacao = c.I("idUsuario");
                e.Log($"derrubada {d.Id} finalizada pelo usuário {d.IdUsuarioFinalizacao}");
                return true;
            });

            app.Get(e, "Transportadora/RetornaTipoOperacaoTransportadora", c =>
            {
                var id = c.I("idTransportadora") > 0 ? c.I("idTransportadora") : Der(c)?.IdTransportadora ?? 0;
                return e.Transportadoras.FirstOrDefault(t => t.Id == id)?.TipoOperacao ?? "";
            });
        }
    }
}
