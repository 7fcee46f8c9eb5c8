/*
 * Builds lists of CartaoEscolarEntidadeSimples records for generating school cards in bulk. One
 * GetAlunos overload starts from the students enrolled in one class, and the other starts from a
 * list of student ids and a school year. Both overloads load identity data in one call to
 * UtilService.DaIdentAlunos and guardian data through GetHashEE, then join them in memory for each
 * student. GetHashEE chooses one of three guardian sources depending on the application and strips
 * spaces from phone numbers through Replace. When the enrolment comes from AppItem.CopiaSeguranca
 * and the guardian's Tipo is 9, blank guardian fields are filled from the student's own data.
 */
using InovarMais.Core;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using InovarServices.DALDTOs;

using ProfissionalEntities = InovarProfissionalDAL.DAL;
using RecorrenteEntities = InovarRecorrenteDAL.DAL;
using System;
using System.Collections.Generic;
using System.Linq;
using InovarDal.DALIDENT;
using SubSonic;
using UtilService = InovarServices.EnsinoBasico.UtilService;

namespace galnevex.Integrations.CartoesEscolares
{
    /// <summary>
    /// Serve para ir buscar os dados necessários à geração do cartão en bloco para os alunos
    /// indicados na arquitetura do Cartão Escolar & Identificação Digital na secção "Geração
    /// en bloco por agrupamento de alunos".
    /// </summary>
    public class CartaoEscolarDataServiceAlunos
    {
        #region Public methods

