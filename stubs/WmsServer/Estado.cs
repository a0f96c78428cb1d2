using System.Text.Json;

namespace WmsServer
{
    /// <summary>The service's data, in memory: loaded from the seed file, changed by the writes.</summary>
    public partial class Estado
    {
        public string VersaoHomologada { get; set; }
        public Empresa Empresa { get; set; } = new Empresa();
        public List<Usuario> Usuarios { get; set; } = new();
        public List<Cliente> Clientes { get; set; } = new();
        public List<Produto> Produtos { get; set; } = new();
        public List<Endereco> Enderecos { get; set; } = new();
        public List<Saldo> Saldos { get; set; } = new();
        public List<Countback> Countbacks { get; set; } = new();
        public List<Impressora> Impressoras { get; set; } = new();
        public List<Suprimento> Suprimentos { get; set; } = new();
        public List<PreEntrada> PreEntradas { get; set; } = new();
        public List<Inventario> Inventarios { get; set; } = new();
        public List<PreSaida> PreSaidas { get; set; } = new();
        public List<Volume> Volumes { get; set; } = new();
        public List<Expedicao> Expedicoes { get; set; } = new();
        public List<Embarque> Embarques { get; set; } = new();
        public List<Transportadora> Transportadoras { get; set; } = new();
        public List<Derrubada> Derrubadas { get; set; } = new();
        public List<NotaFiscal> NotasFiscais { get; set; } = new();
        public List<Romaneio> Romaneios { get; set; } = new();
        public List<Fracionamento> Fracionamentos { get; set; } = new();
        public List<PreCarga> PreCargas { get; set; } = new();
        public bool ExigirBiparEnderecoDerrubada { get; set; }
        public bool ExigirBiparEanDerrubada { get; set; }

        int _proximoCodigo = 1000;

        /// <summary>A new id for a record made by a write.</summary>
        public int NovoCodigo() => ++_proximoCodigo;

        public Cliente Cliente(int id) => Clientes.FirstOrDefault(c => c.IdCliente == id) ?? new Cliente();
        public Produto Produto(int id) => Produtos.FirstOrDefault(p => p.IdProduto == id);
        public Endereco Endereco(long codigo) => Enderecos.FirstOrDefault(e => e.Codigo == codigo);

        /// <summary>Stock of a product at an address (all lots), or of every product there when idProduto is 0.</summary>
        public IEnumerable<Saldo> SaldosEm(long codEndereco, int idProduto = 0)
            => Saldos.Where(s => s.CodEndereco == codEndereco && (idProduto == 0 || s.IdProduto == idProduto) && s.Quantidade > 0);

        /// <summary>What pending orders hold of a stock row: what the pre-shipments still to pick have left to pick of
        /// its product, lot and expiry at its address.</summary>
        public decimal Reservado(Saldo s)
        {
            bool Da(long endereco, int idProduto, string lote, string validade)
                => endereco == s.CodEndereco && idProduto == s.IdProduto && Rotas.LoteNormal(lote) == Rotas.LoteNormal(s.Lote) && validade == s.Validade;
            return PreSaidas.Where(p => p.Status == "Aguardando Separação" || p.Status == "Em Separação").Sum(p =>
                p.Itens.Where(i => Da(i.CodEndereco, i.IdProduto, i.Lote, i.Validade))
                    .Sum(i => Math.Max(0, i.Quantidade - p.Separacoes.Where(k => Da(k.CodEndereco, k.IdProduto, k.Lote, k.Validade)).Sum(k => k.Quantidade))));
        }

        /// <summary>Prints a label on the console (the device a printer would be), or says why it can't.</summary>
        public string Imprimir(ushort idImpressora, string tipo, string conteudo)
        {
            var impressora = Impressoras.FirstOrDefault(i => i.IdImpressora == idImpressora);
            if (impressora == null)
                return "Impressora não encontrada";
            Console.WriteLine($"  [etiqueta {tipo} -> {impressora.Nome}] {conteudo}");
            return "";
        }

