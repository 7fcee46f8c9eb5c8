/*
 * Holds the fields of the Igefe JSON that DisciplinaCodeLookup deserializes, of which only
 * cod_disciplina is read.
 */
namespace galnevex.Integrations.AGSE.Exportacao.Lookups {
    public class DisciplinaIgefe {
        public string ano_escolar { get; set; }
        public string cod_disciplina { get; set; }
        public string des_disciplina { get; set; }
        public string modalidade { get; set; }
        public string tipo_disciplina { get; set; }
        public string tipo_ensino { get; set; }
    }

}
