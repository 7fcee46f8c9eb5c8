using InovarDal.IdentOrmModel;
using System.Collections.Generic;
using System.IO;

namespace galnevex.Integrations.MyBrivoza
{
    /// <summary>
    /// Constitui a saída com resultados da exportação dos logs do MyBrivoza.
    /// </summary>
    public class MyBrivozaExportResult : Models.ValidationResult<List<MyBrivozaResultLog>>
    {
        /// <summary>
        /// Fluxo de bytes com o documento resultante da exportação.
        /// </summary>
        public Stream ExcelStream { get; set; }

        /// <summary>
        /// ExcelStream is not set by this constructor and stays null until assigned afterwards.
        /// </summary>
        public MyBrivozaExportResult(bool valid, string message, List<MyBrivozaResultLog> result) : base(valid, message, result)
        {
        }
    }
}