        /// <summary>Adds (or, negative, takes) stock of one lot at an address.</summary>
        public Saldo Movimentar(long codEndereco, int idProduto, string lote, string validade, decimal quantidade, string nf = "")
        {
            var saldo = Saldos.FirstOrDefault(s => s.CodEndereco == codEndereco && s.IdProduto == idProduto && (s.Lote ?? "") == (lote ?? "") && (s.Validade ?? "") == (validade ?? ""));
            if (saldo == null)
            {
                saldo = new Saldo { CodEndereco = codEndereco, IdProduto = idProduto, Lote = lote ?? "", Validade = validade ?? "", NfEntrada = nf ?? "" };
                Saldos.Add(saldo);
            }
            saldo.Quantidade += quantidade;
            Log($"saldo do produto {idProduto} lote '{saldo.Lote}' no endereço {codEndereco}: {saldo.Quantidade}");
            return saldo;
        }

        public static Estado Carregar(string arquivo)
        {
            var estado = JsonSerializer.Deserialize<Estado>(File.ReadAllText(arquivo), Http.Json);
            estado._proximoCodigo = 100000;
            Console.WriteLine($"dados: {arquivo} ({estado.Usuarios.Count} usuários, {estado.Clientes.Count} clientes)");
            return estado;
        }

        /// <summary>Each write is told on the console.</summary>
        public void Log(string texto) => Console.WriteLine("  * " + texto);
    }

    public class Usuario
    {
        public int CodUsuario { get; set; }
        public string Nome { get; set; } = "";
        public string Login { get; set; } = "";
        public string Senha { get; set; } = "";
        public bool Ecommerce { get; set; }
        public string NomeBancoDados { get; set; } = "";
        public bool Admin { get; set; }
    }

    public class Empresa
    {
        public int IdEmpresa { get; set; }
        public string Cadastro { get; set; } = "";
        public string NomeFantasia { get; set; } = "";
        public string RazaoSocial { get; set; } = "";
        public string Telefones { get; set; } = "";
        public string Logo { get; set; } = "";
        public string Email { get; set; } = "";
        public bool EmpresaHabilitadaAssinaturaMotorista { get; set; }
    }

