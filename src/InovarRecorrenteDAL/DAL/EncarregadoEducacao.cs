/*
 * Holds one guardian record for the recorrente application: name, contact details, identity
 * document and its type id, a guardian type, and integer keys for postal code, district,
 * municipality and parish.
 */
namespace InovarRecorrenteDAL.DAL
{
    /// <summary>A guardian of the recorrente application (table D_EncarregadoEducacao).</summary>
    public partial class EncarregadoEducacao
    {
        public int Pk_EncarregadoEducacao { get; set; }
        public string Nome { get; set; }
        public string Email { get; set; }
        public string Telemovel { get; set; }
        public string DocIdent { get; set; }
        public int IdTipoDoc { get; set; }
        public int Tipo { get; set; }
        public int Fk_CodigoPostal { get; set; }
        public int Fk_Distrito { get; set; }
        public int Fk_Concelho { get; set; }
        public int Fk_Freguesia { get; set; }
        public string Residencia { get; set; }
    }
}
