/*
 * Stores one server IP and port as a row in a local SQLite table, with an auto-numbered Id and a
 * readable ToString.
 */
using SQLite;

namespace AppWms.Classes
{
    class DadosServidor
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string IpServidor { get; set; }
        public string Porta { get; set; }

        public DadosServidor()
        {
            IpServidor = "";
            Porta = "";
        }

        public override string ToString()
        {
            return string.Format("IP: {0}, Porta: {1}", IpServidor, Porta);
        }
    }

}
