namespace WmsServer
{
    public static partial class Rotas
    {
        /// <summary>The client's Produto for a stock row.</summary>
        static object SaldoJson(Estado e, Saldo s)
        {
            var p = e.Produto(s.IdProduto) ?? new Produto();
            var end = e.Endereco(s.CodEndereco) ?? new Endereco();
            return new
            {
                Codigo = p.IdProduto,
                CodigoProduto = p.CodProduto,
                p.Descricao,
                EAN = string.Join(", ", p.CodigosBarras.Select(b => b.Codigo)),
                UnidadeMedida = p.UnidadeMedida,
                s.Lote,
                Validade = Data(s.Validade),
                Quantidade = s.Quantidade,
                QuantidadePreSaidaPendente = e.Reservado(s),
                s.NfEntrada,
                s.IdEntradaItem,
                Cliente = e.Cliente(p.IdCliente).Nome,
                p.IdCliente,
                end.Galpao, end.Rua, end.Fileira, end.Bloco, end.Nivel,
                p.CodCategoriaArmazenamento,
                p.Categoria,
                p.Referencia,
            };
        }

        static void Produtos(WebApplication app, Estado e)
        {
            app.Get(e, "Produto/DetalheGalrivan", c =>
            {
                var p = e.Produto(c.I("idProduto"));
                return p == null ? new { IdProduto = 0 } : ProdutoJson(e, p);
            });

            app.Get(e, "Produto/Lista", c => e.Produtos.Where(p => p.IdCliente == c.I("idCliente")).Select(p => new
            {
                Codigo = p.IdProduto,
                CodigoProduto = p.CodProduto,
                p.Descricao,
                p.Referencia,
                UnidadeMedida = p.UnidadeMedida,
                EAN = string.Join(", ", p.CodigosBarras.Select(b => b.Codigo)),
                p.IdCliente,
            }).ToList());

            app.Get(e, "Produto/ListaCodigoBarrasProduto", c =>
                (e.Produto(c.I("idProduto"))?.CodigosBarras ?? new List<CodigoBarras>())
                    .Select(b => new { CodigoBarras = b.Codigo, b.Marca, b.Quantidade, b.Fabricante, b.Embalagem }).ToList());

            app.Get(e, "Produto/ImagemProdutoBase64", c => Results.Text(e.Produto(c.I("idProduto"))?.Imagem ?? ""));

            app.Get(e, "Produto/ListarProdutosSelecao", c =>
            {
                string cod = c.Q("codProduto").ToUpper(), desc = c.Q("descricaoProduto").ToUpper(), ean = c.Q("ean");
                return e.Produtos
                    .Where(p => p.IdCliente == c.I("idCliente") && p.CodProduto.ToUpper().Contains(cod) && p.Descricao.ToUpper().Contains(desc))
                    .SelectMany(p => p.CodigosBarras.Where(b => ean == "" || b.Codigo == ean).Select(b => ProdutoJson(e, p, b)))
                    .ToList();
            });

            app.Get(e, "EntradaGalrivan/ListaSaldoProdutoEnderecamentoGalrivan", c =>
                e.Saldos.Where(s => s.IdProduto == c.I("idProduto") && s.Quantidade > 0 && e.Produto(s.IdProduto)?.IdCliente == c.I("idCliente"))
                    .Select(s => SaldoJson(e, s)).ToList());

            app.Get(e, "EntradaGalrivan/ListaProdutoPorEnderecamentoGalrivan", c =>
                e.SaldosEm(c.L("codEnderecamento")).Select(s => SaldoJson(e, s)).ToList());

            app.Get(e, "ImpressoraEtiqueta/Lista", c => e.Impressoras);

            app.Get(e, "ImpressoraEtiqueta/GeraCodigoBarrasProduto", c =>
            {
                var p = e.Produto(c.I("idProduto"));
                if (p == null)
                    return false;
                var corpo = "20" + p.IdProduto.ToString("D10");
                int soma = corpo.Select((d, i) => (d - '0') * (i % 2 == 0 ? 1 : 3)).Sum();
                var codigo = corpo + ((10 - soma % 10) % 10);
                p.CodigosBarras.Add(new CodigoBarras { Codigo = codigo, Marca = "", Quantidade = 1, Fabricante = "", Embalagem = "" });
                e.Log($"código de barras {codigo} gerado para o produto {p.CodProduto}");
                return true;
            });

            app.Get(e, "ImpressoraEtiqueta/ImprimirEtiquetaProdutoCadastroGalrivan", c =>
                e.Imprimir((ushort)c.I("idImpressora"), "produto", $"{c.Q("codProduto")} - {c.Q("descricao")} | {c.Q("cliente")} | {c.Q("codigoBarras")}"));

            app.Get(e, "ImpressoraEtiqueta/ImprimirEtiquetaProdutoQrCodeGalrivan", c =>
            {
                var conteudo = $"{c.Q("ean")};{c.Q("lote")};{DataIso(c.Q("dataValidade"))};{c.Q("nf")};{c.Q("codEntrada")};{c.Q("codEntrada")};{c.Q("idProduto")}";
                var texto = $"{c.Q("codProduto")} - {c.Q("descricaoProduto")} | {c.Q("nomeCliente")} | {c.Q("tipoEtiqueta")} | QR {conteudo}";
                var erro = "";
                for (int i = 0; i < Math.Max(1, c.I("qtdEtiqueta")) && erro == ""; i++)
                    erro = e.Imprimir((ushort)c.I("idImpressora"), "QR", texto);
                return erro;
            });

            app.Get(e, "Enderecamento/ValidarCompatibilidadeCategoriaArmazenamento", c =>
                Categorias(c.I("codCategArmazProduto"), c.I("codCategArmazEndereco")));

            // Only the destination is sent: with nothing to compare it with, any address is compatible.
            app.Get(e, "Enderecamento/ValidarCompatibilidadeCategArmazPosicaoCompleta", c => "");

            app.Get(e, "Enderecamento/ValidarCategoriasArmazenamentoPreEntrada", c =>
            {
                var endereco = e.Endereco(c.L("codEnderecoDestino")) ?? new Endereco();
                var pre = e.PreEntradas.FirstOrDefault(p => p.EntradaCodigo == c.I("codPreEntrada"));
                if (pre == null)
                    return "";
                var pallet = c.Q("identificadorPallet");
                return pre.Conferencias.Where(k => pallet == "" || k.Pallet == pallet)
                    .Select(k => Categorias(e.Produto(k.IdProduto)?.CodCategoriaArmazenamento ?? 0, endereco.CodCategoriaArmazenamento))
                    .FirstOrDefault(t => t != "") ?? "";
            });
        }

        /// <summary>"" when a product of one storage category may go to an address of the other.</summary>
        static string Categorias(int produto, int endereco)
            => produto == 0 || endereco == 0 || produto == endereco ? "" : $"Categoria de armazenamento do produto ({produto}) incompatível com a do endereço ({endereco}).";
    }
}
