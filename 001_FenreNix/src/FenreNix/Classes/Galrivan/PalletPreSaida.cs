/*
 * Pallet with separated and checked quantities and a check status. CorFundoItem maps that status
 * text to a background color for the list item.
 */
using System.Drawing;

namespace FenreNix.Classes.Galrivan
{
    public class PalletPreSaida
    {
        public string IdentificadorPallet { get; set; } = "";
        public double QtdSeparada { get; set; } = 0;
        public double QtdConferida { get; set; } = 0;
        public string SituacaoConferencia { get; set; } = "";
        public System.Drawing.Color CorFundoItem 
        {
            get {

                switch (SituacaoConferencia)
                {
                    case "AGUARDANDO CONFERÊNCIA": return Color.White;
                    case "EM CONFERÊNCIA": return Color.LightYellow;
                    case "COM DIVERGÊNCIA": return Color.LightCoral;
                    case "CONFERIDO": return Color.LightGreen;
                    // An unknown, empty or null status falls back to white, the same color as
                    // awaiting check. Matching is exact, including case and accents.
                    default: return Color.White;
                }

            }
        }
    }
}
