namespace WmsServer
{
    public static partial class Rotas
    {
        /// <summary>Start, version check, login, company, clients, and the menu's lists.</summary>
        static void Sessao(WebApplication app, Estado e)
        {
            app.Get(e, "Home/VerificaSistemaOperacional", c => true);

            app.Get(e, "Util/VersionCheck", c =>
            {
                var versao = c.Q("versaoApp");
                return versao == e.VersaoHomologada
                    ? Resposta(true, "Versão " + versao + " homologada.")
                    : Resposta(false, "Versão " + versao + " divergente da versão de homologação " + e.VersaoHomologada + ".");
            });

            app.Get(e, "Util/DataHoraServidor", c => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));

            app.Get(e, "Usuario/Detalhe", c =>
            {
                var usuario = e.Usuarios.FirstOrDefault(u => u.Login.ToUpper() == c.Q("Login").ToUpper() && u.Senha.ToUpper() == c.Q("senha").ToUpper());
                if (usuario == null)
                    return new { CodUsuario = 0, Nome = "" };
                e.Log($"login de {usuario.Login} no aparelho {c.Q("nomeaparelho")} ({c.Q("idandroid")})");
                return new { usuario.CodUsuario, usuario.Nome, usuario.Login, usuario.Ecommerce, usuario.NomeBancoDados, usuario.Admin };
            });

            app.Get(e, "Empresa/Detalhe", c => e.Empresa);

            app.Get(e, "Cliente/Lista", c => e.Clientes);

            app.Get(e, "Cliente/Detalhe", c =>
                e.Clientes.FirstOrDefault(x => x.IdCliente == c.I("idCliente"))
                ?? e.Clientes.FirstOrDefault(x => c.Q("cadastro") != "" && x.Cadastro == c.Q("cadastro"))
                ?? new Cliente());

            app.Get(e, "Cliente/VerificaClienteEnderecamentoRestrito", c => e.Cliente(c.I("idCliente")).EnderecamentoRestrito);

            app.Get(e, "Cliente/VerificaEnderecoPertencenteCliente", c =>
            {
                var endereco = e.Endereco(c.L("codEnderecamento"));
                return endereco != null && (endereco.CodCliente == c.I("idCliente") || endereco.ListaCodClienteCompartilhamento.Contains(c.I("idCliente")));
            });

            app.Get(e, "Cliente/PermiteGerarSaidaRealViaApp", c => Resposta(true, "", e.Cliente(c.I("idCliente")).PermiteSaidaRealApp));
        }
    }
}
