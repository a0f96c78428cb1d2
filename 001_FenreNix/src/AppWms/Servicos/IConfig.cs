/*
 * Read-only settings contract: database directory, serial number, version number and Android ID.
 */
namespace AppWms.Servicos
{
    public interface IConfig
    {
        string DiretorioDb { get; }
        string NumeroSerie { get; }
        string VersionNumber { get; }
        string AndroidID { get; }
    }
}
