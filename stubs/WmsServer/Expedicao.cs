namespace WmsServer
{
    public static partial class Rotas
    {
        static void Expedicao(WebApplication app, Estado e)
        {
            Expedicao Exp(HttpContext c) => e.Expedicoes.FirstOrDefault(x => x.IdExpedicao == c.I("codExpedicao"));
            Embarque Emb(HttpContext c) => e.Embarques.FirstOrDefault(x => x.IdEmbarque == c.I("codEmbarque"));

            object ExpedicaoJson(Expedicao x) => new
            {
                x.IdExpedicao,
                x.IdCliente,
                NomeCliente = e.Cliente(x.IdCliente).Nome,
                x.DataHoraGeracao,
                x.DataPrevisaoEmbarque,
                QtdTotalVolumes = e.Volumes.Count(v => v.IdExpedicao == x.IdExpedicao),
                x.IdUsuario,
                NomeUsuario = "",
                x.IdEmbarque,
                ListaExpedicaoVolume = e.Volumes.Where(v => v.IdExpedicao == x.IdExpedicao).Select(v => new
                {
                    IdPreSaidaExpedicaoVolume = v.Id,
                    v.NumeroVolume,
                    v.QuantidadeVolume,
                    v.NumeroNfe,
                    v.Pedido,
                    v.IdCliente,
                    NomeDestinatario = "",
                }).ToList(),
            };

            app.Get(e, "ExpedicaoGalrivan/ListaPendente", c => e.Expedicoes.Where(x => x.IdEmbarque == 0).Select(ExpedicaoJson).ToList());

            app.Get(e, "ExpedicaoGalrivan/Detalhe", c => Exp(c) is Expedicao x ? ExpedicaoJson(x) : new { IdExpedicao = 0, NomeCliente = "", ListaExpedicaoVolume = new List<object>() });

            app.Get(e, "ExpedicaoGalrivan/Gravar", c =>
            {
                if (!e.Clientes.Any(x => x.IdCliente == c.I("IdCliente")))
                    return 0;
                var x = new Expedicao { IdExpedicao = e.NovoCodigo(), IdCliente = c.I("IdCliente"), DataHoraGeracao = DateTime.Now, DataPrevisaoEmbarque = Data(DataIso(c.Q("DataPrevisaoEmbarque"))), IdUsuario = c.I("idUsuario") };
                e.Expedicoes.Add(x);
                e.Log($"expedição {x.IdExpedicao} gerada para o cliente {x.IdCliente}");
                return x.IdExpedicao;
            });

            app.Get(e, "ExpedicaoGalrivan/Excluir", c =>
            {
                var x = Exp(c);
                if (x == null || x.IdEmbarque != 0)
                    return false;
                foreach (var v in e.Volumes.Where(v => v.IdExpedicao == x.IdExpedicao))
                    v.IdExpedicao = 0;
                e.Expedicoes.Remove(x);
                e.Log($"expedição {x.IdExpedicao} excluída");
                return true;
            });

            app.Get(e, "ExpedicaoGalrivan/DetalheVolume", c =>
                e.Volumes.FirstOrDefault(v => v.Id == c.I("codigoBarrasVolume")) is Volume v
                    ? new { IdPreSaidaExpedicaoVolume = v.Id, v.IdCliente, v.NumeroVolume, v.QuantidadeVolume, v.NumeroNfe, v.Pedido }
                    : new { IdPreSaidaExpedicaoVolume = 0, IdCliente = 0, NumeroVolume = 0, QuantidadeVolume = 0, NumeroNfe = "", Pedido = "" });

            app.Get(e, "ExpedicaoGalrivan/InsereVolumeExpedicao", c =>
            {
                var x = Exp(c);
                if (x == null || x.IdEmbarque != 0)
                    return "Expedição não encontrada ou já embarcada.";
                var v = e.Volumes.FirstOrDefault(y => y.Id == c.I("codBarrasVolume"));
                if (v == null)
                    return "Volume não localizado.";
                if (v.IdCliente != c.I("codCliente"))
                    return "O volume pertence a outro cliente.";
                if (v.IdExpedicao == x.IdExpedicao)
                    return "O volume já foi incluído nesta expedição.";
                if (v.IdExpedicao != 0)
                    return $"O volume já está na expedição {v.IdExpedicao:D6}.";
                v.IdExpedicao = x.IdExpedicao;
                e.Log($"expedição {x.IdExpedicao}: volume {v.Id}");
                return "";
            });

            app.Get(e, "ExpedicaoGalrivan/InsereVolumeExpedicaoViaPreSaida", c =>
            {
                var x = Exp(c);
                var p = e.PreSaidas.FirstOrDefault(y => y.SaidaCodigo == c.I("codPreSaida"));
                if (x == null || x.IdEmbarque != 0)
                    return "Expedição não encontrada ou já embarcada.";
                if (p == null || p.IdCliente != x.IdCliente)
                    return "A pré-saída não pertence ao cliente da expedição.";
                var livres = e.Volumes.Where(v => v.SaidaCodigo == p.SaidaCodigo && v.IdExpedicao == 0).ToList();
                if (livres.Count == 0)
                    return "A pré-saída não possui volumes livres.";
                foreach (var v in livres)
                    v.IdExpedicao = x.IdExpedicao;
                e.Log($"expedição {x.IdExpedicao}: {livres.Count} volumes da pré-saída {p.SaidaCodigo}");
                return "";
            });

            app.Get(e, "ExpedicaoGalrivan/RemoveVolumeExpedicao", c =>
            {
                var x = Exp(c);
                var v = e.Volumes.FirstOrDefault(y => y.Id == c.I("codBarrasVolume"));
                if (x == null || v == null || v.IdExpedicao != x.IdExpedicao || x.IdEmbarque != 0)
                    return false;
                v.IdExpedicao = 0;
                e.Log($"expedição {x.IdExpedicao}: volume {v.Id} removido");
                return true;
            });

            // ---- Embarque

            object EmbarqueJson(Embarque b) => new
            {
                b.IdEmbarque,
                b.IdCliente,
                NomeCliente = e.Cliente(b.IdCliente).Nome,
                b.IdExpedicao,
                b.IdTransportadora,
                b.NomeTransportadora,
                b.NomeMotorista,
                b.PlacaVeiculo,
                b.DataHoraGeracao,
                QtdTotalVolumes = e.Volumes.Count(v => v.IdExpedicao == b.IdExpedicao),
                ListaEmbarqueVolume = e.Volumes.Where(v => v.IdExpedicao == b.IdExpedicao).Select(v => new
                {
                    IdPreSaidaEmbarqueVolume = v.Id,
                    v.IdEmbarque,
                    v.NumeroVolume,
                    v.QuantidadeVolume,
                    v.NumeroNfe,
                    v.Pedido,
                    NomeDestinatario = "",
                }).ToList(),
            };

            app.Get(e, "EmbarqueGalrivan/ListaPendente", c => e.Embarques.Where(b => !b.Finalizado).Select(EmbarqueJson).ToList());

            app.Get(e, "EmbarqueGalrivan/Detalhe", c => Emb(c) is Embarque b ? EmbarqueJson(b) : new { IdEmbarque = 0, NomeCliente = "", ListaEmbarqueVolume = new List<object>() });

            app.Get(e, "EmbarqueGalrivan/Gravar", c =>
            {
                var x = e.Expedicoes.FirstOrDefault(y => y.IdExpedicao == c.I("IdExpedicao"));
                if (x == null || x.IdEmbarque != 0)
                    return 0;
                var b = new Embarque { IdEmbarque = e.NovoCodigo(), IdExpedicao = x.IdExpedicao, IdCliente = x.IdCliente, DataHoraGeracao = DateTime.Now, IdUsuario = c.I("idUsuario") };
                x.IdEmbarque = b.IdEmbarque;
                e.Embarques.Add(b);
                e.Log($"embarque {b.IdEmbarque} gerado para a expedição {x.IdExpedicao}");
                return b.IdEmbarque;
            });

            app.Get(e, "EmbarqueGalrivan/InsereVolumeEmbarque", c =>
            {
                var b = Emb(c);
                if (b == null || b.Finalizado)
                    return "Embarque não encontrado ou já finalizado.";
                var v = e.Volumes.FirstOrDefault(y => y.Id == c.I("codBarrasVolume"));
                if (v == null)
                    return "Volume não localizado.";
                if (v.IdExpedicao != b.IdExpedicao)
                    return "O volume não pertence à expedição deste embarque.";
                if (v.IdEmbarque != 0)
                    return "O volume já foi lido neste embarque.";
                v.IdEmbarque = b.IdEmbarque;
                e.Log($"embarque {b.IdEmbarque}: volume {v.Id} lido");
                return "";
            });

            app.Get(e, "EmbarqueGalrivan/RemoveVolumeEmbarque", c =>
            {
                var b = Emb(c);
                var v = e.Volumes.FirstOrDefault(y => y.Id == c.I("codBarrasVolume"));
                if (b == null || b.Finalizado || v == null || v.IdEmbarque != b.IdEmbarque)
                    return false;
                v.IdEmbarque = 0;
                e.Log($"embarque {b.IdEmbarque}: leitura do volume {v.Id} desfeita");
                return true;
            });

            app.Get(e, "EmbarqueGalrivan/RetornaVolumeNaoAdicionados", c =>
            {
                var faltam = e.Volumes.Where(v => v.IdExpedicao == c.I("codExpedicao") && v.IdEmbarque == 0).ToList();
                return faltam.Count == 0 ? "" : "Volumes não embarcados: " + string.Join(", ", faltam.Select(v => $"{v.Id} ({v.NumeroVolume}/{v.QuantidadeVolume})"));
            });

            app.Get(e, "EmbarqueGalrivan/Finalizar", c =>
            {
                var b = Emb(c);
                if (b == null || b.Finalizado)
                    return false;
                b.IdTransportadora = c.I("idTransportadora");
                b.NomeTransportadora = c.Q("nomeTransportadora");
                b.NomeMotorista = c.Q("nomeMotorista");
                b.PlacaVeiculo = c.Q("placaVeiculo");
                b.Finalizado = true;
                e.Log($"embarque {b.IdEmbarque} finalizado: {b.NomeTransportadora}, {b.NomeMotorista}, {b.PlacaVeiculo}");
                return true;
            });

            app.Get(e, "EmbarqueGalrivan/Excluir", c =>
            {
                var b = Emb(c);
                if (b == null || b.Finalizado)
                    return false;
                foreach (var v in e.Volumes.Where(v => v.IdEmbarque == b.IdEmbarque))
                    v.IdEmbarque = 0;
                var x = e.Expedicoes.FirstOrDefault(y => y.IdExpedicao == b.IdExpedicao);
                if (x != null)
                    x.IdEmbarque = 0;
                e.Embarques.Remove(b);
                e.Log($"embarque {b.IdEmbarque} excluído");
                return true;
            });

            app.Get(e, "EmbarqueGalrivan/ListaTransportadora", c => e.Transportadoras.Select(t => new { Value = t.Id.ToString(), Text = t.Nome }).ToList());

            app.Get(e, "EmbarqueGalrivan/ListaMotorista", c =>
                (e.Transportadoras.FirstOrDefault(t => t.Id == c.I("idTransportadora"))?.Motoristas ?? new List<Motorista>())
                    .Select(m => new { Value = m.IdMotorista.ToString(), Text = m.Nome }).ToList());

            app.Get(e, "EmbarqueGalrivan/ListaVeiculo", c =>
                (e.Transportadoras.FirstOrDefault(t => t.Id == c.I("idTransportadora"))?.Veiculos ?? new List<string>())
                    .Select(placa => new { Value = placa, Text = placa }).ToList());
        }
    }
}
