/*
 * A stored file: its key, name and content bytes; ID starts empty.
 */
namespace InovarServices.DALDTOs
{
    public class Ficheiro
    {
        public string ID { get; set; } = "";
        public string Nome { get; set; }
        public byte[] File { get; set; }
    }
}
