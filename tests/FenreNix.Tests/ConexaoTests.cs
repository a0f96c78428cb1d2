/*
 * Drives the app from a start with no stored server. The test answers the missing-server alert,
 * enters the session's address and checks the success alert and the login page. It then confirms
 * that the address was written to row 1 of DadosServidor in the local SQLite file. Finally it
 * restarts and expects no alert and the field already filled.
 */
using System.IO;
using SQLite;
using Xunit;

namespace FenreNix.Tests
{
    public class ConexaoTests
    {
        [Fact]
        public void DadosDeConexaoGravaOServidorEOLeDeNovoAoReiniciar()
        {
            using var s = new Sessao();
            Assert.Contains("Alert: Dados Servidor | Não foi possível localizar", s.Tela);

            s.Rodar("answer Ok", "tap 3", "tap 5");
            Assert.Contains("Action sheet: Informe o IP do servidor", s.Tela);

            s.Rodar("answer Ok", "type 2 " + s.Endereco, "tap 5");
            Assert.Contains("Alert: Dados Servidor | Dados gravados com sucesso", s.Tela);
            s.Rodar("answer Ok");
            Assert.Contains("[LoginPagePage]", s.Tela);
            Assert.Contains("Versão 1.0.0 homologada.", s.Tela);

            using (var banco = new SQLiteConnection(Path.Combine(s.Dados, "bancoDados.db3")))
                Assert.Equal(s.Endereco, banco.ExecuteScalar<string>("select IpServidor from DadosServidor where Id = 1"));

            // After Iniciar the missing-server alert must not appear, and tap 3 must show the
            // saved address in the field, so the stored row is what the restart reads.
            s.Iniciar();
            Assert.DoesNotContain("Alert", s.Tela);
            s.Rodar("tap 3");
            Assert.Contains("Entry []: " + s.Endereco, s.Tela);
        }
    }
}
