using AppWms.Servicos;

namespace FenreNix.Host
{
    /// <summary>The device facts the Android head gives the app (AppWms.Servicos.IConfig).</summary>
    public class Config : IConfig
    {
        public string DiretorioDb { get; set; }
        public string NumeroSerie { get; set; } = "0000000001";
        public string VersionNumber { get; set; } = "1.0.0";
        public string AndroidID { get; set; } = "0123456789abcdef";
    }
}
