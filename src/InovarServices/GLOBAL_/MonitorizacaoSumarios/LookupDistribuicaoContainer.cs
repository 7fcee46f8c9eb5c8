using System;
using System.Collections.Generic;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace InovarServices.GLOBAL_.MonitorizacaoSumarios
{
    /// <summary>A teacher in a role of a lesson: who, with which assignment (offer) and, for a substitute, the reason.</summary>
    public partial class DocenteAula
    {
        public int IdProfessor { get; set; }
        public LookupDistribuicaoRegular.OfertaProfessorInfo Info { get; set; }
        public bool IsSubstituicao { get; set; }
        public string Motivo { get; set; }
    }

    /// <summary>The roles of a lesson on a day: the teacher on the timetable (planned), the holder of the post and the substitute.</summary>
    public partial class AtribuicaoAula
    {
        public DocenteAula Planeado { get; set; }
        public DocenteAula Titular { get; set; }
        public DocenteAula Temporario { get; set; }
        public string TipoLecionou { get; set; }
        public int IdProfessorLecionou { get; set; }
    }

    /// <summary>
    /// The service distribution of one application for a school year: every teacher assignment of each offer-turno
    /// (M_OfertaProfessor on the regular database; M_ProfessorTurno, without substitutions, on the professional one).
    /// </summary>
    public partial class LookupDistribuicaoRegular
    {
        public partial class OfertaProfessorInfo
        {
            public int Id { get; set; }
            public int IdProfessor { get; set; }
            public int IdTurma { get; set; }
            public int IdDisciplina { get; set; }
            public int Turno { get; set; }
            public DateTime Inicio { get; set; }
            public DateTime Fim { get; set; }
            public DateTime? DataAtribuicao { get; set; }
            public int? Fk_MotivoSubstituicao { get; set; }
            /// <summary>For a substitute: the assignment it replaces.</summary>
            public int? IdSubstituido { get; set; }

            /// <summary>
            /// Only the dates are compared, and both ends are inclusive: an assignment from 3 to 10
            /// January covers 10 January at 15:00.
            /// </summary>
            public bool Cobre(DateTime dia) => dia.Date >= Inicio.Date && dia.Date <= Fim.Date;
        }

        private readonly Dictionary<int, OfertaProfessorInfo> _porId;
        private readonly ILookup<string, OfertaProfessorInfo> _porOferta;

        public LookupDistribuicaoRegular(int anoLetivo, AppItem app)
        {
            // The professional query selects no DataAtribuicao, reason or replaced assignment.
            // Professional assignments therefore never count as substitutions. Its matriz is
            // reached through C_DistribuicaoCurricular, while the regular one is reached directly
            // from the offer.
            var sql = app == AppItem.Profissional
                ? @"SELECT PT.PK_ProfessorTurno Id, PT.FK_Professor IdProfessor, OC.FK_Turma IdTurma, MC.FK_Disciplina IdDisciplina, ISNULL(OT.Numero, 0) Turno, PT.Inicio, PT.Fim
                    FROM M_ProfessorTurno PT JOIN M_OfertaTurno OT ON OT.PK_OfertaTurno = PT.FK_OfertaTurno JOIN M_OfertaCurricular OC ON OC.PK_OfertaCurricular = OT.FK_OfertaCurricular
                    JOIN C_DistribuicaoCurricular DC ON DC.PK_DistribuicaoCurricular = OC.FK_DistribuicaoCurricular JOIN C_MatrizCurricular MC ON MC.PK_MatrizCurricular = DC.FK_MatrizCurricular
                    JOIN M_Turma T ON T.PK_Turma = OC.FK_Turma WHERE T.AnoLectivo = @ano"
                : @"SELECT OP.PK_OfertaProfessor Id, OP.FK_Professor IdProfessor, OC.FK_Turma IdTurma, MC.FK_Disciplina IdDisciplina, ISNULL(OT.Numero, 0) Turno, OP.Inicio, OP.Fim,
                    OP.DataAtribuicao, OP.Fk_MotivoSubstituicao, OP.FK_OfertaProfessorSubstituido IdSubstituido
                    FROM M_OfertaProfessor OP JOIN M_OfertaTurno OT ON OT.PK_OfertaTurno = OP.FK_OfertaTurno JOIN M_OfertaCurricular OC ON OC.PK_OfertaCurricular = OT.FK_OfertaCurricular
                    JOIN C_MatrizCurricular MC ON MC.PK_MatrizCurricular = OC.FK_MatrizCurricular JOIN M_Turma T ON T.PK_Turma = OC.FK_Turma WHERE T.AnoLectivo = @ano";
            var linhas = SQL.Q(app == AppItem.Profissional ? BdItem.Profissional : BdItem.Regular, sql, SQL.Parameter("ano", anoLetivo)).ToTypedList<OfertaProfessorInfo>();
            // anoLetivo is the starting calendar year. For 2023, missing dates become 1 Sep 2023
            // to 31 Aug 2024.
            foreach (var l in linhas)
            {
                // sem datas, a atribuição vale o ano todo
                if (l.Inicio == DateTime.MinValue) l.Inicio = new DateTime(anoLetivo, 9, 1);
                if (l.Fim == DateTime.MinValue) l.Fim = new DateTime(anoLetivo + 1, 8, 31);
                // A reason of 0 or less is cleared, so from here on Fk_MotivoSubstituicao.HasValue
                // alone marks a substitution. A null compared with <= 0 is false and stays null.
                if (l.Fk_MotivoSubstituicao <= 0) l.Fk_MotivoSubstituicao = null;
            }
            // ToDictionary throws if two rows share an Id.
            _porId = linhas.ToDictionary(l => l.Id);
            // An offer-turno may hold several assignments. An absent key yields an empty sequence,
            // not an error.
            _porOferta = linhas.ToLookup(l => Chave(l.IdTurma, l.IdDisciplina, l.Turno));
        }

        /// <summary>
        /// The separator keeps keys apart: (1,23,4) gives "1#23#4" and (12,3,4) gives "12#3#4".
        /// </summary>
        private static string Chave(int idTurma, int idDisciplina, int turno) => idTurma + "#" + idDisciplina + "#" + turno;

        public OfertaProfessorInfo GetPorId(int id)
        {
            OfertaProfessorInfo ret;
            // Returns null when the id is not in this year's distribution for the application.
            return _porId.TryGetValue(id, out ret) ? ret : null;
        }

        /// <summary>The assignments of the class's discipline and turno that cover the day.</summary>
        public List<OfertaProfessorInfo> GetNoDia(int idTurma, int idDisciplina, int turno, DateTime dia)
        {
            return _porOferta[Chave(idTurma, idDisciplina, turno)].Where(l => l.Cobre(dia)).ToList();
        }
    }

    /// <summary>The service distribution of the school year, per application, answering who holds and who gives a lesson.</summary>
    public partial class LookupDistribuicaoContainer
    {
        private readonly int _anoLetivo;
        /// <summary>
        /// One lookup per application, built on first use and kept for the container's life.
        /// </summary>
        private readonly Dictionary<AppItem, LookupDistribuicaoRegular> _porApp = new Dictionary<AppItem, LookupDistribuicaoRegular>();

        public LookupDistribuicaoContainer(int anoLetivo, int idProfessor)
        {
            _anoLetivo = anoLetivo;
        }

        private LookupDistribuicaoRegular Lookup(AppItem app)
        {
            // Every application other than Profissional shares the Regular lookup, so at most two
            // lookups are ever built.
            app = app == AppItem.Profissional ? AppItem.Profissional : AppItem.Regular;
            LookupDistribuicaoRegular ret;
            if (!_porApp.TryGetValue(app, out ret))
                _porApp[app] = ret = new LookupDistribuicaoRegular(_anoLetivo, app);
            return ret;
        }

        public LookupDistribuicaoRegular.OfertaProfessorInfo GetOfertaProfessorPorId(AppItem app, int id)
        {
            return Lookup(app).GetPorId(id);
        }

        /// <summary>The teacher's own assignment of the lesson on the day (a substitution of his when he has several).</summary>
        public LookupDistribuicaoRegular.OfertaProfessorInfo GetOfertaProfessorInfo(AppItem app, int idProfessor, DateTime dia, int idTurma, int idDisciplina, int idGrupoOpcao, int idTipoDisciplina, int turno)
        {
            // Descending on HasValue puts substitutions before plain assignments. Ties keep query
            // order because OrderBy is stable.
            return Lookup(app).GetNoDia(idTurma, idDisciplina, turno, dia).Where(l => l.IdProfessor == idProfessor)
                .OrderByDescending(l => l.Fk_MotivoSubstituicao.HasValue).FirstOrDefault();
        }

        /// <summary>
        /// The roles of a lesson on a day: planned = the teacher of the lesson with his assignment; holder = the assignment without
        /// substitution that covers the day; substitute = a substitution that covers the day. The teacher gave it as substitute ("2") or holder ("1").
        /// </summary>
        public AtribuicaoAula GetAtribuicaoAula(AppItem app, int idProfessor, DateTime dataSumario, int idTurma, int idDisciplina, int idGrupoOpcao, int idTipoDisciplina, int turno,
            int professorQueFoiSubstituidoFK_Professor, int partilhaSubstituidaOuOptProfessorQueFoiSubstituido)
        {
            var noDia = Lookup(app).GetNoDia(idTurma, idDisciplina, turno, dataSumario);
            var proprio = GetOfertaProfessorInfo(app, idProfessor, dataSumario, idTurma, idDisciplina, idGrupoOpcao, idTipoDisciplina, turno);
            // Both the holder and the substitute prefer the teacher's own assignment; otherwise
            // the first one in query order is taken.
            var titular = noDia.Where(l => !l.Fk_MotivoSubstituicao.HasValue).OrderBy(l => l.IdProfessor == idProfessor ? 0 : 1).FirstOrDefault();
            var temporario = noDia.Where(l => l.Fk_MotivoSubstituicao.HasValue).OrderBy(l => l.IdProfessor == idProfessor ? 0 : 1).FirstOrDefault();
            // With no assignment of his own on the day, Docente gives an empty role. Setting
            // idProfessor afterwards still names the teacher as planned, with Info null and
            // TipoLecionou "1".
            var planeado = Docente(proprio);
            planeado.IdProfessor = idProfessor;
            return new AtribuicaoAula
            {
                Planeado = planeado,
                Titular = titular == null ? null : Docente(titular),
                Temporario = temporario == null ? null : Docente(temporario),
                IdProfessorLecionou = idProfessor,
                TipoLecionou = planeado.IsSubstituicao ? "2" : "1"
            };
        }

        private static DocenteAula Docente(LookupDistribuicaoRegular.OfertaProfessorInfo info)
        {
            return new DocenteAula
            {
                IdProfessor = info == null ? 0 : info.IdProfessor,
                Info = info,
                IsSubstituicao = info != null && info.Fk_MotivoSubstituicao.HasValue,
                Motivo = info != null && info.Fk_MotivoSubstituicao.HasValue ? info.Fk_MotivoSubstituicao.Value.ToString() : null
            };
        }

        /// <summary>The holder behind an assignment: following the substitutions back to the assignment without one.</summary>
        public static LookupDistribuicaoRegular.OfertaProfessorInfo ResolverTitular(LookupDistribuicaoRegular.OfertaProfessorInfo info, Func<int, LookupDistribuicaoRegular.OfertaProfessorInfo> porId)
        {
            // vistos ends the walk on a cycle, for example A replacing B replacing A.
            var vistos = new HashSet<int>();
            // The walk also stops when the assignment has no IdSubstituido or porId returns null.
            while (info != null && info.Fk_MotivoSubstituicao.HasValue && info.IdSubstituido.HasValue && vistos.Add(info.Id))
                info = porId(info.IdSubstituido.Value);
            // A chain that ends on a substitution, including a cycle, yields null rather than a
            // false holder.
            return info != null && !info.Fk_MotivoSubstituicao.HasValue ? info : null;
        }
    }
}