        /// <summary>
        /// Pedir todos os alunos de uma turma independentemente da aplicação em que estão matriculados.
        /// </summary>
        /// <param name="app">Aplicação na qual foi feito o pedido e em que se tem de ir buscar os dados da turma.</param>
        /// <param name="idTurma">Id da turma para que se pretende ir buscar os alunos.</param>
        /// <param name="nomeTurma">Nome da turma a indicar nos alunos.</param>
        /// <param name="verificaTemFoto">Boolean se quer verificar se o aluno tem foto.</param>
        /// <returns>Lista com os alunos.</returns>
        public static List<CartaoEscolarEntidadeSimples> GetAlunos(AppItem app, int idTurma,
          string nomeTurma, bool verificaTemFoto)
        {
            // The method returns this empty list, never null, when the class has no enrolled
            // students.
            var entidades = new List<CartaoEscolarEntidadeSimples>();

            // This single call supplies the name, process number, order number, guardian id and
            // origin application for every student in the loop below.
            var alunos = TurmaService.GetAlunosMatriculadosTurma(app, idTurma);

            if (alunos == null || !alunos.Any())
            {
                return entidades;
            }

            // Ids dos alunos
            var idsAlunos = alunos.Select(x => x.FK_Aluno).Distinct().ToList();

            // IdentAluno dos alunos
            var identAlunos = UtilService.DaIdentAlunos(idsAlunos);

            // encarregados de educação das diferentes aplicações
            var hashEEs = GetHashEE(alunos.Select(x => x.IdEncarregadoEducacao).Distinct()
                .ToList(), app);
            // The list stays empty when verificaTemFoto is false, because it is only read in the
            // verificaTemFoto branch below.
            var idsComFoto = new List<int>();
            if (verificaTemFoto)
            {
                // One bulk query covers the distinct student ids, so no per-student lookup is
                // needed inside the loop.
                idsComFoto = ImagensService.IdsAlunosComFotos(idsAlunos);
            }
            // percorrer os alunos e criar o objeto simples alunos
            foreach (var item in alunos)
            {
                // The loop runs over the enrolment rows, not the distinct ids, so a student who
                // appears in two rows produces two cards.
                var cartaoAluno = new CartaoEscolarEntidadeSimples();

                cartaoAluno.IdEntidade = item.FK_Aluno;
                cartaoAluno.Nome = item.NomeAluno;
                cartaoAluno.Processo = item.Processo;
                cartaoAluno.NumOrdem = item.NumOrdem;
                cartaoAluno.NomeTurma = nomeTurma;
                // A guardian id missing from hashEEs gets a fresh, empty CartaoEscolarDadosEE as
                // the fallback, and the code below reads EE.Tipo directly from it.
                cartaoAluno.EE = Dictionaries.Try(hashEEs, item.IdEncarregadoEducacao, new CartaoEscolarDadosEE());
                if (verificaTemFoto)
                {
                    cartaoAluno.TemFoto = idsComFoto.Contains(item.FK_Aluno);
                }
                else 
                {
                    // When photos are not checked, every card is marked as having one, which
                    // matches the constructor default.
                    cartaoAluno.TemFoto = true;
                }

                // A student without an IdentAluno record keeps null NIF and document fields and
                // skips the guardian fill-in entirely.
                if (identAlunos.ContainsKey(item.FK_Aluno))
                {
                    var identAluno = identAlunos[item.FK_Aluno];

                    cartaoAluno.NIF = identAluno.NFiscal.ToString();
                    cartaoAluno.TipoIdent = identAluno.Id_TipoDocIdent;
                    cartaoAluno.DocIdent = identAluno.OutroDocIdent;
                    // A validity year of 1900 or earlier counts as unset, so ValidadeIdent stays
                    // null. For example, 1900-01-01 is ignored and 2027-05-10 is kept.
                    if (identAluno.ValidadeDocIdentHasValue && identAluno.ValidadeDocIdent.Year > 1900)
                    {
                        cartaoAluno.ValidadeIdent = identAluno.ValidadeDocIdent;
                    }

                    cartaoAluno.EmailInstitucional = identAluno.EmailInstitucional;
                    cartaoAluno.Tlf = identAluno.Telemovel;

                    // Each guardian field is copied from the student only when the guardian's own
                    // value is blank, or when IdTipoDocIdent is 0, so existing guardian data is
                    // never overwritten. The phone number copied here is not passed through
                    // Replace.
                    if (item.AplicacaoOrigem == AppItem.CopiaSeguranca && cartaoAluno.EE.Tipo == 9)
                    {
                        if (string.IsNullOrWhiteSpace(cartaoAluno.EE.Email))
                        {
                            cartaoAluno.EE.Email = identAluno.Email;
                        }

                        if (string.IsNullOrWhiteSpace(cartaoAluno.EE.DocIdent))
                        {
                            cartaoAluno.EE.DocIdent = cartaoAluno.DocIdent;
                        }

                        if (string.IsNullOrWhiteSpace(cartaoAluno.EE.Nome))
                        {
                            cartaoAluno.EE.Nome = cartaoAluno.Nome;
                        }

                        if (cartaoAluno.EE.IdTipoDocIdent == 0)
                        {
                            cartaoAluno.EE.IdTipoDocIdent = cartaoAluno.TipoIdent;
                        }

                        if (string.IsNullOrWhiteSpace(cartaoAluno.EE.Tlf))
                        {
                            cartaoAluno.EE.Tlf = identAluno.Telemovel;
                        }
                    }
                }

                entidades.Add(cartaoAluno);
            }

            return entidades;
        }

