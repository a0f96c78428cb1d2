/*
 * Describes one product line of a pre-shipment for picking and checking screens: planned,
 * separated and checked quantities, storage location, lot, expiry, replenishment text and label
 * data. Computed properties turn these into display text, visibility flags and Xamarin.Forms
 * colours that list cells can bind to. The base class picks its colour by comparing the planned
 * quantity with the checked one, and the checking subclass compares the checked quantity with the
 * separated one. The constructor gives strings empty values and the expiry year 1, so an untouched
 * item reads as having no lot and no expiry.
 */
using System;
using System.Linq;
using Xamarin.Forms;

namespace AppWms.Classes.Galrivan
{
    public class PreSaidaProdutoGalrivan
    {      
        public int IdPreSaidaItem { get; set; }
        public int IdProduto { get; set; }
        public string CodProduto { get; set; }
        public string DescricaoProduto { get; set; }
        public string UnidadeMedidaPrincipal { get; set; }
        public double QuantidadePreSaida { get; set; }
        public double QuantidadeConferida { get; set; }
        public string UsuarioConferencia { get; set; }
        public string DataHoraConferencia { get; set; }
        public string Ean { get; set; }
        public int CodEnderecamento { get; set; }
        public string Endereco { get; set; }
        public string Lote { get; set; }
        public DateTime Validade { get; set; }
        public string AguardandoReabastecimentoPicking { get; set; }
        public int CodEnderecamentoPicking { get; set; }
        public string EanEtiquetaProduto { get; set; }
        public string Referencia { get; set; }
        public string PalletsSeparacao { get; set; }
        public string TipoEtiquetaPadrao { get; set; }
        public string Fornecedor { get; set; }    
        public string Embalagem { get; set; }
        public double QuantidadeSeparada { get; set; }
        public string PalletsConferencia { get; set; }

        /// <summary>
        /// True while no storage location code is set; the constructor leaves CodEnderecamento at
        /// 0, so a new item counts as pending until a code is assigned.
        /// </summary>
        public bool PendenteReabastecimentoPicking
        {
            get
            {
                return CodEnderecamento == 0;
            }
        }

        public string ProdutoApres
        {
            get
            {
                return CodProduto + " - " + DescricaoProduto;
            }
        }

        public string UnidadeEanApres
        {
            get
            {
                return "UM: " + UnidadeMedidaPrincipal + "       EAN: " + Ean;
            }
        }

        public string EnderecoApres
        {
            get
            {
                return "End.: " + Endereco;
            }
        }
              
        /// <summary>
        /// The value shown as the separated quantity is QuantidadeConferida, not
        /// QuantidadeSeparada; the wide runs of spaces space the three parts across one text line.
        /// </summary>
        public string QtdSeparacaoApres
        {
            get
            {
                return "UM: " + UnidadeMedidaPrincipal + "        Qtde.: " + QuantidadePreSaida.ToString() + "             Qtde. Separada: " + QuantidadeConferida.ToString();
            }
        }

        public string LoteApres
        {
            get
            {
                return "Lote: " + Lote;
            }
        }

        /// <summary>
        /// Only the exact empty string hides the lot, so a lot made of spaces still counts as
        /// visible.
        /// </summary>
        public bool LoteVisibleApress
        {
            get
            {
                return Lote != "";
            }
        }

        public string ValidadeApres
        {
            get
            {
                return "Validade: " + Validade.ToString("dd/MM/yyyy");
            }
        }

        /// <summary>
        /// The constructor sets the expiry to year 1, so the field stays hidden until a real date
        /// is assigned; any date from year 2 onward makes it visible.
        /// </summary>
        public bool ValidadeVisibleApress
        {
            get
            {
                return Validade.Year > 1;
            }
        }
        /// <summary>
        /// Each branch builds the same text from the two quantities, so the wording does not change
        /// with the separation state; only CorSituacaoApres varies with it.
        /// </summary>
        public string SituacaoSeparacaoApres
        {
            get
            {
                if (QuantidadePreSaida == QuantidadeConferida)
                    return "Qtde: " + QuantidadePreSaida.ToString() + "  Qtde. Separada: " + QuantidadeConferida.ToString();

                else if (QuantidadeConferida > 0)
                    return "Qtde: " + QuantidadePreSaida.ToString() + "  Qtde. Separada: " + QuantidadeConferida.ToString();

                else
                    return "Qtde: " + QuantidadePreSaida.ToString() + "  Qtde. Separada: " + QuantidadeConferida.ToString();
            }
        }

