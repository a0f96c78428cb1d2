using AppWms.Classes;
using AppWms.Servicos;
using SQLite;
using System.Collections.Generic;
using Xamarin.Forms;

using System;

namespace AppWms.Models
{
    class LogRequisicaoDb : System.IDisposable
    {
		SQLiteConnection _conexao;
		SQLiteCommand _comando;

		public LogRequisicaoDb()
        {
            IConfig config = DependencyService.Get<IConfig>();

            // DataHora is stored as yyyy-MM-dd... text, not ticks, so Delete can compare it with a date.
            _conexao = new SQLiteConnection(System.IO.Path.Combine(config.DiretorioDb, "bancoDados.db3"), storeDateTimeAsTicks: false);
			_comando = new SQLiteCommand(_conexao);

			_conexao.CreateTable<LogRequisicao>();
        }

        public void Insert(LogRequisicao logRequisicao)
        {
			_conexao.Insert(logRequisicao);
        }

		public void Delete()
		{
			// Removes entries older than three days: DataHora is stored as text (see the
			// constructor), which sorts in yyyy-MM-dd order.
			_comando.CommandText = "Delete From LogRequisicao Where DataHora < '" + DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd") + "'";
			_comando.ExecuteNonQuery();
		}

		public LogRequisicao ObterPorId(int id)
        {
            return _conexao.Table<LogRequisicao>().FirstOrDefault(c => c.Id == id);
        }

		/// <summary>
		/// dataDe is not used; this returns the whole log ordered by time.
		/// </summary>
		public List<LogRequisicao> Listar(DateTime dataDe)
		{
			return _conexao.Table<LogRequisicao>().OrderBy(c => c.DataHora).ToList();
		}

        public void Dispose()
        {
			// Close and Dispose are each wrapped on their own, so a failure in one does not stop
			// the other or escape Dispose.
			try { _conexao.Close(); } catch { }
			try { _conexao.Dispose(); } catch { }
		}
    }
}
