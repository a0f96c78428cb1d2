/*
 * A plain data holder for one company's registration, names, contact data, logo text and a flag.
 */
namespace BeanWms.ClassesBean
{
    public class Empresa
    {
        public string Cadastro { get; set; }
        public string NomeFantasia { get; set; }
        public string RazaoSocial { get; set; }
        public string Telefones { get; set; }
        public string Logo { get; set; }
        public int IdEmpresa { get; set; }
        public string Email { get; set; }
        public bool EmpresaHabilitadaAssinaturaMotorista { get; set; }

        /// <summary>
        /// Sets every string to empty instead of null, so code reading a new instance needs no null
        /// checks.
        /// </summary>
        public Empresa()
        {
            Cadastro = "";
            NomeFantasia = "";
            RazaoSocial = "";
            Telefones = "";
            IdEmpresa = 0;
            Logo = "";
            Email = "";
            EmpresaHabilitadaAssinaturaMotorista = false;
        }
    }
}
