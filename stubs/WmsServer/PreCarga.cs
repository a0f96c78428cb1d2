namespace WmsServer
{
    public static partial class Rotas
    {
        static void PreCarga(WebApplication app, Estado e)
        {
            object ItemJson(PreCarga p, PreCargaItem i)
            {
                var produto = e.Produto(i.IdProduto) ?? new Produto();
                var codigoBarras = produto.CodigosBarras.FirstOrDefault() ?? new CodigoBarras();
                var endereco = e.Endereco(i.CodEndereco);
                return new
                {
                    i.Codigo,
                    CodigoPreCarga = p.Codigo,
                    CodigoProduto = i.IdProduto,
                    EAN = codigoBarras.Codigo,
                    i.Lote,
                    DataValidade = Data(i.DataValidade),
                    produto.CodProduto,
                    DescricaoProduto = produto.Descricao,
                    CodigoEnderecamento = (int)i.CodEndereco,
                    DescricaoEnderecamento = endereco?.Descricao ?? "SEM END.",
                    TotalQuantidade = i.Quantidade,
                    CodigoGalpao = endereco?.CodigoGalpao ?? 0,
                    Fornecedor = codigoBarras.Fabricante,
                    codigoBarras.Embalagem,
                };
            }

            (PreCarga, PreCargaItem) Item(int codigo)
            {
                var p = e.PreCargas.FirstOrDefault(x => x.Itens.Any(i => i.Codigo == codigo));
                return (p, p?.Itens.First(i => i.Codigo == codigo));
            }

            app.Get(e, "PreCarga/ListarPendentes", c => e.PreCargas.Where(p => p.Status == "NOVA" || p.Status == "EM EXECUÇÃO").Select(p => new
            {
                p.Codigo,
                p.CodigoCliente,
                NomeCliente = e.Cliente(p.CodigoCliente).Nome,
                p.Status,
                DataHora = p.DataHora.ToString("yyyy-MM-ddTHH:mm:ss"),
                EmpCodigo = e.Empresa.IdEmpresa,
            }).ToList());

            app.Get(e, "PreCarga/ListarItens", c =>
                e.PreCargas.FirstOrDefault(p => p.Codigo == c.I("idPreCarga")) is PreCarga p ? p.Itens.Select(i => ItemJson(p, i)).ToList() : new List<object>());

            app.Get(e, "PreCarga/DetalheItem", c => Item(c.I("idPreCargaItem")) is (PreCarga p, PreCargaItem i) && i != null ? ItemJson(p, i) : new { Codigo = 0 });

            // Plain-text replies: the item's code, or the reason it was refused.
            app.Get(e, "PreCarga/SalvarBipagem", c =>
            {
                var p = e.PreCargas.FirstOrDefault(x => x.Codigo == c.I("idPreCarga"));
                var produto = e.Produto(c.I("idProduto"));
                var quantidade = c.D("quantidade");
                var lote = Uri.UnescapeDataString(c.Q("lote"));
                var validade = DataIso(c.Q("dataValidade"));
                if (p == null)
                    return Results.Text("Pré-carga não encontrada.");
                if (produto == null || produto.IdCliente != p.CodigoCliente)
                    return Results.Text("O produto não pertence ao cliente da pré-carga.");
                if (quantidade <= 0)
                    return Results.Text("Informe uma quantidade maior que zero.");
                var item = p.Itens.FirstOrDefault(i => i.IdProduto == produto.IdProduto && i.Lote == lote && i.DataValidade == validade && i.CodEndereco == c.L("idEndereco"));
                if (item == null)
                {
                    item = new PreCargaItem { Codigo = e.NovoCodigo(), IdProduto = produto.IdProduto, Lote = lote, DataValidade = validade, CodEndereco = c.L("idEndereco") };
                    p.Itens.Add(item);
                }
                item.Quantidade += quantidade;
                p.Status = "EM EXECUÇÃO";
                e.Log($"pré-carga {p.Codigo}: item {item.Codigo} com {item.Quantidade} de {produto.CodProduto} no endereço {item.CodEndereco}");
                return Results.Text(item.Codigo.ToString());
            });

            app.Get(e, "PreCarga/MovimentarItem", c =>
            {
                var (p, item) = Item(c.I("idPreCargaItem"));
                var destino = e.Endereco(c.L("idEnderecoDestino"));
                var quantidade = c.D("quantidadeMovimentar");
                if (item == null)
                    return Results.Text("Item não encontrado.");
                if (destino == null)
                    return Results.Text("Endereço de destino não encontrado.");
                if (destino.Codigo == item.CodEndereco)
                    return Results.Text("O item já está no endereço de destino.");
                if (quantidade <= 0 || quantidade > item.Quantidade)
                    return Results.Text("Quantidade inválida para o item.");
                if (quantidade == item.Quantidade)
                {
                    item.CodEndereco = destino.Codigo;
                    e.Log($"pré-carga {p.Codigo}: item {item.Codigo} movido para o endereço {destino.Codigo}");
                    return Results.Text("OK" + item.Codigo);
                }
                var novo = new PreCargaItem { Codigo = e.NovoCodigo(), IdProduto = item.IdProduto, Lote = item.Lote, DataValidade = item.DataValidade, CodEndereco = destino.Codigo, Quantidade = quantidade };
                item.Quantidade -= quantidade;
                p.Itens.Add(novo);
                e.Log($"pré-carga {p.Codigo}: {quantidade} do item {item.Codigo} no novo item {novo.Codigo} (endereço {destino.Codigo})");
                return Results.Text("OK" + item.Codigo + "," + novo.Codigo);
            });

            app.Get(e, "ImpressoraEtiqueta/ImprimirEtiquetaPreCarga", c =>
            {
                var (p, item) = Item(c.I("pItemCodigo"));
                if (item == null)
                    return "Item não encontrado.";
                var produto = e.Produto(item.IdProduto) ?? new Produto();
                var qr = $"{produto.CodigosBarras.FirstOrDefault()?.Codigo};{item.Lote};{item.DataValidade};{item.Quantidade};{produto.IdProduto};{item.Codigo};PRECARGA";
                var erro = "";
                for (int i = 0; i < Math.Max(1, c.I("qtdEtiquetas")) && erro == ""; i++)
                    erro = e.Imprimir((ushort)c.I("idImpressora"), c.Q("dimensaoEtiqueta"), $"{c.Q("nomeCliente")} | {produto.CodProduto} - {produto.Descricao} | QR {qr}");
                return erro;
            });
        }
    }
}