        public string SituacaoConferenciaApres
        {
            get
            {
                if (QuantidadePreSaida == QuantidadeConferida)
                    return "Qtde: " + QuantidadePreSaida.ToString() + "  Qtde. Conferida: " + QuantidadeConferida.ToString();

                else if (QuantidadeConferida > 0)
                    return "Qtde: " + QuantidadePreSaida.ToString() + "  Qtde. Conferida: " + QuantidadeConferida.ToString();

                else
                    return "Qtde: " + QuantidadePreSaida.ToString() + "  Qtde. Conferida: " + QuantidadeConferida.ToString();
            }
        }
        /// <summary>
        /// Exact double comparison: with 10 planned, 10 checked gives Green, 4 checked gives Gray,
        /// 0 gives Red; 12 checked also gives Gray because it is above zero and not equal.
        /// </summary>
        public Color CorSituacaoApres
        {
            get
            {
                if (QuantidadePreSaida == QuantidadeConferida)
                    return Color.Green;
                else if (QuantidadeConferida > 0)
                    return Color.Gray;
                else
                    return Color.Red;            
            }
        }

        /// <summary>
        /// The phrases are tested in order and the first match wins; any other text, including the
        /// empty default, falls through to Red.
        /// </summary>
        public Color CorRessuprimentoApres
        {
            get
            {
                if (this.AguardandoReabastecimentoPicking.Contains("Saldo disponível em"))
                    return Color.Green;

                else if (this.AguardandoReabastecimentoPicking.Contains("Ressuprimento Solicitado"))
                    return Color.Blue;

                else
                    return Color.Red;
            }
        }

        /// <summary>
        /// The button shows only for text that is not empty and matches neither known phrase, which
        /// is the Red case of CorRessuprimentoApres minus the empty string.
        /// </summary>
        public bool SolicitarRessuprimentoVisivel
        {
            get
            {
                if (string.IsNullOrEmpty(AguardandoReabastecimentoPicking) || AguardandoReabastecimentoPicking.Contains("Saldo disponível em") || AguardandoReabastecimentoPicking.Contains("Ressuprimento Solicitado"))
                    return false;
                else
                    return true;
            }
        }
        /// <summary>
        /// Returns an empty string when no checking user is recorded, so a bound label shows
        /// nothing rather than a bare prefix.
        /// </summary>
        public string UsuarioApres
        {
            get
            {
                if (this.UsuarioConferencia != "")
                    return "Usuário Conf.: " + UsuarioConferencia + "    Data/Hora: " + DataHoraConferencia;
                else
                    return "";
            }
        }

        public bool EanVisivelApres
        {
            get
            {
                return !string.IsNullOrWhiteSpace(this.Ean);
            }
        }

        public PreSaidaProdutoGalrivan()
        {
            IdPreSaidaItem = 0;
            IdProduto = 0;
            CodProduto = "";
            DescricaoProduto = "";
            UnidadeMedidaPrincipal = "";
            QuantidadePreSaida = 0;
            QuantidadeConferida = 0;
            UsuarioConferencia = "";
            DataHoraConferencia = "";
            Ean = "";
            Endereco = "";
            CodEnderecamento = 0;
            Lote = "";
            // The year-1 value is what ValidadeVisibleApress treats as no expiry.
            Validade = DateTime.Parse("0001-01-01 00:00:00");
            AguardandoReabastecimentoPicking = "";
            CodEnderecamentoPicking = 0;
            EanEtiquetaProduto = "";
            PalletsSeparacao = "";
            TipoEtiquetaPadrao = "";
            Fornecedor = "";
            Embalagem = "";
            QuantidadeSeparada = 0;
        }

        /// <summary>
        /// Puts the product code in square brackets before the description, e.g. "[A1] Caixa" for
        /// code "A1" and description "Caixa".
        /// </summary>
        public string Descrever()
        {
            return "[" + this.CodProduto + "] " + this.DescricaoProduto;
        }
    }


    /// <summary>
    /// Adds a checking id, a pallet and a background colour to the base product line, all driven by
    /// the checked and separated quantities.
    /// </summary>
    public class ConferenciaProdutoPreSaida : PreSaidaProdutoGalrivan
    {
        public int IdConferencia { get; set; }
        /// <summary>
        /// Starts as an empty string, so PalletVisivelApres is false until a pallet is set.
        /// </summary>
        public string PalletConferencia { get; set; } = "";

        public bool PalletVisivelApres
        {
            get
            {
                return !string.IsNullOrWhiteSpace(this.PalletConferencia);
            }
        }

        /// <summary>
        /// Zero checked gives LightYellow, even when nothing was separated; otherwise a mismatch
        /// gives IndianRed, e.g. 3 checked against 5 separated, and equality gives LightGreen.
        /// </summary>
        public Color CorFundoItem
        {
            get
            {
                if (this.QuantidadeConferida == 0)
                    return Color.LightYellow;
                else if (this.QuantidadeConferida != this.QuantidadeSeparada)
                    return Color.IndianRed;
                else
                    return Color.LightGreen;
            }
        }

        public ConferenciaProdutoPreSaida()
        {

        }
    }
}
