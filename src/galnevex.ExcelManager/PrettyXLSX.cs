using System;
using System.Data;
using System.IO;
using ClosedXML.Excel;

namespace galnevex.ExcelManager
{
    /// <summary>An XLSX workbook of DataTables (ClosedXML): one sheet per table, a coloured bold header, the columns fitted.</summary>
    public class PrettyXLSX : IDisposable
    {
        private readonly XLWorkbook _workbook = new XLWorkbook();

        /// <param name="corCabecalho">The header's fill, an index of Excel's colour palette.</param>
        /// <param name="tamanhoLetra">The font size.</param>
        /// <param name="nome">The sheet's name (at most 31 characters).</param>
        /// <param name="filtros">Whether the header gets auto-filters.</param>
        public void AddShet(DataTable tabela, int corCabecalho, int tamanhoLetra, string nome, bool filtros = true)
        {
            var folha = _workbook.Worksheets.Add(nome.Length > 31 ? nome.Substring(0, 31) : nome);
            for (int c = 0; c < tabela.Columns.Count; c++)
            {
                folha.Cell(1, c + 1).Value = tabela.Columns[c].ColumnName;
                for (int r = 0; r < tabela.Rows.Count; r++)
                {
                    folha.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(tabela.Rows[r].IsNull(c) ? null : tabela.Rows[r][c]);
                }
            }
            folha.Style.Font.FontSize = tamanhoLetra;
            var cabecalho = folha.Range(1, 1, 1, Math.Max(1, tabela.Columns.Count));
            cabecalho.Style.Font.Bold = true;
            cabecalho.Style.Fill.BackgroundColor = XLColor.FromIndex(corCabecalho);
            if (filtros && tabela.Columns.Count > 0)
            {
                folha.Range(1, 1, tabela.Rows.Count + 1, tabela.Columns.Count).SetAutoFilter();
            }
            folha.Columns().AdjustToContents();
        }

        /// <summary>The workbook as an XLSX stream, positioned at its start.</summary>
        public Stream AsStream()
        {
            var stream = new MemoryStream();
            _workbook.SaveAs(stream);
            stream.Position = 0;
            return stream;
        }

        public void Dispose()
        {
            _workbook.Dispose();
        }
    }
}
