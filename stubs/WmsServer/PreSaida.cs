namespace WmsServer
{
    public static partial class Rotas
    {
        static object PreSaidaJson(Estado e, PreSaida p) => new
        {
            p.SaidaCodigo,
            p.IdCliente,
            Cliente = e.Cliente(p.IdCliente).Nome,
            p.Nf,
            p.Pedido,
            p.DataSaida,
            p.Status,
            p.ComSeparacao,
            p.ComConferenciaCega,
            p.ComExpedicao,
            p.EtiquetaPallet,
            TipoPedido = "",
        };

        /// <summary>Picked (or counted) quantity per product, lot and expiry.</summary>
        static Dictionary<(int, string, string), decimal> Somas(IEnumerable<Separacao> registros)
            => registros.GroupBy(r => (r.IdProduto, LoteNormal(r.Lote), r.Validade)).ToDictionary(g => g.Key, g => g.Sum(r => r.Quantidade));

        static bool Diverge(Dictionary<(int, string, string), decimal> a, Dictionary<(int, string, string), decimal> b)
            => a.Keys.Union(b.Keys).Any(k => a.GetValueOrDefault(k) != b.GetValueOrDefault(k));

        /// <summary>The order's volumes, numbered 1/N to N/N.</summary>
        static void CriarVolumes(Estado e, PreSaida p, int quantidade)
        {
            p.QtdVolumes = quantidade;
            for (int i = 1; i <= quantidade; i++)
            {
                var v = new Volume { Id = e.NovoCodigo(), SaidaCodigo = p.SaidaCodigo, IdCliente = p.IdCliente, NumeroVolume = i, QuantidadeVolume = quantidade, NumeroNfe = p.Nf, Pedido = p.Pedido };
                e.Volumes.Add(v);
                e.Log($"pré-saída {p.SaidaCodigo}: volume {v.Id} ({i}/{quantidade})");
            }
        }

        static void PreSaida(WebApplication app, Estado e)
        {
            PreSaida Pre(HttpContext c, string nome = "codPreSaida") => e.PreSaidas.FirstOrDefault(p => p.SaidaCodigo == c.I(nome));
            PreSaida PorPallet(string pallet) => e.PreSaidas.FirstOrDefault(p => p.Pallets.Any(x => x.Identificador == pallet));
            string Nome(int codUsuario) => e.Usuarios.FirstOrDefault(u => u.CodUsuario == codUsuario)?.Nome ?? "";

            // ---- Separação

            app.Get(e, "PreSaidaGalrivan/ListaPreSaidaPendenteSepacao", c =>
                e.PreSaidas.Where(p => p.ComSeparacao && (p.Status == "Aguardando Separação" || p.Status == "Em Separação") && !p.ShelfLifePendente
                        && (c.I("idPreSaida") == 0 || p.SaidaCodigo == c.I("idPreSaida"))
                        && (c.I("codUsuario") == 0 || p.UsuarioSeparacao == c.I("codUsuario")))
                    .Select(p => PreSaidaJson(e, p)).ToList());

            bool Permitir(PreSaida p, int usuario, Func<PreSaida, int> atual, Action<PreSaida> definir)
            {
                if (p == null)
                    return true;
                if (atual(p) == 0)
                    definir(p);
                return atual(p) == usuario;
            }

            app.Get(e, "PreSaidaGalrivan/PermitirUsuarioSeparacao", c =>
                Permitir(Pre(c), c.I("codUsuario"), p => p.UsuarioSeparacao, p => p.UsuarioSeparacao = c.I("codUsuario")));
            app.Get(e, "PreSaidaGalrivan/VerificarAprovacaoShelfLifePreSaida", c => Pre(c)?.ShelfLifePendente ?? false);
            app.Get(e, "PreSaidaGalrivan/VerificaTipoEntrada", c => Pre(c)?.SaidaTotalNfEntrada ?? false);

            List<object> ItensPallet(PreSaida p) => p.ItensPallet.Select(i =>
            {
                var produto = e.Produto(i.IdProduto) ?? new Produto();
                return (object)new
                {
                    IdPreSaida = p.SaidaCodigo,
                    i.IdItem,
                    i.CodigoBarrasPallet,
                    i.IdProduto,
                    ProdutoCodigo = produto.CodProduto,
                    ProdutoDescricao = produto.Descricao,
                    i.Qtd,
                    i.Separado,
                    i.DataValidade,
                    i.Lote,
                    EAN = produto.CodigosBarras.FirstOrDefault()?.Codigo ?? "",
                    IdEnderecamento = (int)i.IdEnderecamento,
                };
            }).ToList();

            app.Get(e, "PreSaidaGalrivan/DetalhePreSaidaIdentPalletEntrada", c =>
            {
                var p = Pre(c, "idPreSaida");
                if (p == null)
                    return new { SaidaCodigo = 0, Pedido = "", DataSaida = DateTime.Today.ToString("yyyy-MM-dd"), Itens = new List<object>() };
                return new { p.SaidaCodigo, p.IdCliente, Cliente = e.Cliente(p.IdCliente).Nome, p.Nf, p.Pedido, p.DataSaida, p.Status, Itens = ItensPallet(p) };
            });

            app.Get(e, "PreSaidaGalrivan/ListaItensPreSaida", c => Pre(c, "idPreSaida") is PreSaida p ? ItensPallet(p) : new List<object>());

            app.Get(e, "PreSaidaGalrivan/VerificaStatusSeparacao", c => Pre(c)?.Status ?? "");

            app.Get(e, "PreSaidaGalrivan/ListaPreSaidaProdutoSeparacao", c =>
            {
                var p = Pre(c);
                if (p == null)
                    return new List<object>();
                var separado = Somas(p.Separacoes);
                return p.Itens.Select(i =>
                {
                    var produto = e.Produto(i.IdProduto) ?? new Produto();
                    var endereco = e.Endereco(i.CodEndereco);
                    return (object)new
                    {
                        i.IdPreSaidaItem,
                        produto.IdProduto,
                        produto.CodProduto,
                        DescricaoProduto = produto.Descricao,
                        UnidadeMedidaPrincipal = produto.UnidadeMedida,
                        QuantidadePreSaida = i.Quantidade,
                        QuantidadeConferida = separado.GetValueOrDefault((i.IdProduto, LoteNormal(i.Lote), i.Validade)),
                        Ean = string.Join(",", produto.CodigosBarras.Select(b => b.Codigo)),
                        produto.Referencia,
                        CodEnderecamento = (int)i.CodEndereco,
                        Endereco = endereco?.Descricao ?? "",
                        i.Lote,
                        Validade = Data(i.Validade),
                        AguardandoReabastecimentoPicking = i.Reabastecimento,
                        CodEnderecamentoPicking = 0,
                        EanEtiquetaProduto = produto.CodigosBarras.FirstOrDefault()?.Codigo ?? "",
                        PalletsSeparacao = string.Join(",", p.Separacoes.Where(s => s.IdProduto == i.IdProduto && s.Pallet != "").Select(s => s.Pallet).Distinct()),
                        UsuarioConferencia = "",
                        DataHoraConferencia = "",
                        produto.TipoEtiquetaPadrao,
                        Fornecedor = "",
                        Embalagem = "",
                    };
                }).ToList();
            });

            app.Get(e, "PreSaidaGalrivan/IniciarSeparacaoProdutoPicking", c =>
            {
                var item = e.PreSaidas.SelectMany(p => p.Itens).FirstOrDefault(i => i.IdPreSaidaItem == c.I("idPreSaidaItem"));
                var saldo = item == null ? null : e.Saldos.FirstOrDefault(s => s.IdProduto == item.IdProduto && s.Quantidade > 0 && (e.Endereco(s.CodEndereco)?.Picking ?? false));
                if (saldo == null)
                    return false;
                item.CodEndereco = saldo.CodEndereco;
                return true;
            });

            app.Get(e, "PreSaidaGalrivan/VerificaEstouroProdutoSeparacao", c =>
            {
                var p = Pre(c, "idPreSaida");
                if (p == null)
                    return true;
                var chave = (c.I("idProduto"), LoteNormal(c.Q("lote")), DataIso(c.Q("validade")));
                var pedido = p.Itens.Where(i => (i.IdProduto, LoteNormal(i.Lote), i.Validade) == chave).Sum(i => i.Quantidade);
                return Somas(p.Separacoes).GetValueOrDefault(chave) + c.D("quantidade") > pedido;
            });

            app.Get(e, "PreSaidaGalrivan/InsereSeparacaoProduto", c =>
            {
                var p = Pre(c);
                object Erro(string texto) => new { Sucesso = false, Mensagem = texto, Dados = (object)null, OcorreuExcecao = true };
                if (p == null)
                    return Erro("Pré-saída não encontrada.");
                if (p.SaidaTotalNfEntrada)
                {
                    // A whole inbound pallet is picked at once: every item on it.
                    var doPallet = p.ItensPallet.Where(i => i.CodigoBarrasPallet == c.Q("identificadorPallet")).ToList();
                    if (doPallet.Count == 0 || doPallet.All(i => i.Separado))
                        return Erro("O pallet não pertence a esta pré-saída ou já foi separado.");
                    foreach (var i in doPallet)
                    {
                        i.Separado = true;
                        e.Movimentar(i.IdEnderecamento, i.IdProduto, i.Lote, i.DataValidade, -i.Qtd);
                        p.Separacoes.Add(new Separacao { Id = e.NovoCodigo(), IdProduto = i.IdProduto, Lote = i.Lote, Validade = i.DataValidade, Quantidade = i.Qtd, Pallet = i.CodigoBarrasPallet, CodEndereco = i.IdEnderecamento, CodUsuario = c.I("codUsuario"), DataHora = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") });
                    }
                    p.Status = "Em Separação";
                    e.Log($"pré-saída {p.SaidaCodigo}: pallet {c.Q("identificadorPallet")} separado");
                    return Resposta(true);
                }
                var validade = DataIso(c.Q("validade"));
                var quantidade = c.D("quantidade");
                var item = p.Itens.FirstOrDefault(i => i.IdProduto == c.I("idProduto") && LoteNormal(i.Lote) == LoteNormal(c.Q("lote")) && i.Validade == validade && i.CodEndereco == c.L("idEnderecamento"));
                if (item == null)
                    return Erro("Produto, lote e endereço não pertencem a esta pré-saída.");
                var chave = (item.IdProduto, LoteNormal(item.Lote), item.Validade);
                if (quantidade <= 0 || Somas(p.Separacoes).GetValueOrDefault(chave) + quantidade > p.Itens.Where(i => (i.IdProduto, LoteNormal(i.Lote), i.Validade) == chave).Sum(i => i.Quantidade))
                    return Erro("Estouro da quantidade identificado.");
                var saldo = e.SaldosEm(item.CodEndereco, item.IdProduto).FirstOrDefault(s => LoteNormal(s.Lote) == LoteNormal(item.Lote) && s.Validade == item.Validade);
                if (saldo == null || saldo.Quantidade < quantidade)
                    return Erro("Saldo insuficiente no endereço.");
                e.Movimentar(item.CodEndereco, item.IdProduto, saldo.Lote, saldo.Validade, -quantidade);
                var pallet = c.Q("identificadorPallet");
                p.Separacoes.Add(new Separacao { Id = e.NovoCodigo(), IdProduto = item.IdProduto, Ean = c.Q("ean"), Lote = saldo.Lote, Validade = saldo.Validade, Quantidade = quantidade, Pallet = pallet, CodEndereco = item.CodEndereco, CodUsuario = c.I("codUsuario"), DataHora = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") });
                if (pallet != "" && !p.Pallets.Any(x => x.Identificador == pallet))
                    p.Pallets.Add(new PalletSaida { Identificador = pallet });
                p.Status = "Em Separação";
                e.Log($"pré-saída {p.SaidaCodigo}: separados {quantidade} do produto {item.IdProduto}" + (pallet != "" ? " no pallet " + pallet : ""));
                return Resposta(true);
            });

            app.Get(e, "PreSaidaGalrivan/ListaPreSaidaProdutoSeparado", c =>
                (Pre(c)?.Separacoes ?? new List<Separacao>()).Select(s =>
                {
                    var produto = e.Produto(s.IdProduto) ?? new Produto();
                    return new
                    {
                        IdProduto = s.Id,
                        Endereco = e.Endereco(s.CodEndereco)?.Descricao ?? "",
                        produto.CodProduto,
                        DescricaoProduto = produto.Descricao,
                        QuantidadeConferida = s.Quantidade,
                        s.Lote,
                        Validade = Data(s.Validade),
                        UsuarioConferencia = Nome(s.CodUsuario),
                        DataHoraConferencia = s.DataHora,
                        PalletsSeparacao = s.Pallet,
                        Ean = s.Ean,
                        Referencia = "",
                        AguardandoReabastecimentoPicking = "",
                    };
                }).ToList());

            app.Get(e, "PreSaidaGalrivan/ExcluirProdutoSeparado", c =>
            {
                var p = e.PreSaidas.FirstOrDefault(x => x.Separacoes.Any(s => s.Id == c.I("codPreSaidaProdSeparacao")));
                if (p == null || p.Status != "Em Separação")
                    return false;
                var s = p.Separacoes.First(x => x.Id == c.I("codPreSaidaProdSeparacao"));
                p.Separacoes.Remove(s);
                e.Movimentar(s.CodEndereco, s.IdProduto, s.Lote, s.Validade, s.Quantidade);
                e.Log($"pré-saída {p.SaidaCodigo}: separação {s.Id} excluída");
                return true;
            });

            app.Get(e, "PreSaidaGalrivan/PermitirUsuarioFinalizarSeparacao", c =>
            {
                var p = Pre(c);
                if (p == null)
                    return "Pré-saída não encontrada.";
                return p.UsuarioSeparacao == 0 || p.UsuarioSeparacao == c.I("codUsuario") ? "" : "Somente o separador principal pode finalizar a separação.";
            });

            app.Get(e, "PreSaidaGalrivan/VerificaDivergenciaSaldoSeparacaoXPreSaida", c =>
            {
                var p = Pre(c, "idPreSaida");
                if (p == null)
                    return true;
                var pedido = p.Itens.GroupBy(i => (i.IdProduto, LoteNormal(i.Lote), i.Validade)).ToDictionary(g => g.Key, g => g.Sum(i => i.Quantidade));
                return Diverge(pedido, Somas(p.Separacoes));
            });

            app.Get(e, "PreSaidaGalrivan/FinalizarSeparacao", c =>
            {
                var p = Pre(c);
                if (p == null || p.Status != "Em Separação")
                    return "A pré-saída não está em separação.";
                if (p.Separacoes.Count == 0)
                    return "Nenhum produto foi separado.";
                p.Status = p.ComConferenciaCega ? "Aguardando Conferência" : p.ComExpedicao ? "Aguardando Expedição" : "Concluído";
                foreach (var pallet in p.Pallets)
                    pallet.Situacao = "AGUARDANDO CONFERÊNCIA";
                if (c.I("qtdVolumes") > 0)
                    CriarVolumes(e, p, c.I("qtdVolumes"));
                e.Log($"pré-saída {p.SaidaCodigo}: separação finalizada ({p.Status})");
                return "";
            });

            // ---- Pallets

            app.Get(e, "PalletPreSaida/FinalizacaoPalletHabilitada", c => Pre(c)?.FinalizacaoPalletHabilitada ?? false);

            app.Get(e, "PalletPreSaida/PermitirUtilizarPalletSeparacao", c =>
            {
                var dono = PorPallet(c.Q("identificador"));
                if (dono != null && dono.SaidaCodigo != c.I("codPresaida"))
                    return "Este pallet pertence a outra pré-saída.";
                if (dono != null && dono.Pallets.First(x => x.Identificador == c.Q("identificador")).SeparacaoFechada)
                    return "Este pallet já foi finalizado.";
                return "";
            });

            app.Get(e, "PalletPreSaida/FinalizarPalletSeparacao", c =>
            {
                var p = PorPallet(c.Q("identificadorPallet"));
                if (p == null)
                    return "Nenhum produto foi separado neste pallet.";
                p.Pallets.First(x => x.Identificador == c.Q("identificadorPallet")).SeparacaoFechada = true;
                e.Log($"pré-saída {p.SaidaCodigo}: pallet {c.Q("identificadorPallet")} fechado");
                return "";
            });

            // ---- Conferência cega

            app.Get(e, "PreSaidaGalrivan/ListaPreSaidaPendenteConferenciaCega", c =>
                e.PreSaidas.Where(p => p.ComConferenciaCega && (p.Status == "Aguardando Conferência" || p.Status == "Em Conferência"))
                    .Select(p => PreSaidaJson(e, p)).ToList());

            app.Get(e, "PreSaidaGalrivan/PermitirUsuarioConferenciaCega", c =>
                Permitir(Pre(c), c.I("codUsuario"), p => p.UsuarioConferencia, p => p.UsuarioConferencia = c.I("codUsuario")));

            app.Get(e, "PreSaidaGalrivan/ListaPreSaidaProdutoConferenciaCega", c =>
            {
                var p = Pre(c);
                if (p == null)
                    return new List<object>();
                return p.Separacoes.GroupBy(s => (s.IdProduto, s.Lote, s.Validade)).Select(g =>
                {
                    var produto = e.Produto(g.Key.IdProduto) ?? new Produto();
                    return (object)new
                    {
                        IdPreSaidaItem = 0,
                        produto.IdProduto,
                        produto.CodProduto,
                        DescricaoProduto = produto.Descricao,
                        UnidadeMedidaPrincipal = produto.UnidadeMedida,
                        QuantidadePreSaida = g.Sum(s => s.Quantidade),
                        QuantidadeConferida = p.Conferencias.Where(k => k.IdProduto == g.Key.IdProduto && LoteNormal(k.Lote) == LoteNormal(g.Key.Lote) && k.Validade == g.Key.Validade).Sum(k => k.Quantidade),
                        Ean = string.Join(",", produto.CodigosBarras.Select(b => b.Codigo)),
                        produto.Referencia,
                        g.Key.Lote,
                        Validade = Data(g.Key.Validade),
                        PalletsSeparacao = string.Join(",", g.Select(s => s.Pallet).Where(x => x != "").Distinct()),
                        AguardandoReabastecimentoPicking = "",
                        Endereco = "",
                        UsuarioConferencia = "",
                        DataHoraConferencia = "",
                    };
                }).ToList();
            });

            // What was picked onto a pallet (or onto the whole order) and how much of it has been counted.
            List<object> ProdutosPallet(PreSaida p, string pallet)
                => p.Separacoes.Where(s => pallet == "" || s.Pallet == pallet).GroupBy(s => (s.IdProduto, s.Lote, s.Validade)).Select(g =>
                {
                    var produto = e.Produto(g.Key.IdProduto) ?? new Produto();
                    return (object)new
                    {
                        produto.IdProduto,
                        produto.CodProduto,
                        DescricaoProduto = produto.Descricao,
                        UnidadeMedidaPrincipal = produto.UnidadeMedida,
                        QuantidadePreSaida = g.Sum(s => s.Quantidade),
                        QuantidadeConferida = p.Conferencias.Where(k => (pallet == "" || k.Pallet == pallet) && k.IdProduto == g.Key.IdProduto && LoteNormal(k.Lote) == LoteNormal(g.Key.Lote) && k.Validade == g.Key.Validade).Sum(k => k.Quantidade),
                        Ean = string.Join(",", produto.CodigosBarras.Select(b => b.Codigo)),
                        produto.Referencia,
                        g.Key.Lote,
                        Validade = Data(g.Key.Validade),
                        PalletsSeparacao = pallet,
                        AguardandoReabastecimentoPicking = "",
                        Endereco = "",
                        UsuarioConferencia = "",
                        DataHoraConferencia = "",
                    };
                }).ToList();

            app.Get(e, "PalletPreSaida/ListaProdutosPalletConferencia", c =>
            {
                var pallet = c.Q("identificadorPallet");
                // Without a pallet the order is the one the user is checking.
                var p = pallet != "" ? PorPallet(pallet) : e.PreSaidas.FirstOrDefault(x => x.Status == "Em Conferência" && x.UsuarioConferencia == c.I("idUserAuto"))
                    ?? e.PreSaidas.FirstOrDefault(x => x.Status == "Aguardando Conferência" && x.UsuarioConferencia == c.I("idUserAuto"));
                return Resposta(true, "", p == null ? new List<object>() : ProdutosPallet(p, pallet));
            });

            app.Get(e, "PreSaidaGalrivan/InsereConferenciaProduto", c =>
            {
                var p = Pre(c);
                var quantidade = c.D("quantidade");
                if (p == null || !(p.Status == "Aguardando Conferência" || p.Status == "Em Conferência") || quantidade <= 0)
                    return false;
                var k = new Separacao { Id = e.NovoCodigo(), IdProduto = c.I("idProduto"), Ean = c.Q("ean"), Lote = c.Q("lote"), Validade = DataIso(c.Q("validade")), Quantidade = quantidade, Pallet = c.Q("identificadorPallet"), CodUsuario = c.I("codUsuario"), DataHora = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") };
                p.Conferencias.Add(k);
                p.Status = "Em Conferência";
                var pallet = p.Pallets.FirstOrDefault(x => x.Identificador == k.Pallet);
                if (pallet != null)
                    pallet.Situacao = "EM CONFERÊNCIA";
                e.Log($"pré-saída {p.SaidaCodigo}: conferência {k.Id} do produto {k.IdProduto}: {quantidade}");
                return true;
            });

            app.Get(e, "PreSaidaGalrivan/ListarConferenciasFeitas", c =>
                (Pre(c)?.Conferencias ?? new List<Separacao>()).Where(k => c.Q("identPallet") == "" || k.Pallet == c.Q("identPallet")).Select(k =>
                {
                    var produto = e.Produto(k.IdProduto) ?? new Produto();
                    return new
                    {
                        IdConferencia = k.Id,
                        IdPreSaidaItem = Pre(c).Itens.FirstOrDefault(i => i.IdProduto == k.IdProduto)?.IdPreSaidaItem ?? 0,
                        produto.IdProduto,
                        produto.CodProduto,
                        DescricaoProduto = produto.Descricao,
                        UnidadeMedidaPrincipal = produto.UnidadeMedida,
                        k.Ean,
                        k.Lote,
                        Validade = Data(k.Validade),
                        QuantidadeConferida = k.Quantidade,
                        DataHoraConferencia = k.DataHora,
                        UsuarioConferencia = Nome(k.CodUsuario),
                        PalletConferencia = k.Pallet,
                        ProdutoControladoPorLote = produto.ControladoPorLote,
                        ProdutoControladoPorValidade = produto.ControladoPorValidade,
                    };
                }).ToList());

            app.Get(e, "PreSaidaGalrivan/ExcluirConferencia", c =>
            {
                var p = e.PreSaidas.FirstOrDefault(x => x.Conferencias.Any(k => k.Id == c.I("idConferencia")));
                if (p == null)
                    return "Conferência não encontrada.";
                if (p.Status != "Em Conferência")
                    return "A conferência cega desta pré-saída já foi finalizada.";
                p.Conferencias.RemoveAll(k => k.Id == c.I("idConferencia"));
                e.Log($"pré-saída {p.SaidaCodigo}: conferência {c.I("idConferencia")} excluída");
                return "Conferência excluída com sucesso.";
            });

            app.Get(e, "PreSaidaGalrivan/VerificaDivergenciaConferenciaCega", c =>
            {
                var p = Pre(c);
                return p == null || Diverge(Somas(p.Separacoes), Somas(p.Conferencias));
            });

            app.Get(e, "PreSaidaGalrivan/FinalizarConferenciaCega", c =>
            {
                var p = Pre(c);
                if (p == null || p.Status != "Em Conferência")
                    return "A pré-saída não está em conferência.";
                if (Diverge(Somas(p.Separacoes), Somas(p.Conferencias)))
                    return "Há divergência entre o separado e o conferido.";
                p.Status = p.ComExpedicao ? "Aguardando Expedição" : "Concluído";
                if (c.I("qtdVolumes") > 0)
                    CriarVolumes(e, p, c.I("qtdVolumes"));
                e.Log($"pré-saída {p.SaidaCodigo}: conferência cega finalizada ({p.Status})");
                return "";
            });

            app.Get(e, "PreSaidaGalrivan/ListarPalletsComSeparacaoParaConferencia", c =>
                (Pre(c)?.Pallets ?? new List<PalletSaida>()).Select(x =>
                {
                    var p = Pre(c);
                    return new
                    {
                        IdentificadorPallet = x.Identificador,
                        QtdSeparada = p.Separacoes.Where(s => s.Pallet == x.Identificador).Sum(s => s.Quantidade),
                        QtdConferida = p.Conferencias.Where(k => k.Pallet == x.Identificador).Sum(k => k.Quantidade),
                        SituacaoConferencia = x.Situacao == "" ? "AGUARDANDO CONFERÊNCIA" : x.Situacao,
                    };
                }).ToList());

            app.Get(e, "PalletPreSaida/PermitirUtilizarPalletConferenciaCega", c =>
            {
                var dono = PorPallet(c.Q("identificador"));
                if (dono == null || dono.SaidaCodigo != c.I("codPreSaida"))
                    return "Este pallet não pertence a esta pré-saída.";
                var pallet = dono.Pallets.First(x => x.Identificador == c.Q("identificador"));
                if (pallet.Situacao == "CONFERIDO")
                    return "Este pallet já foi conferido.";
                if (pallet.Situacao == "COM DIVERGÊNCIA" && !c.B("recontagem"))
                    return "Este pallet está com divergência: use Recontar.";
                return "";
            });

            app.Get(e, "PalletPreSaida/FinalizarPalletConferencia", c =>
            {
                var identificador = c.Q("identificadorPallet");
                var p = PorPallet(identificador);
                if (p == null)
                    return "Pallet não encontrado.";
                var pallet = p.Pallets.First(x => x.Identificador == identificador);
                pallet.Situacao = Diverge(Somas(p.Separacoes.Where(s => s.Pallet == identificador)), Somas(p.Conferencias.Where(k => k.Pallet == identificador))) ? "COM DIVERGÊNCIA" : "CONFERIDO";
                e.Log($"pré-saída {p.SaidaCodigo}: pallet {identificador} {pallet.Situacao}");
                return "";
            });

            app.Get(e, "PalletPreSaida/ExcluirContagemProdutoDivergente", c =>
            {
                var identificador = c.Q("identificadorPallet");
                var p = PorPallet(identificador);
                if (p == null)
                    return Resposta(false, "Pallet não encontrado.");
                var separado = Somas(p.Separacoes.Where(s => s.Pallet == identificador));
                var contado = Somas(p.Conferencias.Where(k => k.Pallet == identificador));
                p.Conferencias.RemoveAll(k => k.Pallet == identificador && separado.GetValueOrDefault((k.IdProduto, LoteNormal(k.Lote), k.Validade)) != contado.GetValueOrDefault((k.IdProduto, LoteNormal(k.Lote), k.Validade)));
                p.Pallets.First(x => x.Identificador == identificador).Situacao = "EM CONFERÊNCIA";
                e.Log($"pré-saída {p.SaidaCodigo}: contagens divergentes do pallet {identificador} excluídas");
                return Resposta(true);
            });

            // The pre-entry the picked stock of an item came in with (by its stock row's NF).
            app.Get(e, "PreEntradaGalrivan/ObterIdEntradaVinculadaItemSaida", c =>
            {
                var item = e.PreSaidas.SelectMany(p => p.Itens).FirstOrDefault(i => i.IdPreSaidaItem == c.I("idPreSaidaItem"));
                var nf = item == null ? null : e.Saldos.FirstOrDefault(s => s.CodEndereco == item.CodEndereco && s.IdProduto == item.IdProduto)?.NfEntrada;
                return (e.PreEntradas.FirstOrDefault(p => nf != null && p.Nf == nf)?.EntradaCodigo ?? 0).ToString();
            });

            app.Get(e, "SuprimentoPicking/GeraRessuprimentoPickingAutomatico", c =>
            {
                var destino = e.Endereco(c.L("codGalpaoItemPicking"));
                var quantidade = c.D("quantidade");
                var lote = c.Q("loteFiltro");
                var origem = e.Saldos.FirstOrDefault(s => s.IdProduto == c.I("codProduto") && s.Quantidade >= quantidade && s.CodEndereco != destino?.Codigo
                    && !(e.Endereco(s.CodEndereco)?.Picking ?? true) && (lote == "" || LoteNormal(s.Lote) == LoteNormal(lote)));
                if (destino == null || origem == null)
                    return Resposta(false, "Não há saldo disponível para gerar o ressuprimento.");
                var tarefa = new Suprimento { Codigo = e.NovoCodigo(), CodCliente = c.I("codCliente"), IdProduto = origem.IdProduto, Lote = origem.Lote, DataValidade = origem.Validade, Quantidade = quantidade, CodEnderecoOrigem = origem.CodEndereco, CodEnderecoDestino = destino.Codigo };
                e.Suprimentos.Add(tarefa);
                e.Log($"ressuprimento {tarefa.Codigo} gerado do endereço {tarefa.CodEnderecoOrigem} para {tarefa.CodEnderecoDestino}");
                return Resposta(true, $"Ressuprimento {tarefa.Codigo:D6} gerado com sucesso.", tarefa.Codigo);
            });

            app.Get(e, "Enderecamento/ResolverReatribuirSaldoInexistente", c =>
            {
                var saldo = e.SaldosEm(c.L("codEnderecamento"), c.I("idProduto")).FirstOrDefault(s => LoteNormal(s.Lote) == LoteNormal(c.Q("lote")));
                if (saldo == null)
                    return Resposta(false, "Não há saldo deste produto e lote no endereço.");
                e.Movimentar(saldo.CodEndereco, saldo.IdProduto, saldo.Lote, saldo.Validade, -saldo.Quantidade);
                return Resposta(true, "Saldo inexistente zerado no endereço.");
            });

            // ---- Saída real and labels

            app.Get(e, "Saida/VerificarExigenciaConferenciaCega", c =>
            {
                var p = Pre(c, "idPreSaida");
                return Resposta(true, "", p != null && p.ComConferenciaCega && (p.Status == "Aguardando Conferência" || p.Status == "Em Conferência"));
            });

            app.Get(e, "Saida/GerarSaidaReal", c =>
            {
                var p = Pre(c, "idPreSaida");
                if (p == null || p.SaidaRealGerada)
                    return new { Sucesso = false, Mensagem = "Saída real já gerada ou pré-saída não encontrada.", Dados = (object)null, OcorreuExcecao = true };
                p.SaidaRealGerada = true;
                var id = e.NovoCodigo();
                e.Log($"pré-saída {p.SaidaCodigo}: saída real {id} gerada");
                return Resposta(true, "Saída real gerada", id);
            });

            app.Get(e, "ImpressoraEtiqueta/ImprimirEtiquetasExpedicaoGalrivan", c =>
            {
                var volumes = e.Volumes.Where(v => v.SaidaCodigo == c.I("codPreSaida")).ToList();
                if (volumes.Count == 0)
                    return "A pré-saída não possui volumes.";
                foreach (var v in volumes)
                {
                    var erro = e.Imprimir((ushort)c.I("idImpressora"), "volume", $"Pré-Saída {v.SaidaCodigo} | NF {v.NumeroNfe} | Pedido {v.Pedido} | Volume {v.NumeroVolume}/{v.QuantidadeVolume} | {v.Id}");
                    if (erro != "")
                        return erro;
                }
                return "";
            });

            app.Get(e, "ImpressoraEtiqueta/ImprimirEtiquetaPalletPreSaidaConferenciaCegaGalrivan", c =>
            {
                var p = Pre(c);
                if (p == null)
                    return "Pré-saída não encontrada.";
                var identificador = c.Q("identificador");
                if (identificador == "")
                {
                    identificador = $"{p.SaidaCodigo:D6}{p.Pallets.Count + 1:D6}";
                    p.Pallets.Add(new PalletSaida { Identificador = identificador });
                }
                return e.Imprimir((ushort)c.I("idImpressora"), "pallet de saída", $"Pré-Saída {p.SaidaCodigo} | {e.Cliente(p.IdCliente).Nome} | {identificador}");
            });
        }
    }
}
