/*
 * Picks which pre-exit step an operation performs: Separacao or Conferencia.
 */
namespace FenreNix.Implementacoes.Mediators
{
    public enum OperacaoPreSaida
    {
        Separacao,
        Conferencia
    }
}
