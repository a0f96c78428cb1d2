namespace BeanWms.ClassesBean
{
    /// <summary>
    /// User record. The constructor sets every string to empty and the flags to false.
    /// </summary>
    public class Usuario
    {
        /// <summary>
        /// Código de Usuários NO BANCO
        /// </summary>
        public int CodUsuario { get; set; }
        /// <summary>
        /// Nome do Usuário
        /// </summary>
        public string Nome { get; set; }
        /// <summary>
        /// Login para entrar no Sistema
        /// </summary>
        public string Login { get; set; }
        /// <summary>
        /// senha do Usuário
        /// </summary>
        public string Senha { get; set; }
        public bool Ecommerce { get; set; }
        public string NomeBancoDados { get; set; }
        /// <summary>
        /// Display form of NomeBancoDados that never returns null, even after the property is set
        /// to null.
        /// </summary>
        public string NomeBancoDadosApres
        {
            get
            {
                return NomeBancoDados ?? "";
            }
        }
        public bool Admin { get; set; }

        public Usuario()
        {
            CodUsuario = 0;
            Nome = "";
            Login = "";
            Senha = "";
            Ecommerce = false;
            NomeBancoDados = "";
            Admin = false;
        }
    }
}   
