namespace WmsServer
{
    public static partial class Rotas
    {
        /// <summary>A lot as the blind check compares it: upper-cased, without '-' and '/'.</summary>
        internal static string LoteNormal(string lote) => (lote ?? "").ToUpperInvariant().Replace("-", "").Replace("/", "").Trim();

        static object PreEntradaJson(Estado e, PreEntrada p) => new
        {
            p.EntradaCodigo,
            p.IdCliente,
            Cliente = e.Cliente(p.IdCliente).Nome,
            p.DataEntrada,
            p.Nf,
            p.NfFornecedor,
            NumeroNfFornecedor = p.NfFornecedor,
            p.Fornecedor,
            p.EtiquetaPallet,
            NotaRemessaNumero = 0,
            NotaRemessaSerie = 0,
        };

        /// <summary>What was counted and not yet stored, per product, lot, expiry and pallet.</summary>
        static List<(int IdProduto, string Lote, string Validade, string Pallet, decimal Resta)> AArmazenar(PreEntrada p, string pallet = null)
            => p.Conferencias
                .Where(k => pallet == null || k.Pallet == pallet)
                .GroupBy(k => (k.IdProduto, Lote: k.Lote, Validade: k.Validade, Pallet: k.Pallet))
                .Select(g => (g.Key.IdProduto, g.Key.Lote, g.Key.Validade, g.Key.Pallet,
                    Resta: g.Sum(k => k.Quantidade) - p.Armazenagens.Where(a => a.IdProduto == g.Key.IdProduto && a.Lote == g.Key.Lote && a.Validade == g.Key.Validade && a.Pallet == g.Key.Pallet).Sum(a => a.Quantidade)))
                .ToList();

