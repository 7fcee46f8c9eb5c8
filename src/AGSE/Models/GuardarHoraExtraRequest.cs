/*
 * Carries the overtime approval date, approver and first-hour values, all as strings, for one
 * record identified by Id.
 */
namespace galnevex.Integrations.AGSE.Models
{
    public class GuardarHoraExtraRequest
    {
        public int Id { get; set; }
        public string HoraExtraDataAprovacao { get; set; }
        public string HoraExtraIdAprovador { get; set; }
        public string HoraExtraPrimeiraHora { get; set; }
    }
}
