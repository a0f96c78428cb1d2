/*
 * Wraps a SQLite connection to bancoDados.db3 in the platform's database folder for the
 * DadosServidor table. The constructor creates the table when needed, callers then use the insert,
 * update, delete and lookup methods, and finally call Dispose to release the connection.
 */
using AppWms.Classes;
using AppWms.Servicos;
using SQLite;
using Xamarin.Forms;

namespace AppWms.Models
{
    class DadosServidorDb : System.IDisposable
    {
        /// <summary>
        /// Opened in the constructor and held until Dispose.
        /// </summary>
        SQLiteConnection _conexao;

        public DadosServidorDb()
        {
            IConfig config = DependencyService.Get<IConfig>();

            _conexao = new SQLiteConnection(System.IO.Path.Combine(config.DiretorioDb, "bancoDados.db3"));
            _conexao.CreateTable<DadosServidor>();
        }

        public void Insert(DadosServidor dadosServidor)
        {
            _conexao.Insert(dadosServidor);
        }

        public void Update(DadosServidor dadosServidor)
        {
            _conexao.Update(dadosServidor);
        }

        public void Delete(DadosServidor dadosServidor)
        {
            _conexao.Delete(dadosServidor);
        }

        public DadosServidor ObterPorId(int id)
        {
            // Returns null when no row has that Id.
            return _conexao.Table<DadosServidor>().FirstOrDefault(c => c.Id == id);
        }

        public void Dispose()
        {
            _conexao.Dispose();
        }
    }
}
