using System.Text.Json;

namespace WmsServer
{
    public static partial class Rotas
    {
        static void Inventario(WebApplication app, Estado e)
        {
            bool InventarioAberto(int idCliente, int idProduto, long idEndereco)
                => e.Inventarios.Any(i => i.Aberto && (idCliente == 0 || i.IdCliente == idCliente)
                    && (idProduto == 0 || !i.PorProduto || i.Produtos.Contains(idProduto))
                    && (idEndereco == 0 || i.Posicoes.Any(p => p.CodEndereco == idEndereco)));

            app.Get(e, "InventarioGalrivan/VerificaInventarioAbertoCliente", c => InventarioAberto(c.I("idCliente"), c.I("idProduto"), c.L("idEndereco")));

            // ---- Movimentação

            app.Get(e, "MovimentacaoGalrivan/ListaProdutoPorEnderecamentoGalrivan", c =>
                e.SaldosEm(c.L("codEnderecamento")).Where(s => e.Produto(s.IdProduto)?.IdCliente == c.I("idCliente")).Select(s => SaldoJson(e, s)).ToList());

            string RecusaDestino(Endereco origem, Endereco destino, int idCliente)
            {
                if (origem == null || destino == null)
                    return "Endereço não encontrado.";
                if (origem.Codigo == destino.Codigo)
                    return "O endereço de destino deve ser diferente do endereço de origem.";
                if (destino.Bloqueado)
                    return "Endereço Bloqueado. Motivo: " + destino.MotivoBloqueio;
                if (destino.CodCliente > 0 && destino.CodCliente != idCliente && !destino.ListaCodClienteCompartilhamento.Contains(idCliente))
                    return "Este endereço pertence a outro cliente.";
                return null;
            }

            app.Get(e, "MovimentacaoGalrivan/Movimentar", c =>
            {
                int idCliente = c.I("idCliente"), idProduto = c.I("idProduto");
                var origem = e.Endereco(c.L("idEnderecamentoOrigem"));
                var destino = e.Endereco(c.L("idEnderecamentoDestino"));
                var quantidade = c.D("quantidade");
                var lote = c.Q("lote");
                var validade = DataIso(c.Q("validade"));
                if (quantidade <= 0)
                    return "Informe uma quantidade maior que zero.";
                var recusa = RecusaDestino(origem, destino, idCliente);
                if (recusa != null)
                    return recusa;
                if (InventarioAberto(idCliente, idProduto, 0))
                    return "Não é possível movimentar: o cliente possui um inventário aberto.";
                var saldo = e.SaldosEm(origem.Codigo, idProduto).FirstOrDefault(s => s.Lote.Equals(lote, StringComparison.OrdinalIgnoreCase) && s.Validade == validade);
                if (saldo == null)
                    return "Não há saldo deste produto, lote e validade no endereço de origem.";
                if (saldo.Quantidade - e.Reservado(saldo) < quantidade)
                    return "Saldo insuficiente para movimentação.";
                e.Movimentar(origem.Codigo, idProduto, saldo.Lote, saldo.Validade, -quantidade);
                e.Movimentar(destino.Codigo, idProduto, saldo.Lote, saldo.Validade, quantidade, saldo.NfEntrada);
                return "";
            });

            app.Get(e, "MovimentacaoGalrivan/MovimentarPosicao", c =>
            {
                int idCliente = c.I("idCliente");
                var origem = e.Endereco(c.L("idEnderecamentoOrigem"));
                var destino = e.Endereco(c.L("idEnderecamentoDestino"));
                var recusa = RecusaDestino(origem, destino, idCliente);
                if (recusa != null)
                    return recusa;
                var saldos = e.SaldosEm(origem.Codigo).Where(s => e.Produto(s.IdProduto)?.IdCliente == idCliente).ToList();
                if (saldos.Count == 0)
                    return "Não há saldo do cliente no endereço de origem.";
                if (saldos.Any(s => e.Reservado(s) > 0))
                    return "Há saldo reservado para pré-saída no endereço de origem.";
                if (InventarioAberto(idCliente, 0, 0))
                    return "Não é possível movimentar: o cliente possui um inventário aberto.";
                foreach (var s in saldos)
                {
                    var quantidade = s.Quantidade;
                    e.Movimentar(origem.Codigo, s.IdProduto, s.Lote, s.Validade, -quantidade);
                    e.Movimentar(destino.Codigo, s.IdProduto, s.Lote, s.Validade, quantidade, s.NfEntrada);
                }
                return "";
            });

            // ---- Inventário

            Inventario Inv(HttpContext c) => e.Inventarios.FirstOrDefault(i => i.IdInventario == c.I("idInventario"));
            PosicaoInventario Pos(HttpContext c) => e.Inventarios.SelectMany(i => i.Posicoes).FirstOrDefault(p => p.IdPosicao == c.I("idPosicaoGalrivan"));

            app.Get(e, "InventarioGalrivan/Lista", c => e.Inventarios.Where(i => i.Aberto).Select(i => new
            {
                i.IdInventario,
                i.DataAbertura,
                i.ComAjuste,
                i.PorProduto,
                NomesClienteAgrupado = e.Cliente(i.IdCliente).Nome,
                ListaCliente = new[] { new { i.IdCliente, NomeCliente = e.Cliente(i.IdCliente).Nome } },
            }).ToList());

            app.Get(e, "InventarioGalrivan/ListaEnderecamentoPendentes", c =>
                (Inv(c)?.Posicoes ?? new List<PosicaoInventario>()).Where(p => !p.Finalizada).Select(p => new
                {
                    p.IdPosicao,
                    Endereco = e.Endereco(p.CodEndereco)?.Descricao ?? "",
                    p.DataHoraInicio,
                    IdEnderecamento = p.CodEndereco,
                    p.Contagem,
                }).ToList());

            app.Get(e, "InventarioGalrivan/IniciarExecucaoEnderecamento", c =>
            {
                var p = Pos(c);
                if (p == null || p.Finalizada)
                    return "Posição indisponível nesse inventário.";
                if (p.DataHoraInicio != "" && p.CodUsuario != c.I("idUsuario"))
                    return "Esta posição já está sendo contada por outro usuário.";
                if (p.DataHoraInicio == "")
                {
                    p.DataHoraInicio = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
                    p.CodUsuario = c.I("idUsuario");
                    e.Log($"inventário: posição {p.IdPosicao} iniciada");
                }
                return "";
            });

            object ProdutoSimples(Produto p, string lote = "", string validade = "", bool contado = false) => new
            {
                Codigo = p.IdProduto,
                CodigoProduto = p.CodProduto,
                p.Descricao,
                UnidadeMedida = p.UnidadeMedida,
                Lote = lote,
                Validade = Data(validade),
                Contado = contado,
                EAN = string.Join(", ", p.CodigosBarras.Select(b => b.Codigo)),
                p.Referencia,
            };

            // Items to recount: what the book says is at the position, against what was counted there.
            app.Get(e, "InventarioGalrivan/ProdutoContagem", c =>
            {
                var p = Pos(c);
                if (p == null || p.Contagem < 2)
                    return new List<object>();
                return e.SaldosEm(p.CodEndereco).Where(s => e.Produto(s.IdProduto)?.IdCliente == c.I("idCliente"))
                    .Select(s => ProdutoSimples(e.Produto(s.IdProduto), s.Lote, s.Validade,
                        p.Contagens.Any(k => k.IdProduto == s.IdProduto && k.Lote == s.Lote && k.Validade == s.Validade))).ToList();
            });

            app.Get(e, "InventarioGalrivan/ListaTipoProdutoInventario", c =>
                (Inv(c)?.Produtos ?? new List<int>()).Select(id => e.Produto(id)).Where(p => p != null).Select(p => ProdutoSimples(p)).ToList());

            app.Get(e, "InventarioGalrivan/SalvarContagem", c =>
            {
                var inv = Inv(c);
                var p = Pos(c);
                var produto = e.Produto(c.I("idProduto"));
                var quantidade = c.D("quantidade");
                if (inv == null || p == null || p.DataHoraInicio == "" || p.Finalizada)
                    return "A contagem desta posição não foi iniciada ou já foi finalizada.";
                if (produto == null || produto.IdCliente != inv.IdCliente || (inv.PorProduto && !inv.Produtos.Contains(produto.IdProduto)))
                    return "Produto não pertence a este inventário.";
                if (produto.ControladoPorLote && c.Q("lote").Trim() == "")
                    return "O produto é controlado por lote: informe o lote.";
                if (quantidade < 0)
                    return "Quantidade inválida.";
                var k = new ContagemInventario { Codigo = e.NovoCodigo(), IdProduto = produto.IdProduto, Lote = c.Q("lote"), Validade = DataIso(c.Q("dataValidade")), Quantidade = quantidade, CodUsuario = c.I("idUsuario") };
                p.Contagens.Add(k);
                e.Log($"inventário: posição {p.IdPosicao}, contagem {k.Codigo} do produto {produto.CodProduto}: {quantidade}");
                return "";
            });

            app.Get(e, "InventarioGalrivan/ListaProdutoContado", c =>
                (Pos(c)?.Contagens ?? new List<ContagemInventario>()).Select(k =>
                {
                    var produto = e.Produto(k.IdProduto) ?? new Produto();
                    return new
                    {
                        Codigo = produto.IdProduto,
                        IdEntradaItem = k.Codigo,
                        CodigoProduto = produto.CodProduto,
                        produto.Descricao,
                        produto.UnidadeMedida,
                        k.Lote,
                        Validade = Data(k.Validade),
                        k.Quantidade,
                    };
                }).ToList());

            app.Get(e, "InventarioGalrivan/ExcluirProdutoContado", c =>
            {
                var p = e.Inventarios.SelectMany(i => i.Posicoes).FirstOrDefault(x => !x.Finalizada && x.Contagens.Any(k => k.Codigo == c.I("idPosicaoContGalrivan")));
                if (p == null)
                    return false;
                p.Contagens.RemoveAll(k => k.Codigo == c.I("idPosicaoContGalrivan"));
                e.Log($"inventário: contagem {c.I("idPosicaoContGalrivan")} excluída");
                return true;
            });

            app.Get(e, "InventarioGalrivan/FinalizarExecucaoEnderecamento", c =>
            {
                var p = Pos(c);
                if (p == null || p.DataHoraInicio == "")
                    return "A contagem desta posição não foi iniciada.";
                if (p.Finalizada)
                    return "A contagem desta posição já foi finalizada.";
                p.Finalizada = true;
                e.Log($"inventário: posição {p.IdPosicao} finalizada");
                return "";
            });

            app.Get(e, "InventarioGalrivan/VerificaPreSaidaPendente", c =>
                e.SaldosEm(c.L("idEndereco"), c.I("idProduto")).Any(s => e.Reservado(s) > 0));

            app.Get(e, "InventarioGalrivan/VerificaSaldoItemEnderecoLoteValidade", c =>
                e.SaldosEm(c.L("idEndereco"), c.I("idProduto")).Where(s => s.Lote.Equals(c.Q("lote"), StringComparison.OrdinalIgnoreCase) && s.Validade == DataIso(c.Q("validade"))).Sum(s => s.Quantidade));

            app.Post(e, "InventarioGalrivan/AdicionarProdutoForcado", c =>
            {
                var inv = Inv(c);
                var item = c.Corpo<JsonElement>();
                long endereco = item.GetProperty("CodEnderecamento").GetInt64();
                var p = inv?.Posicoes.FirstOrDefault(x => x.CodEndereco == endereco && !x.Finalizada);
                if (p == null)
                    return "Posição indisponível nesse inventário.";
                var quantidade = item.GetProperty(p.Contagem >= 3 ? "Quantidade3Contagem" : "Quantidade2Contagem").GetDecimal();
                var k = new ContagemInventario
                {
                    Codigo = e.NovoCodigo(),
                    IdProduto = item.GetProperty("IdProduto").GetInt32(),
                    Lote = item.GetProperty("Lote").GetString() ?? "",
                    Validade = DataIso(item.GetProperty("Validade").GetString()),
                    Quantidade = quantidade,
                    CodUsuario = c.I("idUsuario"),
                    Forcado = true,
                };
                p.Contagens.Add(k);
                e.Log($"inventário: posição {p.IdPosicao}, produto {k.IdProduto} incluído forçado: {quantidade}");
                return "";
            });
        }
    }
}
