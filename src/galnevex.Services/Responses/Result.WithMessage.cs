/*
 * Adds factories that carry a message with the outcome: success with a message, and for the typed
 * result, success or failure with both a message and a value.
 */
namespace galnevex.Services.Responses
{
    public partial class Result
    {
        public static Result FromOk(string message)
        {
            return new Result { Ok = true, Message = message };
        }
    }

    public partial class Result<T>
    {
        public static Result<T> FromOk(string message, T value)
        {
            return new Result<T> { Ok = true, Message = message, Value = value };
        }

        public static Result<T> FromError(string message, T value)
        {
            return new Result<T> { Ok = false, Message = message, Value = value };
        }
    }
}
