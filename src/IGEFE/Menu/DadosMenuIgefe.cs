/*
 * These are plain data holders. One groups a school code, two flags, and lists of document types,
 * countries and export log entries for a menu. The other describes one logged export run: its
 * time, type, user, address, outcome flags and file name.
 */
using System;
using System.Collections.Generic;

namespace galnevex.Integrations.IGEFE.Menu
{
    public class DadosMenuIgefe
    {
        public string CodigoEscolaAgrupamento { get; set; }

        public bool EInovar { get; set; }

        public bool BdAnonimizada { get; set; }

        public List<TipoDocumento> TiposDocumento { get; set; }

        public List<Pais> Paises { get; set; }

        public List<ExportacaoLogItem> Historico { get; set; }
    }

    public class ExportacaoLogItem
    {
        public int Id { get; set; }

        public DateTime Data { get; set; }

        public string Tipo { get; set; }

        public string Remessa { get; set; }

        public string VersaoSoftware { get; set; }

        public string Utilizador { get; set; }

        public string EnderecoIP { get; set; }

        public bool EnviouFicheiro { get; set; }

        public bool Sucesso { get; set; }

        public bool Automatica { get; set; }

        public bool TemRelatorio { get; set; }

        public bool TemFicheiro { get; set; }

        public string NomeFicheiro { get; set; }

        public int ProcessosErro111 { get; set; }
    }
}
