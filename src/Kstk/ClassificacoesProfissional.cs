/*
 * Produces the CSV lines for professional-course grades of one school year. First comes a final
 * grade per student and subject, then PAP, FCT and course-average lines for each qualification
 * concluded that year. GetCSV checks the Profissional connection and returns an empty list if it
 * cannot connect. Otherwise it runs the final-grade query through Utils.GetCSV and appends lines
 * built row by row from qualification data. The database prefix is worked out once in the
 * constructor and shared by both queries.
 */
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

#pragma warning disable IDE1006 // Estilos de Nomenclatura

namespace galnevex.Integrations.Kstk
{
    public class ClassificacoesProfissional
    {
        private string dbProf { get; set; }

        public ClassificacoesProfissional()
        {
            // This is computed once per instance, so every query built by this object names the
            // same database.
            dbProf = SQL.GetBdName(InovarMais.Core.Shared.BdItem.Profissional) + ".dbo.";
        }

        public List<string> GetCSV(int anoLetivo)
        {
            var csv = new List<string>();
            if (!SQL.CanConnectTo(InovarMais.Core.Shared.BdItem.Profissional))
                return csv;

            // Final-grade lines come first in the result, then the qualification lines; a null or
            // empty part is simply skipped.
            var csvNotasFinais = Utils.GetCSV(InovarMais.Core.Shared.BdItem.Profissional, GetSQL(anoLetivo));
            var csvAvaliacoesPAP_FCT_NC = GetCSV_AvaliacoesPAP_FCT_NC(anoLetivo);

            if (csvNotasFinais != null && csvNotasFinais.Any())
                csv.AddRange(csvNotasFinais);

            if (csvAvaliacoesPAP_FCT_NC != null && csvAvaliacoesPAP_FCT_NC.Any())
                csv.AddRange(csvAvaliacoesPAP_FCT_NC);

            return csv;
        }

        private string GetSQL(int anoLetivo)
        {
            return $@"
select   
    distinct 'NF_' + cast(lM.PK_LinhaMatricula as varchar) 'ERPPK_AVALIACAO',  
    M.FK_Aluno 'ERPPK_ALUNO',  
    T.AnoLectivo 'ANO_LECTIVO_MATRICULA',  
    '' 'COD_PERIODO',  
    '' 'NOME_PERIODO', 
    'NF' 'COD_TIPO_AVALIACAO',  
    'Nota Final' 'NOME_TIPO_AVALIACAO',  
    'NF' 'COD_AVALIACAO',  
    'Nota Final' 'NOME_AVALIACAO',  
    (select convert(datetime,max(DataNota),102) from {dbProf}M_LinhaMatriculaModulo LMM Where LM.PK_LinhaMatricula = LMM.FK_LinhaMatricula) 'DATA_AVALIACAO',  
    'PROF_' + cast(D.PK_Disciplina as varchar) 'COD_DISCIPLINA',  
    d.NomeExtenso 'NOME_DISCIPLINA',  
    lm.ClassificacaoFinal 'RESULTADO_AVALIACAO',  
    1  'COD_RESULTADO_AVALIACAO',  
    'Passou' 'NOME_RESULTADO_AVALIACAO',  
    PT.FK_Professor 'ERPPK_PROF_AVALIACAO',  
    'N' 'AVALIACAO_OFICIAL',  
    ''  'OBS_AVALIACAO',  
    1 'NOTA_POSITIVA',  
    0 'NOTA_NEGATIVA' 
from {dbProf}M_Matricula M  
    join {dbProf}M_LinhaMatricula LM on LM.FK_Matricula = M.PK_Matricula  
    join {dbProf}M_OfertaTurno OT on OT.PK_OfertaTurno = lm.FK_OfertaTurno  
    join {dbProf}M_OfertaCurricular OC on Oc.PK_OfertaCurricular = OT.FK_OfertaCurricular  
    join {dbProf}M_Turma T on OC.FK_Turma = T.PK_Turma  
    join {dbProf}C_DistribuicaoCurricular DC on OC.FK_DistribuicaoCurricular = PK_DistribuicaoCurricular 
    join {dbProf}C_MatrizCurricular MC on MC.PK_MatrizCurricular = DC.FK_MatrizCurricular  
    join {dbProf}C_Disciplina D on D.PK_Disciplina = MC.FK_Disciplina  
    left join (select FK_OfertaTurno, min(FK_Professor) FK_Professor from {dbProf}M_ProfessorTurno group by FK_OfertaTurno) PT on PT.FK_OfertaTurno = OT.PK_OfertaTurno
    join (
        select FK_Disciplina, fk_aluno, min(PK_LinhaMatricula) pk_linhamatricula
        from {dbProf}M_Matricula M  
            join {dbProf}M_LinhaMatricula LM on LM.FK_Matricula = M.PK_Matricula  
            join {dbProf}M_OfertaTurno OT on OT.PK_OfertaTurno = lm.FK_OfertaTurno  
            join {dbProf}M_OfertaCurricular OC on Oc.PK_OfertaCurricular = OT.FK_OfertaCurricular  
            join {dbProf}M_Turma T on OC.FK_Turma = T.PK_Turma  
            join {dbProf}C_DistribuicaoCurricular DC on OC.FK_DistribuicaoCurricular = PK_DistribuicaoCurricular 
            join {dbProf}C_MatrizCurricular MC on MC.PK_MatrizCurricular = DC.FK_MatrizCurricular  
        where t.AnoLectivo = {anoLetivo} and ClassificacaoFinal > 0
        group by FK_Disciplina, fk_aluno) as GRP 
    on GRP.FK_Aluno = m.FK_Aluno and grp.FK_Disciplina = d.PK_Disciplina and grp.pk_linhamatricula = lm.PK_LinhaMatricula
    where t.AnoLectivo = {anoLetivo} and ClassificacaoFinal > 0";
        }

