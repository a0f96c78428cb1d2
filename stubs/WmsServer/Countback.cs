namespace WmsServer
{
    public static partial class Rotas
    {
        /// <summary>The client's PreEntradaProdutoGalrivan for a product, read through one of its barcodes.</summary>
        static object ProdutoJson(Estado e, Produto p, CodigoBarras cb = null, string lote = "", string validade = "")
        {
            cb ??= p.CodigosBarras.FirstOrDefault() ?? new CodigoBarras();
            var saldo = e.Saldos.FirstOrDefault(s => s.IdProduto == p.IdProduto && s.Quantidade > 0);
            if (p.PreencherDadosApp && lote == "" && validade == "" && saldo != null)
            {
                lote = saldo.Lote;
                validade = saldo.Validade;
            }
            return new
            {
                p.IdProduto,
                p.CodProduto,
                DescricaoProduto = p.Descricao,
                UnidadeMedidaPrincipal = p.UnidadeMedida,
                QuantidadeUnidadePrincipal = (double)cb.Quantidade,
                Ean = cb.Codigo,
                ProdutoControladoPorLote = p.ControladoPorLote,
                ProdutoControladoPorValidade = p.ControladoPorValidade,
                p.PreencherDadosApp,
                Lote = lote ?? "",
                Validade = Data(validade),
                cb.Fabricante,
                Fornecedor = cb.Fabricante,
                cb.Embalagem,
                p.CodCategoriaArmazenamento,
                p.Categoria,
                p.QuantidadeShelfLife,
                p.TipoEtiquetaPadrao,
                UsuarioConferencia = "",
                DataHoraConferencia = "",
                Enderecamento = "",
            };
        }

        /// <summary>A yyyy-MM-dd date as the client's DateTime (0001-01-01 when empty).</summary>
        static DateTime Data(string data) => DateTime.TryParse(data, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : DateTime.MinValue;

        /// <summary>A date the client sent (yyyy-MM-dd or dd/MM/yyyy) as yyyy-MM-dd, or "".</summary>
        static string DataIso(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return "";
            var formatos = new[] { "yyyy-MM-dd", "dd/MM/yyyy", "yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "M/d/yyyy h:mm:ss tt", "dd/MM/yyyy H:mm:ss" };
            if (DateTime.TryParseExact(texto.Trim(), formatos, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
                return d.Year <= 1 ? "" : d.ToString("yyyy-MM-dd");
            return "";
        }

        static string DataBr(string iso) => string.IsNullOrEmpty(iso) ? "" : DateTime.Parse(iso, System.Globalization.CultureInfo.InvariantCulture).ToString("dd/MM/yyyy");

        static void Countback(WebApplication app, Estado e)
        {
            app.Get(e, "Countback/BuscaCountbackPendente", c =>
            {
                var cb = e.Countbacks.FirstOrDefault(x => x.CodUsuario == c.I("idUsuario") && !x.Finalizado);
                if (cb == null)
                    return new { Codigo = 0 };
                var produto = e.Produto(cb.CodProduto) ?? new Produto();
                var saldos = e.SaldosEm(cb.CodEndereco, cb.CodProduto).ToList();
                return new
                {
                    cb.Codigo,
                    cb.CodUsuario,
                    cb.CodCliente,
                    NomeCliente = e.Cliente(cb.CodCliente).Nome,
                    cb.CodProduto,
                    DescricaoProduto = produto.Descricao,
                    UnidadeMedidaProduto = produto.UnidadeMedida,
                    Lotes = string.Join(", ", saldos.Select(s => s.Lote).Where(l => l != "").Distinct()),
                    Validades = string.Join(", ", saldos.Select(s => DataBr(s.Validade)).Where(v => v != "").Distinct()),
                    ListaEan = string.Join(", ", produto.CodigosBarras.Select(b => b.Codigo)),
                    cb.Origem,
                    CodEndereco = (int)cb.CodEndereco,
                    Enderecamento = e.Endereco(cb.CodEndereco) ?? new Endereco(),
                    SaldoSistema = saldos.Sum(s => s.Quantidade),
                };
            });

            app.Get(e, "Countback/BuscaCountbackContagens", c =>
                e.Countbacks.FirstOrDefault(x => x.Codigo == c.I("idCountback"))?.Contagens ?? new List<CountbackContagem>());

            app.Get(e, "Countback/AdicionarContagem", c =>
            {
                var cb = e.Countbacks.FirstOrDefault(x => x.Codigo == c.I("idCountback") && !x.Finalizado);
                if (cb == null)
                    return false;
                var contagem = new CountbackContagem
                {
                    Codigo = e.NovoCodigo(),
                    CodigoCountback = cb.Codigo,
                    DataHoraContagem = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"),
                    QtdContado = c.D("qtdContado"),
                    Lote = c.Q("lote"),
                    DataValidade = DataIso(c.Q("dataValidade")),
                };
                cb.Contagens.Add(contagem);
                e.Log($"countback {cb.Codigo}: contagem {contagem.Codigo} de {contagem.QtdContado}");
                return true;
            });

            app.Get(e, "Countback/ExcluirContagem", c =>
            {
                var cb = e.Countbacks.FirstOrDefault(x => !x.Finalizado && x.Contagens.Any(k => k.Codigo == c.I("idCountbackContagem")));
                if (cb == null)
                    return false;
                cb.Contagens.RemoveAll(k => k.Codigo == c.I("idCountbackContagem"));
                e.Log($"countback {cb.Codigo}: contagem {c.I("idCountbackContagem")} excluída");
                return true;
            });

            app.Get(e, "Countback/ValidarContagem", c =>
            {
                var cb = e.Countbacks.FirstOrDefault(x => x.Codigo == c.I("idCountback"));
                return cb != null && cb.Contagens.Sum(k => k.QtdContado) == e.SaldosEm(cb.CodEndereco, cb.CodProduto).Sum(s => s.Quantidade);
            });

            app.Get(e, "Countback/Finalizar", c =>
            {
                var cb = e.Countbacks.FirstOrDefault(x => x.Codigo == c.I("idCountback") && !x.Finalizado);
                if (cb == null)
                    return false;
                cb.Finalizado = true;
                cb.Divergencia = c.B("divergencia");
                e.Log($"countback {cb.Codigo} finalizado, divergência={cb.Divergencia}");
                return true;
            });

            app.Get(e, "Enderecamento/Detalhe", c => e.Endereco(c.L("codEnderecamento")) ?? new Endereco());

            app.Get(e, "Enderecamento/DetalhePorCodigoBarras", c =>
                e.Enderecos.FirstOrDefault(x => x.CodigoBarras == c.Q("codigoBarras").Trim()) ?? new Endereco());

            app.Get(e, "PreEntradaGalrivan/DetalhePorCodigoBarras", c =>
            {
                var codigo = c.Q("codigoBarrasEanDun14").Trim();
                int idCliente = c.I("idCliente"), idProduto = c.I("idProduto");
                if (codigo == "" && idProduto > 0)
                {
                    var porId = e.Produto(idProduto);
                    return porId == null ? new { IdProduto = 0 } : ProdutoJson(e, porId);
                }
                var achados = e.Produtos
                    .Where(p => idCliente == 0 || p.IdCliente == idCliente)
                    .SelectMany(p => p.CodigosBarras.Where(b => b.Codigo == codigo).Select(b => (p, b)))
                    .ToList();
                if (achados.Select(a => a.p.IdProduto).Distinct().Count() > 1)
                    return "Analise: Inconsistência de EAN. O código " + codigo + " pertence a mais de um produto: " + string.Join(", ", achados.Select(a => a.p.CodProduto));
                return achados.Count == 0 ? new { IdProduto = 0 } : ProdutoJson(e, achados[0].p, achados[0].b);
            });
        }
    }
}
