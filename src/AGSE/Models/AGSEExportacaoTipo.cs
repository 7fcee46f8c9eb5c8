/*
 * Two export kinds with explicit values 1 and 2; zero is unnamed.
 */
namespace galnevex.Integrations.AGSE.Models
{
    public enum AGSEExportacaoTipo
    {
        ManchaHoraria = 1,
        ChaveAula = 2,
    }
}