        private List<string> GetCSV_AvaliacoesPAP_FCT_NC(int anoLetivo)
        {
            // Only qualifications with a DataCartaCurso and concluded in the requested year are
            // read. The pap, fct and MediaCurso columns supply the three grades.
            string sql = $@"
select PK_Habilitacao, pap, fct, MediaCurso, DataCartaCurso, AnoLectivoConclusao, M_Matricula.FK_Aluno 
from {dbProf}M_Habilitacao  
    join {dbProf}M_Matricula on PK_Matricula = FK_Matricula
where DataCartaCurso is not null AND AnoLectivoConclusao = {anoLetivo} ";

            var dt = SQL.Q(InovarMais.Core.Shared.BdItem.Profissional, sql, SQL.EmptyParam);

            // No qualifications means an empty list, never null.
            if (dt.Rows.Count == 0)
                return new List<string>();

            var csvlist = new List<string>();

            // Each qualification row yields exactly three lines, always in the order PAP, FCT, NC.
            foreach (DataRow dr in dt.Rows)
            {
                csvlist.Add(RetornaAvaliacao("PAP", "PAP", dr));
                csvlist.Add(RetornaAvaliacao("FCT", "FCT", dr));
                csvlist.Add(RetornaAvaliacao("NC", "Nota Curso", dr));
            }

            return csvlist;
        }

        private string RetornaAvaliacao(string CodAvaliacao, string DescricaoAvaliacao, DataRow dr)
        {
            var fields = new ArrayList();

            // The course average is read from MediaCurso, while PAP and FCT are read from the
            // column named by their own code.
            var columnToSelect = DescricaoAvaliacao == "Nota Curso" ? "MediaCurso" : CodAvaliacao;

            // Every field is wrapped in double quotes, and the 19 fields are joined with commas
            // into one line. The key is the code plus the qualification key, e.g. code NC with
            // PK_Habilitacao 8 gives "NC_8".
            fields.Add("\"" + CodAvaliacao + "_" + dr.Try("PK_Habilitacao", 0).ToString() + "\"");
            fields.Add("\"" + dr.Try("FK_Aluno", "") + "\"");
            fields.Add("\"" + dr.Try("AnoLectivoConclusao") + "\"");
            fields.Add("\"\"");
            fields.Add("\"\"");
            // The evaluation type is always CI, Classificação Interna, for all three codes.
            fields.Add("\"CI\"");
            fields.Add("\"Classificação Interna\"");
            fields.Add("\"" + CodAvaliacao + "\"");
            fields.Add("\"" + DescricaoAvaliacao + "\"");
            // DateTime.MinValue is passed to Try as the fallback, and the date is written as
            // yyyy-MM-dd.
            fields.Add("\"" + dr.Try("DataCartaCurso", DateTime.MinValue).ToString("yyyy-MM-dd") + "\"");
            fields.Add("\"\"");
            fields.Add("\"\"");
            // The grade column chosen above is written as its ToString text, with 0 passed as the
            // fallback.
            fields.Add("\"" + dr.Try(columnToSelect, 0).ToString() + "\"");
            fields.Add("\"1\"");
            fields.Add("\"Passou\"");
            fields.Add("\"\"");
            fields.Add("\"N\"");
            fields.Add("\"\"");
            fields.Add("\"1\"");
            return string.Join(",", fields.ToArray());
        }
    }
}
