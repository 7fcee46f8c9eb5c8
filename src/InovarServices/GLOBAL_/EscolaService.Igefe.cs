using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace InovarServices.GLOBAL_
{
    public partial class EscolaService
    {
        /// <summary>True when the school of that code is private (Escola.Privada).</summary>
        public bool VerificaEscolaPrivada(string codigoEscola)
        {
            return SQL.Q(BdItem.Ident, "SELECT COUNT(*) FROM Escola WHERE CodigoEscola = @codigo AND Privada = 1",
                SQL.Parameter("codigo", codigoEscola ?? "")).FirstCell(0) > 0;
        }

        /// <summary>Turns the automatic IGEFE export on or off (Escola.IGEFE_ExportacaoAutomatica), as the menu does.</summary>
        public static void IGEFE_AtivarExportacaoAutomatica(int idEscola, bool ativar, string utilizador, string ip)
        {
            SQL.X(BdItem.Ident, "UPDATE Escola SET IGEFE_ExportacaoAutomatica = @ativar WHERE PK_Escola = @id",
                SQL.Parameter("ativar", ativar), SQL.Parameter("id", idEscola));
            new EnsinoBasico.LogService(utilizador, ip).SetLog("IGEFE", (ativar ? "Ativou" : "Desativou") + " a exportação automática IGEFE");
        }

        /// <summary>The switch that IGEFE_AtivarExportacaoAutomatica sets.</summary>
        public static bool IGEFE_CheckExportacaoAutomaticamente(int idEscola)
        {
            return SQL.Q(BdItem.Ident, "SELECT IGEFE_ExportacaoAutomatica FROM Escola WHERE PK_Escola = @id",
                SQL.Parameter("id", idEscola)).FirstCell(false);
        }
    }
}
