namespace WmsServer
{
    public static partial class Rotas
    {
        static void Romaneio(WebApplication app, Estado e)
        {
            Romaneio Rom(HttpContext c) => e.Romaneios.FirstOrDefault(r => r.Id == c.I("idRomaneio"));
            string Chave(HttpContext c) => c.Q("chaveAcesso").Trim();

            app.Get(e, "Romaneio/ListaRomaneio", c => e.Romaneios.Where(r => !r.Finalizado).Select(r => new
            {
                r.Id,
                NomeTransportadora = e.Transportadoras.FirstOrDefault(t => t.Id == r.IdTransportadora)?.Nome ?? "",
                CadastroTransportadora = e.Transportadoras.FirstOrDefault(t => t.Id == r.IdTransportadora)?.Cadastro ?? "",
                r.NomeMotorista,
                DataHora = r.DataHora.ToString("yyyy-MM-ddTHH:mm:ss"),
                QtdPreSaida = (short)r.Notas.Count,
                EnderecoExpedicao = "",
            }).ToList());

            app.Get(e, "Romaneio/ListaTransportadora", c => e.Transportadoras.Select(t => new { t.Id, t.Nome, t.Cadastro }).ToList());

            // True: every dispatch address; False: the dispatch addresses under the levels given,
            // one per value of the first level left blank (full rows once the block is given).
            app.Get(e, "Enderecamento/ListaEnderecoExpedicao", c =>
            {
                var enderecos = e.Enderecos.Where(x => x.Expedicao && !x.Bloqueado).ToList();
                if (c.Q("verificarQtd").Equals("True", StringComparison.OrdinalIgnoreCase))
                    return enderecos;
                int galpao = c.I("codGalpao");
                string rua = c.Q("rua"), fileira = c.Q("fileira"), bloco = c.Q("bloco");
                enderecos = enderecos.Where(x => (galpao == 0 || x.CodigoGalpao == galpao) && (rua == "" || x.Rua == rua) && (fileira == "" || x.Fileira == fileira) && (bloco == "" || x.Bloco == bloco)).ToList();
                Func<Endereco, string> nivel = galpao == 0 ? x => x.CodigoGalpao.ToString() : rua == "" ? x => x.Rua : fileira == "" ? x => x.Fileira : bloco == "" ? x => x.Bloco : x => x.Codigo.ToString();
                return enderecos.GroupBy(nivel).Select(g => g.First()).ToList();
            });

            app.Get(e, "Romaneio/GravarRomaneio", c =>
            {
                if (!e.Transportadoras.Any(t => t.Id == c.I("idTransportadora")) || !e.Clientes.Any(x => x.IdCliente == c.I("idCliente")))
                    return 0;
                var r = new Romaneio { Id = e.NovoCodigo(), IdCliente = c.I("idCliente"), IdTransportadora = c.I("idTransportadora"), NomeMotorista = c.Q("nomeMotorista"), DataHora = DateTime.Now, IdUsuario = c.I("idUsuario") };
                e.Romaneios.Add(r);
                e.Log($"romaneio {r.Id} gravado (motorista {r.NomeMotorista})");
                return r.Id;
            });

            app.Get(e, "Romaneio/DetalheRomaneio", c =>
            {
                var r = Rom(c);
                if (r == null)
                    return new { Id = 0, NomeTransportadora = "", NomeMotorista = "", DataHora = "", ListaItens = new List<object>() };
                if (c.L("idEnderecoExpedicao") > 0)
                    r.IdEnderecoExpedicao = c.L("idEnderecoExpedicao");
                var transportadora = e.Transportadoras.FirstOrDefault(t => t.Id == r.IdTransportadora) ?? new Transportadora();
                return new
                {
                    r.Id,
                    NomeTransportadora = transportadora.Nome,
                    CadastroTransportadora = transportadora.Cadastro,
                    r.NomeMotorista,
                    DataHora = r.DataHora.ToString("yyyy-MM-ddTHH:mm:ss"),
                    EnderecoExpedicao = e.Endereco(r.IdEnderecoExpedicao)?.Descricao ?? "",
                    QtdPreSaida = (short)r.Notas.Count,
                    ListaItens = r.Notas.Select(n => (object)new
                    {
                        r.Id,
                        NumeroNfe = int.Parse(n.Chave.Substring(25, 9)).ToString(),
                        SerieNfe = int.Parse(n.Chave.Substring(22, 3)).ToString(),
                        ChaveAcesso = n.Chave,
                        QtdVolumesTotal = n.Total,
                        QtdVolumesLidos = n.Lidos,
                    }).ToList(),
                };
            });

            app.Get(e, "Romaneio/VerificaNfeConferida", c => e.NotasFiscais.Any(n => n.Chave == Chave(c) && n.Conferida) ? 1 : 0);

            app.Get(e, "Romaneio/BuscarNumeroRomaneio", c => e.Romaneios.FirstOrDefault(r => r.Notas.Any(n => n.Chave == Chave(c)))?.Id ?? 0);

            app.Get(e, "Romaneio/InserirNfeRomaneio", c =>
            {
                var r = Rom(c);
                if (e.Romaneios.Any(x => x.Notas.Any(n => n.Chave == Chave(c))))
                    return -1;
                var nota = e.NotasFiscais.FirstOrDefault(n => n.Chave == Chave(c) && n.Conferida);
                if (r == null || r.Finalizado || nota == null)
                    return 0;
                r.Notas.Add(new RomaneioNota { Chave = nota.Chave, Total = nota.QtdVolumes, Lidos = nota.QtdVolumes });
                e.Log($"romaneio {r.Id}: NF-e {nota.Chave} ({nota.QtdVolumes} volumes)");
                return nota.QtdVolumes;
            });

            app.Get(e, "Romaneio/AtualizarQtdVolumesLidos", c =>
            {
                var n = Rom(c)?.Notas.FirstOrDefault(x => x.Chave == Chave(c));
                if (n == null)
                    return false;
                n.Lidos = n.Total;
                return true;
            });

            app.Get(e, "Romaneio/ExcluirNfeRomaneio", c =>
            {
                var r = Rom(c);
                if (r == null || r.Finalizado || r.Notas.RemoveAll(n => n.Chave == Chave(c)) == 0)
                    return false;
                e.Log($"romaneio {r.Id}: NF-e {Chave(c)} removida");
                return true;
            });

            app.Post(e, "Romaneio/FinalizarRomaneio", c =>
            {
                var r = Rom(c);
                if (r == null || r.Finalizado || r.Notas.Count == 0 || r.Notas.Any(n => n.Lidos != n.Total))
                    return Results.StatusCode(409);
                r.Finalizado = true;
                e.Log($"romaneio {r.Id} finalizado pelo usuário {c.I("codUsuario")}");
                return Results.Ok();
            });

            app.Post(e, "Romaneio/SalvarImagemAssinaturaMotorista", c =>
            {
                var r = Rom(c);
                var form = c.Request.ReadFormAsync().GetAwaiter().GetResult();
                var imagem = form["imagemAssinatura64"].ToString();
                if (r == null || imagem == "")
                    return Results.BadRequest();
                r.AssinaturaPng = imagem;
                r.DocumentoAssinante = c.Q("documentoMotorista");
                r.NomeAssinante = c.Q("nomeMotorista");
                e.Log($"romaneio {r.Id}: assinatura de {r.NomeAssinante} ({r.DocumentoAssinante}), PNG de {Convert.FromBase64String(imagem).Length} bytes");
                return Results.Ok();
            });

            app.Get(e, "Transportadora/ObtemListaMotoristaPorTransportadoraRomaneio", c =>
                (e.Transportadoras.FirstOrDefault(t => t.Id == Rom(c)?.IdTransportadora)?.Motoristas ?? new List<Motorista>()).ToList());
        }
    }
}
