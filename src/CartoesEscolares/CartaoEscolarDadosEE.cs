
/*
 * Plain record with settable properties and no behaviour: the text fields Nome, Email, Tlf,
 * DocIdent and Residencia, and integer ids for the document type, Tipo, postal code, district,
 * concelho and freguesia.
 */
namespace galnevex.Integrations.CartoesEscolares
{
    public class CartaoEscolarDadosEE
    {
        public string Nome { get; set; }
        public string Email { get; set; }
        public string Tlf { get; set; }
        public string DocIdent { get; set; }
        public int IdTipoDocIdent { get; set; }
        public int Tipo { get; set; }
        public int IdCodPostal { get; set; }
        public int IdDistrito { get; set; }
        public int IdConcelho { get; set; }
        public int IdFreguesia { get; set; }
        public string Residencia { get; set; }
    }
}
