/*
 * Applies one field correction from a PedidoCorrecao to an EE record and spreads it to linked
 * records. Gravar finds the EE's matricula and refuses some fields. It then copies the value into
 * the EE DTO with Aplicar and saves it with GravarFicha. For father, mother or self EEs it also
 * writes the student's IdentAluno through AplicarFiliacao, then the other EE records of the same
 * tipo. SincronizarProprio pushes a value to every self-type EE record of the student. Apps and
 * Matriculas drive every fan-out loop.
 */
using System;
using System.Globalization;
using System.Linq;
using InovarDal.DALIDENT;
using InovarDal.DALMISI;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.DALDTOs;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_.Profissional;

namespace galnevex.Integrations.IGEFE.Menu
{
    internal static class GravacaoEE
    {
        /// <summary>
        /// These are EE type codes as read from DTOEncEducacao.Tipo. TipoProprio means the student
        /// is their own EE, as the refusal messages below state.
        /// </summary>
        private const int TipoPai = 1;
        private const int TipoMae = 2;
        private const int TipoProprio = 9;

        /// <summary>
        /// Returns null on success and a user-facing message when the correction is refused; parse
        /// errors are thrown, not returned. Saving runs in a fixed order: the EE sheet, then the
        /// student record, then the other EE records.
        /// </summary>
        internal static string Gravar(PedidoCorrecao p, ContextoUtilizador u, string utilizador, int idCodigoPostal)
        {
            int idMatricula = MatriculaDoEE(p);
            // 0 is MatriculaDoEE's not-found value: no matricula in this app and year has p.IdEE
            // as its EE.
            if (idMatricula == 0)
            {
                return "Não foi encontrada a matrícula deste encarregado de educação.";
            }

            DTOEncEducacao ee = Ler(p.App, idMatricula);

            // Name, birth date and nationality of a self-type EE belong on the student's sheet, so
            // they are refused before anything is written.
            if (p.Campo == "NOME" && ee.Tipo == TipoProprio)
            {
                return "O EE é o próprio aluno: o nome corrige-se na ficha do aluno.";
            }

            if (p.Campo == "NASCIMENTO" || p.Campo == "NACIONALIDADE")
            {
                if (ee.Tipo == TipoProprio)
                {
                    return "O EE é o próprio aluno: corrige-se na ficha do aluno.";
                }
            }

            // For a self-type EE the NIF is the student's own, so it is checked against other
            // students first; a non-null result is the refusal message.
            if (p.Campo == "NIF" && ee.Tipo == TipoProprio)
            {
                String repetido = IgefeCorrecaoService.NifDeOutroAluno(p.IdAluno, p.Valor);
                if (repetido != null)
                {
                    return repetido;
                }
            }

            // An unrecognised Campo leaves the DTO unchanged, but it is still saved.
            Aplicar(ee, p, idCodigoPostal);
            GravarFicha(p.App, idMatricula, ee, utilizador, u.Ip);

            if ((ee.Tipo == TipoPai || ee.Tipo == TipoMae || ee.Tipo == TipoProprio) && p.IdAluno > 0)
            {
                GravarFiliacao(p, ee.Tipo, ee.IgnoraSincronizacao, idCodigoPostal, u, utilizador);

                // Only a NOME change on an EE with IgnoraSincronizacao set stays local; every
                // other field spreads to the other same-tipo EE records.
                if (PropagaParaOutrosEE(p.Campo, ee.IgnoraSincronizacao))
                {
                    OutrosEE(p, ee.Tipo, idMatricula, idCodigoPostal, utilizador, u.Ip);
                }
            }

            return null;
        }

        /// <summary>
        /// Example: ("NOME", true) gives false; ("NOME", false) or ("MORADA", true) gives true.
        /// </summary>
        internal static bool PropagaParaOutrosEE(string campo, bool ignoraSincronizacao)
        {
            return !(campo == "NOME" && ignoraSincronizacao);
        }

