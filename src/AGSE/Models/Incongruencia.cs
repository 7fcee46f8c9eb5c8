/*
 * Describes one inconsistency found, as a type plus free-text description.
 */
namespace galnevex.Integrations.AGSE.Models
{
    public class Incongruencia
    {
        public string Tipo { get; set; }
        public string Descricao { get; set; }
    }
}
