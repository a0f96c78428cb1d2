/*
 * Carries a service result as a success flag, a payload and a message; CheckException turns a
 * flagged exception into a thrown Exception carrying Mensagem.
 */
using System;

namespace FenreNix.Models.DTOsProcedimentos
{
    public class ResponseDTO
    {
        public ResponseDTO()
        {
        }

        public bool Sucesso;

        public object Dados;
        public bool OcorreuExcecao;

        public void CheckException()
        {
            if (OcorreuExcecao)
                throw new Exception(Mensagem);
        }

        public string Mensagem = "";
    }
}
