// The query entry points of the SubSonic classes of InovarDal.DALENSINOBASICO.
using SubSonic;

namespace InovarDal.DALENSINOBASICO
{
    public static partial class DB
    {
        public static Select Select(params string[] columns)
        {
            return new Select(columns);
        }

        public static Update Update<T>() where T : ActiveRecord<T>, new()
        {
            // An instance is created only to read T's schema, which the new() constraint allows.
            return new Update(new T().GetSchema());
        }
    }
}