        /// <summary>
        /// Pedir todos os alunos indicados independentemente da aplicação em que estão matriculados.
        /// </summary>
        /// <param name="anoletivo">Ano letivo.</param>
        /// <param name="idsAlunos">Ids dos alunos para pedir.</param>
        /// <returns>Lista com os alunos.</returns>
        public static List<CartaoEscolarEntidadeSimples> GetAlunos(int anoletivo, List<int> idsAlunos)
        {
            // A null or empty idsAlunos returns an empty list without any database call.
            var entidades = new List<CartaoEscolarEntidadeSimples>();

            if (idsAlunos == null || !idsAlunos.Any())
            {
                return entidades;
            }

            // informação sobre os alunos e essas turmas
            var alunosTurmas = AlunoTurmaService.GetTurmasAlunos(idsAlunos, anoletivo, false, true, true);

            // IdentAluno dos alunos
            var identAlunos = UtilService.DaIdentAlunos(idsAlunos);

            // hashes dos encarregados de educação das diferentes aplicações ordenados por aplicação
            var hashEEs = new Dictionary<AppItem, Dictionary<int, CartaoEscolarDadosEE>>();

            // Guardians are fetched per application because GetHashEE reads from a different
            // source per application. hashEEs is therefore keyed by application first and by
            // guardian id second.
            foreach (var grupo in alunosTurmas.Values.GroupBy(x => x.Aplicacao))
            {
                hashEEs[grupo.Key] = GetHashEE(grupo.Select(x => x.IdEncarregadoEducacao).ToList(), grupo.Key);
            }

            // percorrer os IdentAluno dos alunos e criar o objeto simples alunos
            foreach (var identAluno in identAlunos)
            {
                // The loop is driven by identAlunos, so a requested id with no IdentAluno entry
                // produces no card at all.
                int idAluno = identAluno.Key;

                // Entries with key 0, or whose IdentAluno is marked IsNew, are skipped.
                if (idAluno == 0 || identAluno.Value.IsNew) continue;

                IdentAluno identificaoAluno = identAluno.Value;

                var cartaoAluno = new CartaoEscolarEntidadeSimples();

                cartaoAluno.IdEntidade = idAluno;
                cartaoAluno.Nome = identificaoAluno.Nome;
                // This overload takes Processo from IdentAluno and leaves NumOrdem at 0. It also
                // sets Email but never Tlf, unlike the class-based overload.
                cartaoAluno.Processo = identificaoAluno.NumeroProcesso;
                cartaoAluno.NIF = identificaoAluno.NFiscal.ToString();
                cartaoAluno.TipoIdent = identificaoAluno.Id_TipoDocIdent;
                cartaoAluno.DocIdent = identificaoAluno.OutroDocIdent;

                if (identificaoAluno.ValidadeDocIdentHasValue &&
                    identificaoAluno.ValidadeDocIdent.Year > 1900)
                {
                    cartaoAluno.ValidadeIdent = identificaoAluno.ValidadeDocIdent;
                }

                cartaoAluno.EmailInstitucional = identificaoAluno.EmailInstitucional;
                cartaoAluno.Email = identificaoAluno.Email;

                // se o IdentAluno também tem a informação das turmas e dos ees
                if (alunosTurmas.ContainsKey(idAluno))
                {
                    var alunoTurma = alunosTurmas[idAluno];

                    cartaoAluno.NomeTurma = alunoTurma.Turma;
                    // When the application or guardian is not in hashEEs, EE keeps the empty
                    // object created by the constructor.
                    if (hashEEs.ContainsKey(alunoTurma.Aplicacao) &&
                        hashEEs[alunoTurma.Aplicacao].ContainsKey(alunoTurma.IdEncarregadoEducacao))
                    {
                        cartaoAluno.EE = hashEEs[alunoTurma.Aplicacao][alunoTurma.IdEncarregadoEducacao];
                    }
                    
                    // EE here is the instance stored in hashEEs, so filling it affects every
                    // student who shares that guardian in the same application. For example, if
                    // two siblings share a guardian with a blank email, the first sibling
                    // processed supplies the email for both.
                    if (alunoTurma.Aplicacao == AppItem.CopiaSeguranca && cartaoAluno.EE != null && cartaoAluno.EE.Tipo == 9)
                    {
                        if (string.IsNullOrWhiteSpace(cartaoAluno.EE.Email))
                        {
                            cartaoAluno.EE.Email = identificaoAluno.Email;
                        }

                        if (string.IsNullOrWhiteSpace(cartaoAluno.EE.DocIdent))
                        {
                            cartaoAluno.EE.DocIdent = cartaoAluno.DocIdent;
                        }

                        if (string.IsNullOrWhiteSpace(cartaoAluno.EE.Nome))
                        {
                            cartaoAluno.EE.Nome = cartaoAluno.Nome;
                        }

                        if (cartaoAluno.EE.IdTipoDocIdent == 0)
                        {
                            cartaoAluno.EE.IdTipoDocIdent = cartaoAluno.TipoIdent;
                        }

                        if (string.IsNullOrWhiteSpace(cartaoAluno.EE.Tlf))
                        {
                            cartaoAluno.EE.Tlf = identificaoAluno.Telemovel;
                        }
                    }
                }

                // A student missing from alunosTurmas still gets a card, with a null NomeTurma and
                // an empty EE.
                entidades.Add(cartaoAluno);
            }

            return entidades;
        }

