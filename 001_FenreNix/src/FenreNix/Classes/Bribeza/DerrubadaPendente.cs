/*
 * Plain data holder for a pending entry tied to a client. The constructor starts the ids at zero
 * and the text fields at empty strings, so none read as null.
 */
namespace FenreNix.Classes.Bribeza
{
    public class DerrubadaPendente
    {
        public int Id { get; set; }
        public int IdCliente { get; set; }
        public string NomeCliente { get; set; }
        public string TipoCliente { get; set; }

        public DerrubadaPendente()
        {
            Id = 0;
            IdCliente = 0;
            NomeCliente = "";
            TipoCliente = "";
        }

    }
}
