/*
 * Sorts a NIF as Vaga when it equals the group NIF, or Docente when it differs and the swappable
 * NifValido delegate accepts it.
 */
namespace galnevex.Integrations.AGSE
{
    internal static class NifDocente
    {
        internal static bool Vaga(string nif, string nifAgrupamento)
        {
            var agrupamento = (nifAgrupamento ?? "").Trim();
            // A null or blank group NIF never yields Vaga, so a blank nif cannot match it.
            return agrupamento != "" && (nif ?? "").Trim() == agrupamento;
        }

        internal static bool Docente(string nif, string nifAgrupamento) => !Vaga(nif, nifAgrupamento) && NifValido(nif);

        internal static System.Func<string, bool> NifValido = IGEFE.Menu.RegrasDocumentos.NifValido;
    }
}