        static void PreEntrada(WebApplication app, Estado e)
        {
            PreEntrada Pre(HttpContext c, string nome = "codPreEntrada") => e.PreEntradas.FirstOrDefault(p => p.EntradaCodigo == c.I(nome));

            app.Get(e, "PreEntradaGalrivan/ListaPreEntradaConferenciaCegaPendente", c =>
                e.PreEntradas.Where(p => !p.ConferenciaFinalizada && !p.AguardandoShelfLife).Select(p => PreEntradaJson(e, p)).ToList());

            app.Get(e, "PreEntradaGalrivan/ListaPreEntradaArmazenamentoPendente", c =>
                e.PreEntradas.Where(p => p.Conferencias.Count > 0 && !p.ArmazenamentoFinalizado).Select(p => PreEntradaJson(e, p)).ToList());

            app.Get(e, "PreEntradaGalrivan/Detalhe", c =>
            {
                var p = Pre(c);
                return p == null ? new { EntradaCodigo = 0 } : PreEntradaJson(e, p);
            });

            bool Permitir(HttpContext c, Func<PreEntrada, int> atual, Action<PreEntrada, int> definir)
            {
                var p = Pre(c);
                int usuario = c.I("codUsuario");
                if (p == null)
                    return false;
                if (atual(p) == 0)
                {
                    definir(p, usuario);
                    e.Log($"pré-entrada {p.EntradaCodigo}: usuário principal {usuario}");
                }
                return atual(p) == usuario;
            }

            app.Get(e, "PreEntradaGalrivan/PermitirUsuarioConferencia", c => Permitir(c, p => p.UsuarioConferencia, (p, u) => p.UsuarioConferencia = u));
            app.Get(e, "PreEntradaGalrivan/PermitirUsuarioArmazenamento", c => Permitir(c, p => p.UsuarioArmazenamento, (p, u) => p.UsuarioArmazenamento = u));
            app.Get(e, "PreEntradaGalrivan/VerificaUsuarioPrincipalConferencia", c => Pre(c)?.UsuarioConferencia ?? 0);
            app.Get(e, "PreEntradaGalrivan/VerificaUsuarioPrincipalArmazenamento", c => Pre(c)?.UsuarioArmazenamento ?? 0);
            app.Get(e, "PreEntradaGalrivan/VerificarAprovacaoShelfLifePreEntrada", c => Pre(c)?.AguardandoShelfLife ?? false);

            app.Get(e, "PreEntradaGalrivan/ListaPreEntradaProduto", c =>
            {
                var p = Pre(c);
                if (p == null)
                    return new List<object>();
                return p.Itens.GroupBy(i => i.IdProduto).Select(g =>
                {
                    var produto = e.Produto(g.Key) ?? new Produto();
                    return (object)new
                    {
                        produto.IdProduto,
                        produto.CodProduto,
                        DescricaoProduto = produto.Descricao,
                        UnidadeMedidaPrincipal = produto.UnidadeMedida,
                        QuantidadePreEntrada = g.Sum(i => i.Quantidade),
                        QuantidadeConferida = p.Conferencias.Where(k => k.IdProduto == g.Key).Sum(k => k.Quantidade),
                        Ean = produto.CodigosBarras.FirstOrDefault()?.Codigo ?? "",
                        ProdutoControladoPorLote = produto.ControladoPorLote,
                        ProdutoControladoPorValidade = produto.ControladoPorValidade,
                        UsuarioConferencia = "",
                        DataHoraConferencia = "",
                        Enderecamento = "",
                        Lote = "",
                    };
                }).ToList();
            });

            app.Get(e, "PreEntradaGalrivan/VerificaLoteExistenteConferenciaCega", c =>
                Pre(c)?.Itens.Any(i => i.IdProduto == c.I("idProduto") && LoteNormal(i.Lote) == LoteNormal(c.Q("lote"))) ?? false);

            app.Get(e, "PreEntradaGalrivan/SalvarPendencia", c =>
            {
                var p = Pre(c);
                if (p == null)
                    return false;
                p.Pendencias.Add(c.Q("descricao"));
                e.Log($"pré-entrada {p.EntradaCodigo}: pendência para o analista: {c.Q("descricao")}");
                return true;
            });

            app.Get(e, "PreEntradaGalrivan/InsereConferenciaProduto", c =>
            {
                var p = Pre(c);
                var quantidade = c.D("quantidade");
                if (p == null || p.ConferenciaFinalizada || quantidade <= 0 || !p.Itens.Any(i => i.IdProduto == c.I("idProduto")))
                    return false;
                var k = new Conferencia
                {
                    IdConferencia = e.NovoCodigo(),
                    IdProduto = c.I("idProduto"),
                    Ean = c.Q("ean"),
                    Quantidade = quantidade,
                    Lote = c.Q("lote"),
                    Validade = DataIso(c.Q("validade")),
                    CodUsuario = c.I("codUsuario"),
                    DataHora = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"),
                    Pallet = c.Q("identificadorPallet"),
                    PendenciaShelfLife = c.B("pendenciaShelfLife"),
                };
                p.Conferencias.Add(k);
                e.Log($"pré-entrada {p.EntradaCodigo}: conferência {k.IdConferencia} do produto {k.IdProduto}, {k.Quantidade}, lote '{k.Lote}', pallet '{k.Pallet}'");
                return true;
            });

            app.Get(e, "PreEntradaGalrivan/ListarConferenciasFeitas", c =>
            {
                var p = Pre(c);
                if (p == null)
                    return new List<object>();
                return p.Conferencias.Select(k =>
                {
                    var produto = e.Produto(k.IdProduto) ?? new Produto();
                    return (object)new
                    {
                        k.IdConferencia,
                        produto.IdProduto,
                        produto.CodProduto,
                        DescricaoProduto = produto.Descricao,
                        UnidadeMedidaPrincipal = produto.UnidadeMedida,
                        ProdutoControladoPorLote = produto.ControladoPorLote,
                        ProdutoControladoPorValidade = produto.ControladoPorValidade,
                        k.Ean,
                        k.Lote,
                        Validade = Data(k.Validade),
                        QuantidadeConferida = k.Quantidade,
                        DataHoraConferencia = k.DataHora,
                        UsuarioConferencia = e.Usuarios.FirstOrDefault(u => u.CodUsuario == k.CodUsuario)?.Nome ?? "",
                        PalletConferencia = k.Pallet,
                        produto.TipoEtiquetaPadrao,
                        Enderecamento = "",
                    };
                }).ToList();
            });

            app.Get(e, "PreEntradaGalrivan/ExcluirConferencia", c =>
            {
                var p = e.PreEntradas.FirstOrDefault(x => x.Conferencias.Any(k => k.IdConferencia == c.I("idConferencia")));
                if (p == null)
                    return "Conferência não encontrada.";
                if (p.ConferenciaFinalizada)
                    return "Não é possível excluir: a conferência cega já foi finalizada.";
                p.Conferencias.RemoveAll(k => k.IdConferencia == c.I("idConferencia"));
                e.Log($"pré-entrada {p.EntradaCodigo}: conferência {c.I("idConferencia")} excluída");
                return "Conferência excluída com sucesso.";
            });

            app.Get(e, "PreEntradaGalrivan/FinalizarConferenciaCegaPreEntrada", c =>
            {
                var p = Pre(c);
                if (p == null)
                    return "Pré-entrada não encontrada.";
                if (p.Conferencias.Count == 0)
                    return "Nenhum produto foi conferido.";
                var divergencias = new List<string>();
                foreach (var id in p.Itens.Select(i => i.IdProduto).Union(p.Conferencias.Select(k => k.IdProduto)).Distinct())
                {
                    decimal esperado = p.Itens.Where(i => i.IdProduto == id).Sum(i => i.Quantidade);
                    decimal conferido = p.Conferencias.Where(k => k.IdProduto == id).Sum(k => k.Quantidade);
                    if (esperado != conferido)
                    {
                        var produto = e.Produto(id) ?? new Produto();
                        divergencias.Add($"{produto.CodProduto} – {produto.Descricao}: esperado {esperado}, conferido {conferido}");
                    }
                }
                if (divergencias.Count > 0)
                    return "Divergência na conferência: " + string.Join("; ", divergencias);
                p.ConferenciaFinalizada = true;
                e.Log($"pré-entrada {p.EntradaCodigo}: conferência cega finalizada");
                return "";
            });

            app.Get(e, "PreEntradaGalrivan/VerificaConferenciaCegaFinalizada", c => Pre(c)?.ConferenciaFinalizada ?? false);

            app.Get(e, "PreEntradaGalrivan/VerificaIdentificadorPalletExistenteConferenciaCega", c =>
                Pre(c)?.Conferencias.Any(k => k.Pallet == c.Q("identificadorPallet")) ?? false);

            app.Get(e, "PreEntradaGalrivan/ListaPreEntradaProdutoArmazenamento", c =>
            {
                var p = Pre(c);
                if (p == null)
                    return new List<object>();
                var pallet = c.Q("identificadorPallet");
                var sugestoes = string.Join(",", e.Enderecos.Where(x => !x.Bloqueado && !x.Expedicao && (x.CodCliente == 0 || x.CodCliente == p.IdCliente)).Take(3)
                    .Select(x => $"{x.Codigo} – {x.Descricao}" + (x.Picking ? " [P]" : "")));
                return AArmazenar(p, pallet).Select(k =>
                {
                    var produto = e.Produto(k.IdProduto) ?? new Produto();
                    var armazenador = e.Usuarios.FirstOrDefault(u => u.CodUsuario == p.UsuarioArmazenamento)?.Nome ?? "";
                    return (object)new
                    {
                        produto.IdProduto,
                        produto.CodProduto,
                        DescricaoProduto = produto.Descricao,
                        UnidadeMedidaPrincipal = produto.UnidadeMedida,
                        Ean = produto.CodigosBarras.FirstOrDefault()?.Codigo ?? "",
                        k.Lote,
                        Validade = Data(k.Validade),
                        QuantidadePreEntrada = k.Resta,
                        ProdutoControladoPorLote = produto.ControladoPorLote,
                        ProdutoControladoPorValidade = produto.ControladoPorValidade,
                        Enderecamento = sugestoes,
                        UsuarioConferencia = k.Resta > 0 ? "" : armazenador,
                        DataHoraConferencia = "",
                        produto.TipoEtiquetaPadrao,
                    };
                }).ToList();
            });

            app.Get(e, "PreEntradaGalrivan/ListaPreEntradaProdutoLoteValidadeArmazenamento", c =>
            {
                var p = Pre(c);
                var produto = e.Produto(c.I("codProduto")) ?? new Produto();
                if (p == null)
                    return new List<object>();
                return AArmazenar(p).Where(k => k.IdProduto == produto.IdProduto && k.Resta > 0)
                    .Select(k => new { k.Lote, k.Validade }).Distinct()
                    .Select(k => (object)new
                    {
                        produto.IdProduto,
                        produto.CodProduto,
                        DescricaoProduto = produto.Descricao,
                        k.Lote,
                        Validade = Data(k.Validade),
                        ProdutoControladoPorLote = produto.ControladoPorLote,
                        ProdutoControladoPorValidade = produto.ControladoPorValidade,
                        UsuarioConferencia = "",
                        Enderecamento = "",
                    }).ToList();
            });

            decimal Disponivel(PreEntrada p, int idProduto, string lote, string validade, string pallet)
                => AArmazenar(p).Where(k => k.IdProduto == idProduto && LoteNormal(k.Lote) == LoteNormal(lote) && k.Validade == validade && (string.IsNullOrEmpty(pallet) || k.Pallet == pallet)).Sum(k => k.Resta);

            app.Get(e, "PreEntradaGalrivan/RetornaQuantidadeDisponivelArmazenamento", c =>
            {
                var p = Pre(c, "idPreEntrada");
                return p == null ? 0 : Disponivel(p, c.I("idProduto"), c.Q("lote"), DataIso(c.Q("validade")), c.Q("idEtiquetaPallet"));
            });

            string Armazenar(PreEntrada p, Endereco endereco, int idProduto, string lote, string validade, string pallet, decimal quantidade, int usuario)
            {
                // Takes the quantity from the counted keys that match, pallet by pallet.
                foreach (var k in AArmazenar(p).Where(k => k.IdProduto == idProduto && LoteNormal(k.Lote) == LoteNormal(lote) && k.Validade == validade && (string.IsNullOrEmpty(pallet) || k.Pallet == pallet) && k.Resta > 0))
                {
                    var parte = Math.Min(quantidade, k.Resta);
                    if (parte <= 0)
                        break;
                    p.Armazenagens.Add(new Armazenagem { IdProduto = idProduto, Lote = k.Lote, Validade = k.Validade, Pallet = k.Pallet, CodEndereco = endereco.Codigo, Quantidade = parte, CodUsuario = usuario });
                    e.Movimentar(endereco.Codigo, idProduto, k.Lote, k.Validade, parte, p.Nf);
                    quantidade -= parte;
                }
                if (p.UsuarioArmazenamento == 0)
                    p.UsuarioArmazenamento = usuario;
                e.Log($"pré-entrada {p.EntradaCodigo}: produto {idProduto} armazenado no endereço {endereco.Codigo}");
                return "";
            }

            string RecusaEndereco(Endereco endereco, PreEntrada p)
            {
                if (endereco == null)
                    return "Endereço não encontrado.";
                if (endereco.Bloqueado)
                    return "Endereço Bloqueado. Motivo: " + endereco.MotivoBloqueio;
                if (endereco.CodCliente > 0 && endereco.CodCliente != p.IdCliente && !endereco.ListaCodClienteCompartilhamento.Contains(p.IdCliente))
                    return "Este endereço pertence a outro cliente.";
                return null;
            }

            app.Get(e, "PreEntradaGalrivan/GravaArmazenamentoProdutoEntradaStr", c =>
            {
                var p = Pre(c);
                if (p == null)
                    return "Pré-entrada não encontrada.";
                var endereco = e.Endereco(c.L("idEnderecamento"));
                var recusa = RecusaEndereco(endereco, p);
                if (recusa != null)
                    return recusa;
                var quantidade = c.D("quantidade");
                var validade = DataIso(c.Q("dataValidade"));
                if (quantidade <= 0)
                    return "Informe uma quantidade maior que zero.";
                if (quantidade > Disponivel(p, c.I("idProduto"), c.Q("lote"), validade, c.Q("identificadorPallet")))
                    return "A quantidade informada ultrapassa a quantidade disponível para armazenamento deste produto";
                return Armazenar(p, endereco, c.I("idProduto"), c.Q("lote"), validade, c.Q("identificadorPallet"), quantidade, c.I("codUsuario"));
            });

            app.Get(e, "PreEntradaGalrivan/GravaArmazenamentoProdutoEntradaPorPalletStr", c =>
            {
                var p = Pre(c);
                if (p == null)
                    return "Pré-entrada não encontrada.";
                var endereco = e.Endereco(c.L("idEnderecamento"));
                var recusa = RecusaEndereco(endereco, p);
                if (recusa != null)
                    return recusa;
                var pallet = c.Q("identificadorPallet");
                var chaves = AArmazenar(p, pallet).Where(k => k.Resta > 0).ToList();
                if (chaves.Count == 0)
                    return "Não há saldo a armazenar para este pallet";
                foreach (var k in chaves)
                    Armazenar(p, endereco, k.IdProduto, k.Lote, k.Validade, pallet, k.Resta, c.I("codUsuario"));
                return "";
            });

            app.Get(e, "PreEntradaGalrivan/VerificaPendenciaArmazenamento", c => Pre(c) is PreEntrada p && AArmazenar(p).Any(k => k.Resta > 0));

            app.Get(e, "PreEntradaGalrivan/FinalizarArmazenamento", c =>
            {
                var p = Pre(c);
                if (p == null)
                    return "Pré-entrada não encontrada.";
                if (!p.ConferenciaFinalizada)
                    return "A conferência cega ainda não foi finalizada.";
                if (AArmazenar(p).Any(k => k.Resta > 0))
                    return "Ainda há produtos sem armazenar.";
                p.ArmazenamentoFinalizado = true;
                e.Log($"pré-entrada {p.EntradaCodigo}: armazenamento finalizado");
                return "";
            });

            app.Get(e, "EntradaMaterial/GerarEntradaReal", c =>
            {
                var p = Pre(c);
                if (p == null || !p.ArmazenamentoFinalizado)
                    return "O armazenamento da pré-entrada ainda não foi finalizado.";
                p.EntradaRealGerada = true;
                e.Log($"pré-entrada {p.EntradaCodigo}: entrada real gerada");
                return "";
            });

            app.Get(e, "ImpressoraEtiqueta/ImprimirEtiquetaPalletGalrivan", c =>
            {
                var p = Pre(c);
                if (p == null)
                    return "Pré-entrada não encontrada.";
                var identificador = c.Q("identificador");
                var novos = new List<string>();
                if (identificador != "")
                    novos.Add(identificador);
                else
                    for (int i = 0; i < c.I("qtdEtiquetas"); i++)
                    {
                        var id = $"{p.EntradaCodigo:D6}{p.Pallets.Count + 1:D6}";
                        p.Pallets.Add(id);
                        novos.Add(id);
                    }
                foreach (var id in novos)
                {
                    var erro = e.Imprimir((ushort)c.I("idImpressora"), "pallet " + c.Q("tamanhoEtiqueta"), $"Pré-Entrada {p.EntradaCodigo} | {c.Q("nomeCliente")} | {c.Q("nomeFornecedor")} | NF {c.Q("nf")} | {id}");
                    if (erro != "")
                        return erro;
                }
                return "";
            });
        }
    }
}