    public class Cliente
    {
        public int IdCliente { get; set; }
        public string Nome { get; set; } = "";
        public string Cadastro { get; set; } = "";
        public string ModoConferenciaCegaEntrada { get; set; } = "EXIBIR LISTA DE PRODUTOS";
        public string ModoConferenciaCegaSaida { get; set; } = "EXIBIR LISTA DE PRODUTOS";
        public bool UtilizacaoCategorizacaoEnderecoClienteAtivado { get; set; }
        public bool BloquearArmazenamentoDivergenciaCategoriaProdutoPosicao { get; set; }
        public bool PermitirSeparacaoProdutoIncompleto { get; set; }
        public string TipoEtiquetaPadrao { get; set; } = "";
        public bool EnderecamentoRestrito { get; set; }
        public bool PermiteSaidaRealApp { get; set; }
        public string TipoCliente { get; set; } = "";
        public bool ExigirCountBack { get; set; }
        public bool PermitirRessuprimentoParcialPicking { get; set; }
    }
}

    public class CodigoBarras
    {
        public string Codigo { get; set; } = "";
        public string Marca { get; set; } = "";
        public uint Quantidade { get; set; } = 1;
        public string Fabricante { get; set; } = "";
        public string Embalagem { get; set; } = "";
    }

    public class Produto
    {
        public int IdProduto { get; set; }
        public int IdCliente { get; set; }
        public string CodProduto { get; set; } = "";
        public string Descricao { get; set; } = "";
        public string Referencia { get; set; } = "";
        public string UnidadeMedida { get; set; } = "UN";
        public bool ControladoPorLote { get; set; }
        public bool ControladoPorValidade { get; set; }
        public bool PreencherDadosApp { get; set; }
        public int QuantidadeShelfLife { get; set; }
        public int CodCategoriaArmazenamento { get; set; }
        public string Categoria { get; set; } = "";
        public string TipoEtiquetaPadrao { get; set; } = "";
        public string Imagem { get; set; } = "";
        public bool NaoExigirCountBack { get; set; }
        public List<CodigoBarras> CodigosBarras { get; set; } = new();
    }

    public class Endereco
    {
        public long Codigo { get; set; }
        public short CodigoGalpao { get; set; } = 1;
        public string Galpao { get; set; } = "";
        public string Rua { get; set; } = "";
        public string Fileira { get; set; } = "";
        public string Bloco { get; set; } = "";
        public string Nivel { get; set; } = "";
        public string CodigoBarras { get; set; } = "";
        public int CodCategoriaArmazenamento { get; set; }
        public string Categoria { get; set; } = "";
        public int CodCliente { get; set; }
        public List<int> ListaCodClienteCompartilhamento { get; set; } = new();
        public bool Bloqueado { get; set; }
        public string MotivoBloqueio { get; set; } = "";
        public bool Picking { get; set; }
        public bool Expedicao { get; set; }

        public string Descricao => $"{Galpao}>{Rua}>{Fileira}>{Bloco}>{Nivel}";
    }

    public class Saldo
    {
        public long CodEndereco { get; set; }
        public int IdProduto { get; set; }
        public string Lote { get; set; } = "";
        /// <summary>yyyy-MM-dd, or empty.</summary>
        public string Validade { get; set; } = "";
        public decimal Quantidade { get; set; }
        public string NfEntrada { get; set; } = "";
        public long IdEntradaItem { get; set; }
    }

    public class Countback
    {
        public int Codigo { get; set; }
        public int CodUsuario { get; set; }
        public int CodCliente { get; set; }
        public int CodProduto { get; set; }
        public long CodEndereco { get; set; }
        public string Origem { get; set; } = "";
        public bool Finalizado { get; set; }
        public bool Divergencia { get; set; }
        public List<CountbackContagem> Contagens { get; set; } = new();
    }

    public class CountbackContagem
    {
        public int Codigo { get; set; }
        public int CodigoCountback { get; set; }
        public string DataHoraContagem { get; set; } = "";
        public decimal QtdContado { get; set; }
        public string Lote { get; set; } = "";
        public string DataValidade { get; set; } = "";
    }

    public class Impressora
    {
        public ushort IdImpressora { get; set; }
        public string Nome { get; set; } = "";
        public string EnderecoRede { get; set; } = "";
        public int Densidade { get; set; }
    }

    public class Suprimento
    {
        public int Codigo { get; set; }
        public int CodCliente { get; set; }
        public int IdProduto { get; set; }
        public string Lote { get; set; } = "";
        public string DataValidade { get; set; } = "";
        public decimal Quantidade { get; set; }
        public long CodEnderecoOrigem { get; set; }
        public long CodEnderecoDestino { get; set; }
        public int CodUsuarioSuprimento { get; set; }
        public DateTime DataHoraBipagemOrigemColeta { get; set; }
        public DateTime DataHoraBipagemProduto { get; set; }
        public DateTime DataHoraBipagemDestino { get; set; }
        public decimal QuantidadeExecutada { get; set; }
        public string StatusFinalizacao { get; set; } = "";
        public bool Realizado { get; set; }
    }

    public class PreEntrada
    {
        public int EntradaCodigo { get; set; }
        public int IdCliente { get; set; }
        public string DataEntrada { get; set; } = "";
        public string Nf { get; set; } = "";
        public string NfFornecedor { get; set; } = "";
        public string Fornecedor { get; set; } = "";
        public bool EtiquetaPallet { get; set; }
        public bool AguardandoShelfLife { get; set; }
        public bool ConferenciaFinalizada { get; set; }
        public bool ArmazenamentoFinalizado { get; set; }
        public bool EntradaRealGerada { get; set; }
        public int UsuarioConferencia { get; set; }
        public int UsuarioArmazenamento { get; set; }
        public List<PreEntradaItem> Itens { get; set; } = new();
        public List<Conferencia> Conferencias { get; set; } = new();
        public List<Armazenagem> Armazenagens { get; set; } = new();
        public List<string> Pallets { get; set; } = new();
        public List<string> Pendencias { get; set; } = new();
    }

    public class PreEntradaItem
    {
        public int IdProduto { get; set; }
        public decimal Quantidade { get; set; }
        public string Lote { get; set; } = "";
        public string Validade { get; set; } = "";
    }

    public class Conferencia
    {
        public int IdConferencia { get; set; }
        public int IdProduto { get; set; }
        public string Ean { get; set; } = "";
        public decimal Quantidade { get; set; }
        public string Lote { get; set; } = "";
        public string Validade { get; set; } = "";
        public int CodUsuario { get; set; }
        public string DataHora { get; set; } = "";
        public string Pallet { get; set; } = "";
        public bool PendenciaShelfLife { get; set; }
    }

    public class Armazenagem
    {
        public int IdProduto { get; set; }
        public string Lote { get; set; } = "";
        public string Validade { get; set; } = "";
        public string Pallet { get; set; } = "";
        public long CodEndereco { get; set; }
        public decimal Quantidade { get; set; }
        public int CodUsuario { get; set; }
    }

    public class Inventario
    {
        public int IdInventario { get; set; }
        public int IdCliente { get; set; }
        public string DataAbertura { get; set; } = "";
        public bool ComAjuste { get; set; }
        public bool PorProduto { get; set; }
        public List<int> Produtos { get; set; } = new();
        public bool Aberto { get; set; } = true;
        public List<PosicaoInventario> Posicoes { get; set; } = new();
    }

    public class PosicaoInventario
    {
        public int IdPosicao { get; set; }
        public long CodEndereco { get; set; }
        public int Contagem { get; set; } = 1;
        public string DataHoraInicio { get; set; } = "";
        public int CodUsuario { get; set; }
        public bool Finalizada { get; set; }
        public List<ContagemInventario> Contagens { get; set; } = new();
    }

    public class ContagemInventario
    {
        public int Codigo { get; set; }
        public int IdProduto { get; set; }
        public string Lote { get; set; } = "";
        public string Validade { get; set; } = "";
        public decimal Quantidade { get; set; }
        public int CodUsuario { get; set; }
        public bool Forcado { get; set; }
    }

    public class PreSaida
    {
        public int SaidaCodigo { get; set; }
        public int IdCliente { get; set; }
        public string Nf { get; set; } = "";
        public string Pedido { get; set; } = "";
        public string DataSaida { get; set; } = "";
        public bool ComSeparacao { get; set; } = true;
        public bool ComConferenciaCega { get; set; }
        public bool ComExpedicao { get; set; }
        public bool EtiquetaPallet { get; set; }
        public bool FinalizacaoPalletHabilitada { get; set; }
        public bool ShelfLifePendente { get; set; }
        public string Status { get; set; } = "Aguardando Separação";
        public int UsuarioSeparacao { get; set; }
        public int UsuarioConferencia { get; set; }
        public int QtdVolumes { get; set; }
        public bool SaidaRealGerada { get; set; }
        public List<PreSaidaItem> Itens { get; set; } = new();
        public List<Separacao> Separacoes { get; set; } = new();
        public List<Separacao> Conferencias { get; set; } = new();
        public List<PalletSaida> Pallets { get; set; } = new();
        /// <summary>An order that ships whole inbound pallets: its pallets, predefined.</summary>
        public bool SaidaTotalNfEntrada { get; set; }
        public List<ItemPallet> ItensPallet { get; set; } = new();
    }

    public class ItemPallet
    {
        public int IdItem { get; set; }
        public string CodigoBarrasPallet { get; set; } = "";
        public int IdProduto { get; set; }
        public decimal Qtd { get; set; }
        public bool Separado { get; set; }
        public string Lote { get; set; } = "";
        public string DataValidade { get; set; } = "";
        public long IdEnderecamento { get; set; }
    }

    public class PreSaidaItem
    {
        public int IdPreSaidaItem { get; set; }
        public int IdProduto { get; set; }
        public decimal Quantidade { get; set; }
        public string Lote { get; set; } = "";
        public string Validade { get; set; } = "";
        public long CodEndereco { get; set; }
        public string Reabastecimento { get; set; } = "";
    }

    /// <summary>A pick (or, in Conferencias, a blind-check count) of a pre-shipment.</summary>
    public class Separacao
    {
        public int Id { get; set; }
        public int IdProduto { get; set; }
        public string Ean { get; set; } = "";
        public string Lote { get; set; } = "";
        public string Validade { get; set; } = "";
        public decimal Quantidade { get; set; }
        public string Pallet { get; set; } = "";
        public long CodEndereco { get; set; }
        public int CodUsuario { get; set; }
        public string DataHora { get; set; } = "";
    }

    public class PalletSaida
    {
        public string Identificador { get; set; } = "";
        public bool SeparacaoFechada { get; set; }
        public string Situacao { get; set; } = "";
    }

    public class Volume
    {
        public int Id { get; set; }
        public int SaidaCodigo { get; set; }
        public int IdCliente { get; set; }
        public int NumeroVolume { get; set; }
        public int QuantidadeVolume { get; set; }
        public string NumeroNfe { get; set; } = "";
        public string Pedido { get; set; } = "";
        public int IdExpedicao { get; set; }
        public int IdEmbarque { get; set; }
    }

    public class Expedicao
    {
        public int IdExpedicao { get; set; }
        public int IdCliente { get; set; }
        public DateTime DataHoraGeracao { get; set; }
        public DateTime DataPrevisaoEmbarque { get; set; }
        public int IdUsuario { get; set; }
        public int IdEmbarque { get; set; }
    }

    public class Embarque
    {
        public int IdEmbarque { get; set; }
        public int IdExpedicao { get; set; }
        public int IdCliente { get; set; }
        public DateTime DataHoraGeracao { get; set; }
        public int IdUsuario { get; set; }
        public int IdTransportadora { get; set; }
        public string NomeTransportadora { get; set; } = "";
        public string NomeMotorista { get; set; } = "";
        public string PlacaVeiculo { get; set; } = "";
        public bool Finalizado { get; set; }
    }

    public class Transportadora
    {
        public int Id { get; set; }
        public string Nome { get; set; } = "";
        public string Cadastro { get; set; } = "";
        public string TipoOperacao { get; set; } = "";
        public List<Motorista> Motoristas { get; set; } = new();
        public List<string> Veiculos { get; set; } = new();
    }

    public class Motorista
    {
        public int IdMotorista { get; set; }
        public string Nome { get; set; } = "";
        public string Cadastro { get; set; } = "";
        public string Telefone { get; set; } = "";
    }

    public class Derrubada
    {
        public int Id { get; set; }
        public int IdCliente { get; set; }
        public int IdTransportadora { get; set; }
        public List<string> ChavesAcesso { get; set; } = new();
        public bool Impresso { get; set; }
        public bool Iniciada { get; set; }
        public bool Finalizada { get; set; }
        public int IdUsuarioFinalizacao { get; set; }
        public List<ItemDerrubada> Itens { get; set; } = new();
    }

    public class ItemDerrubada
    {
        public int IdItemPreSaida { get; set; }
        public int IdPreSaida { get; set; }
        public long CodEndereco { get; set; }
        public int IdProduto { get; set; }
        public string Lote { get; set; } = "";
        public string Validade { get; set; } = "";
        public int Qtd { get; set; }
        public string NotaFiscalSaida { get; set; } = "";
        public int Caixa { get; set; }
        public int Status { get; set; }
    }

    public class NotaFiscal
    {
        public string Chave { get; set; } = "";
        public int QtdVolumes { get; set; }
        public bool Conferida { get; set; }
    }

    public class Romaneio
    {
        public int Id { get; set; }
        public int IdCliente { get; set; }
        public int IdTransportadora { get; set; }
        public string NomeMotorista { get; set; } = "";
        public DateTime DataHora { get; set; }
        public int IdUsuario { get; set; }
        public long IdEnderecoExpedicao { get; set; }
        public bool Finalizado { get; set; }
        public List<RomaneioNota> Notas { get; set; } = new();
        public string AssinaturaPng { get; set; } = "";
        public string DocumentoAssinante { get; set; } = "";
        public string NomeAssinante { get; set; } = "";
    }

    public class RomaneioNota
    {
        public string Chave { get; set; } = "";
        public int Total { get; set; }
        public int Lidos { get; set; }
    }

    public class Fracionamento
    {
        public int Codigo { get; set; }
        public int CodCliente { get; set; }
        public DateTime DataHora { get; set; }
        public string NomeSolicitante { get; set; } = "";
        public long CodEnderecamento { get; set; }
        public int CodUsuarioMovimentacao { get; set; }
        public int CodUsuarioLiberacao { get; set; }
        public List<LinhaFracionamento> Movimentacoes { get; set; } = new();
        public List<LinhaFracionamento> Armazenamentos { get; set; } = new();
    }

    public class LinhaFracionamento
    {
        public int IdProduto { get; set; }
        public int Quantidade { get; set; }
        /// <summary>Moved (movement lines) or stored (storage lines) so far.</summary>
        public int Feito { get; set; }
        public long IdEnderecamentoOrigem { get; set; }
        public string Lote { get; set; } = "";
        public string DataValidade { get; set; } = "";
    }

    public class PreCarga
    {
        public int Codigo { get; set; }
        public int CodigoCliente { get; set; }
        public string Status { get; set; } = "NOVA";
        /// <summary>UTC.</summary>
        public DateTime DataHora { get; set; }
        public List<PreCargaItem> Itens { get; set; } = new();
    }

    public class PreCargaItem
    {
        public int Codigo { get; set; }
        public int IdProduto { get; set; }
        public string Lote { get; set; } = "";
        public string DataValidade { get; set; } = "";
        public long CodEndereco { get; set; }
        public decimal Quantidade { get; set; }
    }
