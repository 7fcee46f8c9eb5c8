/*
 * Exception raised when a validation is attempted while an export is still running.
 */
namespace galnevex.Integrations.IGEFE.RCA
{
    public class GeracaoEmCursoException : System.Exception
    {
        public GeracaoEmCursoException() : base("Está a decorrer uma exportação. Tente validar daqui a pouco.") { }
    }
}
