/*
 * Holds an image's name, location text and stream; construction sets both strings empty and the
 * stream null.
 */
using System.IO;

namespace FenreNix.Classes
{
    public class Imagem
    {
        public string nomeImagem { get; set; }
        public string enderecoImagem { get; set; }
        public Stream imagem { get; set; }

        public Imagem()
        {
            nomeImagem = "";
            enderecoImagem = "";
            imagem = null;
        }
    }
}
