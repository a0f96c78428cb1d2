/*
 * Holds a carrier's id, name and registration number, with display labels. Util.FormataCpfCnpj
 * formats the registration for display.
 */
using FenreNix;

namespace AppWms.Classes
{
	public class Transportadora
	{
		public int Id { get; set; }
		public string Nome { get; set; }
		public string Cadastro { get; set; }

		public string NomeApres => Nome;
		public string CadastroApres => "CPF/CNPJ: " + Util.FormataCpfCnpj(Cadastro);
		public Transportadora()
		{
			Id = 0;
			Nome = "";
			Cadastro = "";
		}
	}
}
