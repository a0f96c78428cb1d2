namespace WmsServer
{
    public static partial class Rotas
    {
        static object SuprimentoJson(Estado e, Suprimento s)
        {
            var produto = e.Produto(s.IdProduto) ?? new Produto();
            var cliente = e.Cliente(s.CodCliente);
            var origem = e.Endereco(s.CodEnderecoOrigem) ?? new Endereco();
            var destino = e.Endereco(s.CodEnderecoDestino) ?? new Endereco();
            return new
            {
                s.Codigo,
                CodEnderecoOrigem = (int)s.CodEnderecoOrigem,
                CodEnderecoDestino = (int)s.CodEnderecoDestino,
                EnderecoOrigem = origem.Descricao,
                EnderecoDestino = destino.Descricao,
                s.CodCliente,
                NomeCliente = cliente.Nome,
                s.IdProduto,
                produto.CodProduto,
                DescricaoProduto = produto.Descricao,
                s.Lote,
                s.DataValidade,
                s.Quantidade,
                s.StatusFinalizacao,
                s.CodUsuarioSuprimento,
                ListaEan = string.Join(", ", produto.CodigosBarras.Select(b => b.Codigo)),
                produto.UnidadeMedida,
                ClienteExigirCountBack = cliente.ExigirCountBack,
                ClientePermitirRessuprimentoParcialPicking = cliente.PermitirRessuprimentoParcialPicking,
                ProdutoNaoExigirCountBack = produto.NaoExigirCountBack,
                EnderecamentoOrigem = origem,
                EnderecamentoDestinoPicking = destino,
                s.DataHoraBipagemOrigemColeta,
                s.DataHoraBipagemProduto,
                s.DataHoraBipagemDestino,
                s.QuantidadeExecutada,
            };
        }

        static void Suprimento(WebApplication app, Estado e)
        {
            Suprimento Tarefa(HttpContext c, string nome = "idSuprimento") => e.Suprimentos.FirstOrDefault(s => s.Codigo == c.I(nome));

            app.Get(e, "SuprimentoPicking/ListaPendente", c =>
                e.Suprimentos.Where(s => !s.Realizado && (s.CodUsuarioSuprimento == 0 || s.CodUsuarioSuprimento == c.I("idUsuario")))
                    .Select(s => SuprimentoJson(e, s)).ToList());

            app.Get(e, "SuprimentoPicking/Detalhe", c =>
            {
                var s = Tarefa(c);
                return s == null ? new { Codigo = 0 } : SuprimentoJson(e, s);
            });

            app.Get(e, "SuprimentoPicking/Iniciar", c =>
            {
                var s = Tarefa(c);
                if (s == null || s.Realizado || (s.CodUsuarioSuprimento != 0 && s.CodUsuarioSuprimento != c.I("idUsuario")))
                    return false;
                s.CodUsuarioSuprimento = c.I("idUsuario");
                e.Log($"ressuprimento {s.Codigo} iniciado pelo usuário {s.CodUsuarioSuprimento}");
                return true;
            });

            app.Get(e, "SuprimentoPicking/RegistrarBipagemOrigemColeta", c =>
            {
                var s = Tarefa(c);
                if (s == null)
                    return Resposta(false, "Ressuprimento não encontrado.");
                s.DataHoraBipagemOrigemColeta = DateTime.Now;
                e.Log($"ressuprimento {s.Codigo}: origem bipada");
                return Resposta(true);
            });

            app.Get(e, "SuprimentoPicking/RegistrarBipagemProduto", c =>
            {
                var s = Tarefa(c);
                if (s == null)
                    return new { Sucesso = false, Mensagem = "Ressuprimento não encontrado.", Dados = (object)null, OcorreuExcecao = true };
                s.DataHoraBipagemProduto = DateTime.Now;
                s.QuantidadeExecutada = c.D("qtdExecutada");
                e.Log($"ressuprimento {s.Codigo}: produto bipado, {s.QuantidadeExecutada}");
                return Resposta(true);
            });

            app.Get(e, "SuprimentoPicking/RegistrarBipagemDestino", c =>
            {
                var s = Tarefa(c);
                if (s == null)
                    return Resposta(false, "Ressuprimento não encontrado.");
                s.DataHoraBipagemDestino = DateTime.Now;
                s.StatusFinalizacao = c.Q("tipoRessuprimento");
                e.Log($"ressuprimento {s.Codigo}: destino bipado ({s.StatusFinalizacao})");
                return Resposta(true);
            });

            app.Get(e, "SuprimentoPicking/OrigemContemSaldoDisponivel", c =>
            {
                var s = Tarefa(c, "idRessuprimento");
                var saldo = e.SaldosEm(c.L("idEnderecamento"), c.I("idProduto")).Sum(x => x.Quantidade);
                return saldo - (s?.QuantidadeExecutada ?? 0) > 0;
            });

            app.Get(e, "SuprimentoPicking/DefinirRealizado", c =>
            {
                var s = Tarefa(c);
                if (s == null || s.Realizado)
                    return false;
                var quantidade = c.D("quantidadeTotal");
                var restante = quantidade;
                foreach (var saldo in e.SaldosEm(s.CodEnderecoOrigem, s.IdProduto)
                             .Where(x => (s.Lote == "" || x.Lote.Equals(s.Lote, StringComparison.OrdinalIgnoreCase)) && (s.DataValidade == "" || x.Validade == s.DataValidade)).ToList())
                {
                    var parte = Math.Min(restante, saldo.Quantidade);
                    if (parte <= 0)
                        break;
                    e.Movimentar(s.CodEnderecoOrigem, s.IdProduto, saldo.Lote, saldo.Validade, -parte);
                    e.Movimentar(s.CodEnderecoDestino, s.IdProduto, saldo.Lote, saldo.Validade, parte, saldo.NfEntrada);
                    restante -= parte;
                }
                s.Realizado = true;
                s.StatusFinalizacao = c.Q("tipoRessuprimento");
                s.QuantidadeExecutada = quantidade;
                e.Log($"ressuprimento {s.Codigo} realizado ({s.StatusFinalizacao}, {quantidade})");
                var cliente = e.Cliente(s.CodCliente);
                if (cliente.ExigirCountBack && !(e.Produto(s.IdProduto)?.NaoExigirCountBack ?? false))
                {
                    var cb = new Countback { Codigo = e.NovoCodigo(), CodUsuario = c.I("idUsuario"), CodCliente = s.CodCliente, CodProduto = s.IdProduto, CodEndereco = s.CodEnderecoOrigem, Origem = "RESSUPRIMENTO" };
                    e.Countbacks.Add(cb);
                    e.Log($"countback {cb.Codigo} gerado para o endereço {cb.CodEndereco}");
                }
                return true;
            });

            app.Get(e, "SuprimentoPicking/ObterIdSuprimentoPendenteUsuario", c =>
            {
                var s = e.Suprimentos.FirstOrDefault(x => x.CodUsuarioSuprimento == c.I("idUsuario") && !x.Realizado && x.DataHoraBipagemDestino > DateTime.MinValue);
                return Resposta(true, "", s?.Codigo ?? 0);
            });
        }
    }
}
