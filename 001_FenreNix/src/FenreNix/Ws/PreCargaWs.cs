/*
 * Reads pending pre-loads and their items, and sends scan and move actions for them through
 * Util.SendRequest. The class keeps no state and catches nothing, so request and parse errors
 * reach the caller. The list and detail calls return empty objects on an empty reply, and
 * ListarPendentes also shifts each DataHora from UTC to São Paulo time. The two action calls strip
 * the quote marks from the reply instead of parsing it.
 */
using FenreNix.Classes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FenreNix.Ws
{
    public class PreCargaWs
    {
        public async Task<List<PreCarga>> ListarPendentes()
        {
            string resposta = await Util.SendRequest($"PreCarga/ListarPendentes", App.UrlPrincipal, App.UrlPorta);

            List<PreCarga> items = new List<PreCarga>();
            if (!resposta.Equals(""))
            {
                items = JsonConvert.DeserializeObject<List<PreCarga>>(resposta);
            }

            // The zone is looked up only when there is something to convert. It must match the
            // exact id America/Sao_Paulo; if no system zone has that id, the DataHora values stay
            // in UTC as received.
            if (items.Count > 0)
            {
                // De UTC para o horário no Brasil
                TimeZoneInfo segundaBrasil = TimeZoneInfo
                    .GetSystemTimeZones()
                    .FirstOrDefault(x => x.Id == "America/Sao_Paulo");

                if (segundaBrasil != null)
                {
                    foreach (PreCarga item in items)
                    {
                        // ConvertTimeFromUtc applies the zone's offset for that instant, so 15:00
                        // UTC becomes 12:00 while the offset is -3.
                        item.DataHora = TimeZoneInfo.ConvertTimeFromUtc(item.DataHora, segundaBrasil);
                    }
                }
            }

            return items;
        }

        public async Task<List<PreCargaItem>> ListarItens(int idPrecarga)
        {
            string resposta = await Util.SendRequest($"PreCarga/ListarItens?" +
                $"idPreCarga={idPrecarga}", App.UrlPrincipal, App.UrlPorta);

            List<PreCargaItem> items = new List<PreCargaItem>();
            if (!resposta.Equals(""))
            {
                items = JsonConvert.DeserializeObject<List<PreCargaItem>>(resposta);
            }

            return items;
        }

        public async Task<string> SalvarBipagem(PreCargaItem item)
        {
            // The quantity uses the invariant culture, so 2,5 is sent as 2.5. lote is escaped so
            // that characters such as & or spaces do not break the query. The dates use fixed
            // patterns, and dataHoraBipagem carries no offset.
            string param = $"idPreCarga={item.CodigoPreCarga}" +
                $"&idEndereco={item.CodigoEnderecamento}" +
                $"&idProduto={item.CodigoProduto}" +
                $"&ean={item.EAN}" +
                $"&quantidade={item.Bipagem.QuantidadeItem.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
                $"&lote={System.Uri.EscapeDataString(item.Lote)}" +
                $"&dataValidade={item.DataValidade.ToString("yyyy-MM-dd")}" +
                $"&idUsuarioBipagem={item.Bipagem.CodigoUsuario}" +
                $"&dataHoraBipagem={item.Bipagem.DataHora.ToString("yyyy-MM-ddTHH:mm:ss")}";

            string resposta = await Util.SendRequest($"PreCarga/SalvarBipagem?" +
                $"{param}", App.UrlPrincipal, App.UrlPorta);

            // Removing every double quote turns a JSON string reply such as "OK" into OK without
            // parsing; any quotes inside the message are removed too.
            return resposta.Replace("\"", "");
        }

        public async Task<PreCargaItem> DetalheItem(int idPrecargaItem)
        {
            string resposta = await Util.SendRequest($"PreCarga/DetalheItem" +
                $"?idPreCargaItem={idPrecargaItem}", App.UrlPrincipal, App.UrlPorta);

            // Starts with an empty item, so an empty reply returns a blank item rather than null.
            PreCargaItem item = new PreCargaItem();
            if (!resposta.Equals(""))
            {
                item = JsonConvert.DeserializeObject<PreCargaItem>(resposta);
            }

            return item;
        }

        /// <summary>
        /// Moves part of a pre-load item to a destination address. The quantity uses the invariant
        /// culture as in SalvarBipagem, and the reply is stripped of quotes the same way.
        /// </summary>
        public async Task<string> MovimentarItem(int idPreCargaItem, long idEnderecoDestino, double quantidadeMovimentar)
        {
            string param = $"idPreCargaItem={idPreCargaItem}" +
                $"&idEnderecoDestino={idEnderecoDestino}" +
                $"&quantidadeMovimentar={quantidadeMovimentar.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

            string resposta = await Util.SendRequest($"PreCarga/MovimentarItem?" +
                $"{param}", App.UrlPrincipal, App.UrlPorta);

            return resposta.Replace("\"", "");
        }
    }
}
