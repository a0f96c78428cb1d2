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

        public static Estado Carregar(string arquivo)
        {
            var estado = JsonSerializer.Deserialize<Estado>(File.ReadAllText(arquivo), Http.Json);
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
    }
}
