/*
 * Describes a label printer and the label sizes each module offers. A printer is shown in pickers
 * as "[Id] Nome", and GetIdImpressoraViaPicker reads the Id back from that text.
 */
using System;
using System.Collections.Generic;

namespace AppWms.Models
{
    public class ImpressoraEtiqueta
    {
		public ushort IdImpressora { get; set; } = 0;
		public string Nome { get; set; } = "";
		public string EnderecoRede { get; set; } = "";
		public ushort Densidade { get; set; } = 7;

		public enum ModuloEtiqueta
		{
			ProdutoPreEntrada,
            PreCarga
		}

		/// <summary>
		/// Example: "[12] Doca" drops the leading bracket to "12] Doca", is cut at the ']' to "12",
		/// and returns 12. Null, a missing ']', non-digits or a value above 65535 land in the catch
		/// and give 0.
		/// </summary>
		public static ushort GetIdImpressoraViaPicker(string itemPickerImpressora)
		{
			try
			{
				string strId = itemPickerImpressora.Substring(1);
				return Convert.ToUInt16(strId.Remove(strId.IndexOf(']')));
			}
			catch(Exception ex)
			{
				return 0;
			}
		}

		public string AdicionarNomeComId()
		{
			return String.Format("[{0}] {1}", IdImpressora, Nome);
		}

        public static List<string> ObterTiposEtiqueta(ModuloEtiqueta modulo)
        {
            switch (modulo)
            {
                case ModuloEtiqueta.ProdutoPreEntrada:
                    return new List<string>() { "100x50", "50x50", "34x23" };
                    
                case ModuloEtiqueta.PreCarga:
                    return new List<string>() { "100x50", "50x50", "34x23" };

                default:
                    return new List<string>();
            }
        }

	}
}
