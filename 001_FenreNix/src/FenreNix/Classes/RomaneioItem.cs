/*
 * Invoice line (NF-e number, series and access key) with total and read volume counts. The Apres
 * properties build labelled strings for display, and the constructor zeroes or empties every
 * field.
 */
namespace FenreNix.Classes
{
    public class RomaneioItem
    {
        public int Id { get; set; }
        public string NumeroNfe { get; set; }
        public string SerieNfe { get; set; }
        public string ChaveAcesso { get; set; }
        public int QtdVolumesTotal { get; set; }
        public int QtdVolumesLidos { get; set; }

        public string NfeApres { get => "NF-e: " + NumeroNfe + " - Série: " + SerieNfe; }
        public string ChaveAcessoApres { get => "Chave de Acesso: " + ChaveAcesso; }
        /// <summary>
        /// Id is labelled "Romaneio:", the same label Romaneio.RomaneioApres uses for its own Id.
        /// </summary>
        public string RomaneioApres { get => "Romaneio: " + Id.ToString(); }
        public string QtdVolumesTotalApres { get => "Quantidade de Volumes Total: " + QtdVolumesTotal.ToString(); }
        public string QtdVolumesLidosApres { get => "Quantidade de Volumes Lidos: " + QtdVolumesLidos.ToString(); }

        public RomaneioItem()
        {
            Id = 0;
            NumeroNfe = "";
            SerieNfe = "";
            ChaveAcesso = "";
            QtdVolumesTotal = 0;
            QtdVolumesLidos = 0;
    }
    }
}
