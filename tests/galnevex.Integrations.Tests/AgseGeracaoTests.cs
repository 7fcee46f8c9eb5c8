/*
 * Tests ManchaHorariaAnoLetivoService.Gerar, which builds the year's mancha rows from the
 * timetable, the calendar and the teacher distribution, and records a summary through
 * ManchaHorariaEstadoService. The constructor seeds a Monday lesson, a Tuesday non-teaching duty
 * for the same teacher, a second teacher and a holiday on a Monday. The second test also adds a
 * substitution and checks how both teachers' rows change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.Integrations.AGSE;
using galnevex.Integrations.AGSE.ManchaHorariaAnoLetivo;
using InovarMais.Core;
using InovarMais.Core.Shared;
using InovarServices.Horarios;
using Xunit;

namespace galnevex.Integrations.Tests
{
    /// <summary>The year's generation of the mancha horária from the timetable, the calendar and the service distribution.</summary>
    public class AgseGeracaoTests : BaseDados
    {
        public AgseGeracaoTests()
        {
            SQL.X(BdItem.Ident, "UPDATE D_AnoLectivo SET P1DataInicio = '20240912' WHERE Ano = 2024");
            SQL.X(BdItem.Ident, "INSERT INTO D_Professor (PK_Professor, Nome, NumeroContribuinte) VALUES (8, 'Rui Dias', '210000008')");
            // A holiday on the first Monday of October. In the second test it keeps that date out
            // of the substitution's occurrences.
            SQL.X(BdItem.Ident, "INSERT INTO D_Feriado (AnoLectivo, Dia) VALUES (2024, '20241007')");
            // Segunda 08:30 de Matemática do 7.º A; terça 10:00 a direção de turma (cargo) da mesma docente
            SQL.X(BdItem.Regular, "INSERT INTO H_Horario (AnoLectivo, FK_OfertaTurno, DiaSemana, HoraInicio, HoraTermo, Sala) VALUES (2024, 300, 1, '08:30', '09:20', 'S1')");
            SQL.X(BdItem.Regular, "INSERT INTO P_ProfessorActividadesNaoLectivas (PK_ProfessorActividadeNaoLectiva, FK_Professor, FK_ActividadeNaoLectiva, FK_Turma, AnoLectivo, Inicio, Termo) VALUES (40, 7, 1, 10, 2024, '20240912', '20250620')");
            // The duty's slot is linked through FK_ProfessorActividadeNaoLectiva instead of an
            // offer, and it becomes TipoEvento 2.
            SQL.X(BdItem.Regular, "INSERT INTO H_Horario (AnoLectivo, FK_ProfessorActividadeNaoLectiva, DiaSemana, HoraInicio, HoraTermo, Sala) VALUES (2024, 40, 2, '10:00', '10:50', 'S2')");
        }

        [Fact]
        public void Gerar_cria_as_manchas_do_ano_regista_o_estado_e_ImportarHorario_usa_o_importador()
        {
            Assert.True(ManchaHorariaAnoLetivoService.Gerar(2024, "admin", "10.0.0.1").Ok);

            var atuais = HorarioBaseManagerService.GetAtuais(2024).OrderBy(x => x.TipoEvento).ToList();
            // Each row runs from the first to the last occurrence of its weekday within the year.
            // The Monday lesson runs from the 16th to the 16th, and the Tuesday duty from the 17th
            // to the 17th. DiaSemana 1 and 2 become IdDia 2 and 3.
            Assert.Equal(new[] { "1#2#08:30#S1#Semanal#210000007#500#2024-09-16#2025-06-16", "2#3#10:00#S2#Semanal#210000007#500#2024-09-17#2025-06-17" },
                atuais.Select(x => string.Join("#", x.TipoEvento, x.IdDia, x.HoraInicio, x.Local, x.Periodicidade, x.DocenteId, x.GrupoRecrutamento, x.EventoDocenteInicio, x.EventoDocenteFim)));
            // The lesson and the duty belong to the same teacher and group, so they share one
            // IdHorario.
            Assert.Single(atuais.Select(x => x.IdHorario).Distinct());
            // One distinct IdHorario, and on first generation it counts as new.
            Assert.Equal("1#1", ManchaHorariaEstadoService.Get(2024).Value.TotalHorarios + "#" + ManchaHorariaEstadoService.Get(2024).Value.TotalNovos);

            var importou = false;
            // ImportarHorario calls the importer it is given. The importer here returns nothing,
            // and the later state shows no new rows.
            Assert.True(ManchaHorariaAnoLetivoService.ImportarHorario(2024, () => { importou = true; return new Dictionary<AppItem, List<TuploAula>>(); }, "admin", null).Ok);
            Assert.True(importou);
            Assert.Equal(0, ManchaHorariaEstadoService.Get(2024).Value.TotalNovos);
        }

        [Fact]
        public void Gerar_sem_calendario_recusa_e_a_substituicao_gera_a_mancha_do_substituto()
        {
            SQL.X(BdItem.Ident, "UPDATE D_AnoLectivo SET P1DataInicio = NULL");
            // Without a period start, Gerar returns not Ok.
            Assert.False(ManchaHorariaAnoLetivoService.Gerar(2024, "admin", null).Ok);
            SQL.X(BdItem.Ident, "UPDATE D_AnoLectivo SET P1DataInicio = '20240912'");

            // Rui Dias substitui a titular de 1 a 31 de outubro (motivo 3)
            SQL.X(BdItem.Regular, "UPDATE M_OfertaProfessor SET Inicio = '20240912', Fim = '20250620'");
            // Teacher 8 replaces assignment 1 for October with reason 3.
            SQL.X(BdItem.Regular, "INSERT INTO M_OfertaProfessor (FK_OfertaTurno, FK_Professor, Inicio, Fim, Fk_MotivoSubstituicao, FK_OfertaProfessorSubstituido) VALUES (300, 8, '20241001', '20241031', 3, 1)");
            // Sem substituições, a aula da titular fica ao lado da do substituto
            Assert.Equal(new[] { 7, 8 }, new HorarioLoader().GetHorarios(new DateTime(2024, 10, 14), new DateTime(2024, 10, 14), 2024, false).Select(e => e.FK_Professor).OrderBy(x => x));
            Assert.True(ManchaHorariaAnoLetivoService.Gerar(2024, "admin", null).Ok);

            var aulas = HorarioBaseManagerService.GetAtuais(2024).Where(x => x.TipoEvento == "1").OrderBy(x => x.FK_Professor).ToList();
            // The titular stays type 1 with no reason. The substitute's row gets type 2 and reason
            // 3.
            Assert.Equal(new[] { "7#1#", "8#2#3" }, aulas.Select(x => string.Join("#", x.FK_Professor, x.DocenteTipo, x.DocenteSubIdMotivo)));
            // The titular's row becomes SemanalSubstituida and lists the Mondays it does not
            // teach. The holiday is not among them.
            Assert.Equal("SemanalSubstituida@2024-10-14,2024-10-21,2024-10-28", aulas[0].Periodicidade + "@" + aulas[0].Ocorrencias);
            // The substitute's row is weekly, limited to the October Mondays that are not
            // holidays.
            Assert.Equal("Semanal@2024-10-14@2024-10-28", aulas[1].Periodicidade + "@" + aulas[1].EventoDocenteInicio + "@" + aulas[1].EventoDocenteFim);
        }
    }
}
