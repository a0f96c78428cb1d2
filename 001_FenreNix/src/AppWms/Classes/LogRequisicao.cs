/*
 * A SQLite-net row that logs a request with its time, type, content and hash. The database assigns
 * Id on insert.
 */
using SQLite;
using System;

namespace AppWms.Classes
{
	public class LogRequisicao
	{
         [PrimaryKey, AutoIncrement]  
         public int Id { get; set; } 

         public DateTime DataHora { get; set; }  
         public string Tipo { get; set; }  
         public string Conteudo { get; set; } = "";
        public string Hash { get; set; } = "";

        public override string ToString() => $"ID: {Id}, Conteúdo: {Conteudo}";

    }
}
