/*
 * Carries an image's name, location text and stream, plus a Xamarin.Forms Image to show it; the
 * stream starts null.
 */
using System.IO;
using Xamarin.Forms;

namespace FenreNix.Classes
{
    public class ImagemRomaneio
    {
        public string NomeImagem { get; set; }
        public string EnderecoImagem { get; set; }
        public Stream Imagem { get; set; }
        public Image ImagemRomaneioApres { get; set; }

        public ImagemRomaneio()
        {
            NomeImagem = "";
            EnderecoImagem = "";
            ImagemRomaneioApres = new Image();
        }
    }
}
