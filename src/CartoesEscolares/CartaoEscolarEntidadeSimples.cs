using InovarDal.DALIDENT;
using InovarMais.Core;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.DALDTOs;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using SubSonic;
using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.Integrations.Models;
using InovarProfissionalDAL.DAL;
using InovarRecorrenteDAL.DAL;

namespace galnevex.Integrations.CartoesEscolares
{
    /// <summary>
    /// Informação de um aluno ou de um professor incluindo as configurações de apresentação do cartão.
    /// </summary>
    public class CartaoEscolarEntidadeSimples
    {
        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public CartaoEscolarEntidadeSimples()
        {
            // Defaults: the entity is a student, EE is never null after construction, and TemFoto
            // is true until a caller checks for a photo.
            this.TipoEntidade = CartaoEscolarTipoEntidade.Aluno;
            this.EE = new CartaoEscolarDadosEE();
            this.TemFoto = true;
        }

        #endregion

        #region Constants

        /// <summary>
        /// Every pattern starts with ^$, so an empty string matches. The top-level domain must be 2
        /// to 6 letters.
        /// </summary>
        protected const string REGEX_EMAIL = "^$|^([a-zA-Z0-9._%+-]+)@([a-zA-Z0-9.-]+)\\.([a-zA-Z]{2,6})$";

        /// <summary>
        /// Accepts 2 followed by 8 digits, 7 digits optionally prefixed by 91, 92, 93 or 96, each
        /// optionally with +351, or a + followed by a non-351 code. For example, "212345678" and
        /// "+351212345678" both match.
        /// </summary>
        protected const string REGEX_TLF = @"^$|^(\+351)?2[0-9]{8}$|^(\+351)?(91|92|93|96)?[0-9]{7}$|^\+(?!351)([1-9][0-9]{0,2} ?){0,12}$";

        /// <summary>
        /// Same as REGEX_TLF but without the branch for numbers starting with 2.
        /// </summary>
        protected const string REGEX_TMVL = @"^$|^(\+351)?(91|92|93|96)?[0-9]{7}$|^\+(?!351)([1-9][0-9]{0,2} ?){0,12}$";

        #endregion

        #region Properties

        public CartaoEscolarTipoEntidade TipoEntidade { get; set; }

        public int IdEntidade { get; set; }

        public int Processo { get; set; }

        public string Nome { get; set; }

        public string NomeTurma { get; set; }

        public int NumOrdem { get; set; }

        public string NIF { get; set; }

        public DateTime? ValidadeIdent { get; set; }

        public int TipoIdent { get; set; }

        public string DocIdent { get; set; }

        public string EmailInstitucional { get; set; }

        public string Email { get; set; }

        public string Tlf { get; set; }

        public bool TemFoto { get; set; }

        public CartaoEscolarDadosEE EE { get; set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Método virtual preparado para que seja possível substituí-lo para fazer validações específicas
        /// de cada tipo de cartão. Quando chamado deve indicar que não tem validações estranhas ao cartão.
        /// </summary>
        /// <returns>Lista vazia.</returns>
        public virtual List<string> ExtraValidations()
        {
            return new List<string>();
        }

        /// <summary>Validação da entidade para o cartão: as validações extra do tipo de cartão.</summary>
        public virtual ValidationResult Validar()
        {
            // The result is valid exactly when ExtraValidations returns no messages, which are
            // joined by newlines. The base class always returns valid with an empty message.
            var erros = ExtraValidations();
            return new ValidationResult(!erros.Any(), string.Join(Environment.NewLine, erros));
        }

        #endregion
    }
}
