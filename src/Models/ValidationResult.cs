/*
 * Holds the outcome of a validation as a pass/fail flag plus a message. A generic variant also
 * carries a result object. Static helpers build the usual valid and invalid cases, so callers
 * don't pass the flag themselves.
 */
using System;
using System.Linq;

namespace galnevex.Integrations.Models
{
    /// <summary>
    /// Mensagem de retorno de métodos de validação
    /// </summary>
    public class ValidationResult
    {
        /// <summary>
        /// Valida valida a operacao testada
        /// </summary>
        public bool IsValid { get; set; }
        /// <summary>
        /// Mensagem de retorno
        /// </summary>
        public string Message { get; set; }

        public ValidationResult(bool valid, string infoMsg)
        {
            IsValid = valid;
            Message = infoMsg;
        }

        #region Helpers
        public static ValidationResult ValidResult()
        {
            // A valid result carries an empty message, not null.
            return new ValidationResult(true, string.Empty);
        }

        public static ValidationResult NotValidResult(string msg)
        {
            return new ValidationResult(false, msg);
        }

        /// <summary>
        /// Puts each error on its own line. For example ("a", "b") gives "a", a newline, then "b".
        /// With no arguments the message is empty.
        /// </summary>
        public static ValidationResult NotValidResult(params string [] erros)
        {
            return new ValidationResult(false, string.Join(Environment.NewLine, erros));
        }
        #endregion
    }

    /// <summary>
    /// Mensagem de retorno de métodos de validação
    /// </summary>
    public class ValidationResult<T>
    {
        /// <summary>
        /// Valida valida a operacao testada
        /// </summary>
        public bool IsValid { get; set; }
        /// <summary>
        /// Mensagem de retorno
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Value produced by the validated operation, returned to the caller alongside the flag.
        /// </summary>
        public T ResultObject { get; set; }

        public ValidationResult(bool valid, string infoMsg, T result)
        {
            IsValid = valid;
            Message = infoMsg;
            ResultObject = result;
        }

        #region Helpers
        public static ValidationResult<T> ValidResult(T result)
        {
            return new ValidationResult<T>(true, "", result);
        }

        public static ValidationResult<T> ValidResult(T result, string msg)
        {
            return new ValidationResult<T>(true,msg,result);
        }

        public static ValidationResult<T> NotValidResult(string msg)
        {
            // With no result given, ResultObject is default(T): null for reference types, zero for
            // numeric ones.
            return new ValidationResult<T>(false, msg, default(T));
        }

        /// <summary>
        /// Lets a failed result still carry an object, for example the partial or rejected value.
        /// </summary>
        public static ValidationResult<T> NotValidResult(string msg, T result)
        {
            return new ValidationResult<T>(false, msg, result);
        }
        #endregion
    }
}
