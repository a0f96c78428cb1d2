using System.Text.Json;

namespace WmsServer
{
    public static partial class Rotas
    {
        static void Fracionamento(WebApplication app, Estado e)
        {
            Fracionamento Frac(HttpContext c) => e.Fracionamentos.FirstOrDefault(f => f.Codigo == c.I("codFracionamento"));

            object Linha(LinhaFracionamento l, bool armazenamento, Fracionamento f)
            {
                var produto = e.Produto(l.IdProduto) ?? new Produto();
                var origem = armazenamento ? f.CodEnderecamento : l.IdEnderecamentoOrigem;
                return new
                {
                    l.IdProduto,
                    produto.CodProduto,
                    DescricaoProduto = produto.Descricao,
                    l.Quantidade,
                    QuantidadeMovimentada = armazenamento ? 0 : l.Feito,
                    QuantidadeBipada = armazenamento ? l.Feito : 0,
                    IdEnderecamentoOrigem = (int)origem,
                    EnderecoOrigem = e.Endereco(origem)?.Descricao ?? "",
                    l.Lote,
                    DataValidade = Data(l.DataValidade),
                    CodigoBarras = produto.CodigosBarras.FirstOrDefault()?.Codigo ?? "",
                    CodigosItemLiberacao = "",
                };
            }

            app.Get(e, "Fracionamento/ListarPendentes", c => e.Fracionamentos.Where(f => f.CodUsuarioLiberacao == 0).Select(f =>
            {
                var end = e.Endereco(f.CodEnderecamento) ?? new Endereco();
                return new
                {
                    f.Codigo,
                    f.CodCliente,
                    NomeCliente = e.Cliente(f.CodCliente).Nome,
                    f.DataHora,
                    f.NomeSolicitante,
                    CodEnderecamento = (int)f.CodEnderecamento,
                    end.Galpao, end.Rua, end.Fileira, end.Bloco, end.Nivel,
                    Endereco = end.Descricao,
                    f.CodUsuarioMovimentacao,
                    f.CodUsuarioLiberacao,
                };
            }).ToList());

            app.Get(e, "Fracionamento/ListarPendenciasMovimentacao", c =>
                Frac(c) is Fracionamento f ? f.Movimentacoes.Where(l => l.Feito < l.Quantidade).Select(l => Linha(l, false, f)).ToList() : new List<object>());

            app.Get(e, "Fracionamento/ListarPendenciasArmazenamento", c =>
                Frac(c) is Fracionamento f ? f.Armazenamentos.Where(l => l.Feito < l.Quantidade).Select(l => Linha(l, true, f)).ToList() : new List<object>());

            // The body's lines that match a line of the job, with what the user did now.
            List<(LinhaFracionamento Linha, int Agora)> Corpo(HttpContext c, List<LinhaFracionamento> linhas)
                => c.Corpo<List<JsonElement>>().Select(j =>
                {
                    var linha = linhas.FirstOrDefault(l => l.IdProduto == j.GetProperty("IdProduto").GetInt32() && l.Lote == (j.GetProperty("Lote").GetString() ?? "")
                        && l.DataValidade == DataIso(j.GetProperty("DataValidade").GetString()));
                    return (linha, j.GetProperty("QuantidadeBipada").GetInt32());
                }).ToList();

            void Mover(int idProduto, long origem, long destino, string lote, string validade, int quantidade)
            {
                var saldo = e.SaldosEm(origem, idProduto).FirstOrDefault(s => s.Lote == lote && (validade == "" || s.Validade == validade));
                if (saldo == null)
                    return;
                var parte = Math.Min(saldo.Quantidade, quantidade);
                e.Movimentar(origem, idProduto, saldo.Lote, saldo.Validade, -parte);
                e.Movimentar(destino, idProduto, saldo.Lote, saldo.Validade, parte, saldo.NfEntrada);
            }

            app.Post(e, "Fracionamento/SalvarMovimentacoes", c =>
            {
                var f = Frac(c);
                if (f == null)
                    return "Fracionamento não encontrado.";
                if (c.L("codEnderecoDestino") != f.CodEnderecamento)
                    return "Endereço difere do configurado no fracionamento!";
                var itens = Corpo(c, f.Movimentacoes);
                if (itens.Any(i => i.Linha == null || i.Agora <= 0 || i.Agora > i.Linha.Quantidade - i.Linha.Feito))
                    return "A quantidade movimentada não confere com o que falta no fracionamento.";
                foreach (var (linha, agora) in itens)
                {
                    linha.Feito += agora;
                    Mover(linha.IdProduto, linha.IdEnderecamentoOrigem, f.CodEnderecamento, linha.Lote, linha.DataValidade, agora);
                }
                e.Log($"fracionamento {f.Codigo}: {itens.Sum(i => i.Agora)} movimentados para o endereço {f.CodEnderecamento}");
                return "";
            });

            app.Get(e, "Fracionamento/FinalizarMovimentacao", c =>
            {
                var f = Frac(c);
                if (f == null)
                    return "Fracionamento não encontrado.";
                if (f.Movimentacoes.Any(l => l.Feito < l.Quantidade))
                    return "Ainda há itens a movimentar para o endereço de fracionamento.";
                if (f.CodUsuarioMovimentacao != 0)
                    return "A etapa de movimentação já foi concluída.";
                f.CodUsuarioMovimentacao = c.I("codUsuario");
                f.Armazenamentos = f.Movimentacoes.Select(l => new LinhaFracionamento { IdProduto = l.IdProduto, Quantidade = l.Feito, Lote = l.Lote, DataValidade = l.DataValidade }).ToList();
                e.Log($"fracionamento {f.Codigo}: movimentação concluída");
                return "";
            });

            app.Post(e, "Fracionamento/SalvarArmazenamentos", c =>
            {
                var f = Frac(c);
                if (f == null || f.CodUsuarioMovimentacao == 0)
                    return "A etapa de movimentação ainda não foi concluída.";
                var destino = e.Endereco(c.L("codEnderecoDestino"));
                if (destino == null || destino.Bloqueado)
                    return "Endereço de destino inválido ou bloqueado.";
                var itens = Corpo(c, f.Armazenamentos);
                if (itens.Any(i => i.Linha == null || i.Agora != i.Linha.Quantidade - i.Linha.Feito))
                    return "A quantidade armazenada deve ser o total faltante do item.";
                foreach (var (linha, agora) in itens)
                {
                    linha.Feito += agora;
                    Mover(linha.IdProduto, f.CodEnderecamento, destino.Codigo, linha.Lote, linha.DataValidade, agora);
                }
                e.Log($"fracionamento {f.Codigo}: armazenado no endereço {destino.Codigo}");
                return "";
            });

            app.Get(e, "Fracionamento/FinalizarLiberacao", c =>
            {
                var f = Frac(c);
                if (f == null || f.CodUsuarioMovimentacao == 0)
                    return "A etapa de movimentação ainda não foi concluída.";
                if (f.Armazenamentos.Any(l => l.Feito < l.Quantidade))
                    return "Ainda há itens a armazenar.";
                f.CodUsuarioLiberacao = c.I("codUsuario");
                e.Log($"fracionamento {f.Codigo}: liberação concluída");
                return "";
            });
        }
    }
}
