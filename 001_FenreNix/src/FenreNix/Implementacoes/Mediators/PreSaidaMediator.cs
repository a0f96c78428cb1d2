using FenreNix.Paginas;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FenreNix.Implementacoes.Mediators
{
    public class PreSaidaMediator
    {
        private int idPreSaida;
        private int idCliente;
        private OperacaoPreSaida operacao;

        public void Configurar(OperacaoPreSaida operacao, int idPreSaida, int idCliente)
        {
            this.idPreSaida = idPreSaida;
            this.operacao = operacao;
            this.idCliente = idCliente;
        }

        /// <summary>
        /// Ends silently if the client may not generate real shipments from the app, or if after
        /// picking the pre-shipment still requires blind checking. Otherwise it asks for confirmation before calling the
        /// service.
        /// </summary>
        public async Task ProcessarEfetivacaoSaidaReal()
        {
            if (!await Ws.ClienteWs.PermiteGerarSaidaRealViaApp(idCliente))
            {
                return;
            }

            // Blind checking is only verified after picking.
            if (operacao == OperacaoPreSaida.Separacao)
            {
                if (await Ws.SaidaRealWs.VerificarExigenciaConferenciaCega(idPreSaida))
                {
                    return;
                }
            }

            bool decisao = await Util.ObterDecisaoUsuario("Efetivar", "Deseja gerar a Saída Real?", "SIM", "NÃO");

            if (decisao)
            {
                var retorno = await Ws.SaidaRealWs.EfetivarSaidaReal(idPreSaida);
                await Util.ExibeMensagemAsync("WMS", retorno);
            }
        }
    }
}
