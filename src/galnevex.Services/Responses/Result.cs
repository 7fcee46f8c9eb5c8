namespace galnevex.Services.Responses
{
    /// <summary>The outcome of a service call: Ok, or the message to show.</summary>
    public partial class Result
    {
        public bool Ok { get; set; }
        public string Message { get; set; }

        public static Result FromOk()
        {
            return new Result { Ok = true };
        }

        public static Result FromError(string message)
        {
            return new Result { Ok = false, Message = message };
        }
    }

    /// <summary>The outcome of a service call with its value.</summary>
    public partial class Result<T> : Result
    {
        public T Value { get; set; }

        public static Result<T> FromOk(T value)
        {
            return new Result<T> { Ok = true, Value = value };
        }

        public static new Result<T> FromError(string message)
        {
            return new Result<T> { Ok = false, Message = message };
        }
    }
}
