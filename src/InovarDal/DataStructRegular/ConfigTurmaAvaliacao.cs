using System;

namespace InovarDal.DataStructRegular
{
    /// <summary>A class's three classic terms, kept in its DadosExtra.</summary>
    public partial class ConfigTurmaAvaliacao
    {
        public DateTime Inicio1P { get; set; }
        public DateTime Fim1P { get; set; }
        public DateTime Inicio2P { get; set; }
        public DateTime Fim2P { get; set; }
        public DateTime Inicio3P { get; set; }
        public DateTime Fim3P { get; set; }
    }
}
