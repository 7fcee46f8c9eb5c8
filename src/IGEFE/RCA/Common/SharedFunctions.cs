/*
 * Helpers for the IGEFE RCA export that turn internal numeric ids and flags into the short string
 * codes the export writes (identification type, course type, modality, cycle, formation) and
 * renumber CEF and professional year ids. Most of the lookups are plain switches or array checks
 * that return "" for an unknown id; GetOverrideMdlSecundario returns null instead. GetNomeAno and
 * the two dictionary builders query the database on every call. The dictionary builders map each
 * class of a school year to the class it is grouped under for the export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarDal.DALENSINOBASICO;
using ServiceStack;

namespace  galnevex.Integrations.IGEFE.RCA.Common
{
    public static class SharedFunctions
    {

        /// <summary>
        /// Only input that, once trimmed, starts and ends with matching braces or brackets is
        /// parsed. True therefore means ServiceStack deserialized it as T without throwing. For
        /// example, " [1,2] " trims to "[1,2]" and is parsed, while "abc" returns false without any
        /// parse.
        /// </summary>
        public static bool IsValidJson<T>(string strInput)
        {
            if (string.IsNullOrWhiteSpace(strInput)) { return false; }
            strInput = strInput.Trim();
            if ((strInput.StartsWith("{") && strInput.EndsWith("}")) || //For object
                (strInput.StartsWith("[") && strInput.EndsWith("]"))) //For array
            {
                try
                {
                    // The parsed object is discarded; only whether the call throws decides the
                    // result.
                    strInput.FromJson<T>();
                    return true;
                }
                catch (Exception) //some other exception
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Guardian identification-type mapping. It differs from GetTipoIdent only in also mapping
        /// 1 to "BII". Ids 6 and 55 both give "CCE", and any other id gives "".
        /// </summary>
        public static string GetTipoIdentEE(int idTipo)
        {
            switch (idTipo)
            {
                case 1:
                    return "BII";
                case 3:
                    return "PAS";
                case 4:
                    return "AUT";
                case 5:
                    return "CAC";
                case 6:
                case 55:
                    return "CCE";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Student identification-type mapping. Here id 1 is not listed and falls to "".
        /// </summary>
        public static string GetTipoIdent(int idTipo)
        {
            switch (idTipo)
            {
                case 3:
                    return "PAS";
                case 4:
                    return "AUT";
                case 5:
                    return "CAC";
                case 6:
                case 55:
                    return "CCE";
                default:
                    return "";
            }
        }

        
        /// <summary>
        /// The flags are checked in order, so profissional wins even when regular is also true.
        /// Example: (21, true, false) gives "CEF2", and (21, true, true) gives "CP". A regular year
        /// outside the CEF lists gives "REG", and with both flags false the result is "".
        /// </summary>
        public static string Get_tp_crs(int idAno, bool regular,bool profissional)
        {
            if (profissional) return "CP";

            if (regular)
            {
                if (new int[] { 18, 19, 20 }.Contains(idAno)) return "CEF1";
                if (new int[] { 21, 22 }.Contains(idAno)) return "CEF2";
                if (new int[] { 23 }.Contains(idAno)) return "CEF3";
                if (new int[] { 42, 43 }.Contains(idAno)) return "CEF5";
                if (new int[] { 44 }.Contains(idAno)) return "CEF6";
                if (new int[] { 47 }.Contains(idAno)) return "CEF4";

                return "REG";
            }

            return "";
        }

        /// <summary>
        /// The code table lives in ParentescoEE.CodigoRCA; this method only forwards the id.
        /// </summary>
        public static string GetParentesco(int idTipo)
        {
            return InovarServices.GLOBAL_.ParentescoEE.CodigoRCA(idTipo);
        }
        
        /// <summary>
        /// The first true flag decides, in the order profissional, recorrente, efa; only then is
        /// the level id used. Example: idNivel 30 with all flags false misses the 14–25 and 2–4
        /// lists and matches the 28–35 list, giving "CEF".
        /// </summary>
        public static string GetMdl(int idNivel, bool profissional, bool recorrente,bool efa)
        {
            if (profissional) return "CP";
            if (recorrente) return "ESR";
            if (efa) return "EFA";
            if (idNivel == 1) return "PER";
            if (idNivel == 5) return "RCH";
            if (new int[] { 14, 15, 16, 17, 23, 24, 25 }.Contains(idNivel)) return "CEF";
            if (new int[] { 2, 3, 4}.Contains(idNivel)) return "BRG";
            if (new int[] { 28, 29, 30, 31, 32, 33, 34, 35 }.Contains(idNivel)) return "CEF";
            if (new int[] { 28, 29, 30, 31, 32 }.Contains(idNivel)) return "EBV";
            if (new int[] { 33, 34, 35 }.Contains(idNivel)) return "ESV";
            return "";
        }

        /// <summary>
        /// Devolve o <c>MDL</c> imposto pelo curso secundário: <c>"PIP"</c> para os cursos 9128,
        /// <c>"EAE"</c> para os cursos artísticos, o curso 647 e os articulados secundários;
        /// <c>null</c> quando o curso não tem override.
        /// </summary>
        internal static string GetOverrideMdlSecundario(int codigoInterno)
        {
            // The 9128 check runs first, so a course that also counts as artistic still gets
            // "PIP".
            if (InovarServices.EnsinoSecundario.Cursos9128.IsCurso9128(codigoInterno)) return "PIP";
            if (InovarServices.EnsinoSecundario.CodigosCursoSecundario.IsArtistico(codigoInterno)
                || codigoInterno == 647
                || InovarServices.EnsinoSecundario.CodigosCursoSecundario.IsArticuladoSecundario(codigoInterno))
                return "EAE";
            return null;
        }

        /// <summary>
        /// Only "PIP" replaces the computed code. Any other override, including "EAE", and null
        /// fall through to GetMdl. Example: an override of "EAE" with idNivel 5 returns "RCH".
        /// </summary>
        internal static string GetMdlTurma(int idNivel, bool profissional, bool recorrente, bool efa, string overrideMdl)
        {
            if (overrideMdl == "PIP") return overrideMdl;
            return GetMdl(idNivel, profissional, recorrente, efa);
        }
        
        /// <summary>
        /// Esta função retorna o ano correspondente ao número passado como parâmetro para ser tratado pelos scripts de CEF
        /// </summary>
        public static int RetificaAnoParaExportacao(int idAno)
        {

            // os idAnos entre [18-23] (CEF) e [42-47] (profissionais)
            // para exportação têm que ser convertidos tal como mapeado no DataTable e_CEF_REG_TO_SIGRCA_ANO na BD
            // como estão por ordem, poderia ser subtraído 4 ao id de ano normal
            // para despistar a necessidade de tal conversao apenas para os anos que estão mapeados nessa DataTable parametro

            var needsRetification = new int[] { 18, 19, 20, 21, 22, 23, 42, 43, 44, 47 };
            // Listed ids take the mapped value from the switch, and every other id is shifted down
            // by 4. Examples: 21 gives 8, 44 gives 12, and 25 (not listed) gives 21.
            if (needsRetification.Contains(idAno))
            {
                switch (idAno)
                {
                    case 18: // 5 no rca
                        return 5;
                    case 19: // 1.º ANO/CEF
                    case 20: // 1.º ANO/CEF
                        return 6;
                    case 21: // 2.º ANO/CEF
                        return 8;
                    case 22: // 3.º ANO/CEF
                    case 23: // 3.º ANO/CEF
                    case 47: // 3.º ANO/CEF
                        return 9;
                    case 42: // 1.4.º ANO
                        return 11;
                    case 43: // 2.5.º ANO
                    case 44: // 2.6.º ANO
                        return 12;
                    default:
                        break;
                }
            }

            return idAno - 4;
        }

        /// <summary>
        /// Cycle code per level id. Ids between the listed ranges, such as 26 or 27, give "".
        /// </summary>
        public static string GetCCL(int idNivel)
        {
            switch (idNivel)
            {
                case 1:
                    return "P"; // pre-escolar
                case 2:
                    return "B1"; // 1.º Ciclo   
                case 3:
                    return "B2"; // 2.º Ciclo
                case 4:
                    return "B3"; // 3.º Ciclo
                case 5:
                    return "S"; // ensino Secundario
                case 14:
                case 15:
                    return "B2"; // cef
                case 16:
                case 17:
                    return "B3"; //CEF
                case 23:
                case 24:
                case 25:
                    return "S"; // CEF
                case 28:
                case 30:
                    return "B2"; // 1.4.º Ano
                case 29:
                case 31:
                case 32:
                    return "B3"; // 2.5.º Ano
                case 33:
                case 34:
                case 35:
                    return "S"; // 2.6.º Ano
                default:
                    return "";
            }
        }
		
		/// <summary>
		/// Same flag order and level lists as GetMdl, so both methods return the same code for the
		/// same input.
		/// </summary>
		public static string GetMod(int idNivel, bool profissional, bool recorrente,bool efa)
        {

            if (profissional)
                return "CP";

            if (recorrente)
                return "ESR";

            if (efa) //EFA
                return "EFA";

            if (idNivel == 1) return "PER";
            if (idNivel == 5) return "RCH"; // CEF  Regime Articulado 

            if (new int[] { 2, 3, 4 }.Contains(idNivel)) return "BRG";

            // 14,15,16,17,23,24,25
            if (new int[] { 14, 15, 16, 17, 23, 24, 25 }.Contains(idNivel)) return "CEF";
            
            if (new int[] { 28, 29, 30, 31, 32, 33, 34, 35 }.Contains(idNivel)) return "CEF";
            if (new int[] { 28, 29, 30, 31, 32 }.Contains(idNivel)) return "EBV";

            if (new int[] { 33, 34, 35 }.Contains(idNivel)) return "ESV";
            return "";
        }

        public static string GetNomeAno(int idAno)
        {
            // The name is looked up by primary key with a bound parameter, and FirstCell yields ""
            // when no row exists. Replace is case-sensitive, so only lowercase "ano" is removed: a
            // stored "7ano" becomes "7", while "Ano" is left as is.
            return SQL.Q(BdItem.Ident, "select " + InovarDal.DALIDENT.NomeAnoEscolar.Columns.NomeAbreviadoParaTurma + " from " + InovarDal.DALIDENT.Tables.NomeAnoEscolar + " where " + InovarDal.DALIDENT.NomeAnoEscolar.Columns.Pk_NomeAnoEscolar + " = @idAno", SQL.Parameter("idAno", idAno)).FirstCell<string>("").Replace("ano", "");
        }

        /// <summary>
        /// Determina <c>id_form</c> (FE/FG) a partir do tipo da disciplina secundária.
        /// A disciplina 22309 sem tipo definido é tratada como geral.
        /// </summary>
        /// <param name="tipoDisciplinaSecundario">Valor de <c>TipoDisciplinaSecundario</c>
        /// desta disciplina.</param>
        /// <param name="codDisciplinaMISI">Código IGEFE da disciplina.</param>
        public static string GetFormacaoSecundario(string tipoDisciplinaSecundario, int codDisciplinaMISI)
        {
            string efectivo = tipoDisciplinaSecundario;
            if (codDisciplinaMISI == 22309 && string.IsNullOrWhiteSpace(efectivo))
                efectivo = "geral";

            // A blank type on any other discipline also counts as general formation.
            if (string.IsNullOrWhiteSpace(efectivo))
                return "FG";

            // The comparison is on lowercased text. "Formação Geral" contains "geral" and gives
            // "FG"; "LEArtistica" lowercases to an exact match and gives "FG", but "LEArtistica2"
            // does not match; every other non-blank type gives "FE".
            string l = efectivo.ToLower();
            if (l.Contains("geral") || l == "leartistica" || l.Contains("comum"))
                return "FG";

            return "FE";
        }

        /// <summary>
        /// Every class of the year maps to itself and its own designation. Classes that appear as
        /// grouped in a regular grouping row are then remapped to their principal class and that
        /// class's designation.
        /// </summary>
        public static Dictionary<int, Tuple<int, string>> GetDicionarioDeAgrupacoesRegular(int anoLetivo)
        {
            Dictionary<int, Tuple<int, string>> Dicionario = new Dictionary<int, Tuple<int, string>>();

            DataTable turmasTodas = DB.Select(Turma.Columns.Pk_Turma, Turma.Columns.Designacao).From(Turma.Schema)
                .Where(Turma.Columns.AnoLectivo).IsEqualTo(anoLetivo)
                .ExecuteDataSet().Tables[0];

            // The year's class ids are used as the filter, so only groupings whose grouped class
            // belongs to this year are loaded.
            List<int> AgrupamentosPossiveis = turmasTodas.Distinct(Turma.Columns.Pk_Turma);

            // Regular != 0 keeps only the grouping rows flagged for the regular export.
            var turmas = DB.Select().From(TurmaAgrupadaParaMISI.Schema).Where(TurmaAgrupadaParaMISI.Columns.Fk_TurmaAgrupada).In(AgrupamentosPossiveis)
                 .And(TurmaAgrupadaParaMISI.Columns.Regular).IsNotEqualTo(0)
                       .ExecuteAsCollection<TurmaAgrupadaParaMISICollection>().GetList();

            // The identity pass must run before the grouping loop, or the grouped entries would be
            // overwritten back to themselves.
            foreach (DataRow r in turmasTodas.Rows)
            {
                var id = r.Try(Turma.Columns.Pk_Turma, 0);
                var desig = r.Try(Turma.Columns.Designacao, "");
                Dicionario[id] = new Tuple<int, string>(id, desig);
            }

            // Each grouping row costs one extra query for the principal's designation, which is ""
            // when the principal is not found. If a grouped class appears in several rows, the
            // last row read wins.
            foreach (var item in turmas)
            {
                string Designacao = DB.Select(Turma.Columns.Designacao).From(Turma.Schema).Where(Turma.Columns.Pk_Turma).IsEqualTo(item.Fk_TurmaPrincipal).ExecuteDataSet().Tables[0].FirstCell("");
                Dicionario[item.Fk_TurmaAgrupada] = new Tuple<int, string>(item.Fk_TurmaPrincipal, Designacao);
            }
            
            return Dicionario;
        }

        /// <summary>
        /// Professional counterpart of the regular builder. It reads m_turma in the professional
        /// database and keeps grouping rows flagged Profissional != 0.
        /// </summary>
        public static Dictionary<int, Tuple<int, string>> GetDicionarioDeAgrupacoesProfissional(int anoLetivo)
        {
            Dictionary<int, Tuple<int, string>> Dicionario = new Dictionary<int, Tuple<int, string>>();

            var turmasTodas = SQL.Q(BdItem.Profissional, "select PK_Turma, Designacao from m_turma where anolectivo = @AnoLetivo", SQL.Parameter("AnoLetivo", anoLetivo));
            List<int> AgrupamentosPossiveis = turmasTodas.Distinct("PK_Turma");

            var turmas = DB.Select().From(TurmaAgrupadaParaMISI.Schema)
                .Where(TurmaAgrupadaParaMISI.Columns.Fk_TurmaAgrupada).In(AgrupamentosPossiveis)
                .And(TurmaAgrupadaParaMISI.Columns.Profissional).IsNotEqualTo(0).ExecuteAsCollection<TurmaAgrupadaParaMISICollection>().GetList();
            
            foreach (DataRow r in turmasTodas.Rows)
            {
                var id = r.Try("PK_Turma", 0);
                var desig = r.Try("Designacao", "");
                Dicionario[id] = new Tuple<int, string>(id, desig);
            }


            // This runs after the identity pass, so groupings override it, with one designation
            // query per row and "" when the principal is not found.
            foreach (var item in turmas)
            {
                var Designacao = SQL.Q(BdItem.Profissional, "select Designacao from m_turma where pk_turma = @TurmaPrincipalId", SQL.Parameter("TurmaPrincipalId", item.Fk_TurmaPrincipal)).FirstCell<string>("");
                Dicionario[item.Fk_TurmaAgrupada] = new Tuple<int, string>(item.Fk_TurmaPrincipal, Designacao);
            }

            return Dicionario;
        }
    }


}