        /// <summary>
        /// Writes p.Valor into the EE property matching p.Campo. The int fields throw
        /// FormatException on non-digits. NASCIMENTO must be exactly dd-MM-yyyy, so "05-03-2010"
        /// becomes 5 March 2010. CP ignores Valor and uses the caller's id.
        /// </summary>
        internal static void Aplicar(DTOEncEducacao ee, PedidoCorrecao p, int idCodigoPostal)
        {
            switch (p.Campo)
            {
                case "NOME": ee.Nome = p.Valor; break;
                case "NIF": ee.Nif = int.Parse(p.Valor); break;
                case "NISS": ee.Niss = p.Valor; break;
                case "NID": ee.IdTipoDoc = p.TipoDoc; ee.DocIdent = p.Valor; break;
                case "MORADA": ee.Residencia = p.Valor; break;
                case "CP": ee.Fk_CodigoPostal = idCodigoPostal; break;
                case "SNS": ee.Sns = p.Valor; break;
                case "PAISEMISSOR": ee.Fk_PaisEmissorDoc = int.Parse(p.Valor); break;
                case "NASCIMENTO": ee.DataNascimento = DateTime.ParseExact(p.Valor, "dd-MM-yyyy", CultureInfo.InvariantCulture); break;
                case "SEXO": ee.Sexo = p.Valor; break;
                case "NACIONALIDADE": ee.Fk_Nacionalidade = int.Parse(p.Valor); break;
                case "PAISNASC": ee.Fk_Naturalidade = int.Parse(p.Valor); break;
                case "EMAIL": ee.Email = p.Valor; break;
            }
        }

