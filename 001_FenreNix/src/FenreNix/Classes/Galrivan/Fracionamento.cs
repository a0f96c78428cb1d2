/*
 * Header record for a Fracionamento request: client, requester, timestamp, origin address split
 * into warehouse parts, and the users who move and release it. Its product lines are
 * FracionamentoProdutoMovimentacao items held in ListaFracionamentoProdutoMovimentacao.
 */
using System;
using System.Collections.Generic;

namespace FenreNix.Classes.Galrivan
{
    public class Fracionamento
    {
        public int Codigo { get; set; }
        public int CodCliente { get; set; }
        public string NomeCliente { get; set; }
        public DateTime DataHora { get; set; }
        public string NomeSolicitante { get; set; }
        public int CodEnderecamento { get; set; }

        public string Galpao { get; set; }
        public string Rua { get; set; }
        public string Fileira { get; set; }
        public string Bloco { get; set; }
        public string Nivel { get; set; }
        public string Endereco { get; set; }
        public int CodUsuarioMovimentacao { get; set; }
        public int CodUsuarioLiberacao { get; set; }

        /// <summary>
        /// Starts as an empty list, so callers can add lines without checking for null.
        /// </summary>
        public List<FracionamentoProdutoMovimentacao> ListaFracionamentoProdutoMovimentacao { get; set; } = new List<FracionamentoProdutoMovimentacao>();

    }
}
