/*
 * Describes one export run: its time, type, school year, grouping, reporting software, user and
 * IP, plus whether it succeeded and any error text.
 */
using System;

namespace galnevex.Integrations.AGSE.Models
{
    public class AGSEExportacao
    {
        public int Id { get; set; }

        public DateTime Data { get; set; }

        public int Tipo { get; set; }

        public int AnoLetivo { get; set; }

        public string CodAgrupamento { get; set; }

        public string SwName { get; set; }

        public string SwVersion { get; set; }

        public string Utilizador { get; set; }

        public string Ip { get; set; }

        public bool Sucesso { get; set; }

        public string Erros { get; set; }
    }
}
