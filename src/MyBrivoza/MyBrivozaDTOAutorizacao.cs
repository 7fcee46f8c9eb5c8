/*
 * Holds a student's Bicas and Buscas authorisation for one school year, the two acceptance flags,
 * and whether Bicas may be used and whether a MyBrivoza id exists.
 */
using galnevex.Integrations.CartoesEscolares;

namespace galnevex.Integrations.MyBrivoza
{
    public class MyBrivozaDTOAutorizacao 
    {
        public int Id { get; set; }

        public int IdAluno { get; set; }

        public int AnoLetivo { get; set; }

        public bool Bicas { get; set; }

        public bool Buscas { get; set; }

        public bool AceitaTermosCondicoes { get; set; }

        public bool AceitaResponsabilidade { get; set; }

        public bool CanUsarBicas { get; set; }
        
        public bool TemMyBrivozaID { get; set; }
    }
}
