/*
 * Shipping volume record whose display properties all depend on NomeUsuario. A non-empty name
 * means dispatched, with a green color and a visible timestamp line, while an empty name means
 * pending, with salmon and a hidden line.
 */
using System;
using System.Drawing;

namespace FenreNix.Classes.Galrivan
{
    public class VolumeExpedicaoGalrivan
    {
        public uint IdVolume { get; set; }
        public uint Volume { get; set; }
        public uint QtdVolume { get; set; }
        public string DataHoraExpedicao { get; set; }
        public string NomeUsuario { get; set; }

        /// <summary>
        /// For example, IdVolume 15, Volume 2 and QtdVolume 5 give "ID: 15     2 de 5".
        /// </summary>
        public string IdVolumeApres { get => "ID: " + IdVolume.ToString() + "     " + Volume.ToString() + " de " + QtdVolume.ToString(); }
        /// <summary>
        /// A null NomeUsuario is not equal to "", so it also reads as dispatched.
        /// </summary>
        public string StatusApres { get => "Status: " + ((NomeUsuario != "") ? "Expedido" : "Pendente"); }
        public Color StatusCorApres { get => (NomeUsuario != "") ? Color.LightGreen : Color.LightSalmon; }
        public string DataHoraFuncApres { get => "Data/Hora: " + DataHoraExpedicao + "    Func.: " + NomeUsuario; }
        public bool DataHoraFuncVisibleApres { get => (NomeUsuario != ""); }

        public VolumeExpedicaoGalrivan()
        {
            IdVolume = 0;
            Volume = 0;
            QtdVolume = 0;
            DataHoraExpedicao = "";
            NomeUsuario = "";
        }
    }
}
