/*
 * These are data holders for an export request, with the school year, month, send flag and one
 * flag per section, plus id-and-name lookup types for documents and countries.
 */
namespace galnevex.Integrations.IGEFE.Menu
{
    public class PedidoExportacao
    {
        public int AnoLetivo { get; set; }

        public int Mes { get; set; }

        public bool Enviar { get; set; }

        public string CodigoEscola { get; set; }

        public string VersaoSoftware { get; set; }

        public bool Alunos { get; set; }

        public bool Matriculas { get; set; }

        public bool Sumarios { get; set; }

        public bool Calendario { get; set; }

        public bool Instrumentos { get; set; }

        public bool Horarios { get; set; }

        public bool MegaAlunos { get; set; }

        /// <summary>
        /// True when any of the six section flags is set. MegaAlunos and Enviar are not counted, so
        /// a request with only MegaAlunos gives false.
        /// </summary>
        public bool TemRca
        {
            get { return this.Alunos || this.Matriculas || this.Sumarios || this.Calendario || this.Instrumentos || this.Horarios; }
        }
    }

    public class TipoDocumento
    {
        public int Id { get; set; }

        public string Nome { get; set; }
    }

    public class Pais
    {
        public int Id { get; set; }

        public string Sigla { get; set; }

        public string Nome { get; set; }
    }
}