        /// <summary>
        /// Returns true only when ident changed, which tells GravarFiliacao whether to save.
        /// TipoProprio writes the student's own fields, TipoPai the father's, and any other tipo
        /// the mother's. SEXO, EMAIL and PAISNASC fall through and return false.
        /// </summary>
        internal static bool AplicarFiliacao(IdentAluno ident, int tipo, bool ignoraSincronizacao, PedidoCorrecao p, int idCodigoPostal)
        {
            bool proprio = tipo == TipoProprio;
            bool pai = tipo == TipoPai;

            switch (p.Campo)
            {
                case "NOME":
                    // NOME is never copied for the self type, nor when IgnoraSincronizacao is set.
                    if (proprio || ignoraSincronizacao) { return false; }
                    if (pai) { ident.Pai = p.Valor; } else { ident.Mae = p.Valor; }
                    return true;
                case "NIF":
                    int nif = int.Parse(p.Valor);
                    if (proprio) { ident.NFiscal = nif; }
                    else if (pai) { ident.NFiscalPAI = nif; }
                    else { ident.NFiscalMAE = nif; }
                    return true;
                case "NISS":
                    // For the self type, NISS, NASCIMENTO, NACIONALIDADE and NID return false
                    // without touching ident.
                    if (proprio) { return false; }
                    if (pai) { ident.NissPai = p.Valor; } else { ident.NissMae = p.Valor; }
                    return true;
                case "SNS":
                    if (proprio) { ident.N_Benef = p.Valor; }
                    else if (pai) { ident.SnsPai = p.Valor; }
                    else { ident.SnsMae = p.Valor; }
                    return true;
                case "PAISEMISSOR":
                    int idPais = int.Parse(p.Valor);
                    if (proprio) { ident.Id_PaisEmissorDoc = idPais; }
                    else if (pai) { ident.Id_PaisEmissorDoc_Pai = idPais; }
                    else { ident.Id_PaisEmissorDoc_Mae = idPais; }
                    return true;
                case "NASCIMENTO":
                    if (proprio) { return false; }
                    DateTime data = DateTime.ParseExact(p.Valor, "dd-MM-yyyy", CultureInfo.InvariantCulture);
                    if (pai) { ident.DataNascimento_Pai = data; } else { ident.DataNascimento_Mae = data; }
                    return true;
                case "NACIONALIDADE":
                    if (proprio) { return false; }
                    int nac = int.Parse(p.Valor);
                    if (pai) { ident.Id_Nacionalidade_Pai = nac; } else { ident.Id_Nacionalidade_Mae = nac; }
                    return true;
                case "NID":
                    if (proprio) { return false; }
                    if (pai)
                    {
                        ident.IdTipoDocPai = p.TipoDoc;
                        ident.DocIdent_Pai = p.Valor;
                    }
                    else
                    {
                        ident.IdTipoDocMae = p.TipoDoc;
                        ident.DocIdent_Mae = p.Valor;
                    }
                    return true;
                case "MORADA":
                    if (proprio) { ident.Residencia = p.Valor; }
                    else if (pai) { ident.MoradaPai = p.Valor; }
                    else { ident.MoradaMae = p.Valor; }
                    return true;
                // The self type stores the postal code id itself. Parent fields instead get
                // Codigo, CP3 and Localidade copied from the T_Codigos_Postai row loaded by that
                // id.
                case "CP":
                    if (proprio)
                    {
                        ident.Id_Codigo_Postal = idCodigoPostal;
                    }
                    else
                    {
                        T_Codigos_Postai codigo = new T_Codigos_Postai(idCodigoPostal);
                        if (pai)
                        {
                            ident.CP4Pai = codigo.Codigo;
                            ident.CP3Pai = codigo.CP3;
                            ident.CPLocalidadePai = codigo.Localidade;
                        }
                        else
                        {
                            ident.CP4Mae = codigo.Codigo;
                            ident.CP3Mae = codigo.CP3;
                            ident.CPLocalidadeMae = codigo.Localidade;
                        }
                    }
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The student is loaded twice: ident takes the change and anterior stays untouched, so
        /// GravarComLog gets the record before and after. IsNew means no student was loaded for
        /// IdAluno, and nothing is saved.
        /// </summary>
        private static void GravarFiliacao(PedidoCorrecao p, int tipo, bool ignoraSincronizacao, int idCodigoPostal, ContextoUtilizador u, string utilizador)
        {
            IdentAluno ident = new IdentAluno(p.IdAluno);
            if (ident.IsNew)
            {
                return;
            }

            IdentAluno anterior = new IdentAluno(p.IdAluno);

            if (AplicarFiliacao(ident, tipo, ignoraSincronizacao, p, idCodigoPostal))
            {
                IgefeCorrecaoService.GravarComLog(anterior, ident, utilizador, u);
            }
        }

        /// <summary>
        /// Writes the same correction to each matching EE record across enabled apps for the
        /// student's matriculas this year. It skips the matricula just saved, records with no EE
        /// (PK &lt;= 0) or another tipo, and the saved EE reached through another matricula. For
        /// NOME it also skips any target with its own IgnoraSincronizacao set.
        /// </summary>
        private static void OutrosEE(PedidoCorrecao p, int tipo, int idMatriculaGravada, int idCodigoPostal, string utilizador, string ip)
        {
            foreach (int app in Apps())
            {
                foreach (int idMatricula in Matriculas(app, p.IdAluno, p.AnoLetivo))
                {
                    if (app == p.App && idMatricula == idMatriculaGravada)
                    {
                        continue;
                    }

                    DTOEncEducacao ee = Ler(app, idMatricula);
                    if (ee.PK_EncarregadoEducacao <= 0 || ee.Tipo != tipo)
                    {
                        continue;
                    }

                    // One EE record can sit on several matriculas of the same app, and this one
                    // was saved already.
                    if (app == p.App && ee.PK_EncarregadoEducacao == p.IdEE)
                    {
                        continue;
                    }

                    if (p.Campo == "NOME" && ee.IgnoraSincronizacao)
                    {
                        continue;
                    }

                    Aplicar(ee, p, idCodigoPostal);
                    GravarFicha(app, idMatricula, ee, utilizador, ip);
                }
            }
        }

        /// <summary>
        /// These are the fields SincronizarProprio passes on; NIF, NISS, SNS, NID and PAISEMISSOR
        /// are not among them.
        /// </summary>
        internal static bool SincronizaComOProprio(string campo)
        {
            return campo == "NOME" || campo == "MORADA" || campo == "CP"
                || campo == "NASCIMENTO" || campo == "SEXO" || campo == "NACIONALIDADE"
                || campo == "PAISNASC" || campo == "EMAIL";
        }

        /// <summary>
        /// Updates every self-type EE record of the student in all enabled apps. It does nothing
        /// when AnoLetivo is zero or negative or the field isn't listed. Unlike Gravar it skips no
        /// matricula and makes no refusal checks.
        /// </summary>
        internal static void SincronizarProprio(PedidoCorrecao p, int idCodigoPostal, string utilizador, string ip)
        {
            if (p.AnoLetivo <= 0 || !SincronizaComOProprio(p.Campo))
            {
                return;
            }

            foreach (int app in Apps())
            {
                foreach (int idMatricula in Matriculas(app, p.IdAluno, p.AnoLetivo))
                {
                    DTOEncEducacao ee = Ler(app, idMatricula);
                    if (ee.PK_EncarregadoEducacao <= 0 || ee.Tipo != TipoProprio)
                    {
                        continue;
                    }

                    Aplicar(ee, p, idCodigoPostal);
                    GravarFicha(app, idMatricula, ee, utilizador, ip);
                }
            }
        }

        /// <summary>
        /// Yields Regular before Profissional, each only when its subsystem is present; with
        /// neither, every fan-out loop runs zero times.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<int> Apps()
        {
            if (SubSistema.TemRegular())
            {
                yield return (int)AppItem.Regular;
            }
            if (SubSistema.TemProfissional(false))
            {
                yield return (int)AppItem.Profissional;
            }
        }

        /// <summary>
        /// Queries one student in one year with an empty turma array and returns the result's keys
        /// as matricula ids.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<int> Matriculas(int app, int idAluno, int anoLetivo)
        {
            int[] alunos = { idAluno };
            int[] turmas = new int[0];

            if (app == (int)AppItem.Profissional)
            {
                return new ProfissionalMatriculaService().ListarIDsMatriculas(alunos, anoLetivo, turmas).Keys.ToList();
            }

            return new MatriculaService().ListarIDsMatriculas(alunos, anoLetivo, turmas).Keys.ToList();
        }

        /// <summary>
        /// Returns the first matricula whose EE id equals p.IdEE, or 0. Any App other than
        /// Profissional uses the regular service, as Ler and GravarFicha also do.
        /// </summary>
        private static int MatriculaDoEE(PedidoCorrecao p)
        {
            bool profissional = p.App == (int)AppItem.Profissional;
            foreach (int idMatricula in Matriculas(p.App, p.IdAluno, p.AnoLetivo))
            {
                int idEE = profissional
                    ? new ProfissionalMatriculaService().DaIDEncarregadoEducacao(idMatricula)
                    : new MatriculaService().DaIDEncarregadoEducacao(idMatricula);
                if (idEE == p.IdEE)
                {
                    return idMatricula;
                }
            }
            return 0;
        }

        internal static DTOEncEducacao Ler(int app, int idMatricula)
        {
            if (app == (int)AppItem.Profissional)
            {
                return new ProfissionalMatriculaService().DaDadosEncarregadoEducacaoPelaMatricula(idMatricula);
            }
            return new MatriculaService().DaDadosEncarregadoEducacaoPelaMatricula(idMatricula);
        }

        internal static void GravarFicha(int app, int idMatricula, DTOEncEducacao ee, string utilizador, string ip)
        {
            if (app == (int)AppItem.Profissional)
            {
                // The professional service takes one extra false argument that the regular call
                // lacks.
                new ProfissionalMatriculaService().GravaDadosMatriculaEncEdu(idMatricula, ee, utilizador, ip, false);
                return;
            }

            new MatriculaService().GravaDadosMatriculaEncEdu(idMatricula, ee, utilizador, ip);
        }
    }
}
