using System;
using System.IO;
using System.Linq;
using FenreNix.Host;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenreNix.Tests
{
    /// <summary>
    /// One run of the app as a user has it: the server stand-in on a free loopback port, the app
    /// started through the host's driver on a fresh data folder.
    /// </summary>
    public sealed class Sessao : IDisposable
    {
        public WebApplication Servidor { get; }
        public Driver App { get; private set; }
        public string Endereco { get; }
        public string Dados { get; }
        public string Tela { get; private set; }

        public Sessao(string versao = null)
        {
            Servidor = WmsServer.Program.Build(new[] { "--urls", "http://127.0.0.1:0" }, out _);
            Servidor.StartAsync().GetAwaiter().GetResult();
            Endereco = new Uri(Servidor.Urls.First()).Authority;
            Dados = Path.Combine(Path.GetTempPath(), "fenrenix-" + Guid.NewGuid().ToString("N"));
            Iniciar(versao);
        }

        /// <summary>Starts the app (again) on the same data folder, as a phone does after a restart.</summary>
        public void Iniciar(string versao = null)
        {
            App?.Dispose();
            var config = new Config { DiretorioDb = Dados };
            if (versao != null)
                config.VersionNumber = versao;
            App = Driver.Start(config);
            Tela = App.Screen();
        }

        /// <summary>Runs the commands in order and keeps the last screen.</summary>
        public string Rodar(params string[] comandos)
        {
            foreach (var comando in comandos)
                Tela = App.Run(comando);
            return Tela;
        }

        /// <summary>The number of the first element on the screen whose line holds the text.</summary>
        public int Num(string trecho)
        {
            foreach (var linha in Tela.Split('\n'))
            {
                var partes = linha.Trim().Split(' ', 2);
                if (partes.Length == 2 && int.TryParse(partes[0], out int n) && partes[1].Contains(trecho))
                    return n;
            }
            throw new Xunit.Sdk.XunitException("no element '" + trecho + "' on the screen:\n" + Tela);
        }

        /// <summary>Taps the toolbar item with the text.</summary>
        public string Menu(string texto)
        {
            foreach (var linha in Tela.Split('\n'))
                if (linha.StartsWith("Toolbar: "))
                    foreach (var item in linha.Substring(9).Split(" | "))
                        if (item.Split(' ', 2)[1].Trim() == texto)
                            return Rodar("menu " + item.Split(' ')[0]);
            throw new Xunit.Sdk.XunitException("no toolbar item '" + texto + "':\n" + Tela);
        }

        /// <summary>Taps the element whose line holds the text.</summary>
        public string Tocar(string trecho) => Rodar("tap " + Num(trecho));

        /// <summary>Types into the field whose line holds the text (e.g. its placeholder "[Qtde.]").</summary>
        public string Digitar(string campo, string texto) => Rodar("type " + Num(campo) + " " + texto);

        /// <summary>Saves the server's address on "Dados de Conexão" from the first screen.</summary>
        public string Conectar()
        {
            Rodar("answer Ok");
            Tocar("Button: Dados de Conexão");
            Digitar("Entry []", Endereco);
            Tocar("Button: Salvar");
            return Rodar("answer Ok");
        }

        /// <summary>Connects and logs in.</summary>
        public string Entrar(string login, string senha)
        {
            Conectar();
            Digitar("[Login]", login);
            Digitar("[Senha]", senha);
            return Tocar("Button: Entrar");
        }

        public void Dispose()
        {
            App?.Dispose();
            Servidor.StopAsync().GetAwaiter().GetResult();
            try { Directory.Delete(Dados, true); } catch (IOException) { }
        }
    }
}