        /// <summary>
        /// Constrói o hash do encarregado de educação relacionado, grupos de informação comuns a
        /// todos os alunos (morada e país emissor).
        /// </summary>
        /// <param name="idsEEs"></param>
        /// <param name="app"></param>
        /// <returns></returns>
        public static Dictionary<int, CartaoEscolarDadosEE> GetHashEE(List<int> idsEEs,
            AppItem app)
        {
            // The guardian source is chosen by application. Profissional and Recorrente have their
            // own lookups, and every other AppItem uses HashEncEdc.
            if (app == AppItem.Profissional)
            {
                // Grouping by Pk_EncarregadoEducacao and keeping the first record leaves one entry
                // per guardian id, so ToDictionary cannot throw on a duplicate key.
                return UtilService.HashEncEdcProfissional(idsEEs).Values.ToList().GroupBy(x => x.Pk_EncarregadoEducacao)
                        .ToDictionary(x => x.Key, z =>
                        {
                            var ee = z.First();
                            return new CartaoEscolarDadosEE()
                            {
                                Email = ee.Email,
                                Nome = ee.Nome,
                                Tlf = Replace(ee.Telemovel, " ", ""),
                                DocIdent = ee.DocIdent,
                                IdTipoDocIdent = ee.TipoDocumentoIdentificacao,
                                Tipo = ee.Tipo,
                                IdCodPostal = ee.Fk_CodigoPostal,
                                IdDistrito = ee.Fk_Distrito,
                                IdConcelho = ee.Fk_Concelho,
                                IdFreguesia = ee.Fk_Freguesia,
                                Residencia = ee.Residencia,
                            };
                        });
            }
            
            if (app == AppItem.Recorrente)
            {
                // The mapping is the same as for Profissional, except that the document type is
                // read from IdTipoDoc instead of TipoDocumentoIdentificacao.
                return UtilService.HashEncEdcRecorrente(idsEEs).Values.ToList()
                    .GroupBy(x => x.Pk_EncarregadoEducacao)
                        .ToDictionary(x => x.Key, z =>
                        {
                            var ee = z.First();
                            return new CartaoEscolarDadosEE()
                            {
                                Email = ee.Email,
                                Nome = ee.Nome,
                                Tlf = Replace(ee.Telemovel, " ", ""),
                                DocIdent = ee.DocIdent,
                                IdTipoDocIdent = ee.IdTipoDoc,
                                Tipo = ee.Tipo,
                                IdCodPostal = ee.Fk_CodigoPostal,
                                IdDistrito = ee.Fk_Distrito,
                                IdConcelho = ee.Fk_Concelho,
                                IdFreguesia = ee.Fk_Freguesia,
                                Residencia = ee.Residencia,
                            };
                        });
            }

            // Any application that is neither Profissional nor Recorrente, including
            // CopiaSeguranca, is resolved through this generic lookup.
            return UtilService.HashEncEdc(idsEEs).Values.ToList().GroupBy(x => x.Pk_EncarregadoEducacao)
                    .ToDictionary(x => x.Key, z =>
                    {
                        var ee = z.First();
                        return new CartaoEscolarDadosEE()
                        {
                            Email = ee.Email,
                            Nome = ee.Nome,
                            Tlf = Replace(ee.Telemovel, " ", ""),
                            DocIdent = ee.DocIdent,
                            IdTipoDocIdent = ee.IdTipoDoc,
                            Tipo = ee.Tipo,
                            IdCodPostal = ee.Fk_CodigoPostal,
                            IdDistrito = ee.Fk_Distrito,
                            IdConcelho = ee.Fk_Concelho,
                            IdFreguesia = ee.Fk_Freguesia,
                            Residencia = ee.Residencia,
                        };
                    });
        }
        
        private static string Replace(string expression, string find, string replace)
        {
            // Null, empty or whitespace-only values are returned unchanged, so a missing phone
            // number never throws. For example, "912 345 678" becomes "912345678", while "   "
            // stays as it is.
            return string.IsNullOrWhiteSpace(expression) ? expression : expression.Replace(find, replace);
        }

        #endregion
    }
}
