/*
 * Holds two integer ids and three text fields; the text fields default to empty strings, so none
 * starts null.
 */
namespace FenreNix.Classes
{
    public class Motorista
    {
        public int IdMotorista { get; set; }
        public int IdTransportadora { get; set; }
        public string Nome { get; set; } = string.Empty;
        public string Cadastro { get; set; } = string.Empty;
        public string Telefone { get; set; } = string.Empty;
    }
}
